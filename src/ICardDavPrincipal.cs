/*
 * A user as the service sees it: an id placed in URLs and a display name.
 */
namespace CardDav;

public interface ICardDavPrincipal
{
    string Uid { get; }

    string Name { get; }
}
