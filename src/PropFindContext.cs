/*
 * Holds the state for one PROPFIND: the query type, the requested property elements, the current
 * principal, the route parameters and the ordered Response list. GetResult wraps that list in a
 * single multistatus document. Depth is settable because the service lowers it while descending
 * into child resources and restores it afterwards.
 */
using System.Collections.Generic;
using System.Xml.Linq;

using Microsoft.AspNetCore.Http;

namespace CardDav;

internal class PropFindContext(HttpRequest request, IRouteProvider routes, PropFindQueryType queryType, int depth, List<XElement> props, ICardDavPrincipal currentPrincipal, PropFindParameters parameters)
{
    public HttpRequest Request { get; } = request;

    public List<Response> Responses { get; } = [];

    public int Depth { get; set; } = depth;

    public List<XElement> Props { get; } = props;

    public ICardDavPrincipal CurrentPrincipal { get; } = currentPrincipal;

    public PropFindParameters Parameters { get; } = parameters;

    public PropFindQueryType QueryType { get; } = queryType;

    public IRouteProvider Routes { get; } = routes;

    public XDocument GetResult()
    {
        // The xmlns declarations on the root give the DAV and CardDAV namespaces the d and c
        // prefixes for all nested elements.
        var el = new XElement(XNames.Multistatus,
            new XAttribute(XNamespace.Xmlns + "d", XNames.Dav),
            new XAttribute(XNamespace.Xmlns + "c", XNames.CardDav));

        // Responses are emitted in insertion order, so the requested resource comes before its
        // children.
        foreach (var r in Responses)
        {
            el.Add(r.GetResult());
        }

        return new XDocument(new XDeclaration("1.0", "utf-8", null), el);
    }
}
