/*
 * The three PROPFIND body forms: named properties, all properties, or property names only.
 */
namespace CardDav;

public enum PropFindQueryType
{
    Prop,
    AllProp,
    PropName
}
