/*
 * Finds a user either from a request's signed-in identity or by user id.
 */
using Microsoft.AspNetCore.Http;

namespace CardDav;

public interface ICardDavPrincipalProvider
{
    ICardDavPrincipal GetPrincipal(HttpRequest request);

    ICardDavPrincipal GetPrincipal(string uid);
}
