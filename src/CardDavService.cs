/*
 * Builds WebDAV multistatus documents for CardDAV PROPFIND and REPORT requests. Each entry point
 * reads the raw body, resolves the authenticated principal through ICardDavPrincipalProvider and
 * collects one Response per resource in a context object. That context's GetResult serializes the
 * final document. PROPFIND dispatches on the resource type chosen by the controller. The
 * address-book-home and address-book handlers descend into child resources while the Depth header
 * allows, lowering context.Depth on the way down and restoring it afterwards. Address books, cards
 * and card data come from IAddressBookProvider, and every href is built through the IRouteProvider
 * supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using Microsoft.AspNetCore.Http;

namespace CardDav;

public sealed partial class CardDavService : ICardDavService
{
    readonly IAddressBookProvider _addressBookProvider;
    readonly ICardDavPrincipalProvider _cardDavPrincipalProvider;

    public CardDavService(IAddressBookProvider addressBookProvider, ICardDavPrincipalProvider cardDavPrincipalProvider)
    {
        _addressBookProvider = addressBookProvider;
        _cardDavPrincipalProvider = cardDavPrincipalProvider;
    }

    /// <summary>
    /// Expects a propfind body whose first child is prop, allprop or propname. For prop, the
    /// children of that element become the requested property list. For allprop and propname, Props
    /// stays null and the handlers emit only the href. The Response for the request path is added
    /// before any children, so it leads the output. If the address book lookup returns null, or no
    /// card matches the requested Uid, that first Response is returned with no properties.
    /// </summary>
    public XDocument PropFind(ResourceType resourceType, IRouteProvider routes, HttpRequest httpRequest, PropFindParameters parameters)
    {
        // XElement.Parse throws on an empty or malformed body. The root element is skipped, and
        // its first child node picks the query type, so a root with no children or a non-element
        // first node ends in the CardDavException below.
        var qry = XElement.Parse(GetBody(httpRequest)).FirstNode as XElement;
        if (qry == null)
        {
            throw new CardDavException("root element not found");
        }

        List<XElement> props = null;
        IAddressBook addressBook = null;

        // Depth is read before any processing because the child-descent checks in the address book
        // handlers depend on it.
        int depth = GetDepth(httpRequest);

        var propFindQueryType = GetPropFindQueryType(qry);

        if (propFindQueryType == PropFindQueryType.Prop)
        {
            props = qry.Elements().ToList();
        }

        var currentPrincipal = _cardDavPrincipalProvider.GetPrincipal(httpRequest);

        var context = new PropFindContext(httpRequest, routes, propFindQueryType, depth, props, currentPrincipal, parameters);

        var response = new Response(httpRequest.Path);

        context.Responses.Add(response);

        switch (resourceType)
        {
            case ResourceType.Root:
                ProcessPropFindRoot(context, response);
                break;
            case ResourceType.PrincipalCollection:
            // Both the principal collection and a named principal are answered for the
            // authenticated principal; the route value in parameters.Principal is not used in this
            // branch.
            case ResourceType.Principal:
                ProcessPropFindPrincipal(context, response, context.CurrentPrincipal);
                break;
            case ResourceType.AddressbookHome:
                ProcessPropFindAddressBookHome(context, response, context.CurrentPrincipal);
                break;
            case ResourceType.Addressbook:
                // The address book is looked up among the current principal's books by its
                // composed id (see GetId).
                addressBook = GetAddressBook(context.CurrentPrincipal, parameters.AddressBook);
                if (addressBook != null)
                {
                    ProcessPropFindAddressBook(context, response, addressBook);
                }
                break;
            case ResourceType.Card:
                // The card branch resolves the principal through GetAllowedPrincipal from the
                // authenticated principal and the route value, then matches the card by Uid
                // against the last path segment.
                addressBook = GetAddressBook(GetAllowedPrincipal(currentPrincipal, parameters.Principal), parameters.AddressBook);
                var card = _addressBookProvider.GetCards(addressBook)
                    .FirstOrDefault(x => x.Uid.Equals(parameters.Card));
                if (card != null)
                {
                    ProcessPropFindCard(context, response, card);
                }
                break;
        }

        return context.GetResult();
    }

    /// <summary>
    /// Here the root element itself names the report, for example an addressbook-multiget root
    /// routes to the multiget handler. Only the three names below are accepted, and any other root
    /// name throws CardDavException.
    /// </summary>
    public XDocument Report(HttpRequest httpRequest, IRouteProvider routes)
    {
        var qry = XElement.Parse(GetBody(httpRequest));
        if (qry == null)
        {
            throw new CardDavException("root element not found");
        }

        int depth = GetDepth(httpRequest);

        var currentPrincipal = _cardDavPrincipalProvider.GetPrincipal(httpRequest);

        // The whole root element is kept in the context so the chosen handler can read its
        // children, such as href and prop.
        var context = new ReportContext(httpRequest, currentPrincipal, depth, routes, qry);

        switch (qry.Name.LocalName)
        {
            case "addressbook-multiget":
                ProcessReportAddressBookMultiget(context);
                break;
            case "addressbook-query":
                ProcessReportAddressBookQuery(context);
                break;
            case "sync-collection":
                ProcessReportSyncCollection(context);
                break;
            default:
                throw new CardDavException("REPORT " + qry.Name.LocalName + " not supported");
        }

        return context.GetResult();
    }

    /// <summary>
    /// Properties are produced only for a prop query. Each requested name is either answered in the
    /// 200 propstat or, for every name without a value here, listed in the 404 propstat. The
    /// explicitly listed names fall through to the same default.
    /// </summary>
    private void ProcessPropFindRoot(PropFindContext context, Response response)
    {
        switch (context.QueryType)
        {
            case PropFindQueryType.Prop:
                foreach (var prp in context.Props)
                {
                    switch (prp.Name.LocalName)
                    {
                        case "addressbook-home-set":
                            SetAddressBookHomeSet(context, response, context.CurrentPrincipal);
                            break;
                        case "current-user-principal":
                            SetCurrentUserPrincipal(context, response);
                            break;
                        case "resourcetype":
                            SetResourceType(response, new XElement(XNames.Collection));
                            break;
                        case "displayname":
                            SetDisplayName(response, "CardDAV");
                            break;
                        case "current-user-privilege-set":
                        case "owner":
                        case "supported-report-set":
                        case "acl":
                        case "supported-address-data":
                        case "max-resource-size":
                        case "supported-collation-set":
                        default:
                            response.NotFound(prp.Name);
                            break;
                    }
                }
                break;
            case PropFindQueryType.AllProp:
            case PropFindQueryType.PropName:
            default:
                break;
        }
    }

    /// <summary>
    /// Unlike the root handler, this switch has no default, so names it does not list are dropped
    /// rather than reported as 404. displayname uses the principal passed in, while
    /// addressbook-home-set is always built from the current principal.
    /// </summary>
    private void ProcessPropFindPrincipal(PropFindContext context, Response response, ICardDavPrincipal principal)
    {
        if (context.QueryType == PropFindQueryType.Prop)
        {
            foreach (var prp in context.Props)
            {
                switch (prp.Name.LocalName)
                {
                    case "displayname":
                        SetDisplayName(response, principal.Name);
                        break;
                    case "resourcetype":
                        SetResourceType(response, new XElement(XNames.Principal));
                        break;
                    case "principal-URL":
                        response.NotFound(prp.Name);
                        break;
                    case "current-user-privilege-set":
                        response.NotFound(prp.Name);
                        break;
                    case "addressbook-home-set":
                        SetAddressBookHomeSet(context, response, context.CurrentPrincipal);
                        break;
                    case "directory-gateway":
                        response.NotFound(prp.Name);
                        break;
                    case "principal-address":
                        response.NotFound(prp.Name);
                        break;
                    case "principal-collection-set":
                        response.NotFound(prp.Name);
                        break;
                    case "alternate-URI-set":
                        response.NotFound(prp.Name);
                        break;
                    case "group-membership":
                        response.NotFound(prp.Name);
                        break;
                    case "group-member-set":
                        response.NotFound(prp.Name);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Only displayname and resourcetype produce output here; the other listed names are matched
    /// but left out of both propstats.
    /// </summary>
    private void ProcessPropFindAddressBookHome(PropFindContext context, Response response, ICardDavPrincipal principal)
    {
        if (context.QueryType == PropFindQueryType.Prop)
        {
            foreach (var prp in context.Props)
            {
                switch (prp.Name.LocalName)
                {
                    case "displayname":
                        SetDisplayName(response, "Address books");
                        break;
                    case "resourcetype":
                        SetResourceType(response, new XElement(XNames.Collection));
                        break;
                    case "principal-URL":
                        break;
                    case "current-user-privilege-set":
                        break;
                    case "addressbook-home-set":
                        break;
                    case "directory-gateway":
                        break;
                    case "principal-address":
                        break;
                    case "principal-collection-set":
                        break;
                    case "alternate-URI-set":
                        break;
                    case "group-membership":
                        break;
                    case "group-member-set":
                        break;
                }
            }
        }

        // With Depth 1, one Response is added per address book. Depth is lowered to 0 before
        // recursing, so ProcessPropFindAddressBook lists no cards. With Infinity, int.MaxValue - 1
        // is still positive, so cards follow too. The increment afterwards restores the caller's
        // value.
        if (context.Depth > 0)
        {
            context.Depth--;
            var addressBooks = _addressBookProvider.GetAddressBooks(principal);
            foreach (var book in addressBooks)
            {
                var id = GetId(book);
                var newResponse = new Response(context.Routes.GetAddressBookUrl(principal.Uid, id));
                context.Responses.Add(newResponse);
                ProcessPropFindAddressBook(context, newResponse, book);
            }
            context.Depth++;
        }
    }

    /// <summary>
    /// Joins Prefix and Id with no separator, so Prefix "p" and Id 3 give "p3". This string is both
    /// the book's path segment and the key GetAddressBook matches, so the two stay consistent.
    /// </summary>
    private static string GetId(IAddressBook addressBook)
    {
        return $"{addressBook.Prefix}{addressBook.Id}";
    }

    /// <summary>
    /// getetag and getctag come straight from the address book, and names not listed are skipped
    /// without a 404 entry. When Depth allows, one Response per card follows, using the same depth
    /// lowering and restoring as the home handler.
    /// </summary>
    private void ProcessPropFindAddressBook(PropFindContext context, Response response, IAddressBook addressBook)
    {
        switch (context.QueryType)
        {
            case PropFindQueryType.Prop:
                foreach (var prp in context.Props)
                {
                    switch (prp.Name.LocalName)
                    {
                        case "resourcetype":
                            SetResourceType(response, new XElement(XNames.AddressBook));
                            break;
                        case "displayname":
                            SetDisplayName(response, addressBook.Name);
                            break;
                        case "getetag":
                            SetETag(response, addressBook.ETag);
                            break;
                        case "getctag":
                            SetCTag(response, addressBook.CTag);
                            break;
                    }
                }
                break;
            case PropFindQueryType.AllProp:
            case PropFindQueryType.PropName:
            default:
                break;
        }

        if (context.Depth > 0)
        {
            context.Depth--;
            var cards = _addressBookProvider.GetCards(addressBook);
            foreach (var card in cards)
            {
                // Card hrefs use the principal from the route parameters, while the book segment
                // is recomputed with GetId.
                var newResponse = new Response(context.Routes.GetCardUrl(
                    context.Parameters.Principal,
                    GetId(addressBook),
                    card.Uid));

                context.Responses.Add(newResponse);
                ProcessPropFindCard(context, newResponse, card);
            }
            context.Depth++;
        }
    }

    /// <summary>
    /// resourcetype is answered with an empty element, which marks the card as a non-collection.
    /// Any name other than resourcetype and getetag goes to the 404 propstat.
    /// </summary>
    private void ProcessPropFindCard(PropFindContext context, Response response, ICard card)
    {
        switch (context.QueryType)
        {
            case PropFindQueryType.Prop:
                foreach (var prp in context.Props)
                {
                    switch (prp.Name.LocalName)
                    {
                        case "resourcetype":
                            SetResourceType(response, null);
                            break;
                        case "getetag":
                            SetETag(response, card.ETag);
                            break;
                        default:
                            response.NotFound(prp.Name);
                            break;
                    }
                }
                break;
            case PropFindQueryType.AllProp:
            case PropFindQueryType.PropName:
            default:
                break;
        }
    }

    /// <summary>
    /// Each href in the body is parsed with GetReportItemUrl, so one malformed href throws and
    /// aborts the whole report. An address-book href expands to one Response per card, and a card
    /// href yields at most one. Every Response carries both the ETag and the full card data.
    /// </summary>
    private void ProcessReportAddressBookMultiget(ReportContext context)
    {

        List<XElement> props = new List<XElement>();
        List<CardDavRoute> hrefs = new List<CardDavRoute>();

        foreach (var element in context.Qry.Elements())
        {
            switch (element.Name.LocalName)
            {
                case "prop":
                    props.Add(element);
                    break;
                case "href":
                    hrefs.Add(context.RouteProvider.GetReportItemUrl(element.Value));
                    break;
            }
        }

        foreach (var request in hrefs)
        {
            // The principal is resolved separately for each href, so one report can name books of
            // different principals.
            var principal = GetAllowedPrincipal(context.CurrentPrincipal, request.Principal);

            if (request.ResourceType == ResourceType.Addressbook)
            {
                var addressBook = GetAddressBook(principal, request.AddressBook);

                var cards = _addressBookProvider.GetCards(addressBook);

                foreach (var card in cards)
                {
                    // The href is rebuilt from principal.Uid and GetId instead of echoing the
                    // requested string.
                    var newResponse = new Response(context.RouteProvider.GetCardUrl(principal.Uid, GetId(addressBook), card.Uid));
                    SetCard(newResponse, card);
                    context.Responses.Add(newResponse);
                }
            }
            else if (request.ResourceType == ResourceType.Card)
            {
                var addressBook = GetAddressBook(principal, request.AddressBook);

                var cards = _addressBookProvider.GetCards(addressBook);

                var card = cards.FirstOrDefault(x => x.Uid == request.Card);
                if (card == null)
                {
                    // A card Uid that matches nothing is skipped without adding a 404 entry.
                    continue;
                }

                var newResponse = new Response(context.RouteProvider.GetCardUrl(principal.Uid, GetId(addressBook), card.Uid));
                SetCard(newResponse, card);
                context.Responses.Add(newResponse);
            }
        }
    }

    /// <summary>
    /// Returns the first of the principal's books whose GetId equals the given segment, or null
    /// when none matches.
    /// </summary>
    private IAddressBook GetAddressBook(ICardDavPrincipal principal, string addressBook)
    {
        return _addressBookProvider.GetAddressBooks(principal)
            .FirstOrDefault(x => GetId(x) == addressBook);
    }

    private static void SetCurrentUserPrincipal(PropFindContext context, Response response)
    {
        var el = new XElement(XNames.CurrentUserPrincipal,
            new XElement(XNames.Href, context.Routes.GetPrincipalUrl(context.CurrentPrincipal.Uid)));
        response.Ok(el);
    }

    private static void SetAddressBookHomeSet(PropFindContext context, Response response, ICardDavPrincipal principal)
    {
        var el = new XElement(XNames.AddressBookHomeSet,
            new XElement(XNames.Href, context.Routes.GetAddressBookHomeSetUrl(principal.Uid)));
        response.Ok(el);
    }

    /// <summary>
    /// Items are nested inside the resourcetype element; a null argument produces an empty
    /// resourcetype.
    /// </summary>
    private static void SetResourceType(Response response, params XElement[] items)
    {
        response.Ok(new XElement(XNames.ResourceType, items));
    }

    private static void SetDisplayName(Response response, string name)
    {
        response.Ok(new XElement(XNames.DisplayName, name));
    }

    private static void SetCTag(Response response, string ctag)
    {
        response.Ok(new XElement(XNames.GetCTag, ctag));
    }

    private static void SetETag(Response response, string etag)
    {
        response.Ok(new XElement(XNames.GetETag, etag));
    }

    private static void SetAddressData(Response response, string text)
    {
        response.Ok(new XElement(XNames.AddressData, text));
    }

    /// <summary>
    /// Card data is fetched from the provider on every call and added after the ETag, so both land
    /// in the same 200 propstat.
    /// </summary>
    private void SetCard(Response response, ICard card)
    {
        SetETag(response, card.ETag);
        SetAddressData(response, _addressBookProvider.GetCardData(card));
    }

    /// <summary>
    /// Rewinds the body to the start, which needs a seekable stream, and reads it synchronously as
    /// UTF-8. The reader leaves the stream open (final argument true), so the body stays usable
    /// after disposal.
    /// </summary>
    private static string GetBody(HttpRequest request)
    {
        request.Body.Position = 0;
        using (var reader = new StreamReader(request.Body, Encoding.UTF8, false, 1024, true))
        {
            return reader.ReadToEndAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Maps the first child of propfind to a query type; any other element name throws
    /// CardDavException.
    /// </summary>
    private static PropFindQueryType GetPropFindQueryType(XElement qry)
    {
        return qry.Name.LocalName switch
        {
            "prop" => PropFindQueryType.Prop,
            "allprop" => PropFindQueryType.AllProp,
            "propname" => PropFindQueryType.PropName,
            _ => throw new CardDavException("Invalid query type " + qry.Name.LocalName)
        };
    }

    /// <summary>
    /// Matching is case-insensitive, and "infinity" maps to int.MaxValue so repeated descent never
    /// reaches zero in practice. A missing header or any other value, such as "2", yields 0, which
    /// means no children.
    /// </summary>
    private static int GetDepth(HttpRequest request)
    {
        var hv = request.Headers["Depth"];
        if (hv.Count > 0)
        {
            return hv[0].ToLowerInvariant() switch
            {
                "0" => 0,
                "1" => 1,
                "infinity" => int.MaxValue,
                _ => 0,
            };
        }
        return 0;
    }
}
