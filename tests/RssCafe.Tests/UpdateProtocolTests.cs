/*
 * Tests the pure helpers of UpdateProtocol: building check and changelog URLs, parsing the
 * plain-text reply whose first line is a status word, resolving the download address, choosing a
 * local installer file name, and checking an executable header.
 */
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class UpdateProtocolTests
{
    const string Base = "https://updates.example/rsscafe";

    [Fact]
    public void CheckUrl_NamesProductVersionChannelAndLanguage()
    {
        // A trailing slash on the base is not doubled. With both beta and alpha true the channel
        // is alpha, so alpha takes precedence.
        Assert.Equal("https://updates.example/rsscafe/check?product=rsscafe&version=130&channel=beta&lang=nl",
            UpdateProtocol.CheckUrl(Base + "/", "rsscafe", "130", beta: true, alpha: false, "nl"));
        Assert.Equal("https://updates.example/rsscafe/changelog?product=rsscafe&version=130&channel=alpha&lang=en",
            UpdateProtocol.ChangelogUrl(Base, "rsscafe", "130", beta: true, alpha: true, "en"));
    }

    [Fact]
    public void Parse_UpdateReplyTakesDownloadLineOutOfText()
    {
        // The Download line is taken out of Text and its value kept as DownloadUrl. CRLF line ends
        // become LF, and the trailing empty line is dropped.
        var reply = UpdateProtocol.Parse("UPDATE\r\nVersie 1.3.0 is beschikbaar.\r\nDownload: files/RSSCafe-Setup-1.3.0.exe\r\nSneller verversen.\r\n");

        Assert.Equal(UpdateReplyKind.OkUpdate, reply.Kind);
        Assert.Equal("files/RSSCafe-Setup-1.3.0.exe", reply.DownloadUrl);
        Assert.Equal("Versie 1.3.0 is beschikbaar.\nSneller verversen.", reply.Text);
        Assert.Equal("Versie 1.3.0 is beschikbaar.", UpdateProtocol.FirstLine(reply.Text));
    }

    /// <summary>
    /// A body without a known status word, such as an HTML error page, gives kind None and empty
    /// text.
    /// </summary>
    [Theory]
    [InlineData("OK\n", UpdateReplyKind.UpToDate, "")]
    [InlineData("ERROR\nOnbekend product.", UpdateReplyKind.Error, "Onbekend product.")]
    [InlineData("<html><body>502 Bad Gateway</body></html>", UpdateReplyKind.None, "")]
    public void Parse_ReadsStatusWord(string body, UpdateReplyKind kind, string text)
    {
        var reply = UpdateProtocol.Parse(body);
        Assert.Equal((kind, text), (reply.Kind, reply.Text));
        Assert.Null(reply.DownloadUrl);
    }

    [Fact]
    public void ResolveDownloadUrl_ResolvesRelativeAndRefusesOtherSchemes()
    {
        // A relative path resolves under the base, which is treated as a folder even without a
        // trailing slash. Absolute http is kept, and other schemes such as file give null.
        Assert.Equal("https://updates.example/rsscafe/files/setup.exe", UpdateProtocol.ResolveDownloadUrl(Base, "files/setup.exe"));
        Assert.Equal("http://mirror.example/setup.exe", UpdateProtocol.ResolveDownloadUrl(Base, "http://mirror.example/setup.exe"));
        Assert.Null(UpdateProtocol.ResolveDownloadUrl(Base, "file:///C:/Windows/evil.exe"));
    }

    [Fact]
    public void InstallerFileName_NeverLeavesTheFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "RSSCafe-update");
        // The suggested name is cut to its last path part, so ../../x.exe gives x.exe inside the
        // folder. A bare .. falls back to the URL's file name. A name that is not .exe, with a URL
        // lacking one, falls back to the default. Percent escapes in the URL are decoded.
        var name = UpdateProtocol.InstallerFileName("https://updates.example/files/setup.exe", "../../x.exe", "RSSCafe-Setup.exe");

        Assert.Equal("x.exe", name);
        Assert.Equal(dir, Path.GetDirectoryName(Path.Combine(dir, name)));
        Assert.Equal("setup.exe", UpdateProtocol.InstallerFileName("https://updates.example/files/setup.exe", "..", "RSSCafe-Setup.exe"));
        Assert.Equal("RSSCafe-Setup.exe", UpdateProtocol.InstallerFileName("https://updates.example/download?id=3", "readme.txt", "RSSCafe-Setup.exe"));
        Assert.Equal("RSSCafe 1.3.exe", UpdateProtocol.InstallerFileName("https://updates.example/RSSCafe%201.3.exe", null, "RSSCafe-Setup.exe"));
    }

    [Fact]
    public void LooksLikeExecutable_ChecksTheMzSignature()
    {
        // Only the leading bytes M then Z count, and a single byte is too short.
        Assert.True(UpdateProtocol.LooksLikeExecutable([(byte)'M', (byte)'Z']));
        Assert.False(UpdateProtocol.LooksLikeExecutable([(byte)'<', (byte)'h']));
        Assert.False(UpdateProtocol.LooksLikeExecutable([(byte)'M']));
    }
}
