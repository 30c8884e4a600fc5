namespace CardDav;
/// <summary>
/// Route values for a PROPFIND. Any of them is null when the matched route has no such segment.
/// </summary>
public class PropFindParameters
{
    public string Principal { get; set; }
    public string AddressBook { get; set; }
    public string Card { get; set; }
}
