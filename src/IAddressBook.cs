/*
 * An address book as served to clients; ETag and CTag are opaque change tags.
 */
namespace CardDav;

public interface IAddressBook
{
    string Prefix { get; }

    string Id { get; }

    string Name { get; }

    string ETag { get; }

    string CTag { get; }
}
