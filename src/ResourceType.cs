/*
 * The kinds of CardDAV resource a URL can name, from the server root down to a single card.
 */
namespace CardDav;

public enum ResourceType
{
    Root,
    PrincipalCollection,
    Principal,
    AddressbookHome,
    Addressbook,
    Card
}
