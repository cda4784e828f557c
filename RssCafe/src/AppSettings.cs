namespace RssCafe;

/// <summary>The user's settings, kept in one file by <see cref="SettingsStore"/>.</summary>
internal sealed class AppSettings
{
    /// <summary>"nl", "en" or a language pack's code.</summary>
    public string Language { get; set; } = "nl";

    /// <summary>Minutes between automatic refreshes of all feeds; 0 = no automatic refresh.</summary>
    public int RefreshMinutes { get; set; } = 30;

    public bool PopupOnNewItems { get; set; } = true;

    /// <summary>Where the popup appears, as on a numeric keypad: 7 8 9 at the top of the screen, 1 2 3 at the bottom.</summary>
    public int PopupPosition { get; set; } = 8;

    public int PopupSeconds { get; set; } = 12;

    public bool ShowTrayIcon { get; set; } = true;
    public bool MinimizeToTray { get; set; }
    public bool CloseToTray { get; set; }
    public bool StartWithWindows { get; set; }

    public string? ThemeId { get; set; }
    public bool ThemeTitleBar { get; set; } = true;

    /// <summary>Read items older than this many days are removed at start; 0 = off.</summary>
    public int CleanupDays { get; set; }

    public bool CheckUpdatesOnStartup { get; set; } = true;
    public bool UpdateBeta { get; set; }
    public bool UpdateAlpha { get; set; }

    /// <summary>The update server's address; empty for the built-in one.</summary>
    public string? UpdateBaseUrl { get; set; }

    public string? LastRunVersion { get; set; }
    public bool ShowWhatsNew { get; set; } = true;
    public bool ExampleThemeWritten { get; set; }

    public bool ShowPreview { get; set; } = true;
    public bool SearchEverywhere { get; set; }
    public bool StarredOnly { get; set; }

    /// <summary>0 all, 1 unread only, 2 read only.</summary>
    public int ReadFilter { get; set; }

    /// <summary>0 any time, 1 today, or the number of days.</summary>
    public int DateFilter { get; set; }

    /// <summary>The list's columns in display order, as indexes into MainForm's column keys; null = the default.</summary>
    public int[]? ColumnOrder { get; set; }

    /// <summary>Column widths indexed like the column keys; 0 hides a column; null = the defaults.</summary>
    public int[]? ColumnWidths { get; set; }

    /// <summary>When the site icon of a feed (by node id) was last tried.</summary>
    public Dictionary<int, DateTime> FaviconTriedUtc { get; set; } = new();
}
