namespace RssCafe;

/// <summary>Asks for the user name and password of a feed that answered 401/403.</summary>
internal sealed class CredentialsForm : Form
{
    private readonly TextBox _user = new();
    private readonly TextBox _password = new() { UseSystemPasswordChar = true };

    /// <summary>The user name typed, trimmed (never empty once OK was pressed).</summary>
    public string? User => _user.Text.Trim();

    /// <summary>The password as typed.</summary>
    public string? Password => _password.Text;

    public CredentialsForm(string feedTitle, bool hasStoredUser, string? user)
    {
        UiKit.SetupDialog(this, Loc.T("Login.Title"));
        var root = UiKit.NewRoot();
        UiKit.AddControl(root, new Label
        {
            Text = Loc.T("Login.Intro", feedTitle), AutoSize = true, MaximumSize = new Size(380, 0),
            UseMnemonic = false, Margin = new Padding(0, 0, 0, 12),
        });
        if (hasStoredUser) UiKit.AddControl(root, UiKit.WarningRow(Loc.T("Login.Refused"), 380));
        _user.Text = user ?? "";
        UiKit.AddField(root, Loc.T("Feed.User"), _user);
        UiKit.AddField(root, Loc.T("Feed.Password"), _password);

        // Without a user name there is nothing to log in with: the field gets the focus again.
        UiKit.AddOkCancel(this, root, () => { if (_user.Text.Trim().Length > 0) DialogResult = DialogResult.OK; else _user.Focus(); });
        UiKit.Finish(this, root);
        // With a known user name the password is what is missing.
        Shown += (_, _) => (_user.Text.Length > 0 ? _password : _user).Focus();
    }
}
