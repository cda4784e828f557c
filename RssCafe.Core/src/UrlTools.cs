using System.Diagnostics.CodeAnalysis;

namespace RssCafe.Core;

/// <summary>Small rules for web addresses.</summary>
public static class UrlTools
{
    /// <summary>Makes a relative address absolute against <paramref name="baseUri"/>; null or blank gives null.
    /// An address that can't be made absolute is returned trimmed, as it was.</summary>
    public static string? Resolve(string? url, Uri? baseUri)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        url = url!.Trim();
        // "//host/path" has no scheme of its own: it takes the base's, or http.
        if (url.StartsWith("//", StringComparison.Ordinal))
            return (baseUri?.Scheme ?? "http") + ":" + url;
        if (Uri.TryCreate(url, UriKind.Absolute, out var abs) && abs.Scheme != "file") return abs.ToString();
        if (baseUri != null && Uri.TryCreate(baseUri, url, out var rel)) return rel.ToString();
        return url;
    }

    /// <summary>The form in which two addresses of one feed compare equal: trimmed, a scheme added
    /// where missing, scheme and host in lower case, no fragment, no trailing slash.</summary>
    public static string NormalizeFeedUrl(string? url)
    {
        var text = (url ?? "").Trim();
        if (text.Length == 0) return "";
        text = WithScheme(text);
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return text.ToLowerInvariant();
        var port = uri.IsDefaultPort ? "" : ":" + uri.Port;
        var path = uri.GetComponents(UriComponents.PathAndQuery, UriFormat.UriEscaped).TrimEnd('/');
        return uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() + port + path;
    }

    /// <summary>The address with "http://" put before it when it names no scheme.</summary>
    public static string WithScheme(string url) => url.Contains("://") ? url : "http://" + url;

    /// <summary>True for an absolute http or https address.</summary>
    public static bool IsHttpUrl([NotNullWhen(true)] string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
