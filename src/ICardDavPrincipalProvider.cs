using Microsoft.AspNetCore.Http;

namespace CardDav;

public interface ICardDavPrincipalProvider
{
    ICardDavPrincipal GetPricipal(HttpRequest request);

    ICardDavPrincipal GetPricipal(string uid);
}
