using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Setup started as the README starts it, installing into its default folder under a
/// fresh data folder whose runtime/ already holds the runtime stand-in and its ready marker.
/// </summary>
public class SetupTests : IDisposable
{
    readonly string data = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
    Process setup;

    string Install { get { return Path.Combine(data, "QingyiTranslator"); } }

    public void Dispose()
    {
        if (setup != null && !setup.HasExited) setup.Kill();
        Harness.Run("pkill -f '" + data + "' || true");
    }

    void Start()
    {
        var start = new ProcessStartInfo("bash", "run.sh Setup") { UseShellExecute = false, WorkingDirectory = Harness.Root };
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        setup = Process.Start(start);
        Assert.True(Harness.Shown("^安装并启动$", 30));
        Harness.Run("xdotool mousemove --window " + Harness.Window("^安装并启动$") + " 20 20 click 1");
    }

    [Fact]
    public void InstallsPullsTheModelAndStartsTheApp()
    {
        string runtime = Path.Combine(Install, "runtime");
        Directory.CreateDirectory(runtime);
        foreach (string file in Directory.GetFiles(Path.Combine(Harness.Root, "stubs", "bin", "ollama")))
            File.Copy(file, Path.Combine(runtime, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(runtime, ".qingyi-v0.33.3-ready"), "");
        Start();
        // Without COM no shortcut can be made, and Setup says so before it starts the app.
        Assert.True(Harness.Shown("^轻译安装$", 60));
        Harness.Run("xdotool key Return");
        Assert.True(setup.WaitForExit(30000));
        foreach (string name in new[] { "LightTranslate.exe", "轻译.ico", "使用说明.txt", "第三方组件说明.txt" })
            Assert.True(File.Exists(Path.Combine(Install, name)), name);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Install, "models")));
        Assert.True(Harness.Shown("即可互译", 30), "the installed app did not start");
    }

    [Fact]
    public void FreshFolderStopsAtTheRuntimeDownload()
    {
        Start();
        Assert.True(Harness.Shown("^安装未完成", 60));
        Assert.False(Directory.Exists(Path.Combine(Install, "models")));
    }
}
