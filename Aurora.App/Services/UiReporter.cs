/*
 * Tracks download progress across sequential stages and forwards snapshots to the UI thread.
 * Begin, Add, FileDone, SetDetail and Complete replace an immutable snapshot under a lock. Emit
 * then raises Changed and Updated outside the lock, at most once per 80 ms, except for forced
 * stage changes, detail text and completion. Overall progress is the byte totals of earlier stages
 * plus the current stage's bytes, divided by a running total that only grows.
 */
using System.Windows;
using Aurora.Core;

namespace Aurora.App.Services;

public sealed class UiReporter : IProgressReporter
{
    private readonly object _lock = new();
    private ProgressSnapshot _current = ProgressSnapshot.Empty;
    private long _stageBase;
    private long _stageTotal;
    /// <summary>
    /// Sum of the declared byte totals of earlier stages. Each Begin folds the previous stage's
    /// total into it.
    /// </summary>
    private long _overallBase;
    /// <summary>
    /// Only ever grows, because SetOverallTotal and Begin both take the maximum; a smaller later
    /// estimate is ignored.
    /// </summary>
    private long _overallTotal;
    private DateTime _lastSample = DateTime.UtcNow;
    private long _bytesSinceSample;
    private double _speed;
    private readonly DateTime _started = DateTime.UtcNow;
    private DateTime _lastEmit = DateTime.MinValue;

    public event Action<ProgressSnapshot>? Changed;
    public event Action<ProgressSnapshot>? Updated;

    public ProgressSnapshot Current
    {
        get { lock (_lock) return _current; }
    }

    public void SetOverallTotal(long bytes)
    {
        lock (_lock)
        {
            _overallTotal = Math.Max(_overallTotal, bytes);
        }
    }

    public void Begin(ProgressStage stage, string stageText, long total = 0, int files = 0)
    {
        lock (_lock)
        {
            // Adds the ending stage's declared total, not the bytes actually counted, so a stage
            // that stopped early still advances overall progress by its full size. For example,
            // stage totals of 100 and then 50 give a base of 100 and an overall total of at least
            // 150.
            _overallBase += _stageTotal;
            _stageBase = _overallBase;
            _stageTotal = Math.Max(0, total);
            _overallTotal = Math.Max(_overallTotal, _overallBase + _stageTotal);
            _current = _current with
            {
                Stage = stage,
                StageText = stageText,
                Detail = "",
                Done = 0,
                Total = _stageTotal,
                FilesDone = 0,
                FilesTotal = files,
            };
        }
        Emit(force: true);
    }

    public void Add(long bytes)
    {
        if (bytes <= 0) return;
        lock (_lock)
        {
            _bytesSinceSample += bytes;
            var now = DateTime.UtcNow;
            // Speed is resampled at most every 0.4 s and blended 70/30 with the previous value, so
            // 1000 B/s followed by a 2000 B/s sample gives 1300 B/s. The first sample is taken as
            // is.
            var elapsed = (now - _lastSample).TotalSeconds;
            if (elapsed >= 0.4)
            {
                var rate = _bytesSinceSample / elapsed;
                _speed = _speed <= 0 ? rate : _speed * 0.7 + rate * 0.3;
                _bytesSinceSample = 0;
                _lastSample = now;
            }
            // With a known stage total, Done is capped at that total; with a zero total it simply
            // accumulates.
            var stageDone = Math.Min(_stageTotal > 0 ? _stageTotal : long.MaxValue, _current.Done + bytes);
            if (_stageTotal > 0)
            {
                stageDone = Math.Min(stageDone, _stageTotal);
            }
            // With base 100, stageDone 25 and overall total 150, overall is about 0.83. With no
            // known total it stays 0.
            var overall = _overallTotal > 0
                ? Math.Clamp((double)(_overallBase + stageDone) / _overallTotal, 0, 1)
                : 0;
            _current = _current with { Done = stageDone, Overall = overall, BytesPerSecond = _speed, Elapsed = DateTime.UtcNow - _started };
        }
        Emit();
    }

    public void FileDone()
    {
        lock (_lock)
        {
            _current = _current with { FilesDone = _current.FilesDone + 1 };
        }
        Emit();
    }

    public void SetDetail(string detail)
    {
        lock (_lock)
        {
            _current = _current with { Detail = detail };
        }
        Emit(force: true);
    }

    public void Complete()
    {
        lock (_lock)
        {
            _current = _current with
            {
                Stage = ProgressStage.Done,
                StageText = "完成",
                Overall = 1,
                Done = _stageTotal > 0 ? _stageTotal : _current.Done,
                Total = _stageTotal > 0 ? _stageTotal : _current.Total,
                BytesPerSecond = _speed,
                Elapsed = DateTime.UtcNow - _started,
            };
        }
        Emit(force: true);
    }

    private void Emit(bool force = false)
    {
        var now = DateTime.UtcNow;
        // Unforced calls within 80 ms of the last emit are dropped, so a final unforced update may
        // never reach the UI. Complete forces its emit so the end state always arrives.
        if (!force && (now - _lastEmit).TotalMilliseconds < 80)
        {
            return;
        }
        _lastEmit = now;
        // The snapshot is read after the lock is released so handlers never run under it. Because
        // the record is immutable, later updates cannot alter what the dispatcher delivers.
        var snapshot = Current;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        if (dispatcher.CheckAccess())
        {
            Raise(snapshot);
        }
        else
        {
            // Off the UI thread the events are queued asynchronously; on it they are raised
            // immediately.
            dispatcher.BeginInvoke(() => Raise(snapshot));
        }
    }

    private void Raise(ProgressSnapshot snapshot)
    {
        Changed?.Invoke(snapshot);
        Updated?.Invoke(snapshot);
    }
}
