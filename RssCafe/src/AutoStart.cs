using System.Security;
using Microsoft.Win32;

namespace RssCafe;

/// <summary>Starts the program with Windows through the current user's Run key.</summary>
internal static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>On: the Run value named after the program holds the quoted exe path. Off: the value is removed.</summary>
    public static void Apply(bool enabled)
    {
        try
        {
            using var key = enabled ? Registry.CurrentUser.CreateSubKey(RunKey) : Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key == null) return;
            if (enabled) key.SetValue(AppInfo.Name, "\"" + Application.ExecutablePath + "\"");
            else key.DeleteValue(AppInfo.Name, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            ErrorLog.WriteText("Automatisch starten niet aangepast: " + ex.Message);
        }
    }
}
