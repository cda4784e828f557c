using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RssCafe.Core;

/// <summary>One item from a feed, read from the XML.</summary>
public sealed class ParsedItem
{
    /// <summary>Globally unique identifier (duplicate check).</summary>
    public string Guid { get; set; } = "";

    /// <summary>Title as plain text.</summary>
    public string Title { get; set; } = "";

    /// <summary>Link to the item, absolute.</summary>
    public string? Link { get; set; }

    /// <summary>Author as plain text.</summary>
    public string? Author { get; set; }

    /// <summary>Publication time, when given.</summary>
    public DateTime? PublishedUtc { get; set; }

    /// <summary>The item itself as HTML (content:encoded / content / description / summary).</summary>
    public string? ContentHtml { get; set; }

    /// <summary>An image associated with the item, if any (enclosure / media).</summary>
    public string? ImageUrl { get; set; }
}

/// <summary>The feed's own information (name and site) as well as its items.</summary>
public sealed class ParsedFeed
{
    /// <summary>Name as stated by the feed itself (falls back to the title).</summary>
    public string? Title { get; set; }

    /// <summary>Website as stated by the feed itself.</summary>
    public string? Link { get; set; }

    /// <summary>Optional description of the feed as plain text.</summary>
    public string? Description { get; set; }

    /// <summary>The feed's items, in order from the document (usually newest first).</summary>
    public List<ParsedItem> Items { get; } = new();
}

/// <summary>The document is not a feed at all (rather an error page, HTML or garbled).</summary>
public sealed class FeedParseException : Exception
{
    /// <summary>Creates an exception with a readable message.</summary>
    public FeedParseException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Reads RSS 2.0 (with <c>encoding="ISO-8859-1"</c> and old date forms), RSS 1.0/RDF and
/// Atom 1.0 feeds — tolerating the sloppy ones too.
/// Pure XML handling: no network traffic, no filesystem access. In case of invalid XML it throws
/// <see cref="FeedParseException"/>.
/// </summary>
public static class FeedParser
{
    /// <summary>Atom 1.0 namespace.</summary>
    private const string AtomNs = "http://www.w3.org/2005/Atom";

    /// <summary>Media RSS namespace (thumbnails, media content).</summary>
    private const string MediaNs = "http://search.yahoo.com/mrss/";

    /// <summary>"content:encoded" namespace.</summary>
    private const string ContentNs = "http://purl.org/rss/1.0/modules/content/";

    /// <summary>Dublin Core namespace (dc:creator, dc:date).</summary>
    private const string DcNs = "http://purl.org/dc/elements/1.1/";

    // Matches an <img> tag and carries the src attribute — also lowercase/uppercase mixed.
    private static readonly Regex ImgSrc = new(@"<img\b[^>]*?\bsrc\s*=\s*[""']([^""']+)[""']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Tags used in HTML-to-text.
    private static readonly Regex Tags = new(@"<[^>]+>", RegexOptions.Compiled);
    /// <summary>
    /// Collapses any run of whitespace, including newlines and tabs, into a single space in
    /// PlainText.
    /// </summary>
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    // The XML declaration at the start of a document, with any white space before it.
    private static readonly Regex Declaration = new(@"^\s*<\?xml\b[^>]*\?>", RegexOptions.Compiled);

    /// <summary>
    /// RFC 822 allows text notations for time zones ("GMT", "EST", "PDT", …); .NET reads them only
    /// sometimes. Here they get the matching figure — otherwise the item is left dateless.
    /// </summary>
    private static readonly Dictionary<string, string> ZoneNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UT"] = "+0000", ["UTC"] = "+0000", ["GMT"] = "+0000", ["Z"] = "+0000",
        ["EST"] = "-0500", ["EDT"] = "-0400",
        ["CST"] = "-0600", ["CDT"] = "-0500",
        ["MST"] = "-0700", ["MDT"] = "-0600",
        ["PST"] = "-0800", ["PDT"] = "-0700",
        ["CET"] = "+0100", ["CEST"] = "+0200",
        ["BST"] = "+0100", ["MET"] = "+0100", ["MEST"] = "+0200",
    };

