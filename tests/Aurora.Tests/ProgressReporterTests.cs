using Aurora.Core;

namespace Aurora.Tests;

public class ProgressReporterTests
{
    private const long MiB = 1024 * 1024;

    [Fact]
    public void OverallNeverMovesBackWhenTheEstimateGrows()
    {
        var r = new ProgressReporter();
        r.Begin(ProgressStage.Metadata, "元数据");             // unknown size, weight 0.02
        r.Begin(ProgressStage.Libraries, "库", 32 * MiB, 3);   // 32 MiB at weight 0.32 → 100 MiB per weight
        Assert.Equal(34 * MiB, r.OverallTotal);
        r.Add(17 * MiB);
        Assert.Equal(0.5, r.Current.Overall, 6);

        // A later, larger stage lifts the estimate; the raw fraction falls but the bar holds.
        r.Begin(ProgressStage.Client, "客户端", 120 * MiB, 1);
        Assert.True((double)r.OverallDone / r.OverallTotal < 0.2);
        Assert.Equal(0.5, r.Current.Overall, 6);
        Assert.Equal(17 * MiB, r.OverallDone);
        Assert.Equal(0, r.Current.Done);

        r.Add(120 * MiB);
        Assert.Equal((double)r.OverallDone / r.OverallTotal, r.Current.Overall, 6);
        Assert.True(r.Current.Overall > 0.5);

        // An explicit total replaces the estimate.
        r.SetOverallTotal(1000 * MiB);
        Assert.Equal(1000 * MiB, r.OverallTotal);
    }

    [Theory]
    [InlineData(ProgressStage.Assets, ProgressStage.Libraries, 0, 1000)] // earlier stage: restart
    [InlineData(ProgressStage.Assets, ProgressStage.Assets, 0, 1000)]    // same stage (retry): restart
    [InlineData(ProgressStage.Assets, ProgressStage.Java, 400, 1000)]    // later stage: continue
    [InlineData(ProgressStage.Assets, ProgressStage.Idle, 0, 0)]         // Idle also drops the explicit total
    public void BeginOnAnEarlierStageRestarts(ProgressStage first, ProgressStage next, long overallDone, long overallTotal)
    {
        var r = new ProgressReporter();
        r.SetOverallTotal(1000);
        r.Begin(first, "a", 500, 2);
        r.Add(400);
        r.FileDone();
        r.Begin(next, "b");

        var s = r.Current;
        Assert.Equal(next, s.Stage);
        Assert.Equal((0L, 0), (s.Done, s.FilesDone));
        Assert.Equal(overallDone, r.OverallDone);
        Assert.Equal(overallTotal, r.OverallTotal);
        Assert.Equal(overallTotal == 0 ? 0 : (double)overallDone / overallTotal, s.Overall, 6);
    }

    [Theory]
    [InlineData(500, "资源", 500, "资源")]
    [InlineData(0, "", 200, "完成")]   // unknown total keeps the real count
    public void CompleteFillsTheStageAndPinsOverallAtOne(long total, string text, long done, string doneText)
    {
        var r = new ProgressReporter();
        ProgressSnapshot? last = null;
        r.Changed += s => last = s;
        r.Begin(ProgressStage.Assets, text, total, 4);
        r.Add(200);
        r.Complete();

        Assert.NotNull(last);   // Complete publishes at once
        Assert.Equal((ProgressStage.Done, doneText, done, 1.0), (last!.Stage, last.StageText, last.Done, last.Overall));
        Assert.Equal(last with { Elapsed = default, BytesPerSecond = 0 }, r.Current with { Elapsed = default, BytesPerSecond = 0 });
    }

    [Fact]
    public async Task ChangedIsThrottledButTheLastStateIsPublished()
    {
        var r = new ProgressReporter();
        var seen = new List<ProgressSnapshot>();
        r.Changed += s => { lock (seen) seen.Add(s); };
        r.Begin(ProgressStage.Libraries, "库", 100, 100);
        for (var i = 0; i < 100; i++)
        {
            r.Add(1);
            r.FileDone();
        }

        ProgressSnapshot Last() { lock (seen) return seen[^1]; }
        for (var wait = 0; wait < 40 && Last().FilesDone < 100; wait++)
            await Task.Delay(50);
        Assert.Equal((100L, 100), (Last().Done, Last().FilesDone));
        Assert.InRange(seen.Count, 2, 20);   // 200 calls, far fewer events
    }

    [Fact]
    public async Task SpeedIsBytesOverTheRecentWindowAndZeroOnceStalled()
    {
        // Small chunks under 0.15 s apart from the start still give a speed.
        var chunks = new ProgressReporter();
        chunks.Begin(ProgressStage.Assets, "资源");
        for (var i = 0; i < 10; i++)
        {
            chunks.Add(64 * 1024);
            await Task.Delay(40);
        }
        Assert.True(chunks.Current.BytesPerSecond > 0);

        var r = new ProgressReporter();
        r.Begin(ProgressStage.Assets, "资源");
        r.Add(MiB);
        await Task.Delay(320);   // Begin's sample at 0 bytes stays, and a 300 ms delay can end a little early
        r.Add(MiB);
        Assert.InRange(r.Current.BytesPerSecond, MiB / 3.0, 2 * MiB / 0.3);   // at most 2 MiB over at least 0.3 s

        await Task.Delay(1700);
        Assert.Equal(0, r.Current.BytesPerSecond);
    }
}
