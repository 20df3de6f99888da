/*
 * Drives the settings window as a user would, on TestData's shared UI thread, and checks what
 * reaches the running settings object and the settings file. The first test edits fields, saves,
 * and reloads from disk. The second clicks Set up OBS against a real OBS and pumps events until
 * the button is enabled again. Controls are found by their visible text with a recursive search,
 * and fields by the label in the same table row.
 */
using System.Windows.Forms;
using AlveVex.Desktop;

namespace AlveVex.Tests;

[Collection("obs")]
public class SettingsTests
{
    [Fact]
    public void SaveWritesTheFieldsIntoTheRunningSettingsAndTheFile()
    {
        // A fresh data folder makes AppSettings.Load start from defaults, so every value checked
        // later comes only from this test.
        var data = TestData.Fresh();
        TestData.OnUi(() =>
        {
            var settings = AppSettings.Load();
            using var form = new SettingsForm(settings, _ => { });
            form.Show();
            Find<CheckBox>(form, c => c.Text == "Record my arenas and battlegrounds").Checked = false;
            Beside(form, "Space for videos (GB, 0 for no limit)").Text = "42";
            // WinForms refuses what isn't a number and keeps the old value.
            Beside(form, "Replay buffer held (seconds)").Text = "abc";
            Beside(form, "Account key").Text = "key-1";
            // Save has to close the dialog with OK and also persist the values. The asserts check
            // the shared in-memory object first, then a separate Load from disk.
            Find<Button>(form, b => b.Text == "Save").PerformClick();

            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.False(settings.RecordGames); // the running parts hold this same instance
            var saved = AppSettings.Load();
            Assert.False(saved.RecordGames);
            Assert.Equal(42, saved.VideoLimitGb);
            // 300 is what the buffer field already held in fresh settings. Because "abc" was not
            // accepted, that old number is what gets saved.
            Assert.Equal(300, saved.ForeverBufferSeconds);
            Assert.Equal("key-1", saved.Key);
            // A damaged file is read as no settings.
            File.WriteAllText(Path.Combine(data, "settings.json"), "{ damaged");
            Assert.Null(AppSettings.Load().Key);
        });
    }

    [Fact]
    public void SetUpObsReachesItsOutcomeWithTheRealObs()
    {
        var data = TestData.Fresh();
        TestData.OnUi(() =>
        {
            var settings = AppSettings.Load();
            settings.VideosDir = Path.Combine(data, "videos");
            using var form = new SettingsForm(settings, _ => { });
            form.Show();
            var button = Find<Button>(form, b => b.Text == "Set up OBS");
            button.PerformClick();
            // The button comes back when Set up OBS has finished.
            for (var until = DateTime.Now.AddMinutes(3); DateTime.Now < until && !button.Enabled; Thread.Sleep(50))
                Application.DoEvents();
            // One more pass handles messages queued just as the button turned enabled, such as the
            // last status lines.
            Application.DoEvents();
            var lines = Find<TextBox>(form, t => t.Multiline);
            Assert.Contains("OBS is ready to record.", lines.Text);
            Assert.Contains("the test recording worked", lines.Text);
        });
    }

    static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        FindOrNull(root, match) ?? throw new InvalidOperationException("No such control: " + typeof(T).Name);

    /// <summary>
    /// Searches depth first, testing the root before its children, and returns the first match in
    /// that order or null.
    /// </summary>
    static T? FindOrNull<T>(Control root, Func<T, bool> match) where T : Control =>
        root is T hit && match(hit) ? hit : root.Controls.Cast<Control>().Select(c => FindOrNull(c, match)).FirstOrDefault(c => c != null);

    /// <summary>The field in the same row as the label.</summary>
    static Control Beside(Control root, string label)
    {
        var l = Find<Label>(root, c => c.Text == label);
        // The cast assumes the label sits directly inside a TableLayoutPanel; anywhere else it
        // throws.
        var table = (TableLayoutPanel)l.Parent!;
        // Column 0 holds the label and column 1 its field, so the field is read from the label's
        // own row.
        return table.GetControlFromPosition(1, table.GetRow(l))!;
    }
}