    /// <summary>
    /// Reads a feed from a string (encoding is already decoded). The <paramref name="baseUri"/> is the
    /// address the feed was asked at — relative links (common in sloppy feeds) are made absolute
    /// against it.
    /// </summary>
    public static ParsedFeed Parse(string xml, Uri? baseUri = null)
    {
        // Encoded as UTF-8 so the string path shares the byte path; the declaration is dropped,
        // since an encoding it names would make XmlReader misread non-ASCII text.
        return Parse(Encoding.UTF8.GetBytes(Declaration.Replace(xml, "")), baseUri);
    }

    /// <summary>
    /// Reads a feed from raw bytes — XML detects its encoding itself (declaration, BOM), therefore
    /// <c>ISO-8859-1</c> feeds come out as Unicode correctly.
    /// </summary>
    public static ParsedFeed Parse(byte[] data, Uri? baseUri = null)
    {
        var doc = Load(data);
        // Turns a missing root into the parser's own exception, so callers handle only
        // FeedParseException.
        var root = doc.Root ?? throw new FeedParseException("Leeg document.");
        // The root name is matched case-insensitively and without its namespace, so "rdf:RDF" and
        // "RSS" are both recognized.
        return root.Name.LocalName.ToLowerInvariant() switch
        {
            "rss" => ParseRss(root, baseUri),
            "rdf" => ParseRdf(root, baseUri),          // RSS 1.0
            "feed" => ParseAtom(root, baseUri),
            _ => throw new FeedParseException(
                "Dit is geen RSS- of Atom-feed (hoofdelement: " + root.Name.LocalName + ")."),
        };
    }

