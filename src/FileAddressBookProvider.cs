/*
 * Reads address books straight from disk on each call: a principal's subfolders become books and
 * each .vcf file a card. Folders and files are sorted ordinally, so card order and the book hash
 * stay stable between calls. A card's ETag hashes its bytes. The book's tag hashes every card's id
 * and ETag, so adding, changing or removing a card changes it. GetCards and GetCardData cast to
 * the file types, so they accept only objects built here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace CardDav;

// The address-book store: a folder per book and a vCard file per card, {CardDav:DataPath}/{uid}/{book}/{card}.vcf.
public class FileAddressBookProvider : IAddressBookProvider
{
    readonly string _dataPath;

    public FileAddressBookProvider(IConfiguration configuration, IHostEnvironment environment)
    {
        // A relative DataPath lands under the content root, while Path.Combine keeps an absolute
        // one as it is.
        _dataPath = Path.Combine(environment.ContentRootPath, configuration["CardDav:DataPath"]);
    }

    public IEnumerable<IAddressBook> GetAddressBooks(ICardDavPrincipal principal)
    {
        var folder = Path.Combine(_dataPath, principal.Uid);
        if (!Directory.Exists(folder))
        {
            return [];
        }

        return Directory.GetDirectories(folder)
            .Order(StringComparer.Ordinal)
            .Select(ReadAddressBook)
            .ToList();
    }

    public IEnumerable<ICard> GetCards(IAddressBook addressBook)
    {
        // A null book gives an empty card list.
        return ((FileAddressBook)addressBook)?.Cards ?? [];
    }

    public string GetCardData(ICard card)
    {
        return File.ReadAllText(((FileCard)card).Path);
    }

    private static FileAddressBook ReadAddressBook(string folder)
    {
        var cards = Directory.GetFiles(folder, "*.vcf")
            .Order(StringComparer.Ordinal)
            .Select(x => new FileCard
            {
                Uid = Path.GetFileNameWithoutExtension(x),
                ETag = GetTag(File.ReadAllBytes(x)),
                Path = x
            })
            .ToList();

        // the book's tag changes when a card is added, changed or removed
        var tag = GetTag(Encoding.UTF8.GetBytes(string.Join("\n", cards.Select(x => x.Uid + " " + x.ETag))));
        var name = Path.GetFileName(folder);

        return new FileAddressBook
        {
            Prefix = "",
            Id = name,
            Name = name,
            ETag = tag,
            CTag = tag,
            Cards = cards
        };
    }

    private static string GetTag(byte[] data)
    {
        // The tag is the first 16 lowercase hex digits of the SHA-256 hash, wrapped in double
        // quotes as HTTP entity tags are.
        return "\"" + Convert.ToHexStringLower(SHA256.HashData(data))[..16] + "\"";
    }
}
