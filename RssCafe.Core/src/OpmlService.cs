using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RssCafe.Core;

/// <summary>One outline of an OPML file: a feed (it has an <see cref="XmlUrl"/>) or a folder holding more outlines.</summary>
public sealed class OpmlEntry
{
    public string Title { get; set; } = "";
    public string? XmlUrl { get; set; }
    public string? HtmlUrl { get; set; }
    public string? Description { get; set; }
    public List<OpmlEntry> Children { get; } = [];
    public bool IsFolder => XmlUrl == null;
}

/// <summary>What an import did; results of several files add up with <see cref="Add"/>.</summary>
public sealed class OpmlImportResult
{
    public int FeedsAdded { get; set; }
    public int FoldersAdded { get; set; }

    /// <summary>Feeds left out because their address was already subscribed.</summary>
    public int FeedsSkipped { get; set; }

    public void Add(OpmlImportResult other)
    {
        FeedsAdded += other.FeedsAdded;
        FoldersAdded += other.FoldersAdded;
        FeedsSkipped += other.FeedsSkipped;
    }
}

/// <summary>The file is not a readable OPML document.</summary>
public sealed class OpmlException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Reads, imports and writes OPML 1.0/2.0 subscription lists.</summary>
public static class OpmlService
{
    /// <summary>The outlines in the file's body, nested as in the file. Throws <see cref="OpmlException"/> on bad XML,
    /// a root other than &lt;opml&gt;, or a missing &lt;body&gt;.</summary>
    public static List<OpmlEntry> Parse(Stream stream)
    {
        XDocument doc;
        try
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using var reader = XmlReader.Create(stream, settings);
            doc = XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            throw new OpmlException("Geen geldig XML-bestand: " + ex.Message, ex);
        }

        var root = doc.Root;
        if (root == null || !root.Name.LocalName.Equals("opml", StringComparison.OrdinalIgnoreCase))
            throw new OpmlException("Dit is geen OPML-bestand (het begint niet met <opml>).");
        var body = root.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("body", StringComparison.OrdinalIgnoreCase))
            ?? throw new OpmlException("Het OPML-bestand heeft geen <body>.");
        return ReadOutlines(body);
    }

    private static List<OpmlEntry> ReadOutlines(XElement parent) =>
        parent.Elements().Where(e => e.Name.LocalName.Equals("outline", StringComparison.OrdinalIgnoreCase)).Select(e =>
        {
            var xmlUrl = Attr(e, "xmlUrl");
            var entry = new OpmlEntry
            {
                XmlUrl = xmlUrl,
                Title = Attr(e, "title") ?? Attr(e, "text") ?? xmlUrl ?? "",
                HtmlUrl = Attr(e, "htmlUrl"),
                Description = Attr(e, "description"),
            };
            if (xmlUrl == null) entry.Children.AddRange(ReadOutlines(e));
            return entry;
        }).ToList();

    /// <summary>An attribute's trimmed value, matched without regard to case (exporters differ: xmlUrl, xmlurl, xmlURL); null when blank.</summary>
    private static string? Attr(XElement e, string name)
    {
        var value = e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>Adds the entries to the store, nested as given. A folder with the same name under the same parent is reused;
    /// a nameless folder's contents go to its parent. Feeds whose address is already subscribed, or came earlier in
    /// this run, are skipped.</summary>
    public static OpmlImportResult Import(IFeedStore store, IReadOnlyList<OpmlEntry> entries)
    {
        var nodes = store.GetNodes();
        var known = new HashSet<string>(nodes.Where(n => n.IsFeed).Select(n => UrlTools.NormalizeFeedUrl(n.XmlUrl)));
        var folders = nodes.Where(n => n.IsFolder).GroupBy(n => (n.ParentId, n.Title.ToLowerInvariant()))
            .ToDictionary(g => g.Key, g => g.First().Id);
        var result = new OpmlImportResult();

        void AddAll(IEnumerable<OpmlEntry> list, int? parentId)
        {
            foreach (var entry in list)
            {
                if (entry.IsFolder)
                {
                    if (entry.Title.Length == 0) { AddAll(entry.Children, parentId); continue; }
                    var key = (parentId, entry.Title.ToLowerInvariant());
                    if (!folders.TryGetValue(key, out var folderId))
                    {
                        folderId = store.AddFolder(parentId, entry.Title).Id;
                        folders[key] = folderId;
                        result.FoldersAdded++;
                    }
                    AddAll(entry.Children, folderId);
                }
                else if (!known.Add(UrlTools.NormalizeFeedUrl(entry.XmlUrl)))
                    result.FeedsSkipped++;
                else
                {
                    store.AddFeed(parentId, entry.Title, entry.XmlUrl!, entry.HtmlUrl, entry.Description, null);
                    result.FeedsAdded++;
                }
            }
        }

        AddAll(entries, null);
        return result;
    }

    /// <summary>Writes the folders and feeds as OPML 2.0, folders nesting their feeds, in tree order. Smart folders are
    /// left out; a node whose parent is not among the folders goes to the top level. The stream is left open.</summary>
    public static void Export(IReadOnlyList<Node> nodes, Stream stream, string title)
    {
        var kept = nodes.Where(n => n.IsFeed || n.IsFolder).ToList();
        var folderIds = new HashSet<int>(kept.Where(n => n.IsFolder).Select(n => n.Id));
        var children = kept.OrderBy(n => n.SortOrder).ThenBy(n => n.Id)
            .ToLookup(n => n.ParentId is int p && folderIds.Contains(p) ? p : (int?)null);

        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
        using var w = XmlWriter.Create(stream, settings);
        w.WriteStartDocument();
        w.WriteStartElement("opml");
        w.WriteAttributeString("version", "2.0");
        w.WriteStartElement("head");
        w.WriteElementString("title", title);
        w.WriteElementString("dateCreated", DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture));
        w.WriteEndElement();
        w.WriteStartElement("body");

        void Write(int? parentId)
        {
            foreach (var n in children[parentId])
            {
                w.WriteStartElement("outline");
                w.WriteAttributeString("text", n.Title);
                w.WriteAttributeString("title", n.Title);
                if (n.IsFeed)
                {
                    w.WriteAttributeString("type", "rss");
                    w.WriteAttributeString("xmlUrl", n.XmlUrl ?? "");
                    if (!string.IsNullOrEmpty(n.HtmlUrl)) w.WriteAttributeString("htmlUrl", n.HtmlUrl);
                    if (!string.IsNullOrEmpty(n.Description)) w.WriteAttributeString("description", n.Description);
                }
                else Write(n.Id);
                w.WriteEndElement();
            }
        }

        Write(null);
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndDocument();
    }
}
