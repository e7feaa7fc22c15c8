using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LightTranslate;
using Xunit;

/// <summary>
/// The tray app as Program starts it, with xterm driven by xdotool as the other window: selections,
/// the bubble, the excluded list, the hotkey, the demo with its pairs, copy, Esc and read aloud.
/// </summary>
public class DesktopTests : IDisposable
{
    App app;
    Process xterm, tray;
    readonly string spoken = Path.Combine(Path.GetTempPath(), "spoken-" + Guid.NewGuid().ToString("N"));

    readonly SynchronizationContext previous = SynchronizationContext.Current;

    // The app's awaits come back to its UI thread through the Windows Forms context, as under Application.Run.
    public DesktopTests()
    {
        Harness.PullModel();
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public void Dispose()
    {
        if (app != null) app.ExitThread();
        if (xterm != null && !xterm.HasExited) xterm.Kill();
        if (tray != null && !tray.HasExited) tray.Kill();
        File.Delete(Path.Combine(Harness.Out, "settings.json"));
        Harness.Run("pkill -f '" + Harness.Root + "/out/runtime/[o]llama.exe serve' || true");
        Harness.WriteSettings(null);
        LocalRuntime.Stop();
        Harness.Pump(200);
        SynchronizationContext.SetSynchronizationContext(previous);
    }

    static Popup Popup { get { return Application.OpenForms.OfType<Popup>().FirstOrDefault(); } }
    static Button Button(Control form, string text) { return form.Controls.OfType<Button>().Single(b => b.Text == text); }

    /// <summary>Clicks a button as the mouse does; the popup's buttons take no focus, so PerformClick would not.</summary>
    static void Click(Button button) { typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty }); }

    void StartApp(string settings, bool demo = false)
    {
        Harness.WriteSettings(settings);
        app = new App(demo);
        Harness.Pump(300);
    }

    /// <summary>Starts the tray app as the README does and waits for its start balloon.</summary>
    void StartTray(string settings, string mode = "", string shown = "即可互译")
    {
        string file = Path.Combine(Harness.Out, "settings.json");
        if (settings == null) File.Delete(file); else File.WriteAllText(file, settings);
        tray = Process.Start(new ProcessStartInfo("bash", "run.sh LightTranslate " + mode) { UseShellExecute = false, WorkingDirectory = Harness.Root });
        Assert.True(Harness.Shown(shown, 60), "not started");
    }


    // The popup's status once a translation has come back with its pairs. Mono names a window by its
    // control's text, except a rich text box after its first text.
    const string Translated = "^选中任一词语查看对应";

    /// <summary>Opens an xterm showing the word, then double-clicks it, holding the second press as a hand would.</summary>
    void SelectInXterm(string word)
    {
        xterm = Process.Start("xterm", "-geometry 40x5+300+300 -e bash -c \"echo " + word + "; sleep 60\"");
        Harness.Run("xdotool search --sync --onlyvisible --pid " + xterm.Id);
        Thread.Sleep(500);
        Harness.Run("xdotool mousemove 310 307 click 1 mousedown 1 sleep 0.3 mouseup 1");
    }

    [Fact]
    public void SelectionInAnotherWindowIsTranslated()
    {
        StartTray(null);
        SelectInXterm("tangential");
        Assert.True(Harness.Shown("^tangential$"));
        Assert.True(Harness.Shown(Translated));
    }

    [Fact]
    public void BubbleAppearsBesideTheSelectionWithAutoTranslateOffAndTranslatesOnClick()
    {
        StartTray("{\"AutoTranslate\":false}");
        SelectInXterm("water");
        Assert.True(Harness.Shown("^译$"));
        Assert.False(Harness.Shown("^轻译$", 0));
        // The first bubble after the start stands where ReadSelection puts it, off the release point (310, 307).
        string bubble = Harness.Window("^译$");
        Assert.Contains("X=" + (310 + Ui.S(8)) + "\nY=" + (307 + Ui.S(14)) + "\n", Harness.Run("xdotool getwindowgeometry --shell " + bubble));
        Harness.Run("xdotool mousemove --window " + bubble + " 10 10 mousedown 1 sleep 0.15 mouseup 1");
        Assert.True(Harness.Shown("^water$"));
        Assert.True(Harness.Shown(Translated));
    }

    [Fact]
    public void SelectionInAnExcludedAppIsIgnored()
    {
        StartTray("{\"ExcludedApps\":[\"xterm\"]}");
        SelectInXterm("water");
        Thread.Sleep(3000);
        Assert.False(Harness.Shown("^轻译$", 0));
        Assert.False(Harness.Shown("^译$", 0));
    }

    /// <summary>
    /// Starts pdf-viewer.c, built as chrome, showing paper.pdf with "original" on the clipboard; it answers
    /// the app's Ctrl+C by copying the given text, or an image alone when that is empty. Then drags across it.
    /// </summary>
    void SelectInPdf(string copied)
    {
        string viewer = spoken + "-pdf/chrome";
        if (!File.Exists(viewer))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(viewer));
            Harness.Run("gcc -o " + viewer + " tests/LightTranslate.Tests/pdf-viewer.c -lX11");
        }
        if (xterm != null) { xterm.Kill(); xterm.WaitForExit(); }
        xterm = Process.Start(viewer, "original \"" + copied + "\"");
        Harness.Run("xdotool search --sync --onlyvisible --name '^paper.pdf$'");
        Harness.Run("xdotool mousemove 320 320 mousedown 1 sleep 0.2 mousemove 380 330 sleep 0.2 mouseup 1");
    }

    [Fact]
    public void ASelectionInAPdfIsCopiedAndTranslatedAndTheClipboardPutBackEvenWhenTheCopyHoldsNoText()
    {
        StartTray(null);
        SelectInPdf("tangential");
        Assert.True(Harness.Shown("^tangential$"));
        Assert.True(Harness.Shown(Translated));
        Assert.Equal("original", Harness.Run("xclip -o -selection clipboard"));
        Harness.Run("xdotool keydown Escape sleep 0.3 keyup Escape");
        SelectInPdf("");
        Thread.Sleep(3000);
        Assert.Equal("original", Harness.Run("xclip -o -selection clipboard || true"));
    }

    [Fact]
    public void HotkeyTranslatesTheClipboardAndEscHidesThePopup()
    {
        StartTray(null);
        Harness.Run("printf 磁场强度 | xclip -selection clipboard");
        Harness.Run("xdotool key ctrl+alt+t");
        Assert.True(Harness.Shown("^磁场强度$"));
        Assert.True(Harness.Shown("^中 → 英$"));
        Assert.True(Harness.Shown(Translated));
        Harness.Run("xdotool keydown Escape sleep 0.3 keyup Escape");
        Thread.Sleep(500);
        Assert.False(Harness.Shown("^轻译$", 0));
    }

    [Fact]
    public void DraggingTheHeadingMovesThePopup()
    {
        StartTray(null, "--demo", "^英 → 中$");
        string popup = Harness.Window("^轻译$"), before = Harness.Run("xdotool getwindowgeometry " + popup);
        Harness.Run("xdotool mousemove --window " + Harness.Window("^英 → 中$") + " 5 5 mousedown 1 sleep 0.3 mousemove_relative 100 50 sleep 0.3 mouseup 1");
        Thread.Sleep(500);
        Assert.NotEqual(before, Harness.Run("xdotool getwindowgeometry " + popup));
    }

    [Fact]
    public void DemoShowsItsPairsAndCopiesTheTranslation()
    {
        StartApp(null, demo: true);
        var popup = Popup;
        Assert.Equal("磁场强度矢量 H 的切向分量是连续的。", popup.Target.Text);
        Click(Button(popup, "复制"));
        Assert.Equal(popup.Target.Text, Clipboard.GetText());
        // Selecting the Chinese "切向" pairs it with "Tangential", which "读选词" then reads.
        UsePretendSpeech();
        Release(popup.Target, popup.Target.Text.IndexOf("切向"), 2);
        Click(Button(popup, "读选词"));
        Assert.True(Harness.Until(() => File.Exists(spoken) && File.ReadAllText(spoken) == "Tangential"), popup.Status.Text);
    }

    [Fact]
    public void FirstModelCallStartsTheRuntimeAndExitStopsIt()
    {
        StartApp(null, demo: true);
        LocalRuntime.Stop();
        Harness.Until(() => !Runtimes().Any());
        Click(Popup.Run);
        Assert.True(Harness.Until(() => Popup.Target.Text.StartsWith("切向分量")), Popup.Status.Text);
        Assert.Single(Runtimes());
        app.ExitThread();
        app = null;
        Assert.True(Harness.Until(() => !Runtimes().Any()));
    }

    [Fact]
    public void ALookupCancelledWhileTheRuntimeStartsLeavesNoRuntimeAfterExit()
    {
        StartApp(null, demo: true);
        LocalRuntime.Stop();
        Harness.Until(() => !Runtimes().Any());
        // "magnetic", then "field" at once: the second lookup cancels the first while the runtime starts.
        Release(Popup.Source, 28, 8);
        Release(Popup.Source, 37, 5);
        Assert.True(Harness.Until(() => Popup.Lookups == 0, 30), Popup.Status.Text);
        app.ExitThread();
        app = null;
        Assert.True(Harness.Until(() => !Runtimes().Any()));
    }

    static Process[] Runtimes()
    {
        string runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "ollama.exe");
        return Process.GetProcesses().Where(p => Arguments(p).Contains(runtime)).ToArray();
    }

    [Fact]
    public void ReadAloudSpeaksTheEnglishSideAndASecondClickStops()
    {
        UsePretendSpeech();
        StartApp(null, demo: true);
        var read = Button(Popup, "朗读");
        Click(read);
        Assert.Equal("停止", read.Text);
        Assert.True(Harness.Until(() => File.Exists(spoken) && File.ReadAllText(spoken) == Popup.Source.Text));
        Click(read);
        Assert.Equal("朗读", read.Text);
        Assert.True(Harness.Until(() => Process.GetProcesses().All(p => !Arguments(p).Contains(spoken + "-bin"))), "espeak-ng still running");
    }

    [Fact]
    public void KnownPairIsMarkedWithoutALookupAndAnUnknownOneStartsOne()
    {
        StartApp(null, demo: true);
        var popup = Popup;
        LocalRuntime.Stop();
        Release(popup.Source, 11, 9);
        Assert.Equal("component ↔ 分量", popup.Status.Text);
        Assert.Equal(0, popup.Lookups);
        Release(popup.Target, popup.Target.Text.IndexOf("切向"), 2);
        Assert.Equal("Tangential ↔ 切向", popup.Status.Text);
        Release(popup.Source, 28, 8);
        Assert.StartsWith("正在定位“magnetic”", popup.Status.Text);
        Assert.Equal(1, popup.Lookups);
    }

    /// <summary>Selects a range in a box and lets go of a key, as a keyboard selection ends.</summary>
    static void Release(RichTextBox box, int start, int length)
    {
        box.Select(start, length);
        typeof(Control).GetMethod("OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { new KeyEventArgs(Keys.ShiftKey) });
    }

    /// <summary>Puts an espeak-ng first on PATH that lists the real voices but writes what it is given to speak into a file and waits.</summary>
    void UsePretendSpeech()
    {
        string folder = spoken + "-bin";
        Directory.CreateDirectory(folder);
        string script = Path.Combine(folder, "espeak-ng");
        File.WriteAllText(script, "#!/bin/sh\n[ \"$1\" = --voices ] && exec /usr/bin/espeak-ng \"$@\"\ncat > " + spoken + ".part; mv " + spoken + ".part " + spoken + "; sleep 30\n");
        Harness.Run("chmod +x " + script);
        Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    static string Arguments(Process process)
    {
        try { return File.ReadAllText("/proc/" + process.Id + "/cmdline").Replace('\0', ' '); } catch (Exception) { return ""; }
    }
}
