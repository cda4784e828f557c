using System.Globalization;

namespace RssCafe;

/// <summary>Appends time-stamped lines to error.log in the settings folder.</summary>
internal static class ErrorLog
{
    private static readonly object Gate = new();

    /// <summary>Writes "yyyy-MM-dd HH:mm:ss  text"; never throws.</summary>
    public static void WriteText(string text)
    {
        try
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + Environment.NewLine;
            lock (Gate) File.AppendAllText(Path.Combine(Program.DataDir, "error.log"), line);
        }
        catch (Exception)
        {
            // Logging must never take the program down; a log that cannot be written is dropped.
        }
    }
}
