/*
 * Carries the settings and host callbacks for a popup window as init-only properties; every
 * callback defaults to a no-op or a null-returning delegate, so callers can invoke them without
 * null checks.
 */
namespace RssCafe;

/// <summary>Host callbacks for popup windows.</summary>
internal sealed class PopupOptions
{
    public bool Scroll { get; init; }

    public bool IsNotice { get; init; }

    public bool IsUpdate { get; init; }

    public int Position { get; init; } = 8;

    public int Seconds { get; init; } = 12;

    public RssCafe.Core.Theme Theme { get; init; } = new() { Name = "Licht", Id = "licht" };

    /// <summary>
    /// Falls back to the first screen in the list when PrimaryScreen is null.
    /// </summary>
    public System.Windows.Forms.Screen Screen { get; init; }
        = System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0];

    /// <summary>
    /// Maps an integer key to icon bytes; the default always returns null.
    /// </summary>
    public System.Func<int, byte[]?> IconFor { get; init; } = _ => null;

    public System.Action<RssCafe.Core.ItemRow> OnOpen { get; init; } = _ => { };

    public System.Action OnOpenApp { get; init; } = () => { };

    public System.Action OnMarkAll { get; init; } = () => { };

    public string ClickLine { get; init; } = string.Empty;
}
