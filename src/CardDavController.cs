/*
 * Serves the CardDAV HTTP interface under /carddav. Each action matches a WebDAV verb and route to
 * a resource type and packs the route values into PropFindParameters. It then passes the request
 * to ICardDavService, and MultistatusResult wraps the returned XML document as a 207 reply. The
 * controller also passes itself to the service as the IRouteProvider. As a result, hrefs written
 * into responses and hrefs parsed from REPORT bodies both follow the path scheme of CardDavExt.
 * The class-level Authorize attribute applies the BasicAuthentication scheme to every action.
 */
using System;
using System.Net;
using System.Xml.Linq;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace CardDav;

[ApiController]
[Route("carddav")]
[Authorize(AuthenticationSchemes = "BasicAuthentication")]
[ApiExplorerSettings(IgnoreApi = true)]
public class CardDavController : ControllerBase, IRouteProvider
{
    readonly ICardDavService _cardDavService;

    public CardDavController(ICardDavService cardDavService)
    {
        _cardDavService = cardDavService;
    }

    /// <summary>
    /// The five URL builders fulfil IRouteProvider by delegating to CardDavExt, so the service can
    /// produce hrefs without knowing the routing attributes.
    /// </summary>
    public string GetAddressBookHomeSetUrl(string principal)
    {
        return CardDavExt.GetAddressBookHomeSetUrl(principal);
    }

    public string GetPrincipalCollectionUrl()
    {
        return CardDavExt.GetPrincipalCollectionUrl();
    }

    public string GetPrincipalUrl(string principal)
    {
        return CardDavExt.GetPrincipalUrl(principal);
    }

    public string GetAddressBookUrl(string principal, string addressBook)
    {
        return CardDavExt.GetAddressBookUrl(principal, addressBook);
    }

    public string GetCardUrl(string principal, string addressBook, string card)
    {
        return CardDavExt.GetCardUrl(principal, addressBook, card);
    }

    /// <summary>
    /// Splitting keeps the empty string before the leading slash, so
    /// "/carddav/principals/p/addressbooks/b" gives 6 parts: "", carddav, principals, p,
    /// addressbooks, b. That puts the principal at index 3 and the address book at index 5, and a
    /// seventh part is read as the card.
    /// </summary>
    public CardDavRoute GetReportItemUrl(string request)
    {
        string[] uri = request.Split("/");

        // Format: /carddav/principals/{principal}/addressbooks/{addressbook}
        if (uri.Length == 6)
        {
            return new CardDavRoute
            {
                ResourceType = ResourceType.Addressbook,
                Principal = uri[3],
                AddressBook = uri[5],
            };
        }
        // Format: /carddav/principals/{principal}/addressbooks/{addressbook}/{card}
        if (uri.Length == 7)
        {
            return new CardDavRoute
            {
                ResourceType = ResourceType.Card,
                Principal = uri[3],
                AddressBook = uri[5],
                Card = uri[6],
            };
        }

        // Any other segment count throws, for example a principal URL such as
        // "/carddav/principals/p", which splits into 4 parts.
        throw new CardDavException("Invalid URL " + request);
    }

    /// <summary>
    /// The leading slash makes this route absolute, so it sits at the site root instead of under
    /// the carddav prefix.
    /// </summary>
    [Route("/.well-known/carddav")]
    [AcceptVerbs("PROPFIND", "GET", "HEAD")]
    public IActionResult WellKnown()
    {
        // The Location header is built from the incoming scheme and host, so the client is
        // redirected to the same server it contacted.
        Response.Headers.Add("Location", $"{Request.Scheme}://{Request.Host.Value}/carddav/");
        return new StatusCodeResult(StatusCodes.Status302Found);
    }

    /// <summary>
    /// Without its own route template this action answers PROPFIND on the controller route /carddav
    /// itself.
    /// </summary>
    [AcceptVerbs("PROPFIND")]
    public IActionResult PropFind()
    {
        var xDoc = _cardDavService.PropFind(ResourceType.Root, this, Request, new PropFindParameters());
        return MultistatusResult(xDoc);
    }

    [AcceptVerbs("PROPFIND")]
    [Route("principals/{principal?}")]
    public IActionResult PropFindPrincipal(string principal)
    {
        var parms = new PropFindParameters
        {
            Principal = principal
        };

        var xDoc = _cardDavService.PropFind(
            string.IsNullOrEmpty(principal)
                ? ResourceType.PrincipalCollection
                : ResourceType.Principal,
            this, Request, parms);

        return MultistatusResult(xDoc);
    }

    [AcceptVerbs("PROPFIND")]
    [Route("principal/{principal}/addressbooks/")]
    public IActionResult PropFindAddressBookHomeSet(string principal)
    {
        var parms = new PropFindParameters
        {
            Principal = principal,
        };

        var xDoc = _cardDavService.PropFind(ResourceType.AddressbookHome, this, Request, parms);

        return MultistatusResult(xDoc);
    }

    [AcceptVerbs("PROPFIND")]
    [Route("principals/{principal}/addressbooks/{addressbook}")]
    public IActionResult PropFindAddressBook(string principal, string addressbook)
    {
        var parms = new PropFindParameters
        {
            Principal = principal,
            AddressBook = addressbook
        };

        var xDoc = _cardDavService.PropFind(ResourceType.Addressbook, this, Request, parms);

        return MultistatusResult(xDoc);
    }

    [AcceptVerbs("PROPFIND")]
    [Route("principals/{principal}/addressbooks/{addressbook}/{card}")]
    public IActionResult PropFindCard(string principal, string addressbook, string card)
    {
        var parms = new PropFindParameters
        {
            Principal = principal,
            AddressBook = addressbook,
            Card = card
        };

        var xDoc = _cardDavService.PropFind(ResourceType.Card, this, Request, parms);

        return MultistatusResult(xDoc);
    }

    /// <summary>
    /// The route values are not forwarded; the service finds its targets in the href elements of
    /// the REPORT body.
    /// </summary>
    [AcceptVerbs("REPORT")]
    [Route("principals/{principal}/addressbooks/{addressbook}")]
    public IActionResult Report(string principal, string addressbook)
    {
        var xDoc = _cardDavService.Report(Request, this);
        return MultistatusResult(xDoc);
    }

    [HttpOptions]
    public IActionResult Options()
    {
        // This advertises WebDAV classes 1 and 3 plus the addressbook and extended-mkcol
        // capabilities to clients probing the server.
        Response.Headers.Add("DAV", "1, 3, addressbook, extended-mkcol");
        Response.Headers.Add("Allow", "OPTIONS, GET, HEAD, POST, PUT, DELETE, PROPFIND, PROPPATCH, REPORT");
        Response.Headers.Add("Content-Type", "application/xml; charset=\"utf-8\"");

        return Ok();
    }

    /// <summary>
    /// 207 Multi-Status is the status WebDAV uses for a body that lists per-resource results.
    /// </summary>
    public WebDavResult MultistatusResult(XDocument doc)
    {
        return new WebDavResult
        {
            Content = doc,
            StatusCode = HttpStatusCode.MultiStatus
        };
    }
}
