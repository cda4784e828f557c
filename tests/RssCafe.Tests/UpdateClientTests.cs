/*
 * Tests UpdateClient against a stub update server on a free local port, which offers a given
 * latest version plus a changelog and installer from the Data folder. The client reads its base
 * URL from the shared Program.Settings, so the class runs in the App collection and always
 * restores the previous value.
 */
using RssCafe.Core;
using Xunit;
using Stub = UpdateServer.UpdateServer;

namespace RssCafe.Tests;

[Collection("App")]
public class UpdateClientTests
{
    static string DataFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);

    /// <summary>Runs the check against a stub server offering <paramref name="latest"/>, then <paramref name="more"/>.</summary>
    static async Task<UpdateOutcome> CheckAgainst(string latest, Func<UpdateOutcome, Task>? more = null)
    {
        using var server = new Stub(TestServer.FreePort(), AppInfo.ProgId, latest, "stable", DataFile("update-changelog.txt"), DataFile("update-setup.exe"));
        server.Start();
        var saved = Program.Settings.UpdateBaseUrl;
        Program.Settings.UpdateBaseUrl = server.BaseUrl;
        try
        {
            // A fresh AppSettings is passed while the URL comes from Program.Settings. The
            // follow-up runs inside the try, so it still reaches the stub before the URL is
            // restored.
            var outcome = await UpdateClient.CheckAsync(new AppSettings(), CancellationToken.None);
            if (more != null) await more(outcome);
            return outcome;
        }
        finally { Program.Settings.UpdateBaseUrl = saved; }
    }

    [Fact]
    public async Task NewerReleaseIsFoundDescribedAndDownloaded()
    {
        var v = Version.Parse(AppInfo.Version);
        // Takes one minor version above the running one, for example 1.2.x gives 1.3.0, so the
        // stub always offers an update.
        var latest = new Version(v.Major, v.Minor + 1, 0).ToString();
        string? changelog = null, installer = null;

        var check = await CheckAgainst(latest, async found =>
        {
            changelog = (await UpdateClient.ChangelogAsync(new AppSettings(), CancellationToken.None)).Reply.Text;
            installer = await UpdateClient.DownloadAsync(found.Reply.DownloadUrl!, new Progress<int>(), CancellationToken.None);
        });

        Assert.Equal(UpdateReplyKind.OkUpdate, check.Reply.Kind);
        Assert.Contains(latest, UpdateProtocol.FirstLine(check.Reply.Text));
        Assert.Equal(File.ReadAllText(DataFile("update-changelog.txt")).Trim(), changelog);
        // The downloaded file must hold exactly the stub's installer bytes.
        Assert.Equal(File.ReadAllBytes(DataFile("update-setup.exe")), File.ReadAllBytes(installer!));
    }

    [Fact]
    public async Task SameVersionIsUpToDate()
    {
        var check = await CheckAgainst(AppInfo.Version);
        Assert.False(check.Failed);
        Assert.Equal(UpdateReplyKind.UpToDate, check.Reply.Kind);
        // No download URL is given when the version is already current.
        Assert.Null(check.Reply.DownloadUrl);
    }
}
