/*
 * Maps between URLs and CardDAV resources. It builds the href of the principal collection, each
 * principal, home set, book and card, and parses a REPORT request path back into its principal and
 * book.
 */
namespace CardDav;

public interface IRouteProvider
{
    string GetAddressBookHomeSetUrl(string principal);

    string GetPrincipalCollectionUrl();

    string GetPrincipalUrl(string principal);

    string GetAddressBookUrl(string principal, string addressBook);

    string GetCardUrl(string principal, string addressBook, string card);

    CardDavRoute GetReportItemUrl(string request);
}
