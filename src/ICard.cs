/*
 * A card in a book, identified by Uid and tagged by ETag.
 */
namespace CardDav;

public interface ICard
{
    string Uid { get; }

    string ETag { get; }
}
