/*
 * Drives three forms directly and checks rules they keep on their own. RecordDialog must write its
 * record only on Save, and closing CategoryDialog must restore the vault's lists. MainForm's
 * private activity filter must count only input messages. Controls are found through All, by
 * AccessibleName or by button text.
 */
using System.Windows.Forms;
using SecretsManager.Core;
using SecretsManager.WinForms;
using Xunit;

namespace SecretsManager.Tests;

/// <summary>
/// Rules that live in the forms alone. They open real windows, so they run under xvfb-run.
/// </summary>
public sealed class FormsTests : IDisposable
{
    private readonly TestVaults _vaults = new();
    public void Dispose() => _vaults.Dispose();

    /// <summary>
    /// Walks the control tree depth first, yielding each control before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void RecordDialogWritesTheRecordOnlyOnSave()
    {
        using var session = _vaults.Create();
        var record = new SecretRecord { Title = "Original", Password = "original-password" };
        // The Cancel pass runs before the Save pass on the same record, because after saving the
        // record already holds the changed values.
        foreach (var save in new[] { false, true })
        {
            using var dialog = new RecordDialog(record, session, _ => { }, _ => Task.FromResult(false));
            dialog.Show();
            All(dialog).OfType<TextBox>().Single(t => t.AccessibleName == "Name").Text = "Changed";
            All(dialog).OfType<TextBox>().Single(t => t.AccessibleName == "Password").Text = "changed-password";
            if (save) All(dialog).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            else dialog.CancelButton!.PerformClick();
            Assert.Equal(save ? ("Changed", "changed-password") : ("Original", "original-password"), (record.Title, record.Password));
        }
    }

    [Fact]
    public void ClosingTheCategoryDialogWithoutDoneUndoesEveryChange()
    {
        var work = new VaultCategory { Name = "Work" };
        var record = new SecretRecord { Title = "Mail", CategoryId = work.Id };
        var data = new VaultData { Categories = [work], Records = [record] };
        using var dialog = new CategoryDialog(data);
        dialog.Show();
        // The dialog's own actions change the live lists in place, as these do.
        data.Categories[0].Name = "Renamed";
        data.Categories.Add(new VaultCategory { Name = "Added" });
        CategoryRules.Delete(data, work.Id, null);
        dialog.Close();

        // The rename, the addition and the deletion must all be undone: exactly one category, with
        // its original name and the same Id.
        Assert.Equal(("Work", work.Id), (Assert.Single(data.Categories).Name, data.Categories[0].Id));
        Assert.Equal(work.Id, record.CategoryId);
    }

    [Fact]
    public void OnlyKeyboardAndMouseInputCountsAsActivityForTheAutoLock()
    {
        // The inactivity timer's own WM_TIMER must not reset the clock it checks, or the window
        // would never lock.
        var seen = new List<int>();
        // The filter type is private and nested, so it is reached by reflection and built with the
        // callback it invokes on activity.
        var type = typeof(MainForm).GetNestedType("ActivityFilter", System.Reflection.BindingFlags.NonPublic)!;
        var filter = (IMessageFilter)Activator.CreateInstance(type, (Action)(() => seen.Add(0)))!;
        foreach (var msg in new[] { 0x100, 0x113, 0x201 })
        {
            var message = Message.Create(IntPtr.Zero, msg, IntPtr.Zero, IntPtr.Zero);
            // The filter must return false for every message, so none is swallowed before reaching
            // its window.
            Assert.False(filter.PreFilterMessage(ref message));
        }
        // Exactly two of the three messages must count as activity.
        Assert.Equal(2, seen.Count);
    }
}
