/*
 * Authenticates each request from an HTTP Basic Authorization header. The base64 part is decoded
 * as UTF-8 and split at its first colon into user id and password, which are checked against the
 * principal provider's user. A match yields a ticket whose only claim is the user id as the name.
 * A missing or non-Basic header gives no result, so a later challenge can answer. A challenge sets
 * a WWW-Authenticate header naming the Basic realm before the base handler sets the status.
 */
using System;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CardDav;

// The "BasicAuthentication" scheme: HTTP Basic against the configured users.
public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    readonly ICardDavPrincipalProvider _principalProvider;

    public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, ICardDavPrincipalProvider principalProvider)
        : base(options, logger, encoder)
    {
        _principalProvider = principalProvider;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string header = Request.Headers.Authorization;
        if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        string credentials;
        try
        {
            // Substring(6) drops the six characters of "Basic " whatever their case.
            // FromBase64String throws FormatException on bad characters or padding, which is
            // caught below.
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
        }
        catch (FormatException)
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid Basic credentials"));
        }

        // The split is at the first colon only, so "alice:a:b" gives uid alice and password "a:b".
        // With no colon, the whole text is the uid and the password is empty.
        var separator = credentials.IndexOf(':');
        var uid = separator < 0 ? credentials : credentials.Substring(0, separator);
        var password = separator < 0 ? "" : credentials.Substring(separator + 1);

        if (_principalProvider.GetPrincipal(uid) is not CardDavUser user || user.Password != password)
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid user or password"));
        }

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, user.Uid)], Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers.WWWAuthenticate = "Basic realm=\"CardDAV\", charset=\"UTF-8\"";
        return base.HandleChallengeAsync(properties);
    }
}
