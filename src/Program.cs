/*
 * Sets up the web app with controllers, singleton user, store and service objects, and the Basic
 * handler registered under the scheme name BasicAuthentication.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using CardDav;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
// As singletons, the users are read from configuration once per app run.
builder.Services.AddSingleton<ICardDavPrincipalProvider, CardDavPrincipalProvider>();
builder.Services.AddSingleton<IAddressBookProvider, FileAddressBookProvider>();
builder.Services.AddSingleton<ICardDavService, CardDavService>();
builder.Services.AddAuthentication()
    .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);

var app = builder.Build();

// CardDavService reads the body from its start
app.Use((context, next) =>
{
    // Buffering lets the body stream seek back to the start after an earlier read. It is placed
    // before authentication and the controllers so it covers every request.
    context.Request.EnableBuffering();
    return next();
});
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();
