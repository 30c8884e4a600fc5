/*
 * A book from the file store: one folder whose cards are kept in ordinal file-name order, with
 * ETag and CTag both set from one hash.
 */
using System.Collections.Generic;

namespace CardDav;

internal class FileAddressBook : IAddressBook
{
    public string Prefix { get; set; }

    public string Id { get; set; }

    public string Name { get; set; }

    public string ETag { get; set; }

    public string CTag { get; set; }

    public List<FileCard> Cards { get; set; }
}
