/*
 * Keeps one shared, lock-guarded progress state for a staged install and turns it into immutable
 * snapshots for listeners. Begin, Add, FileDone, SetDetail, SetOverallTotal and Complete each
 * change state under _gate, record a speed sample, then let RequestPublishLocked decide whether to
 * publish now, schedule a delayed publish, or skip. The chosen handler always runs after the lock
 * is released. Overall progress is bytes done divided by either an explicit total or an estimate
 * built from per-stage byte totals and stage weights, and it never falls between resets. A Begin
 * for an earlier or the same stage restarts all counters.
 */
using System.Diagnostics;

namespace Aurora.Core;

/// <summary>Thread-safe progress state with speed and overall percentage.</summary>
public sealed class ProgressReporter : IProgressReporter
{
    private const int ThrottleMs = 100;
    private const double SpeedWindowSeconds = 2;
    /// <summary>
    /// Bytes assumed per unit of weight when no begun stage has a known size, e.g. a lone Java
    /// stage (0.12) is estimated at about 12.6 MB.
    /// </summary>
    private const double FallbackBytesPerWeight = 100d * 1024d * 1024d;

    /// <summary>
    /// The weights add up to 1.0, but they are only used to estimate the byte size of stages begun
    /// without a total, never to split the percentage directly.
    /// </summary>
    private static readonly IReadOnlyDictionary<ProgressStage, double> StageWeights =
        new Dictionary<ProgressStage, double>
        {
            [ProgressStage.Idle] = 0.0,
            [ProgressStage.Metadata] = 0.02,
            [ProgressStage.Libraries] = 0.32,
            [ProgressStage.Client] = 0.12,
            [ProgressStage.Assets] = 0.28,
            [ProgressStage.Java] = 0.12,
            [ProgressStage.Loader] = 0.02,
            [ProgressStage.Modpack] = 0.06,
            [ProgressStage.Mods] = 0.05,
            [ProgressStage.Launching] = 0.01,
            [ProgressStage.Done] = 0.0,
        };

    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Pairs of seconds since the clock started and overall bytes done, trimmed to about a
    /// two-second window for the speed figure.
    /// </summary>
    private readonly List<(double T, long Done)> _samples = new(8);
    /// <summary>
    /// Gets one entry per Begin, including zero-total entries that mark a stage of unknown size,
    /// and is cleared only on reset.
    /// </summary>
    private readonly List<(ProgressStage Stage, long Total)> _stageTotals = new(4);

    private ProgressStage _stage;
    private string _stageText = "";
    private string _detail = "";
    private long _done;
    private long _total;
    private int _filesDone;
    private int _filesTotal;

    private long _overallDone;
    private long _overallTotal;
    /// <summary>
    /// Highest overall fraction computed so far, which keeps the bar from moving back when the
    /// estimated total grows.
    /// </summary>
    private double _overallMax;

    private bool _dirty;
    private bool _pendingPublish;
    /// <summary>
    /// Bumped by every publish decision, so a delayed publish fires only if nothing else published
    /// or was scheduled after it.
    /// </summary>
    private int _publishGeneration;
    private long _lastPublishTimestamp;

    public event Action<ProgressSnapshot>? Changed;

    public ProgressSnapshot Current
    {
        get
        {
            lock (_gate)
            {
                return BuildSnapshotLocked();
            }
        }
    }

    public long OverallDone
    {
        get
        {
            lock (_gate)
            {
                return _overallDone;
            }
        }
    }

    public long OverallTotal
    {
        get
        {
            lock (_gate)
            {
                return EffectiveTotalLocked();
            }
        }
    }

    public void SetOverallTotal(long bytes)
    {
        ProgressSnapshot? snap;
        Action<ProgressSnapshot>? handler;
        lock (_gate)
        {
            _overallTotal = Math.Max(0L, bytes);
            (snap, handler) = RequestPublishLocked(force: false);
        }
        // The handler runs outside the lock, so a slow listener does not block other threads that
        // report progress.
        InvokeHandler(handler, snap);
    }

    public void Begin(ProgressStage stage, string stageText, long total = 0, int files = 0)
    {
        ProgressSnapshot? snap;
        Action<ProgressSnapshot>? handler;
        lock (_gate)
        {
            // Going back to Idle also drops the explicit overall total, while a Retry or Repair
            // restart keeps it.
            if (stage == ProgressStage.Idle || IsTaskRestartLocked(stage))
            {
                ResetLocked(clearOverallTotal: stage == ProgressStage.Idle);
            }

            _stage = stage;
            _stageText = stageText ?? "";
            _detail = "";
            _total = Math.Max(0L, total);
            _done = 0;
            _filesTotal = Math.Max(0, files);
            _filesDone = 0;
            _stageTotals.Add((stage, _total));

            RecordSampleLocked();
            (snap, handler) = RequestPublishLocked(force: true);
        }

        InvokeHandler(handler, snap);
    }

