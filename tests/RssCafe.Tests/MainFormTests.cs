using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RssCafe.Tests;

[Collection("App")]
public class MainFormTests
{
    static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    [Fact]
    public void FirstShowLoadsTheStoredTreeAndTheFolderItems()
    {
        var store = new SqliteFeedStore(Path.Combine(Program.DataDir, "feeds.db"));
        var folder = store.AddFolder(null, "Nieuws");
        var feed = store.AddFeed(folder.Id, "Lokaal", "http://127.0.0.1:9/feed", null, null, null);
        store.AddItems(feed.Id, [new() { Guid = "1", Title = "Eerste bericht", ReceivedUtc = DateTime.UtcNow }]);
        var settings = new AppSettings { ShowWhatsNew = false, ExampleThemeWritten = true, CheckUpdatesOnStartup = false, ShowTrayIcon = false };
        settings.FaviconTriedUtc[feed.Id] = DateTime.UtcNow;

        using var form = new MainForm(settings);
        var tree = Field<TreeView>(form, "_tree");
        form.Show();
        for (var wait = DateTime.UtcNow.AddSeconds(10); tree.Nodes.Count == 0 && DateTime.UtcNow < wait;)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        var top = Assert.Single(tree.Nodes.Cast<TreeNode>());
        Assert.Equal(("Nieuws (1)", "Lokaal (1)"), (top.Text, Assert.Single(top.Nodes.Cast<TreeNode>()).Text));
        Assert.Same(top, tree.SelectedNode);
        Assert.Contains("Eerste bericht", Field<ListView>(form, "_list").Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        form.Close();
    }
}
