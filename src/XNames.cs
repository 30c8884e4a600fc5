/*
 * Qualified XML names for the WebDAV, CardDAV and CalendarServer elements, built once so elements
 * are matched by namespace and local name together.
 */
using System.Xml.Linq;

namespace CardDav;

public static class XNames
{
    /// <summary>
    /// "DAV:" is the WebDAV namespace name itself, not a URL.
    /// </summary>
    public static readonly XNamespace Dav = "DAV:";
    public static readonly XNamespace CardDav = "urn:ietf:params:xml:ns:carddav";
    /// <summary>
    /// getctag is a CalendarServer extension, outside CardDAV proper, that clients read to see
    /// whether a collection changed.
    /// </summary>
    public static readonly XNamespace CalendarServer = "http://calendarserver.org/ns/";

    public static readonly XName Multistatus = Dav + "multistatus";
    public static readonly XName Response = Dav + "response";
    public static readonly XName Href = Dav + "href";
    public static readonly XName Propstat = Dav + "propstat";
    public static readonly XName Status = Dav + "status";
    public static readonly XName Prop = Dav + "prop";
    public static readonly XName Collection = Dav + "collection";
    public static readonly XName Principal = Dav + "principal";
    public static readonly XName CurrentUserPrincipal = Dav + "current-user-principal";
    public static readonly XName ResourceType = Dav + "resourcetype";
    public static readonly XName DisplayName = Dav + "displayname";
    public static readonly XName GetETag = Dav + "getetag";
    public static readonly XName SyncToken = Dav + "sync-token";
    /// <summary>
    /// CardDAV names share one namespace, so addressbook here is the resource type, distinct from
    /// the book's address-data and home-set names.
    /// </summary>
    public static readonly XName AddressBook = CardDav + "addressbook";
    public static readonly XName AddressBookHomeSet = CardDav + "addressbook-home-set";
    public static readonly XName AddressData = CardDav + "address-data";
    public static readonly XName GetCTag = CalendarServer + "getctag";
}
