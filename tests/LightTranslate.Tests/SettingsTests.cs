/*
 * Checks that the Settings dialog writes both check boxes and the excluded list to settings.json,
 * and that Config.Load reads them back. A file that lacks keys must load their defaults.
 * AppFilter's parsing and toggling rules are also checked. The dialog test deletes the file before
 * and after, so it starts from defaults and leaves none behind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LightTranslate;
using Xunit;

/// <summary>Settings saved from the dialog and read back at the next start, and the app list's rules.</summary>
public class SettingsTests
{
    [Fact]
    public void DialogSavesBothBoxesAndLoadReadsThemBack()
    {
        try
        {
            Harness.WriteSettings(null);
            var config = Config.Load();
            config.ExcludedApps.Add("notepad");
            using (var dialog = new Settings(config))
            {
                dialog.Show();
                // Clearing every check box means both AutoTranslate and CheckUpdates must load as
                // false.
                foreach (var box in dialog.Controls.OfType<CheckBox>()) box.Checked = false;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "保存").PerformClick();
            }
            var loaded = Config.Load();
            Assert.False(loaded.AutoTranslate);
            Assert.False(loaded.CheckUpdates);
            Assert.Contains("notepad", loaded.ExcludedApps);

            // A file holding only AutoTranslate must load with CheckUpdates true and the default
            // excluded list.
            Harness.WriteSettings("{\"AutoTranslate\":false}");
            var older = Config.Load();
            Assert.True(older.CheckUpdates);
            Assert.Equal(AppFilter.Defaults, older.ExcludedApps);
        }
        finally { Harness.WriteSettings(null); }
    }

    [Fact]
    public void ParseSplitsOnEverySeparatorDropsExeAndDuplicates()
    {
        // Commas, semicolons in either width and line breaks all split. Case and ".exe" are
        // dropped, so "cmd.exe" and "CMD" become one "cmd", and blank entries vanish.
        Assert.Equal(new[] { "cmd", "notepad", "code", "vim", "word" }, AppFilter.Parse("cmd.exe，CMD; notepad\r\ncode,vim；word\n\n"));
        // A name left empty once ".exe" goes, and one of 101 characters, are both rejected.
        Assert.Empty(AppFilter.Parse(" .exe ;" + new string('x', 101)));
    }

    [Fact]
    public void ToggleRemovesEveryMatchingEntryThenAddsBack()
    {
        var list = new List<string> { "cmd", "CMD.exe", "notepad" };
        // The first call removes both "cmd" and "CMD.exe" and returns false; the second adds "cmd"
        // back and returns true.
        Assert.False(AppFilter.Toggle(list, "cmd"));
        Assert.Equal(new[] { "notepad" }, list);
        Assert.True(AppFilter.Toggle(list, "cmd"));
        Assert.True(AppFilter.Contains(list, "CMD"));
    }
}
