/*
 * Storage behind the service: lists a principal's books, a book's cards, and a card's raw vCard
 * text.
 */
using System.Collections.Generic;

namespace CardDav;

public interface IAddressBookProvider
{
    IEnumerable<IAddressBook> GetAddressBooks(ICardDavPrincipal principal);

    IEnumerable<ICard> GetCards(IAddressBook addressBook);

    string GetCardData(ICard card);
}
