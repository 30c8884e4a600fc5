/*
 * Carries the parts of a parsed href; Card stays null for address-book routes.
 */
namespace CardDav;

public class CardDavRoute
{
    public ResourceType ResourceType { get; set; }
    public string Principal { get; set; }
    public string AddressBook { get; set; }
    public string Card { get; set; }
}
