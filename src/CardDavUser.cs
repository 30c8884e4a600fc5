/*
 * A configured user bound from CardDav:Users; the Basic handler compares its Password directly.
 */
namespace CardDav;

public class CardDavUser : ICardDavPrincipal
{
    public string Uid { get; set; }

    public string Name { get; set; }

    public string Password { get; set; }
}
