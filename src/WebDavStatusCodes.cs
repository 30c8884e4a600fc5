/*
 * Status lines for multistatus propstat elements, not HTTP response codes.
 */
namespace CardDav;

public static class WebDavStatusCodes
{
    public const string Ok = "HTTP/1.1 200 OK";
    public const string NotFound = "HTTP/1.1 404 Not Found";
}
