/*
 * Builds the XML document that answers a PROPFIND for a given resource type, or a REPORT, from the
 * HTTP request and the route provider.
 */
using System.Xml.Linq;

using Microsoft.AspNetCore.Http;

namespace CardDav;

public interface ICardDavService
{
    XDocument PropFind(ResourceType resourceType, IRouteProvider routes, HttpRequest httpRequest, PropFindParameters parameters);

    XDocument Report(HttpRequest httpRequest, IRouteProvider routes);
}