    /// <summary>
    /// Loads the document — tolerantly: a BOM and leading whitespace do not hurt, but garbage ends in
    /// <see cref="FeedParseException"/> instead of an XML error.
    /// </summary>
    private static XDocument Load(byte[] data)
    {
        // XmlReader does not accept whitespace before the declaration — skip it.
        int start = 0;
        // Only ASCII space, CR, LF and tab are skipped. A BOM comes before them, so BOM followed
        // by whitespace is not skipped.
        while (start < data.Length && (data[start] == ' ' || data[start] == '\r'
            || data[start] == '\n' || data[start] == '\t'))
            start++;

        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,        // no external entities, never
                CheckCharacters = false,   // a stray noncharacter should not kill the whole feed
            };
            // Wraps the original array from the first non-whitespace byte without copying it.
            using var ms = new MemoryStream(data, start, data.Length - start);
            using var reader = XmlReader.Create(ms, settings);
            return XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            // XmlException becomes FeedParseException; other exceptions pass through unchanged.
            throw new FeedParseException("De feed is geen geldige XML: " + ex.Message, ex);
        }
    }

    /// <summary>RSS 2.0: the channel element with its items.</summary>
    private static ParsedFeed ParseRss(XElement rss, Uri? baseUri)
    {
        // Only the first channel is read; any further channel elements are ignored.
        var channel = rss.Elements().FirstOrDefault(e => IsName(e, "channel"))
            ?? throw new FeedParseException("De RSS-feed bevat geen channel.");

        var feed = new ParsedFeed
        {
            Title = PlainText(ChildText(channel, "title")),
            // channel/link in RSS 2.0 is often RELATIVE ("/"), so it goes through UrlTools.Resolve — otherwise it stores trash.
            Link = UrlTools.Resolve(ChildText(channel, "link"), baseUri),
            Description = PlainText(ChildText(channel, "description")),
        };
        foreach (var item in channel.Elements().Where(e => IsName(e, "item")))
            feed.Items.Add(ParseRssItem(item, baseUri));
        return feed;
    }

    /// <summary>RSS 1.0 / RDF: sibling item elements at the root.</summary>
    private static ParsedFeed ParseRdf(XElement rdf, Uri? baseUri)
    {
        var feed = new ParsedFeed();

        // Feed description: the channel element.
        var channel = rdf.Elements().FirstOrDefault(e => IsName(e, "channel"));
        // RDF feeds without a channel still yield their items, with title, link and description
        // left null.
        if (channel != null)
        {
            feed.Title = PlainText(ChildText(channel, "title"));
            feed.Link = UrlTools.Resolve(ChildText(channel, "link"), baseUri);
            feed.Description = PlainText(ChildText(channel, "description"));
        }

        // In RSS 1.0 the items are siblings of channel under the root, not children of it.
        foreach (var item in rdf.Elements().Where(e => IsName(e, "item")))
            feed.Items.Add(ParseRssItem(item, baseUri));
        return feed;
    }

    /// <summary>One item in RSS 1.0 or RSS 2.0.</summary>
    private static ParsedItem ParseRssItem(XElement item, Uri? baseUri)
    {
        // The link must be a plain (or RSS 1.0) element, so that atom:link is not taken for it.
        string? title = PlainText(ChildText(item, "title")) ?? "";
        // origLink is tried only when no plain link is present. Either is made absolute against
        // the feed address.
        string? link = UrlTools.Resolve(ChildText(item, "link", null, true) ?? ChildText(item, "origLink"), baseUri);
        string? guid = ChildText(item, "guid");
        // content:encoded is preferred because description is often just a short summary.
        string? content = ChildText(item, "encoded", ContentNs) ?? ChildText(item, "description");
        string? author = PlainText(ChildText(item, "creator", DcNs) ?? ChildText(item, "author"));
        DateTime? published = ParseDate(ChildText(item, "pubDate") ?? ChildText(item, "date", DcNs)
            ?? ChildText(item, "updated"));
        // Explicit media from enclosure or Media RSS comes before the first img tag found in the
        // content.
        string? imageUrl = FindImage(item, baseUri) ?? FirstImageIn(content, baseUri);

        return new ParsedItem
        {
            Guid = MakeGuid(guid, link, title, published),
            Title = title,
            Link = link,
            Author = author,
            PublishedUtc = published,
            ContentHtml = content,
            ImageUrl = imageUrl,
        };
    }

    /// <summary>Atom 1.0.</summary>
    private static ParsedFeed ParseAtom(XElement feedEl, Uri? baseUri)
    {
        var feed = new ParsedFeed
        {
            Title = PlainText(AtomText(feedEl, "title")),
            Description = PlainText(AtomText(feedEl, "subtitle")),
            Link = UrlTools.Resolve(AtomLink(feedEl, baseUri), baseUri),
        };

        // Only direct children called entry count; namespace and case are ignored.
        foreach (var entry in feedEl.Elements().Where(e => IsName(e, "entry")))
        {
            string? title = PlainText(AtomText(entry, "title")) ?? "";
            string? link = UrlTools.Resolve(AtomLink(entry, baseUri), baseUri);
            string? id = ChildText(entry, "id");
            // Atom content is preferred over summary, mirroring content:encoded over description
            // in RSS.
            string? content = AtomText(entry, "content") ?? AtomText(entry, "summary");
            string? author = null;
            var authorEl = entry.Elements().FirstOrDefault(e => IsName(e, "author"));
            // Only author/name is used; an author element without a name gives a null Author.
            if (authorEl != null) author = PlainText(ChildText(authorEl, "name"));
            DateTime? published = ParseDate(ChildText(entry, "published")
                ?? ChildText(entry, "updated"));
            string? imageUrl = FindImage(entry, baseUri) ?? FirstImageIn(content, baseUri);

            feed.Items.Add(new ParsedItem
            {
                Guid = MakeGuid(id, link, title, published),
                Title = title,
                Link = link,
                Author = author,
                PublishedUtc = published,
                ContentHtml = content,
                ImageUrl = imageUrl,
            });
        }
        return feed;
    }

    /// <summary>
    /// Atom 1.0 link element. There can be several; the "alternate" one (or the first without a rel)
    /// is the right one.
    /// </summary>
    private static string? AtomLink(XElement el, Uri? baseUri)
    {
        var links = el.Elements().Where(e => IsName(e, "link")).ToList();
        // rel="alternate" wins; otherwise the first link without rel, which Atom treats as
        // alternate.
        var link = links.FirstOrDefault(l =>
                       string.Equals((string?)l.Attribute("rel"), "alternate",
                           StringComparison.OrdinalIgnoreCase))
                   ?? links.FirstOrDefault(l => l.Attribute("rel") == null);
        // Returned unresolved; every caller passes the result to UrlTools.Resolve.
        return (string?)link?.Attribute("href");
    }

    /// <summary>
    /// Atom <c>title</c>/<c>content</c>/<c>subtitle</c>/<c>summary</c> may be type="html" or
    /// "xhtml" — then the inner markup is the content, not text.
    /// </summary>
    private static string? AtomText(XElement el, string name)
    {
        var child = el.Elements().FirstOrDefault(e => IsName(e, name));
        if (child == null) return null;
        // A missing type counts as "text", following the Atom default.
        string type = ((string?)child.Attribute("type") ?? "text").ToLowerInvariant();
        if (type == "xhtml")
            return string.Concat(child.Nodes().Select(n => n.ToString()));
        // text/html: XElement.Value delivers the entities unescaped — that IS the markup text.
        return child.Value is { Length: > 0 } v ? v : null;
    }

    /// <summary>True when the element is named <paramref name="localName"/> (namespace ignored).</summary>
    private static bool IsName(XElement e, string localName)
        => e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Text of the first child element with the given name.
    /// With <paramref name="ns"/>=null any namespace (or none) matches,
    /// with <paramref name="noNamespaceOnly"/>=true the element must have NO namespace at all
    /// (so that <c>title</c> does not catch <c>itunes:title</c> or <c>media:title</c>).
    /// RDF, however, lives in the http://…/rss/1.0/ namespace, so that is exempt.
    /// Strings with whitespace removed, or null when absent.
    /// </summary>
    private static string? ChildText(XElement parent, string localName, string? ns = null,
        bool noNamespaceOnly = false)
    {
        foreach (var child in parent.Elements())
        {
            // Name comparison ignores case and namespace; the ns and noNamespaceOnly checks below
            // narrow it further.
            if (!IsName(child, localName)) continue;
            if (ns != null && child.Name.NamespaceName != ns) continue;
            // Elements in the RSS 1.0 namespace pass, so RDF items still find their own title and
            // link.
            if (noNamespaceOnly && child.Name.NamespaceName.Length > 0
                                && child.Name.NamespaceName != "http://purl.org/rss/1.0/") continue;
            string? value = child.Value?.Trim();
            // Empty or whitespace-only matches are skipped, so a later element with the same name
            // can still supply the value.
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }

    /// <summary>
    /// Makes "plain text" out of a title or an author: HTML tags and character references out, spaces
    /// normalized. Null if nothing text remains.
    /// </summary>
    private static string? PlainText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        string s = value;
        // Tags are replaced with a space, not removed, so "a<br>b" becomes "a b" and not "ab".
        if (s.Contains('<'))
            s = Tags.Replace(s, " ");
        // Decoding comes after tag removal, so escaped "&lt;b&gt;" ends up as literal text instead
        // of being stripped as a tag.
        if (s.Contains('&'))
            s = WebUtility.HtmlDecode(s);
        s = Spaces.Replace(s, " ").Trim();
        return s.Length > 0 ? s : null;
    }

    /// <summary>
    /// Looks for an image reference on an item: an image enclosure, a Media RSS
    /// (thumbnail/content/group) or an Atom enclosure link. The URL is made absolute against the base
    /// address — feeds frequently state image paths relatively.
    /// </summary>
    private static string? FindImage(XElement item, Uri? baseUri)
    {
        foreach (var child in item.Elements())
        {
            // Lowercased so "Enclosure" or "Thumbnail" match, though the namespace checks stay
            // exact.
            string name = child.Name.LocalName.ToLowerInvariant();
            string ns = child.Name.NamespaceName;

            // Enclosure (RSS 2.0): only counts as an image when the type says so,
            // or — lacking a type — the URL ends in an image extension.
            if (name == "enclosure" && ns == "")
            {
                string? type = (string?)child.Attribute("type");
                string? url = (string?)child.Attribute("url");
                // An enclosure without a url is skipped, so a later child can still supply the
                // image.
                if (string.IsNullOrEmpty(url)) continue;
                if (IsImageType(type) || LooksLikeImage(url))
                    return UrlTools.Resolve(url, baseUri);
                continue;
            }

            // Atom 1.0: link rel="enclosure" with an image type.
            if (name == "link" && ns == AtomNs
                && string.Equals((string?)child.Attribute("rel"), "enclosure",
                    StringComparison.OrdinalIgnoreCase))
            {
                string? type = (string?)child.Attribute("type");
                string? url = (string?)child.Attribute("href");
                if (string.IsNullOrEmpty(url)) continue;
                if (IsImageType(type) || LooksLikeImage(url))
                    return UrlTools.Resolve(url, baseUri);
                continue;
            }

            // Media RSS: thumbnail (always an image), content with an image type or with the image
            // medium or with an image URL. The media:title we keep out: group has a media:title as well.
            if (ns == MediaNs)
            {
                // A thumbnail always counts as an image; content needs a type, medium or extension
                // to say so.
                if (name == "thumbnail" || name == "content")
                {
                    string? url = (string?)child.Attribute("url");
                    string? type = (string?)child.Attribute("type");
                    string? medium = (string?)child.Attribute("medium");
                    bool isImage = name == "thumbnail" || IsImageType(type)
                        || string.Equals(medium, "image", StringComparison.OrdinalIgnoreCase)
                        || LooksLikeImage(url);
                    if (!string.IsNullOrEmpty(url) && isImage)
                        return UrlTools.Resolve(url, baseUri);
                }
                else if (name == "group") // media:group — descend into its media resources
                {
                    // Recursion handles media:group; non-media children of the group are ignored
                    // by the same checks.
                    var nested = FindImage(child, baseUri);
                    if (nested != null) return nested;
                }
            }
        }
        return null;
    }

    /// <summary>True for the image MIME types (image/jpeg, image/png, image/gif, image/webp, …).</summary>
    private static bool IsImageType(string? type)
        => type != null && type.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the URL clearly points at an image (ignoring a query string and anchor).</summary>
    private static bool LooksLikeImage(string? url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        // Query and fragment are cut off first, so "a.jpg?w=200" still counts as an image.
        int cut = url.IndexOfAny(new[] { '?', '#' });
        string path = cut >= 0 ? url[..cut] : url;
        return path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first image within HTML content: an <c>&lt;img src="…"&gt;</c> tag. The URL is made
    /// absolute and HTML entities decoded. Null without a tag.
    /// </summary>
    private static string? FirstImageIn(string? html, Uri? baseUri)
    {
        if (string.IsNullOrEmpty(html)) return null;
        var match = ImgSrc.Match(html);
        if (!match.Success) return null;
        // Entities are decoded because an src inside HTML may contain "&amp;" between query
        // parameters.
        string src = WebUtility.HtmlDecode(match.Groups[1].Value);
        return UrlTools.Resolve(src, baseUri);
    }

    /// <summary>
    /// Guid for the duplicate check. Normally present in the feed (id/guid); otherwise a stable
    /// substitute from link and title, or at worst a hash over title and time.
    /// </summary>
    private static string MakeGuid(string? guid, string? link, string title, DateTime? published)
    {
        // A feed-supplied id always wins, even when the link changes later.
        if (!string.IsNullOrWhiteSpace(guid)) return guid.Trim();
        // The link is used as-is, so the same link from two different feeds gives the same guid.
        if (!string.IsNullOrWhiteSpace(link)) return link;
        // Round-trip "o" format with invariant culture keeps the hash the same across machines; a
        // missing date leaves only title and "|".
        string basis = title + "|" + (published?.ToString("o", CultureInfo.InvariantCulture) ?? "");
        // SHA-1 serves only as a stable fingerprint; the result looks like "hash:" followed by 40
        // hex digits.
        byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(basis));
        return "hash:" + Convert.ToHexString(hash);
    }

    /// <summary>
    /// Reads a date as feeds produce it: RFC 822 ("Wed, 16 Jul 2025 09:00:00 GMT"), including sloppy
    /// time zone notations and missing/twisted weekdays, and ISO 8601/W3CDTF. At the end without an
    /// offset "assume universal" applies — never local time. Null when nothing is readable.
    /// </summary>
    public static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        string s = text.Trim();

        // Named time zone at the end ("... 09:00:00 GMT") → swap in numeric notation.
        int lastSpace = s.LastIndexOf(' ');
        // Only a zone name after the last space is swapped, for example "09:00:00 PDT" becomes
        // "09:00:00 -0700".
        if (lastSpace > 0 && ZoneNames.TryGetValue(s[(lastSpace + 1)..], out var numeric))
            s = s[..lastSpace] + " " + numeric;

        // AssumeUniversal treats a time without an offset as UTC; AdjustToUniversal converts
        // offset times to UTC.
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result))
        {
            // SpecifyKind makes sure callers always get Kind Utc.
            return DateTime.SpecifyKind(result, DateTimeKind.Utc);
        }

        // Missing/wrong weekday → try once more without the head up to the first comma.
        int comma = s.IndexOf(',');
        // Retried only when a comma sits within the first 12 characters, so only a weekday-like
        // prefix is dropped: "Thu, 16 Jul 2025 …" is retried as "16 Jul 2025 …".
        if (comma > 0 && comma < 12 && DateTime.TryParse(s[(comma + 1)..].Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result))
        {
            return DateTime.SpecifyKind(result, DateTimeKind.Utc);
        }
        return null;
    }
}
