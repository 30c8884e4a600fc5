/*
 * Runs the app in memory through WebApplicationFactory, against a fresh temporary data folder and
 * two configured users, and checks its CardDAV answers over HTTP. xUnit builds a new instance per
 * test, so each test gets its own files and its own client signed in as alice, and Dispose deletes
 * them. Send adds a Depth header to every request. Multistatus also asserts a 207 and parses the
 * body, while PropFind and Report wrap bodies with the shared namespace prefixes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

using Xunit;

namespace CardDav.Tests;

public sealed class CardDavTests : IDisposable
{
    /// <summary>
    /// Alice's book, a book with no folder behind it, and bob's book, which alice may not read.
    /// </summary>
    const string Book = "/carddav/principals/alice/addressbooks/contacts";
    const string MissingBook = "/carddav/principals/alice/addressbooks/gone";
    const string BobsBook = "/carddav/principals/bob/addressbooks/contacts";
    /// <summary>
    /// The prefixes d, c and cs used in every request body; they name the same namespaces as D, C
    /// and CS below.
    /// </summary>
    const string Namespaces = "xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:carddav\" xmlns:cs=\"http://calendarserver.org/ns/\"";
    static readonly XNamespace D = "DAV:";
    static readonly XNamespace C = "urn:ietf:params:xml:ns:carddav";
    static readonly XNamespace CS = "http://calendarserver.org/ns/";

    /// <summary>
    /// Each test instance gets its own empty temporary folder as the data path.
    /// </summary>
    readonly string _dataPath = Directory.CreateTempSubdirectory().FullName;
    readonly WebApplicationFactory<Program> _factory;
    readonly HttpClient _client;

    public CardDavTests()
    {
        Directory.CreateDirectory(Path.Combine(_dataPath, "alice", "contacts"));
        // Bob's card has an EMAIL with a parameter. Carol's has a grouped EMAIL folded across two
        // lines, so both parsing paths are exercised.
        WriteCard("bob", "FN:Bob Example\r\nEMAIL;TYPE=INTERNET:bob@example.com");
        WriteCard("carol", "FN:Carol Test\r\nitem1.EMAIL:carol@exam\r\n ple.org");
        // Bob gets a copy of the bob card, so refusal checks have a real book of another user to
        // hit.
        Directory.CreateDirectory(Path.Combine(_dataPath, "bob", "contacts"));
        File.Copy(CardPath("bob"), Path.Combine(_dataPath, "bob", "contacts", "bob.vcf"));

        // UseSetting overrides configuration, and Users:0 and Users:1 bind into the user list by
        // index. Bob has no password, so the handler's comparison rejects every password sent for
        // him.
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("CardDav:DataPath", _dataPath)
            .UseSetting("CardDav:Users:0:Uid", "alice")
            .UseSetting("CardDav:Users:0:Name", "Alice Tester")
            .UseSetting("CardDav:Users:0:Password", "secret")
            .UseSetting("CardDav:Users:1:Uid", "bob"));
        // Redirects are not followed, so the well-known check sees the 302 itself.
        _client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Every request is signed in as alice unless a test replaces this header.
        _client.DefaultRequestHeaders.Authorization = Basic("alice:secret");
    }

    public void Dispose()
    {
        _factory.Dispose();
        // The recursive delete removes every card the test wrote.
        Directory.Delete(_dataPath, true);
    }

    [Fact]
    public async Task WellKnownRedirectsToCardDav()
    {
        // Both GET and PROPFIND on the well-known path must answer with a 302 to /carddav/.
        foreach (var method in new[] { "GET", "PROPFIND" })
        {
            var response = await Send(method, "/.well-known/carddav", null);
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal("http://localhost/carddav/", response.Headers.Location.ToString());
        }
    }

    [Fact]
    public async Task OptionsAnnouncesDavAndAllow()
    {
        var response = await Send("OPTIONS", "/carddav", null);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The DAV header must list the addressbook class, and Allow must include REPORT.
        Assert.Contains("addressbook", response.Headers.GetValues("DAV").Single());
        Assert.Contains("REPORT", response.Content.Headers.Allow);
    }

    [Fact]
    public async Task PropFindRootAnswersKnownPropertiesAndRefusesUnknown()
    {
        // The unknown property makes the answer carry a second propstat, with 404, beside the 200
        // one.
        var doc = await PropFind("/carddav", "0", "<d:current-user-principal/><c:addressbook-home-set/><d:resourcetype/><d:displayname/><d:unknown/>");

        Assert.Equal("/carddav/principals/alice", Ok(doc, D + "current-user-principal").Value);
        // The home-set href uses /principal/ while the principal URL uses /principals/, and both
        // forms are pinned here.
        Assert.Equal("/carddav/principal/alice/addressbooks/", Ok(doc, C + "addressbook-home-set").Value);
        Assert.NotNull(Ok(doc, D + "resourcetype").Element(D + "collection"));
        Assert.Equal("CardDAV", Ok(doc, D + "displayname").Value);
        Assert.NotNull(PropsWithStatus(doc, "404").Element(D + "unknown"));
    }

    [Fact]
    public async Task PropFindPrincipalAndCollectionAnswerTheUser()
    {
        // The principal URL and the principal collection must both describe alice.
        foreach (var url in new[] { "/carddav/principals/alice", "/carddav/principals/" })
        {
            var doc = await PropFind(url, "0", "<d:displayname/><d:resourcetype/><c:addressbook-home-set/>");

            Assert.Equal("Alice Tester", Ok(doc, D + "displayname").Value);
            Assert.NotNull(Ok(doc, D + "resourcetype").Element(D + "principal"));
            Assert.Equal("/carddav/principal/alice/addressbooks/", Ok(doc, C + "addressbook-home-set").Value);
        }
    }

    [Fact]
    public async Task PropFindHomeSetListsAddressBooks()
    {
        // Depth 1 on the home set lists the home set itself first, then each book.
        var doc = await PropFind("/carddav/principal/alice/addressbooks/", "1", "<d:resourcetype/><d:displayname/><cs:getctag/>");

        Assert.Equal(["/carddav/principal/alice/addressbooks/", Book], Hrefs(doc));
        var book = doc.Descendants(D + "response").Last();
        Assert.NotNull(book.Descendants(C + "addressbook").SingleOrDefault());
        Assert.Equal("contacts", book.Descendants(D + "displayname").Single().Value);
        Assert.NotEmpty(book.Descendants(CS + "getctag").Single().Value);
    }

    [Fact]
    public async Task PropFindAddressBookListsCardsWithDepthOne()
    {
        // Depth 0 answers only the book. Depth 1 adds its cards in file-name order.
        Assert.Equal([Book], Hrefs(await PropFind(Book, "0", "<d:getetag/>")));

        var doc = await PropFind(Book, "1", "<d:getetag/>");

        Assert.Equal([Book, Book + "/bob", Book + "/carol"], Hrefs(doc));
        // Three means the book's own getetag plus one for each of the two cards.
        Assert.Equal(3, doc.Descendants(D + "getetag").Count(x => x.Value != ""));
    }

    [Fact]
    public async Task PropFindCardAnswersETag()
    {
        var doc = await PropFind(Book + "/bob", "0", "<d:getetag/><d:unknown/>");

        Assert.NotEmpty(Ok(doc, D + "getetag").Value);
        Assert.NotNull(PropsWithStatus(doc, "404").Element(D + "unknown"));

        // An unknown card and a card in a missing book still get a response, but with no propstat.
        foreach (var url in new[] { Book + "/nobody", MissingBook + "/bob" })
        {
            Assert.Empty((await PropFind(url, "0", "<d:getetag/>")).Descendants(D + "propstat"));
        }
        // Alice asking for bob's card must fail with text containing "not allowed".
        await AssertRefused("PROPFIND", BobsBook + "/bob", "<d:propfind xmlns:d=\"DAV:\"><d:prop><d:getetag/></d:prop></d:propfind>");
    }

    [Fact]
    public async Task MultigetReturnsCardTextByCardOrBookHref()
    {
        // Hrefs may name missing cards or books. Those are dropped and the rest keep request
        // order, carol before bob.
        var doc = await Report("<c:addressbook-multiget " + Namespaces + "><d:prop><d:getetag/><c:address-data/></d:prop>"
            + "<d:href>" + Book + "/carol</d:href><d:href>" + Book + "/nobody</d:href><d:href>" + MissingBook + "/bob</d:href>"
            + "<d:href>" + Book + "/bob</d:href></c:addressbook-multiget>");

        Assert.Equal([Book + "/carol", Book + "/bob"], Hrefs(doc));
        // The address-data must equal the file text with its CRLFs, which depends on WebDavResult
        // entitizing newlines.
        Assert.Equal(File.ReadAllText(CardPath("carol")), doc.Descendants(C + "address-data").First().Value);
        Assert.Equal(2, doc.Descendants(D + "getetag").Count());

        // A book href instead of a card href expands to all of the book's cards.
        doc = await Report("<c:addressbook-multiget " + Namespaces + "><d:href>" + Book + "</d:href></c:addressbook-multiget>");

        Assert.Equal([Book + "/bob", Book + "/carol"], Hrefs(doc));
        // Refusal is checked per href: the request URL is alice's book, but the href names bob's
        // card.
        await AssertRefused("REPORT", Book, "<c:addressbook-multiget " + Namespaces + "><d:href>" + BobsBook + "/bob</d:href></c:addressbook-multiget>");
    }

    [Fact]
    public async Task QueryReturnsMatchingCards()
    {
        // text-match defaults to contains and ignores case, so example.COM matches bob's email but
        // not carol's example.org.
        var doc = await Report(Query("<c:filter><c:prop-filter name=\"EMAIL\"><c:text-match>example.COM</c:text-match></c:prop-filter></c:filter>"));

        Assert.Equal([Book + "/bob"], Hrefs(doc));
        Assert.Equal(File.ReadAllText(CardPath("bob")), doc.Descendants(C + "address-data").Single().Value);
        Assert.Empty(Hrefs(await Report(Query("<c:filter><c:prop-filter name=\"FN\"><c:text-match>nobody</c:text-match></c:prop-filter></c:filter>"))));
        // A query on bob's book is refused even with no filter.
        await AssertRefused("REPORT", BobsBook, Query(""));
    }

    /// <summary>
    /// Each row gives a filter and the expected card names in order, empty meaning none. Equals
    /// needs the whole value, so "bob" misses "Bob Example". Two prop-filters without test are
    /// anyof: bob's FN or carol's .org email gives both cards, while allof gives none. A
    /// prop-filter without text-match only needs the property, so allof of FN containing "test" and
    /// any EMAIL picks carol.
    /// </summary>
    [Theory]
    [InlineData("", "bob carol")]
    [InlineData("<c:filter/>", "bob carol")]
    [InlineData("<c:filter><c:prop-filter name=\"EMAIL\"><c:text-match>example.org</c:text-match></c:prop-filter></c:filter>", "carol")]
    [InlineData("<c:filter><c:prop-filter name=\"FN\"><c:text-match match-type=\"equals\">bob</c:text-match></c:prop-filter></c:filter>", "")]
    [InlineData("<c:filter><c:prop-filter name=\"FN\"><c:text-match match-type=\"equals\">BOB EXAMPLE</c:text-match></c:prop-filter></c:filter>", "bob")]
    [InlineData("<c:filter><c:prop-filter name=\"FN\"><c:text-match match-type=\"starts-with\">car</c:text-match></c:prop-filter></c:filter>", "carol")]
    [InlineData("<c:filter><c:prop-filter name=\"FN\"><c:text-match match-type=\"ends-with\">example</c:text-match></c:prop-filter></c:filter>", "bob")]
    [InlineData("<c:filter><c:prop-filter name=\"FN\"><c:text-match match-type=\"starts-with\">bob</c:text-match></c:prop-filter><c:prop-filter name=\"EMAIL\"><c:text-match>.org</c:text-match></c:prop-filter></c:filter>", "bob carol")]
    [InlineData("<c:filter test=\"allof\"><c:prop-filter name=\"FN\"><c:text-match match-type=\"starts-with\">bob</c:text-match></c:prop-filter><c:prop-filter name=\"EMAIL\"><c:text-match>.org</c:text-match></c:prop-filter></c:filter>", "")]
    [InlineData("<c:filter test=\"allof\"><c:prop-filter name=\"FN\"><c:text-match>test</c:text-match></c:prop-filter><c:prop-filter name=\"EMAIL\"/></c:filter>", "carol")]
    public async Task QueryFilterRules(string filter, string expected)
    {
        var doc = await Report(Query(filter));

        // Strips the book path and slash from each href, so Book + "/carol" becomes carol.
        Assert.Equal(expected, string.Join(" ", Hrefs(doc).Select(x => x.Substring(Book.Length + 1))));
    }

    [Fact]
    public async Task SyncCollectionReturnsCardsChangedSinceToken()
    {
        // An empty token never equals the CTag, so the first sync returns every card and the
        // current token.
        var first = await Report(Sync(""));
        var token = first.Root.Element(D + "sync-token").Value;
        Assert.Equal([Book + "/bob", Book + "/carol"], Hrefs(first));

        // Sending the returned token back gives no cards and the same token.
        var again = await Report(Sync(token));
        Assert.Empty(Hrefs(again));
        Assert.Equal(token, again.Root.Element(D + "sync-token").Value);

        // Adding dave changes the CTag, and the old token then brings back all three cards, not
        // just dave.
        WriteCard("dave", "FN:Dave");
        var changed = await Report(Sync(token));
        Assert.Equal([Book + "/bob", Book + "/carol", Book + "/dave"], Hrefs(changed));
        Assert.NotEqual(token, changed.Root.Element(D + "sync-token").Value);

        // A missing book yields an empty multistatus rather than an error.
        Assert.Empty(Hrefs(await Multistatus("REPORT", MissingBook, Sync(""), "1")));
    }

    [Fact]
    public async Task SignInIsRequired()
    {
        // No header, a wrong password and an unknown user must each get a 401 with a Basic
        // challenge.
        foreach (var credentials in new[] { null, Basic("alice:wrong"), Basic("mallory:secret") })
        {
            _client.DefaultRequestHeaders.Authorization = credentials;
            var response = await Send("PROPFIND", "/carddav", "<d:propfind xmlns:d=\"DAV:\"><d:prop><d:displayname/></d:prop></d:propfind>");

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.StartsWith("Basic realm=", response.Headers.WwwAuthenticate.ToString());
        }
    }

    [Fact]
    public async Task CardChangeChangesETagAndCTag()
    {
        const string props = "<d:getetag/><cs:getctag/>";
        var before = await PropFind(Book, "1", props);

        WriteCard("carol", "FN:Carol Changed");
        var after = await PropFind(Book, "1", props);

        Assert.NotEqual(before.Descendants(CS + "getctag").First().Value, after.Descendants(CS + "getctag").First().Value);
        var etags = (XDocument doc) => doc.Descendants(D + "getetag").Select(x => x.Value).ToList();
        // Depth-1 ETags come in order: 0 is the book, 1 bob, 2 carol. Bob's tag stays and carol's
        // changes.
        Assert.Equal(etags(before)[1], etags(after)[1]);
        Assert.NotEqual(etags(before)[2], etags(after)[2]);
    }

    [Fact]
    public async Task UnknownQueryOrReportIsRefused()
    {
        // An unrecognized propfind body element and an unrecognized report element must each end
        // as a 500 whose body names CardDavException.
        var propFind = await Send("PROPFIND", "/carddav", "<d:propfind xmlns:d=\"DAV:\"><d:unknown/></d:propfind>");
        var report = await Send("REPORT", Book, "<d:expand-property xmlns:d=\"DAV:\"/>");

        Assert.Equal(HttpStatusCode.InternalServerError, propFind.StatusCode);
        Assert.Contains("CardDavException", await propFind.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, report.StatusCode);
        Assert.Contains("CardDavException", await report.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Refusals arrive as a 500 with the exception message in the body.
    /// </summary>
    async Task AssertRefused(string method, string url, string body)
    {
        var response = await Send(method, url, body);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("not allowed", await response.Content.ReadAsStringAsync());
    }

    static AuthenticationHeaderValue Basic(string credentials)
    {
        // Builds the header value that the Basic handler decodes: base64 of UTF-8 "user:password".
        return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
    }

    static string Query(string filter)
    {
        return "<c:addressbook-query " + Namespaces + "><d:prop><d:getetag/><c:address-data/></d:prop>" + filter + "</c:addressbook-query>";
    }

    static string Sync(string token)
    {
        return "<d:sync-collection " + Namespaces + "><d:sync-token>" + token + "</d:sync-token><d:sync-level>1</d:sync-level><d:prop><d:getetag/></d:prop></d:sync-collection>";
    }

    static string[] Hrefs(XDocument doc)
    {
        // The href of each response, in document order.
        return doc.Descendants(D + "response").Select(x => x.Element(D + "href").Value).ToArray();
    }

    static XElement PropsWithStatus(XDocument doc, string status)
    {
        // Single throws unless exactly one propstat has a status containing the given code.
        return doc.Descendants(D + "propstat").Single(x => x.Element(D + "status").Value.Contains(status)).Element(D + "prop");
    }

    static XElement Ok(XDocument doc, XName name)
    {
        return PropsWithStatus(doc, "200").Element(name);
    }

    string CardPath(string card)
    {
        return Path.Combine(_dataPath, "alice", "contacts", card + ".vcf");
    }

    void WriteCard(string card, string lines)
    {
        // Wraps the lines in a VERSION 3.0 vCard with UID set to the card name and CRLF endings.
        // Reusing a name overwrites the file, which the change tests rely on.
        File.WriteAllText(CardPath(card), "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:" + card + "\r\n" + lines + "\r\nEND:VCARD\r\n");
    }

    Task<HttpResponseMessage> Send(string method, string url, string body, string depth = "0")
    {
        var request = new HttpRequestMessage(new HttpMethod(method), url);
        // Depth is sent on every request and is "0" unless given.
        request.Headers.Add("Depth", depth);
        if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/xml");
        }

        return _client.SendAsync(request);
    }

    async Task<XDocument> Multistatus(string method, string url, string body, string depth)
    {
        var response = await Send(method, url, body, depth);
        // MultiStatus is HTTP 207.
        Assert.Equal(HttpStatusCode.MultiStatus, response.StatusCode);
        return XDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    Task<XDocument> PropFind(string url, string depth, string props)
    {
        return Multistatus("PROPFIND", url, "<d:propfind " + Namespaces + "><d:prop>" + props + "</d:prop></d:propfind>", depth);
    }

    Task<XDocument> Report(string body)
    {
        // Every REPORT goes to alice's book with depth 1.
        return Multistatus("REPORT", Book, body, "1");
    }
}