    public void Add(long bytes)
    {
        // Zero or negative amounts are ignored, so byte counters only grow between resets.
        if (bytes <= 0)
        {
            return;
        }

        ProgressSnapshot? snap;
        Action<ProgressSnapshot>? handler;
        lock (_gate)
        {
            _done += bytes;
            // _done is counted per stage, while _overallDone keeps growing across stages and feeds
            // both speed and overall progress.
            _overallDone += bytes;
            RecordSampleLocked();
            (snap, handler) = RequestPublishLocked(force: false);
        }

        InvokeHandler(handler, snap);
    }

    public void FileDone()
    {
        ProgressSnapshot? snap;
        Action<ProgressSnapshot>? handler;
        lock (_gate)
        {
            _filesDone++;
            RecordSampleLocked();
            (snap, handler) = RequestPublishLocked(force: false);
        }

        InvokeHandler(handler, snap);
    }

    public void SetDetail(string detail)
    {
        ProgressSnapshot? snap;
        Action<ProgressSnapshot>? handler;
        lock (_gate)
        {
            _detail = detail ?? "";
            (snap, handler) = RequestPublishLocked(force: false);
        }

        InvokeHandler(handler, snap);
    }

    public void Complete()
    {
        ProgressSnapshot? snap;
        Action<ProgressSnapshot>? handler;
        lock (_gate)
        {
            _stage = ProgressStage.Done;
            _stageText = string.IsNullOrWhiteSpace(_stageText) ? "完成" : _stageText;
            _detail = "";

            // A stage with an unknown total keeps its real byte count instead of being marked
            // full.
            if (_total > 0)
            {
                _done = _total;
            }

            // Together with the Done check in ComputeOverallLocked, this pins the overall value at
            // 1.
            _overallMax = 1;
            RecordSampleLocked();
            (snap, handler) = RequestPublishLocked(force: true);
        }

        InvokeHandler(handler, snap);
    }

    public void Reset()
    {
        lock (_gate)
        {
            ResetLocked(clearOverallTotal: true);
            // Reset publishes nothing itself; _dirty only lets an already scheduled delayed
            // publish report the cleared state.
            _dirty = true;
        }
    }

    private void ResetLocked(bool clearOverallTotal)
    {
        _stage = ProgressStage.Idle;
        _stageText = "";
        _detail = "";
        _done = 0;
        _total = 0;
        _filesDone = 0;
        _filesTotal = 0;
        _overallDone = 0;
        _overallMax = 0;

        if (clearOverallTotal)
        {
            _overallTotal = 0;
        }

        _stageTotals.Clear();
        _samples.Clear();
        // Restarting the clock sets Elapsed back to zero and keeps old sample times out of the
        // speed window.
        _clock.Restart();
    }

    // 阶段回退或同一阶段再次 Begin（Retry/Repair）时视为任务重开并清零。
    private bool IsTaskRestartLocked(ProgressStage next)
    {
        // With _stage at Assets (4), Begin(Libraries) or Begin(Assets) resets and Begin(Java)
        // continues; Begin after Complete always resets because Done is 10.
        return StageOrder(next) <= StageOrder(_stage);
    }

    private static int StageOrder(ProgressStage stage)
    {
        return stage switch
        {
            ProgressStage.Idle => 0,
            ProgressStage.Metadata => 1,
            ProgressStage.Libraries => 2,
            ProgressStage.Client => 3,
            ProgressStage.Assets => 4,
            ProgressStage.Java => 5,
            ProgressStage.Loader => 6,
            ProgressStage.Modpack => 7,
            ProgressStage.Mods => 8,
            ProgressStage.Launching => 9,
            ProgressStage.Done => 10,
            _ => 0,
        };
    }

    private static double Weight(ProgressStage stage)
    {
        // Stages missing from the table count as weight 0.05.
        return StageWeights.TryGetValue(stage, out var w) ? w : 0.05;
    }

    /// <summary>
    /// Example: Metadata with no total and Libraries at 320 MB give 320/0.32 = 1000 MB per weight,
    /// so the estimate is 320 + 0.02×1000 = 340 MB.
    /// </summary>
    private long EffectiveTotalLocked()
    {
        if (_overallTotal > 0)
        {
            return _overallTotal;
        }

        long knownBytes = 0;
        double knownWeight = 0;
        double unknownWeight = 0;

        foreach (var (stage, total) in _stageTotals)
        {
            if (total > 0)
            {
                knownBytes += total;
                knownWeight += Weight(stage);
            }
            else
            {
                unknownWeight += Weight(stage);
            }
        }

        var bytesPerWeight = knownWeight > 0
            ? knownBytes / knownWeight
            : FallbackBytesPerWeight;
        // A floor of 1 MiB per weight stops a tiny known stage from shrinking the estimate for the
        // unknown stages.
        bytesPerWeight = Math.Max(bytesPerWeight, 1024d * 1024d);

        var estimated = knownBytes + (long)Math.Round(unknownWeight * bytesPerWeight);
        // This is never below bytes already done, so the ratio never passes 1.
        return Math.Max(estimated, _overallDone);
    }

    private double ComputeOverallLocked()
    {
        if (_stage == ProgressStage.Done)
        {
            return 1;
        }

        var overall = EffectiveTotalLocked();
        if (overall <= 0)
        {
            return 0;
        }

        return Math.Clamp((double)_overallDone / overall, 0, 1);
    }

