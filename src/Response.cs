/*
 * Accumulates the properties for one href in a multistatus reply, keeping properties found (Ok)
 * apart from those reported missing (NotFound). Each group's prop element is created on first use,
 * so GetResult emits a 200 propstat, a 404 propstat, both or neither. Any propstat always follows
 * the href, with 200 before 404.
 */
using System.Xml.Linq;

namespace CardDav;

internal class Response(string href)
{
    readonly string _href = href;
    XElement _okProps;
    XElement _notFoundProps;

    public void Ok(XElement xml)
    {
        if (_okProps == null)
        {
            _okProps = new XElement(XNames.Prop);
        }

        _okProps.Add(xml);
    }

    public void NotFound(XName name)
    {
        if (_notFoundProps == null)
        {
            _notFoundProps = new XElement(XNames.Prop);
        }

        // Only the property name is recorded, as an empty element, because a 404 entry carries no
        // value.
        _notFoundProps.Add(new XElement(name));
    }

    /// <summary>
    /// A Response that never received Ok or NotFound serializes as a response element holding only
    /// its href.
    /// </summary>
    public XElement GetResult()
    {
        var el = new XElement(XNames.Response,
            new XElement(XNames.Href, _href));

        if (_okProps != null)
        {
            el.Add(
                new XElement(XNames.Propstat,
                    _okProps,
                    new XElement(XNames.Status, WebDavStatusCodes.Ok)
                    ));
        }

        if (_notFoundProps != null)
        {
            el.Add(
                new XElement(XNames.Propstat,
                    _notFoundProps,
                    new XElement(XNames.Status, WebDavStatusCodes.NotFound)
                    ));
        }

        return el;
    }
}
