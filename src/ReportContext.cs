/*
 * Collects the Response objects produced by one REPORT and serializes them as a multistatus
 * document. Qry holds the report's root element, whose children the handlers read for hrefs and
 * properties. A sync-token element is appended after all responses when SyncToken has been set.
 */
using System.Collections.Generic;
using System.Xml.Linq;

using Microsoft.AspNetCore.Http;

namespace CardDav;

internal class ReportContext(HttpRequest httpRequest, ICardDavPrincipal principal, int depth, IRouteProvider routeProvider, XElement qry)
{
    public HttpRequest Request { get; } = httpRequest;

    public List<Response> Responses { get; } = [];

    public int Depth { get; set; } = depth;

    public ICardDavPrincipal CurrentPrincipal { get; } = principal;

    public IRouteProvider RouteProvider { get; } = routeProvider;

    public XElement Qry { get; } = qry;

    public List<XElement> Props { get; } = [];

    public List<XElement> Hrefs { get; } = [];

    public string SyncToken { get; set; }

    public XDocument GetResult()
    {
        var el = new XElement(XNames.Multistatus,
            new XAttribute(XNamespace.Xmlns + "d", XNames.Dav),
            new XAttribute(XNamespace.Xmlns + "c", XNames.CardDav));

        foreach (var r in Responses)
        {
            el.Add(r.GetResult());
        }

        // The sync-token element is emitted only when a handler assigned SyncToken; otherwise the
        // document holds just the responses.
        if (SyncToken != null)
        {
            el.Add(new XElement(XNames.SyncToken, SyncToken));
        }

        return new XDocument(new XDeclaration("1.0", "utf-8", null), el);
    }
}
