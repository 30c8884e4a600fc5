/*
 * Answers two REPORT kinds for one address book: addressbook-query and sync-collection. Both
 * resolve principal and book from the request path through the route provider, refuse any
 * principal but the signed-in one, and add one Response per card to the context. The query keeps
 * cards whose raw vCard text passes a prop-filter/text-match matcher. The sync compares the
 * client's token with the book's CTag and always hands back the current CTag as the new token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CardDav;

public sealed partial class CardDavService
{
    private void ProcessReportAddressBookQuery(ReportContext context)
    {
        var request = context.RouteProvider.GetReportItemUrl(context.Request.Path);
        var principal = GetAllowedPrincipal(context.CurrentPrincipal, request.Principal);
        var addressBook = GetAddressBook(principal, request.AddressBook);
        // Elements are found by local name only, so their namespace is not checked. With no filter
        // element, every card is returned.
        var filter = context.Qry.Elements().FirstOrDefault(x => x.Name.LocalName == "filter");

        foreach (var card in _addressBookProvider.GetCards(addressBook))
        {
            if (filter == null || MatchesFilter(filter, _addressBookProvider.GetCardData(card)))
            {
                AddCardResponse(context, principal, addressBook, card);
            }
        }
    }

    private void ProcessReportSyncCollection(ReportContext context)
    {
        var request = context.RouteProvider.GetReportItemUrl(context.Request.Path);
        var principal = GetAllowedPrincipal(context.CurrentPrincipal, request.Principal);
        var addressBook = GetAddressBook(principal, request.AddressBook);
        var syncToken = context.Qry.Elements().FirstOrDefault(x => x.Name.LocalName == "sync-token")?.Value;

        // the sync-token is the book's CTag: an older one gets every card again
        if (syncToken != addressBook?.CTag)
        {
            foreach (var card in _addressBookProvider.GetCards(addressBook))
            {
                AddCardResponse(context, principal, addressBook, card);
            }
        }

        context.SyncToken = addressBook?.CTag;
    }

    // another principal's books are not served
    private static ICardDavPrincipal GetAllowedPrincipal(ICardDavPrincipal currentPrincipal, string principal)
    {
        // The signed-in Uid and the path's principal must match exactly, case included.
        if (currentPrincipal.Uid != principal)
        {
            throw new CardDavException("Principal " + principal + " not allowed");
        }

        return currentPrincipal;
    }

    private void AddCardResponse(ReportContext context, ICardDavPrincipal principal, IAddressBook addressBook, ICard card)
    {
        var newResponse = new Response(context.RouteProvider.GetCardUrl(principal.Uid, GetId(addressBook), card.Uid));
        SetCard(newResponse, card);
        context.Responses.Add(newResponse);
    }

    // CardDAV filter (RFC 6352 10.5): prop-filters joined by the test attribute, anyof unless allof
    private static bool MatchesFilter(XElement filter, string vCard)
    {
        var propFilters = filter.Elements().Where(x => x.Name.LocalName == "prop-filter").ToList();
        // A filter with no prop-filter, such as an empty <c:filter/>, matches every card.
        if (propFilters.Count == 0)
        {
            return true;
        }

        var properties = GetProperties(vCard);
        Func<XElement, bool> matches = x => MatchesPropFilter(x, properties);

        return (string)filter.Attribute("test") == "allof"
            ? propFilters.All(matches)
            : propFilters.Any(matches);
    }

    private static bool MatchesPropFilter(XElement propFilter, List<KeyValuePair<string, string>> properties)
    {
        var name = (string)propFilter.Attribute("name");
        // Property names are compared ignoring case, and a repeated property contributes every one
        // of its values.
        var values = properties
            .Where(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Value)
            .ToList();

        var textMatch = propFilter.Elements().FirstOrDefault(x => x.Name.LocalName == "text-match");
        if (textMatch == null)
        {
            // Without text-match, a prop-filter only asks that the property exists.
            return values.Count > 0;
        }

        var text = textMatch.Value;
        // A missing or unknown match-type means contains, and every comparison ignores case. One
        // matching value of a repeated property is enough.
        return values.Any(value => ((string)textMatch.Attribute("match-type")) switch
        {
            "equals" => value.Equals(text, StringComparison.OrdinalIgnoreCase),
            "starts-with" => value.StartsWith(text, StringComparison.OrdinalIgnoreCase),
            "ends-with" => value.EndsWith(text, StringComparison.OrdinalIgnoreCase),
            _ => value.Contains(text, StringComparison.OrdinalIgnoreCase),
        });
    }

    // The vCard's properties as name and value: folded lines joined, parameters and group prefixes left out.
    private static List<KeyValuePair<string, string>> GetProperties(string vCard)
    {
        var properties = new List<KeyValuePair<string, string>>();

        foreach (var line in Regex.Replace(vCard, @"\r?\n[ \t]", "").Split('\n'))
        {
            var colon = line.IndexOf(':');
            // Lines without a colon, such as an empty last line, are skipped.
            if (colon < 0)
            {
                continue;
            }

            // The name is the text before the first semicolon, so "EMAIL;TYPE=INTERNET" gives
            // EMAIL. Keeping only what follows the last dot turns "item1.EMAIL" into EMAIL.
            var name = line.Substring(0, colon).Split(';')[0];
            properties.Add(new KeyValuePair<string, string>(
                name.Substring(name.LastIndexOf('.') + 1),
                line.Substring(colon + 1).TrimEnd('\r')));
        }

        return properties;
    }
}
