/*
 * Loads the users from the CardDav:Users section once, at construction, and finds a user by exact,
 * case-sensitive Uid. An absent section gives an empty list.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace CardDav;

// The users of CardDav:Users in the configuration.
public class CardDavPrincipalProvider : ICardDavPrincipalProvider
{
    readonly List<CardDavUser> _users;

    public CardDavPrincipalProvider(IConfiguration configuration)
    {
        _users = configuration.GetSection("CardDav:Users").Get<List<CardDavUser>>() ?? [];
    }

    public ICardDavPrincipal GetPrincipal(HttpRequest request)
    {
        // Relies on the name claim that the Basic handler puts on the ticket.
        return GetPrincipal(request.HttpContext.User.Identity.Name);
    }

    public ICardDavPrincipal GetPrincipal(string uid)
    {
        return _users.FirstOrDefault(x => x.Uid == uid);
    }
}
