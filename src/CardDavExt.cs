/*
 * Builds the server-relative paths written as hrefs. Principals, address books and cards all sit
 * under /carddav/principals/{principal}, but the address book home set uses a singular "principal"
 * segment. Arguments are inserted as given, without escaping.
 */
namespace CardDav;

public static class CardDavExt
{
    public static string GetAddressBookHomeSetUrl(string principal)
    {
        return $"/carddav/principal/{principal}/addressbooks/";
    }

    public static string GetPrincipalCollectionUrl()
    {
        return "/carddav/principals/";
    }

    public static string GetPrincipalUrl(string principal)
    {
        return $"/carddav/principals/{principal}";
    }

    public static string GetAddressBookUrl(string principal, string addressBook)
    {
        return $"/carddav/principals/{principal}/addressbooks/{addressBook}";
    }

    public static string GetCardUrl(string principal, string addressBook, string card)
    {
        return $"/carddav/principals/{principal}/addressbooks/{addressBook}/{card}";
    }
}
