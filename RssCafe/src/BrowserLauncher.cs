using System.Diagnostics;
using RssCafe.Core;

namespace RssCafe;

/// <summary>Opens web addresses in the default browser.</summary>
internal static class BrowserLauncher
{
    /// <summary>Opens an http or https address; anything else is refused. Never throws: failures are logged.</summary>
    public static void Open(string url)
    {
        if (!UrlTools.IsHttpUrl(url))
        {
            ErrorLog.WriteText("Adres niet geopend (geen http of https): " + url);
            return;
        }
        // The escaped form cannot contain quotes or spaces, so it is safe as a quoted argument below.
        var target = new Uri(url).AbsoluteUri;
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception first)
        {
            // No shell to hand the address to (e.g. Linux): xdg-open knows the desktop's browser.
            try { Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false })?.Dispose(); }
            catch (Exception ex)
            {
                ErrorLog.WriteText("Browser niet gestart voor " + target + ": " + first.Message + " / " + ex.Message);
            }
        }
    }
}

/// <summary>The online documentation.</summary>
internal static class Docs
{
    public static void Open() => BrowserLauncher.Open(AppInfo.WebsiteUrl + "/docs");
}
