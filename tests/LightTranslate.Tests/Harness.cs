using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LightTranslate;
using Xunit;

// The tests share the display, the runtime port and settings.json, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The checkout, the programs started through run.sh, and waiting on the UI.</summary>
static class Harness
{
    public static readonly string Root = FindRoot();
    public static string Out { get { return Path.Combine(Root, "out"); } }

    static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "run.sh"))) return dir.FullName;
        throw new InvalidOperationException("run.sh not found above the test folder");
    }

    /// <summary>
    /// Runs a shell command from the checkout and returns its output. The output goes through a file,
    /// since a runtime the program leaves running would hold a pipe open.
    /// </summary>
    public static string Run(string command, int seconds = 60)
    {
        string log = Path.GetTempFileName();
        var start = new ProcessStartInfo("bash", "-c 'eval \"$RUN\" > \"$LOG\" 2>&1'") { UseShellExecute = false, WorkingDirectory = Root };
        start.EnvironmentVariables["RUN"] = command;
        start.EnvironmentVariables["LOG"] = log;
        using (var process = Process.Start(start))
        {
            if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException(command); }
            string output = File.ReadAllText(log);
            File.Delete(log);
            if (process.ExitCode != 0) throw new Exception(command + " exited " + process.ExitCode + ": " + output);
            return output;
        }
    }

    /// <summary>Runs LightTranslate through the README's start command.</summary>
    public static void Start(string arguments) { Run("./run.sh LightTranslate " + arguments, 120); }

    /// <summary>Lets the UI thread run until the condition holds or the time is up.</summary>
    public static bool Until(Func<bool> condition, int seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static void Pump(int milliseconds)
    {
        var watch = Stopwatch.StartNew();
        Until(() => watch.ElapsedMilliseconds >= milliseconds, milliseconds / 1000 + 1);
    }

    /// <summary>Starts the runtime beside the code under test and pulls its model, as Setup does.</summary>
    public static void PullModel()
    {
        LocalRuntime.Ensure(CancellationToken.None).GetAwaiter().GetResult();
        using (var http = new HttpClient())
        {
            var body = new StringContent("{\"model\":\"" + new Config().Model + "\",\"stream\":false}", Encoding.UTF8, "application/json");
            http.PostAsync("http://127.0.0.1:11435/api/pull", body).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }
    }

    public static void WriteSettings(string json)
    {
        if (json == null) File.Delete(Config.PathName); else File.WriteAllText(Config.PathName, json);
    }

    /// <summary>The first window on screen whose name (a control's text under Mono) matches, or null.</summary>
    public static string Window(string pattern)
    {
        string list = Harness.Run("for w in $(xdotool search --onlyvisible --name ''); do echo \"$w $(xdotool getwindowname $w)\"; done");
        foreach (string line in list.Split('\n'))
        {
            int space = line.IndexOf(' ');
            if (space > 0 && System.Text.RegularExpressions.Regex.IsMatch(line.Substring(space + 1), pattern)) return line.Substring(0, space);
        }
        return null;
    }

    public static bool Shown(string pattern, int seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        do if (Window(pattern) != null) return true;
        while (watch.Elapsed.TotalSeconds < seconds && Sleep());
        return false;
    }

    static bool Sleep() { Thread.Sleep(200); return true; }
}