    private ProgressSnapshot BuildSnapshotLocked()
    {
        var now = _clock.Elapsed.TotalSeconds;
        var overall = ComputeOverallLocked();

        if (_stage != ProgressStage.Idle)
        {
            // This also runs from the Current getter, so reading the state can raise the kept
            // maximum.
            _overallMax = Math.Max(_overallMax, overall);
        }

        // If a new stage with a known size lifts the estimate from 340 to 500 MB, the raw fraction
        // drops, but the earlier maximum is shown until progress passes it.
        overall = _stage == ProgressStage.Idle ? 0 : Math.Max(overall, _overallMax);

        return new ProgressSnapshot(
            Stage: _stage,
            StageText: _stageText,
            Detail: _detail,
            Done: _done,
            Total: _total,
            Overall: Math.Clamp(overall, 0, 1),
            BytesPerSecond: ComputeSpeedLocked(now),
            FilesDone: _filesDone,
            FilesTotal: _filesTotal,
            Elapsed: _clock.Elapsed);
    }

    private void RecordSampleLocked()
    {
        var now = _clock.Elapsed.TotalSeconds;
        // A sample under 0.15 s after the one before the last overwrites the last one, which keeps
        // the list short during rapid Add calls while the first sample stays as the start.
        if (_samples.Count > 1 && now - _samples[^2].T < 0.15)
        {
            _samples[^1] = (now, _overallDone);
        }
        else
        {
            _samples.Add((now, _overallDone));
        }

        PruneSamplesLocked(now);
    }

    private void PruneSamplesLocked(double now)
    {
        // At least two samples always remain, even stale ones; ComputeSpeedLocked then reports 0
        // through its staleness check.
        while (_samples.Count > 2 && now - _samples[0].T > SpeedWindowSeconds)
        {
            _samples.RemoveAt(0);
        }
    }

    private double ComputeSpeedLocked(double now)
    {
        PruneSamplesLocked(now);
        if (_samples.Count < 2)
        {
            return 0;
        }

        var first = _samples[0];
        var last = _samples[^1];
        // No sample for 1.5 s means the transfer has stalled, so speed reads 0 instead of an old
        // rate.
        if (now - last.T > 1.5)
        {
            return 0;
        }

        // Example: the first sample at 10.0 s with 4 MB and the last at 11.6 s with 12 MB give 8
        // MB / 1.6 s = 5 MB/s; spans under 0.1 s are skipped to avoid spikes.
        var dt = last.T - first.T;
        if (dt < 0.1)
        {
            return 0;
        }

        return Math.Max(0, (last.Done - first.Done) / dt);
    }

    private (ProgressSnapshot? Snapshot, Action<ProgressSnapshot>? Handler) RequestPublishLocked(bool force)
    {
        _dirty = true;
        if (force)
        {
            _pendingPublish = false;
            _publishGeneration++;
            return (PublishLocked(), Changed);
        }

        // _lastPublishTimestamp starts at zero, so the first unforced request finds a large gap
        // and publishes at once.
        var elapsedMs = (Stopwatch.GetTimestamp() - _lastPublishTimestamp) * 1000.0 / Stopwatch.Frequency;
        if (!_pendingPublish && elapsedMs >= ThrottleMs)
        {
            _publishGeneration++;
            return (PublishLocked(), Changed);
        }

        if (_pendingPublish)
        {
            // The scheduled publish reads state when it runs, so this change is already covered.
            return (null, null);
        }

        _pendingPublish = true;
        // Example: the last publish was 40 ms ago, so the delay is 60 ms; at least 1 ms is always
        // used.
        var delayMs = Math.Max(1, (int)Math.Ceiling(ThrottleMs - elapsedMs));
        // A later forced or immediate publish bumps the generation, which turns this scheduled one
        // into a no-op.
        var generation = ++_publishGeneration;
        _ = Task.Delay(delayMs).ContinueWith(
            _ =>
            {
                ProgressSnapshot? snap = null;
                Action<ProgressSnapshot>? handler = null;
                lock (_gate)
                {
                    _pendingPublish = false;
                    // The flag is cleared before the checks, so a skipped run still lets the next
                    // change schedule a new publish.
                    if (generation != _publishGeneration || !_dirty)
                    {
                        return;
                    }

                    snap = PublishLocked();
                    handler = Changed;
                }

                InvokeHandler(handler, snap);
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        return (null, null);
    }

    private ProgressSnapshot PublishLocked()
    {
        // Starts a new throttle window for the next unforced request.
        _lastPublishTimestamp = Stopwatch.GetTimestamp();
        _dirty = false;
        return BuildSnapshotLocked();
    }

    private static void InvokeHandler(Action<ProgressSnapshot>? handler, ProgressSnapshot? snapshot)
    {
        if (handler is null || snapshot is null)
        {
            return;
        }

        try
        {
            handler(snapshot);
        }
        catch
        {
            // 进度回调失败不应中断下载/安装
        }
    }
}
