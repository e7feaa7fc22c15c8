/*
 * Starts the built program through run.sh in each of its test modes and checks the files each mode
 * leaves in out/ or in a given folder. The image checks only require each file to pass a minimum
 * size. One test runs the integration mode and then the precision mode. Another runs a copy of the
 * executable with no runtime beside it and expects the reported message.
 */
using System;
using System.IO;
using LightTranslate;
using Xunit;

/// <summary>The program's own test modes, started as the README starts the program.</summary>
public class ProgramModeTests
{
    [Fact]
    public void SelfTestPassesAndSavesPreview()
    {
        // Deleting the old preview first means the size check sees only a file this run wrote.
        File.Delete(Path.Combine(Harness.Out, "preview.png"));
        Harness.Start("--self-test");
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(Harness.Out, "self-test.txt")));
        Assert.True(new FileInfo(Path.Combine(Harness.Out, "preview.png")).Length > 1000);
    }

    [Fact]
    public void UiPreviewSavesEachWindow()
    {
        // A fresh GUID-named folder keeps earlier previews from passing the size checks.
        string folder = Path.Combine(Path.GetTempPath(), "ui-preview-" + Guid.NewGuid().ToString("N"));
        Harness.Start("--ui-preview " + folder);
        foreach (string name in new[] { "popup.png", "bubble.png", "settings.png" })
            Assert.True(new FileInfo(Path.Combine(folder, name)).Length > 300, name);
    }

    [Fact]
    public void IntegrationThenPrecisionTestPassOnTheRuntime()
    {
        // The finally kills any serve process left under out/runtime; the [o] bracket keeps
        // pkill's pattern from matching the shell that runs it.
        try
        {
            Harness.Start("--integration-test");
            string saved = File.ReadAllText(Path.Combine(Harness.Out, "真实翻译测试.json"));
            Assert.Contains("Tangential", saved);
            Harness.Start("--precision-test");
            Assert.Contains("\"chinese\":\"分量\"", File.ReadAllText(Path.Combine(Harness.Out, "精确选词测试.json")));
            Assert.True(File.Exists(Path.Combine(Harness.Out, "精确选词效果.png")));
        }
        finally { Harness.Run("pkill -f '" + Harness.Root + "/out/runtime/[o]llama.exe serve' || true"); }
    }

    [Fact]
    public void MissingRuntimeFolderIsReported()
    {
        string folder = Path.Combine(Path.GetTempPath(), "no-runtime-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Only the executable is copied, so no runtime is found. Harness.Run throws on the nonzero
        // exit, and the error file is written in that folder.
        File.Copy(Path.Combine(Harness.Out, "LightTranslate.exe"), Path.Combine(folder, "LightTranslate.exe"));
        Assert.Throws<Exception>(() => Harness.Run("mono '" + Path.Combine(folder, "LightTranslate.exe") + "' --integration-test"));
        Assert.Contains("本机翻译组件缺失", File.ReadAllText(Path.Combine(folder, "integration-error.txt")));
    }
}
