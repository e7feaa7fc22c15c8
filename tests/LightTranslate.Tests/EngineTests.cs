/*
 * Runs real translations through Engine.Translate on the local runtime and checks the reply, its
 * alignment spans and the messages for a missing model and an over-long reply. xUnit builds a new
 * instance per test, so each test first pulls the default model and then stops the runtime in
 * Dispose.
 */
using System;
using System.Linq;
using System.Threading;
using LightTranslate;
using Xunit;

/// <summary>Translation through Engine and the runtime LocalRuntime starts beside the code.</summary>
public class EngineTests : IDisposable
{
    public EngineTests() { Harness.PullModel(); }
    public void Dispose() { LocalRuntime.Stop(); }

    static Answer Translate(Config config, string text)
    {
        // Blocks on the async call with no cancellation, with Context set to the text itself.
        return Engine.Translate(config, new Selection { Text = text, Context = text }, CancellationToken.None).GetAwaiter().GetResult();
    }

    [Fact]
    public void ChinesePassageTranslatesToEnglishWithAlignments()
    {
        Answer answer = Translate(new Config(), "磁场强度矢量 H 的切向分量是连续的。");
        Assert.StartsWith("Magnetic field intensity vector", answer.translation);
        var spans = Engine.Align("磁场强度矢量 H 的切向分量是连续的。", answer);
        // 切 sits at source index 10: 磁场强度矢量 takes indexes 0 to 5, then a space, H, a space and 的
        // at 9.
        Assert.Contains(spans, s => answer.translation.Substring(s.T, s.TL) == "tangential" && s.S == 10);
    }

    [Fact]
    public void ModelNeverPulledGivesMissingModelMessage()
    {
        // Assert.Throws matches the exact type Exception, not a subclass.
        var error = Assert.Throws<Exception>(() => Translate(new Config { Model = "never-pulled:1b" }, "water"));
        Assert.StartsWith("本地模型缺失", error.Message);
    }

    [Fact]
    public void ReplyCutAtNumPredictGivesLengthMessage()
    {
        // 500 five-letter words, 499 spaces and a period make 3,000 characters, enough for the
        // reply to hit the output cap.
        string text = string.Join(" ", Enumerable.Repeat("zyxwv", 500)) + ".";
        var error = Assert.Throws<Exception>(() => Translate(new Config(), text));
        Assert.StartsWith("译文超出本机模型的输出长度", error.Message);
    }
}
