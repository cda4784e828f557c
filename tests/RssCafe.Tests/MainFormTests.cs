/*
 * Drives the real MainForm through its private controls and methods, reached by reflection,
 * against the SqliteFeedStore in the program's data folder and local test servers. Each test
 * clears the store in the constructor and opens the window with startup extras off. For a modal
 * dialog, the test queues an answer with Answer before calling the method that shows it, because
 * ShowDialog blocks the test thread. Background work is awaited by pumping the message loop in
 * WaitFor until the _refreshing flag drops or the store shows the expected rows, and then the
 * store and the item list are checked.
 */
using System.Reflection;
using System.Windows.Forms;
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

/// <summary>The jobs as the main window joins them, on the data folder's store; a modal dialog is answered once it shows.</summary>
[Collection("App")]
public class MainFormTests
{
    /// <summary>
    /// Every member looked up this way is a private instance field or method of the form or dialog.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Lives under Program.DataDir; the tests expect the form to see these rows, so both must work
    /// on the same database file.
    /// </summary>
    readonly SqliteFeedStore _store = new(Path.Combine(Program.DataDir, "feeds.db"));

    // Every test starts from an empty store.
    public MainFormTests()
    {
        // xUnit builds a new instance for each test, so this runs before every test; only
        // top-level nodes are deleted, and their children are left to DeleteNode.
        foreach (var node in _store.GetNodes().Where(n => n.ParentId == null)) _store.DeleteNode(node.Id);
    }

    /// <summary>
    /// If the name is wrong, GetField returns null and GetValue throws, so the test fails right at
    /// the lookup.
    /// </summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private)!.GetValue(owner);

    static void Call(MainForm form, string name) => typeof(MainForm).GetMethod(name, Private)!.Invoke(form, null);

