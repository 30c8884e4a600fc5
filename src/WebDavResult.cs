/*
 * Writes an XDocument as the response body, with the given status code, as UTF-8 XML.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using Microsoft.AspNetCore.Mvc;

namespace CardDav;

public class WebDavResult : IActionResult
{
    public XDocument Content { get; set; }

    public HttpStatusCode StatusCode { get; set; }

    public async Task ExecuteResultAsync(ActionContext context)
    {
        var response = context.HttpContext.Response;
        response.StatusCode = (int)StatusCode;
        response.ContentType = "application/xml; charset=utf-8";

        var settings = new XmlWriterSettings
        {
            Async = true,
            Encoding = new UTF8Encoding(false),
            NewLineHandling = NewLineHandling.Entitize
        };

        await using (var writer = XmlWriter.Create(response.Body, settings))
        {
            await Content.SaveAsync(writer, context.HttpContext.RequestAborted);
        }
    }
}
