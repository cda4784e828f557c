namespace RssCafe.Core;

/// <summary>What the update server's reply says.</summary>
public enum UpdateReplyKind
{
    /// <summary>The reply could not be read.</summary>
    None,
    Error,
    UpToDate,
    OkUpdate,
}

/// <summary>One reply of the update server: its kind, the status word as sent, and the text after it.</summary>
public sealed record UpdateReply(UpdateReplyKind Kind, string Status, string Text)
{
    /// <summary>The installer's address from an UPDATE reply's "Download:" line, as sent (absolute or relative).</summary>
    public string? DownloadUrl { get; init; }
}

/// <summary>
/// The update server's wire format.
/// <para>Requests: <c>GET {base}/check?product={ProgId}&amp;version={VersionId}&amp;channel={stable|beta|alpha}&amp;lang={two-letter}</c>
/// asks whether there is a newer version; <c>GET {base}/changelog?</c> with the same query asks for the changelog. The channel is
/// alpha when alpha updates are on, else beta when beta updates are on, else stable.</para>
/// <para>Replies are text/plain UTF-8. The first line is a status word: <c>UPDATE</c> (a newer version exists),
/// <c>OK</c> (up to date; for the changelog request: the changelog follows), <c>ERROR</c> (the rest is the server's message);
/// anything else is unreadable. The lines after it are the text. In an UPDATE reply the first text line is the announcement
/// (e.g. "Versie 1.3.0 is beschikbaar.") and a line <c>Download: &lt;url&gt;</c> names the installer, absolute or relative to
/// {base}; it is taken out of the text.</para>
/// </summary>
public static class UpdateProtocol
{
    public static string CheckUrl(string baseUrl, string progId, string versionId, bool beta, bool alpha, string language) =>
        Build(baseUrl, "check", progId, versionId, beta, alpha, language);

    public static string ChangelogUrl(string baseUrl, string progId, string versionId, bool beta, bool alpha, string language) =>
        Build(baseUrl, "changelog", progId, versionId, beta, alpha, language);

    private static string Build(string baseUrl, string path, string progId, string versionId, bool beta, bool alpha, string language) =>
        baseUrl.TrimEnd('/') + "/" + path
        + "?product=" + Uri.EscapeDataString(progId)
        + "&version=" + Uri.EscapeDataString(versionId)
        + "&channel=" + (alpha ? "alpha" : beta ? "beta" : "stable")
        + "&lang=" + Uri.EscapeDataString(language);

    /// <summary>Reads a reply body; an unknown status word gives <see cref="UpdateReplyKind.None"/>.</summary>
    public static UpdateReply Parse(string body)
    {
        var lines = body.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        var status = lines[0].Trim();
        lines.RemoveAt(0);
        var kind = status switch
        {
            "UPDATE" => UpdateReplyKind.OkUpdate,
            "OK" => UpdateReplyKind.UpToDate,
            "ERROR" => UpdateReplyKind.Error,
            _ => UpdateReplyKind.None,
        };
        string? download = null;
        if (kind == UpdateReplyKind.OkUpdate)
        {
            var index = lines.FindIndex(l => l.TrimStart().StartsWith("Download:", StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                download = lines[index].Trim().Substring("Download:".Length).Trim();
                lines.RemoveAt(index);
            }
        }
        return new UpdateReply(kind, status, string.Join("\n", lines).Trim()) { DownloadUrl = download };
    }

    /// <summary>The first non-blank line of a text, trimmed; "" when there is none.</summary>
    public static string FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

    /// <summary>The installer's absolute address, a relative one resolved against the update base; null for anything that
    /// is not http or https.</summary>
    public static string? ResolveDownloadUrl(string baseUrl, string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
            return null;
        return Uri.TryCreate(baseUri, url.Trim(), out var uri) && UrlTools.IsHttpUrl(uri.AbsoluteUri) ? uri.AbsoluteUri : null;
    }

    /// <summary>The bare file name to save the installer as: the last part of the server's name, else of the address's
    /// path, else the fallback. Only a plain .exe file name is taken, so no path part or ".." gets through.</summary>
    public static string InstallerFileName(string url, string? serverFileName, string fallback)
    {
        string? fromUrl = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : null;
        return new[] { serverFileName?.Trim('"', ' '), fromUrl }
            .Select(n => n?.Replace('\\', '/').Split('/').Last().Trim())
            .FirstOrDefault(IsInstallerName) ?? fallback;
    }

    private static bool IsInstallerName(string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && name!.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) < 0
        && !name.Any(char.IsControl)
        && !name.StartsWith(".", StringComparison.Ordinal)
        && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the file's first two bytes are those of a Windows program ("MZ").</summary>
    public static bool LooksLikeExecutable(byte[] head) => head.Length >= 2 && head[0] == 'M' && head[1] == 'Z';
}