    /// <summary>
    /// Pumps Windows messages every 20 ms, so timers and queued UI work run on this thread. It
    /// stops after 15 seconds without failing, and the caller's asserts then report what did not
    /// happen.
    /// </summary>
    internal static void WaitFor(Func<bool> done)
    {
        for (var wait = DateTime.UtcNow.AddSeconds(15); !done() && DateTime.UtcNow < wait;)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Each item's title is also its guid, so titles must be unique within one feed. The channel
    /// title is always "Echte titel", which the tests use to find a newly subscribed feed.
    /// </summary>
    static string Rss(params string[] titles) =>
        "<rss version=\"2.0\"><channel><title>Echte titel</title>" +
        string.Concat(titles.Select(t => $"<item><title>{t}</title><guid>{t}</guid></item>")) + "</channel></rss>";

    static TestReply Feed(params string[] titles) => TestReply.Text("application/rss+xml", Rss(titles));

    /// <summary>The main window as first shown, its stored tree loaded; no popups unless asked for.</summary>
    static MainForm Open(bool popups = false)
    {
        // The what's-new note, example theme, update check, tray icon and popups are switched off,
        // so none of them appears alongside the window under test.
        var form = new MainForm(new AppSettings
        {
            ShowWhatsNew = false, ExampleThemeWritten = true, CheckUpdatesOnStartup = false, ShowTrayIcon = false, PopupOnNewItems = popups,
        });
        form.Show();
        // The tree fills after Show, so the form is returned only once it has nodes, or once the
        // 15-second limit has passed.
        WaitFor(() => Field<TreeView>(form, "_tree").Nodes.Count > 0);
        return form;
    }

    /// <summary>Answers the next dialog of type <typeparamref name="T"/> once it is shown (ShowDialog blocks until then).</summary>
    static void Answer<T>(Action<T> answer) where T : Form
    {
        // A WinForms timer ticks on this thread's message loop, which keeps running inside
        // ShowDialog, so the answer can act while the caller is blocked.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Ticks that come before the dialog is visible just return and wait for the next one.
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible) is not { } dialog) return;
            // Disposing stops the timer, so one call answers exactly one dialog.
            timer.Dispose();
            // A failing answer cancels the dialog, so the test fails on its asserts instead of hanging on an error dialog.
            try { answer(dialog); }
            catch (Exception) { dialog.Close(); }
        };
        timer.Start();
    }

    /// <summary>
    /// Clicks the accept button, so the dialog runs the same checks as when a user presses it.
    /// </summary>
    static void Ok(Form dialog) => ((Button)dialog.AcceptButton).PerformClick();

    /// <summary>
    /// The tests take the form's _refreshing flag as the sign that a refresh has finished.
    /// </summary>
    static bool Idle(MainForm form) => !Field<bool>(form, "_refreshing");

    /// <summary>Feeds > Refresh all (F5), waited for.</summary>
    static void RefreshAll(MainForm form)
    {
        Field<ToolStripMenuItem>(form, "_miRefreshAll").PerformClick();
        WaitFor(() => Idle(form));
    }

    /// <summary>The titles in the item list, top to bottom.</summary>
    static List<string> Listed(MainForm form)
    {
        var list = Field<ListView>(form, "_list");
        // The title column is found by the Tag value 1 instead of a fixed index.
        var title = list.Columns.Cast<ColumnHeader>().First(c => (int)c.Tag == 1).Index;
        return list.Items.Cast<ListViewItem>().Select(i => i.SubItems[title].Text).ToList();
    }

    /// <summary>
    /// daysAgo moves ReceivedUtc back by that many days, for the date filters.
    /// </summary>
    static FeedItem Item(string title, int daysAgo, bool starred = false) =>
        new() { Guid = title, Title = title, ReceivedUtc = DateTime.UtcNow.AddDays(-daysAgo), IsStarred = starred };

    [Fact]
    public void FirstShowLoadsTheStoredTreeAndTheFolderItems()
    {
        var folder = _store.AddFolder(null, "Nieuws");
        var feed = _store.AddFeed(folder.Id, "Lokaal", "http://127.0.0.1:9/feed", null, null, null);
        _store.AddItems(feed.Id, [new() { Guid = "1", Title = "Eerste bericht", ReceivedUtc = DateTime.UtcNow }]);

        using var form = Open();
        var tree = Field<TreeView>(form, "_tree");

        var top = Assert.Single(tree.Nodes.Cast<TreeNode>());
        // Each node shows its unread count in brackets, and the folder's count includes its feed's
        // item.
        Assert.Equal(("Nieuws (1)", "Lokaal (1)"), (top.Text, Assert.Single(top.Nodes.Cast<TreeNode>()).Text));
        // On open the first top-level node is selected, and the list shows the items of everything
        // under it.
        Assert.Same(top, tree.SelectedNode);
        Assert.Contains("Eerste bericht", Field<ListView>(form, "_list").Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        form.Close();
    }

    [Fact]
    public void NewFeedRefusesADuplicateThenSubscribesToTheSitesFeedAndRefreshesIt()
    {
        using var server = new TestServer(new()
        {
            ["/"] = TestReply.Text("text/html", "<html><head><link rel=\"alternate\" type=\"application/rss+xml\" href=\"/feed.xml\"></head></html>"),
            ["/feed.xml"] = Feed("Eerste"),
        });
        // Already subscribed at /oud, so the later attempt with /oud/ and no scheme must be
        // recognised as the same feed.
        _store.AddFeed(null, "Al geabonneerd", server.Url("oud"), null, null, null);
        using var form = Open();
        var refused = false;
        Answer<AddFeedForm>(dialog =>
        {
            var url = Field<TextBox>(dialog, "_url");
            // Trailing slash and missing scheme: both must be normalised away for the duplicate to
            // be caught.
            url.Text = server.Url("oud/").Replace("http://", "");
            Ok(dialog);
            // Read right after the first OK: the dialog must still be open and must show its
            // warning.
            refused = dialog.Visible && Field<FlowLayoutPanel>(dialog, "_warning").Visible;
            // The site's root page, whose alternate link points to /feed.xml.
            url.Text = server.BaseUrl;
            Ok(dialog);
        });

        Call(form, "NewFeed");
        // Waits until the feed is stored under its channel title and the refresh that follows has
        // ended.
        WaitFor(() => _store.GetNodes().Any(n => n.Title == "Echte titel") && Idle(form));

        Assert.True(refused);
        var feed = _store.GetNodes().Single(n => n.Title == "Echte titel");
        // The stored address is the discovered feed, not the page that was typed.
        Assert.Equal(server.Url("feed.xml"), feed.XmlUrl);
        Assert.Equal(["Eerste"], _store.GetItemRows([feed.Id], 10).Select(r => r.Title));
        form.Close();
    }

    [Fact]
    public void NewFeedStoresAnAddressWithoutSchemeThatDiscoveryCantPlaceAsFetchable()
    {
        // No routes at all, so discovery finds nothing and the first fetch cannot succeed.
        using var server = new TestServer([]);
        // A second feed is present, so a count of two after NewFeed means exactly one feed was
        // added.
        _store.AddFeed(null, "Ander", server.Url("ander"), null, null, null);
        using var form = Open();
        Answer<AddFeedForm>(dialog =>
        {
            // Typed without a scheme; since discovery finds nothing, the form must still store it
            // as the feed address, with http added.
            Field<TextBox>(dialog, "_url").Text = server.Url("later").Replace("http://", "");
            Ok(dialog);
        });

        // The site has no feed yet: discovery finds nothing and the first refresh fails.
        Call(form, "NewFeed");
        WaitFor(() => _store.GetNodes().Count == 2 && Idle(form));
        // Adding the route afterwards is what lets the next refresh succeed.
        server.Replies["/later"] = Feed("Eindelijk");
        RefreshAll(form);

        var feed = _store.GetNodes().Single(n => n.Title == "Echte titel");
        // The scheme has been added to the stored address, and the title comes from the channel
        // once a refresh worked.
        Assert.Equal(server.Url("later"), feed.XmlUrl);
        Assert.Equal(["Eindelijk"], _store.GetItemRows([feed.Id], 10).Select(r => r.Title));
        form.Close();
    }

    [Fact]
    public void PropertiesAreStoredAndRefetchedWithTheLoginAndADisabledFeedIsLeftOutOfRefresh()
    {
        using var server = new TestServer(new() { ["/feed"] = Feed("Sportnieuws", "Weerbericht", "Beurs") });
        var folder = _store.AddFolder(null, "Map");
        _store.AddFeed(null, "Lokaal", server.Url("feed"), null, null, null);
        using var form = Open();
        var tree = Field<TreeView>(form, "_tree");
        // The feed is selected before ShowProperties is called, so the dialog opens for it.
        tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(t => ((Node)t.Tag).IsFeed);
        Answer<FeedPropertiesForm>(dialog =>
        {
            // Index 1 is expected to be the one folder in the store, so the feed moves into it.
            Field<ComboBox>(dialog, "_folder").SelectedIndex = 1;
            Field<NumericUpDown>(dialog, "_minutes").Value = 30;
            Field<CheckBox>(dialog, "_noPopup").Checked = true;
            // Items titled with "sport" are to be left out and those with "weer" starred; the
            // titles start with a capital, so the matching must ignore case.
            Field<TextBox>(dialog, "_ignore").Text = "sport";
            Field<TextBox>(dialog, "_star").Text = "weer";
            Field<TextBox>(dialog, "_user").Text = "anna";
            Field<TextBox>(dialog, "_password").Text = "geheim";
            Ok(dialog);
        });

        // A new login refetches the feed at once.
        Call(form, "ShowProperties");
        // A LastFetchedUtc value on the feed shows that the refetch has happened.
        WaitFor(() => _store.GetNodes().Single(n => n.IsFeed).LastFetchedUtc != null && Idle(form));
        var feed = _store.GetNodes().Single(n => n.IsFeed);
        Assert.Equal((folder.Id, 30, true, "sport", "weer", "anna", "geheim"),
            (feed.ParentId, feed.RefreshMinutes, feed.NoPopup, feed.IgnoreWords, feed.StarWords, feed.AuthUser, feed.AuthPassword));
        Assert.StartsWith("Basic ", server.LastHeaders!["Authorization"]);
        // Sportnieuws is left out by the ignore word; the titles are sorted because the list order
        // is not part of this check.
        Assert.Equal(["Beurs", "Weerbericht"], Listed(form).OrderBy(t => t));

        // Feeds > Disable feed: the next refresh doesn't ask for it.
        Field<ToolStripMenuItem>(form, "_miDisable").PerformClick();
        // New content is served, so a fetch of the disabled feed would show up in the store.
        server.Replies["/feed"] = Feed("Nieuw");
        RefreshAll(form);
        Assert.True(_store.GetNodes().Single(n => n.IsFeed).Disabled);
        Assert.DoesNotContain("Nieuw", _store.GetItemRows([feed.Id], 10).Select(r => r.Title));
        form.Close();
    }

    [Fact]
    public void FiltersListTheReadStarredAndRecentItems()
    {
        var feed = _store.AddFeed(null, "Lokaal", "http://127.0.0.1:9/feed", null, null, null);
        // Received today, three days ago and twenty days ago; only the oldest is starred.
        _store.AddItems(feed.Id, [Item("Vandaag", 0), Item("Deze week", 3), Item("Vorige maand", 20, starred: true)]);
        // Only Vandaag is read.
        _store.SetRead(_store.GetItemRows([feed.Id], 10).Single(r => r.Title == "Vandaag").Id, true);
        using var form = Open();
        void Click(string item) => Field<ToolStripMenuItem>(form, item).PerformClick();

        Click("_miUnreadOnly");
        Assert.Equal(["Deze week", "Vorige maand"], Listed(form));
        // The Unread only item and the filter menu's Unread entry share one state.
        Assert.True(Field<ToolStripMenuItem>(form, "_miFilterUnread").Checked);
        Click("_miFilterRead");
        Assert.Equal(["Vandaag"], Listed(form));
        // The read filter is reset before the starred filter is turned on, so only the starred
        // condition applies.
        Click("_miFilterAll");
        Click("_miStarredOnly");
        Assert.Equal(["Vorige maand"], Listed(form));
        // Reset is found through Loc.T, so the lookup matches whichever language table is active.
        Field<ToolStripDropDownButton>(form, "_btnFilters").DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == Loc.T("Filter.Reset")).PerformClick();
        // With every filter off the list runs newest first.
        Assert.Equal(["Vandaag", "Deze week", "Vorige maand"], Listed(form));
        Click("_miDateToday");
        Assert.Equal(["Vandaag"], Listed(form));
        // A seven-day range takes in the three-day-old item but not the twenty-day-old one.
        Click("_miDate7");
        Assert.Equal(["Vandaag", "Deze week"], Listed(form));
        form.Close();
    }

    [Fact]
    public void NewItemsPopupLeavesOutFeedsMarkedNoPopup()
    {
        using var server = new TestServer(new() { ["/luid"] = Feed("Voor de popup"), ["/stil"] = Feed("Stil bericht") });
        _store.AddFeed(null, "Luid", server.Url("luid"), null, null, null);
        // The second feed gets its no-popup mark directly in the store, before the window opens.
        _store.SetFeedOptions(_store.AddFeed(null, "Stil", server.Url("stil"), null, null, null).Id, 0, true, null, null);
        using var form = Open(popups: true);
        form.Hide();   // in the tray, so not the active window

        RefreshAll(form);

        var popup = Field<PopupForm>(form, "_popup");
        // Only the item from the feed without that mark reaches the popup's list.
        Assert.Equal(["Voor de popup"], Field<List<ItemRow>>(popup, "_items").Select(r => r.Title));
        popup.Close();
        form.Close();
    }

    [Fact]
    public void TrayMarkAllReadLeavesNoUnreadItemAndTheBadgeFollows()
    {
        var feed = _store.AddFeed(null, "Lokaal", "http://127.0.0.1:9/feed", null, null, null);
        _store.AddItems(feed.Id, [Item("Een", 0), Item("Twee", 1)]);
        using var form = Open();
        var tray = Field<NotifyIcon>(form, "_tray");
        // The tray tip gives the unread count, here the two stored items.
        Assert.Equal(Loc.N("Tray.Tip", 2), tray.Text);

        tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == Loc.T("Tray.MarkAllRead")).PerformClick();

        // After the tray command, no feed has an unread count left.
        Assert.Empty(_store.GetUnreadCounts());
        Assert.Equal(Loc.N("Tray.Tip", 0), tray.Text);
        form.Close();
    }

    [Fact]
    public void DebugReportBehindThePasswordNamesTheVersionAndTheFeeds()
    {
        _store.AddFeed(null, "Lokaal", "http://127.0.0.1:9/feed", null, null, null);
        using var form = Open();
        var report = "";
        // The inner Answer is queued from inside the prompt's answer, before Ok, so it is ready
        // when the debug dialog opens.
        Answer<PromptForm>(prompt =>
        {
            Field<TextBox>(prompt, "_input").Text = "koffie";
            Answer<DebugForm>(debug =>
            {
                // The report is the single text box one level below the dialog's own controls.
                report = debug.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<TextBox>()).Single().Text;
                debug.Close();
            });
            Ok(prompt);
        });

        // Returns only after both dialogs have closed, since each is shown modally and answered by
        // its timer.
        Call(form, "ShowDebug");

        Assert.Contains(AppInfo.VersionDisplay, report);
        // Each feed is listed as its title, a bar and its address.
        Assert.Contains("Lokaal | http://127.0.0.1:9/feed", report);
        form.Close();
    }
}
