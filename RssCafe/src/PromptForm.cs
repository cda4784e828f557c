namespace RssCafe;

/// <summary>Asks for one line of text (a name, a password); <see cref="Value"/> holds it trimmed.</summary>
internal sealed class PromptForm : Form
{
    private readonly TextBox _input = new();

    /// <summary>The text entered, trimmed; empty when nothing was typed.</summary>
    public string Value => _input.Text.Trim();

    public PromptForm(string title, string prompt, string initialValue, bool password)
    {
        UiKit.SetupDialog(this, title);
        var root = UiKit.NewRoot();
        _input.Text = initialValue;
        _input.UseSystemPasswordChar = password;
        UiKit.AddField(root, prompt, _input);

        UiKit.AddOkCancel(this, root);
        UiKit.Finish(this, root);
        // The field gets the focus with its text selected, so typing replaces the old name.
        Shown += (_, _) => { _input.Focus(); _input.SelectAll(); };
    }
}
