using System.Drawing;
using Xunit;

namespace RssCafe.Tests;

public class AppInfoTests
{
    [Fact]
    public void VersionIdIsTheVersionAsDigits()
    {
        var v = Version.Parse(AppInfo.Version);
        Assert.Equal($"{v.Major}{v.Minor:00}{v.Build:00}", AppInfo.VersionId);
        Assert.StartsWith(AppInfo.VersionDisplay, AppInfo.Version);
    }

    [Fact]
    public void UpdateBaseUrlFromSettingsWinsWhenSet()
    {
        var saved = Program.Settings.UpdateBaseUrl;
        try
        {
            Program.Settings.UpdateBaseUrl = "";
            Assert.Equal("https://www.example.com/rsscafe/update", AppInfo.UpdateBaseUrl);
            Program.Settings.UpdateBaseUrl = "http://127.0.0.1:8080/upd";
            Assert.Equal("http://127.0.0.1:8080/upd", AppInfo.UpdateBaseUrl);
        }
        finally { Program.Settings.UpdateBaseUrl = saved; }
    }

    [Fact]
    public void LoadIconGivesTheRequestedSize()
    {
        using var icon = AppInfo.LoadIcon(16);
        Assert.Equal(new Size(16, 16), icon.Size);
    }
}
