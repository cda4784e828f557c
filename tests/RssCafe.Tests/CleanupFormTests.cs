using System.Reflection;
using System.Windows.Forms;
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

[Collection("App")]
public class CleanupFormTests
{
    [Fact]
    public void TypedDaysAreCountedWhileTheBoxIsStillBeingEdited()
    {
        PurgeCriteria? last = null;
        var nodes = new List<Node> { new() { Id = 1, Kind = NodeKind.Feed, Title = "Lokaal" } };
        using var form = new CleanupForm(nodes, null, 30, c => { last = c; return 0; });
        var days = (NumericUpDown)typeof(CleanupForm).GetField("_days", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        form.Show();

        // Two edits in a row, as when typing "1" and then "0"; each is counted without leaving the box.
        double Counted() => last?.BeforeUtc is DateTime b ? Math.Round((DateTime.UtcNow - b).TotalDays) : -1;
        foreach (var text in new[] { "1", "10" })
        {
            days.Text = text;
            MainFormTests.WaitFor(() => Counted() == double.Parse(text));
        }

        Assert.Equal(10, Counted());
        form.Close();
    }
}
