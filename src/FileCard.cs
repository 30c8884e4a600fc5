/*
 * A card file: its name without .vcf as Uid, a content hash as ETag, and its full path.
 */
namespace CardDav;

internal class FileCard : ICard
{
    public string Uid { get; set; }

    public string ETag { get; set; }

    public string Path { get; set; }
}
