/*
 * Talks to the update server: a version check, a changelog request and an installer download, all
 * through one shared HttpClient. Check and changelog both go through FetchAsync, which streams at
 * most 1 MiB, decodes the text and parses it. Every failure there becomes an UpdateOutcome with
 * Failed set and a localized message. Only the caller's own cancellation still escapes as an
 * exception. DownloadAsync instead throws UpdateException on failure. It writes the installer into
 * a temp folder it empties first, and it checks the saved file's first bytes before returning its
 * path.
 */
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using RssCafe.Core;

namespace RssCafe;

/// <summary>
/// One reason a check or a download did not happen.
/// </summary>
internal sealed class UpdateException(string message) : Exception(message);

/// <summary>
/// What one check found: the server's reply, or a failure with its message.
/// </summary>
internal sealed class UpdateOutcome
{
    /// <summary>
    /// Defaults to kind None, the same kind FetchAsync treats as an unparseable reply.
    /// </summary>
    public UpdateReply Reply { get; init; } = new(UpdateReplyKind.None, "ERROR", "");

    public bool Failed { get; init; }
}

/// <summary>
/// The update server's check and changelog requests, and the installer download.
/// </summary>
internal static class UpdateClient
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes: a reply of exactly that size is accepted, and one byte
    /// more is rejected.
    /// </summary>
    private const int MaxReplyBytes = 1 << 20;

    /// <summary>
    /// One static client for every request of the process, so its 30-second timeout and User-Agent
    /// apply to check, changelog and download alike.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        HttpClient client = new()
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("RSSCafe/" + AppInfo.Version);
        return client;
    }

    /// <summary>
    /// The UI culture's two-letter code is passed to the server, so replies can come back in the
    /// app's language.
    /// </summary>
    private static string Language => Loc.Culture.TwoLetterISOLanguageName;

    public static Task<UpdateOutcome> CheckAsync(
        AppSettings settings,
        CancellationToken ct) =>
        FetchAsync(
            UpdateProtocol.CheckUrl(
                AppInfo.UpdateBaseUrl,
                AppInfo.ProgId,
                AppInfo.VersionId,
                settings.UpdateBeta,
                settings.UpdateAlpha,
                Language),
            ct);

    public static Task<UpdateOutcome> ChangelogAsync(
        AppSettings settings,
        CancellationToken ct) =>
        FetchAsync(
            UpdateProtocol.ChangelogUrl(
                AppInfo.UpdateBaseUrl,
                AppInfo.ProgId,
                AppInfo.VersionId,
                settings.UpdateBeta,
                settings.UpdateAlpha,
                Language),
            ct);

    /// <summary>
    /// The message travels in the reply itself, so callers can show Reply's text for success and
    /// failure alike.
    /// </summary>
    private static UpdateOutcome Fail(string message) =>
        new() { Failed = true, Reply = new UpdateReply(UpdateReplyKind.Error, "ERROR", message) };

    /// <summary>
    /// What went wrong, named for the person who can do something about
    /// it. A certificate error is not a network error.
    /// </summary>
    private static string ErrorFor(Exception ex)
    {
        // Walks the whole InnerException chain, because HttpClient may wrap the
        // AuthenticationException one or more levels deep.
        for (Exception? walk = ex; walk is not null; walk = walk.InnerException)
        {
            if (walk is AuthenticationException)
            {
                return Loc.T("Update.ErrTls");
            }
        }
        return Loc.T("Update.ErrConnection");
    }

    /// <summary>
    /// Headers-read mode returns before the body arrives, so ReadLimitedAsync can stop a huge body
    /// instead of HttpClient buffering all of it.
    /// </summary>
    private static async Task<UpdateOutcome> FetchAsync(string url, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                ct);
            if (!response.IsSuccessStatusCode)
            {
                return Fail(Loc.T("Update.ErrHttp", (int)response.StatusCode));
            }

            byte[] body = await ReadLimitedAsync(response, ct);
            UpdateReply reply = UpdateProtocol.Parse(
                Decode(body, response.Content.Headers.ContentType?.CharSet));
            return reply.Kind == UpdateReplyKind.None
                ? Fail(Loc.T("Update.ErrBadReply"))
                : new UpdateOutcome { Reply = reply };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException)
        {
            return Fail(Loc.T("Update.ErrTimeout"));
        }
        catch (HttpRequestException ex)
        {
            return Fail(ErrorFor(ex));
        }
        catch (IOException ex)
        {
            return Fail(ErrorFor(ex));
        }
        catch (UpdateException ex)
        {
            return Fail(ex.Message);
        }
    }

    private static async Task<byte[]> ReadLimitedAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        using Stream input = await response.Content.ReadAsStreamAsync(ct);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[16 * 1024];
        int read;
        // The limit is checked after each write, so reading stops at the first chunk that pushes
        // the total past 1 MiB. At most one 16 KiB chunk too many is ever held.
        while ((read = await input.ReadAsync(chunk, ct)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxReplyBytes)
            {
                throw new UpdateException(Loc.T("Update.ErrBadReply"));
            }
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// The charset the server named, when it named a known one; otherwise
    /// UTF-8, or Latin-1 when the bytes are not valid UTF-8.
    /// </summary>
    private static string Decode(byte[] data, string? charset)
    {
        // Content-Type allows a quoted charset such as "utf-8" with the quotes, hence the Trim.
        if (!string.IsNullOrWhiteSpace(charset))
        {
            try
            {
                // GetEncoding throws ArgumentException for a name it does not know, which is
                // caught below.
                return Encoding.GetEncoding(charset.Trim('"')).GetString(data);
            }
            catch (ArgumentException)
            {
                // An unknown label: fall through to the guess.
            }
        }

        try
        {
            // The second argument turns invalid bytes into a DecoderFallbackException instead of
            // silently replacing them, so the Latin-1 fallback can be taken.
            return new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this last step always succeeds.
            return Encoding.Latin1.GetString(data);
        }
    }

    /// <summary>
    /// Fetches the installer the server's reply named into the person's
    /// own temporary folder, reporting 0 to 100 as it goes.
    /// </summary>
    public static async Task<string> DownloadAsync(
        string url,
        IProgress<int> progress,
        CancellationToken ct)
    {
        // The URL is downloaded only after ResolveDownloadUrl has accepted it against the update
        // base URL; a null result stops the download before any file is touched.
        string safe = UpdateProtocol.ResolveDownloadUrl(AppInfo.UpdateBaseUrl, url)
            ?? throw new UpdateException(Loc.T("Update.ErrBadLink"));

        string dir = Path.Combine(Path.GetTempPath(), "RSSCafe-update");
        try
        {
            // Deleting and recreating the folder leaves only this download's file in it, with
            // nothing left over from an earlier attempt.
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException(Loc.T("Update.ErrDownload", ex.Message));
        }

        try
        {
            using HttpResponseMessage response = await Http.GetAsync(
                safe,
                HttpCompletionOption.ResponseHeadersRead,
                ct);
            if (!response.IsSuccessStatusCode)
            {
                throw new UpdateException(Loc.T("Update.ErrHttp", (int)response.StatusCode));
            }

            string? type = response.Content.Headers.ContentType?.MediaType;
            // A text/ type usually means an error or HTML page served instead of a file. A missing
            // type is let through to the byte check below.
            if (type is not null && type.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateException(Loc.T("Update.ErrNotExe"));
            }

            // FileNameStar (the RFC 6266 encoded form) wins over the plain FileName. Failing both,
            // InstallerFileName gets the fixed default.
            string? named = response.Content.Headers.ContentDisposition?.FileNameStar
                ?? response.Content.Headers.ContentDisposition?.FileName;
            string path = Path.Combine(
                dir,
                UpdateProtocol.InstallerFileName(safe, named, "RSSCafe-Setup.exe"));
            // Zero means the length is unknown; then no percentages are reported while reading,
            // only the final 100.
            long total = response.Content.Headers.ContentLength ?? 0;

            using (Stream input = await response.Content.ReadAsStreamAsync(ct))
            using (FileStream output = File.Create(path))
            {
                byte[] chunk = new byte[64 * 1024];
                long done = 0;
                int last = -1;
                int read;
                while ((read = await input.ReadAsync(chunk, ct)) > 0)
                {
                    await output.WriteAsync(chunk.AsMemory(0, read), ct);
                    done += read;
                    if (total > 0)
                    {
                        // Example: total 10,000,000 and done 65,536 gives 0; reports happen only
                        // when the whole percent changes, so at most 101 of them. Min caps the
                        // value if the server sends more than it declared.
                        int percent = (int)Math.Min(100, done * 100 / total);
                        if (percent != last)
                        {
                            last = percent;
                            progress.Report(percent);
                        }
                    }
                }
            }

            // The server's type header is not to be trusted; the file's own
            // first two bytes are.
            byte[] head = new byte[2];
            using (FileStream check = File.OpenRead(path))
            {
                if (await check.ReadAsync(head, ct) < 2 || !UpdateProtocol.LooksLikeExecutable(head))
                {
                    // The reading handle is closed before the delete, since an open handle can
                    // block deleting the file.
                    check.Close();
                    TryDelete(path);
                    throw new UpdateException(Loc.T("Update.ErrNotExe"));
                }
            }

            // Always reported last, which also covers downloads without a Content-Length.
            progress.Report(100);
            return path;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException)
        {
            throw new UpdateException(Loc.T("Update.ErrTimeout"));
        }
        catch (HttpRequestException ex)
        {
            // Reuses ErrorFor, so a certificate problem is named as such inside the download
            // message.
            throw new UpdateException(Loc.T("Update.ErrDownload", ErrorFor(ex)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException(Loc.T("Update.ErrDownload", ex.Message));
        }
    }

    private static void TryDelete(string path)
    {
        // Only file-system failures are swallowed here; the caller is already throwing its own
        // error.
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
