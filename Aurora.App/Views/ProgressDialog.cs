/*
 * Runs one long task behind a modal window and shows its reporter's snapshots: stage, progress
 * bar, bytes, files, speed and detail. The task runs on the thread pool; the UiReporter it is
 * handed brings every snapshot back to this window's thread. Cancel, Escape and the close box
 * cancel the token and the window stays until the task has stopped. When the task ends the window
 * closes; an error is then shown in a message dialog and the result is default (false for the
 * overload without a value), and a cancellation gives the same result with a toast.
 */
using System.Windows;
using System.Windows.Controls;
using Aurora.App.Services;
using Aurora.App.Views.Controls;
using Aurora.Core;

namespace Aurora.App.Views;

public sealed class ProgressDialog : DialogWindow
{
    private readonly UiReporter _reporter = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly TextBlock _stage = BodyText("正在准备…");
    private readonly TextBlock _numbers = BodyText("", true);
    private readonly TextBlock _detail = BodyText("", true);
    private readonly ProgressBar _bar = new() { Height = 6, Minimum = 0, Maximum = 1, IsIndeterminate = true, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button _cancel;
    private bool _finished;

    private ProgressDialog(string title) : base(460)
    {
        SetTitle(title);
        _detail.TextWrapping = TextWrapping.NoWrap;
        _detail.TextTrimming = TextTrimming.CharacterEllipsis;
        AddBody(_stage);
        AddBody(_bar);
        AddBody(_numbers);
        AddBody(_detail);
        _cancel = AddButton("取消", false, Cancel);
        _reporter.Changed += ShowSnapshot;
        Closing += (_, e) =>
        {
            if (_finished) return;
            e.Cancel = true;
            Cancel();
        };
    }

    public static T? Run<T>(Window? owner, string title, Func<IProgressReporter, CancellationToken, Task<T>> work)
    {
        var dialog = new ProgressDialog(title) { Owner = owner };
        T? result = default;
        Exception? error = null;
        var cancelled = false;
        dialog.Loaded += async (_, _) =>
        {
            try { result = await Task.Run(() => work(dialog._reporter, dialog._cts.Token)); }
            catch (OperationCanceledException) when (dialog._cts.IsCancellationRequested) { cancelled = true; }
            catch (Exception ex) { error = ex; }
            dialog._finished = true;
            dialog.Close();
        };
        dialog.ShowDialog();
        if (error is not null)
            new MessageDialog(title + " 失败", ErrorText.Describe(error), MessageKind.Error) { Owner = owner }.ShowDialog();
        else if (cancelled)
            Ui.Toast("已取消：" + title, ToastKind.Warning);
        return result;
    }

    public static bool Run(Window? owner, string title, Func<IProgressReporter, CancellationToken, Task> work) =>
        Run<bool>(owner, title, async (reporter, ct) =>
        {
            await work(reporter, ct);
            return true;
        });

    /// <summary>
    /// The bar follows the overall fraction when the reporter knows one, else the stage's, and
    /// spins while neither is known.
    /// </summary>
    private void ShowSnapshot(ProgressSnapshot snapshot)
    {
        if (!_cts.IsCancellationRequested) _stage.Text = string.IsNullOrEmpty(snapshot.StageText) ? "正在处理…" : snapshot.StageText;
        var fraction = snapshot.Overall > 0 ? snapshot.Overall : snapshot.Fraction;
        _bar.IsIndeterminate = fraction <= 0;
        _bar.Value = fraction;
        var parts = new List<string>();
        if (fraction > 0) parts.Add($"{fraction * 100:0}%");
        if (snapshot.Total > 0) parts.Add($"{Ui.FormatBytes(snapshot.Done)} / {Ui.FormatBytes(snapshot.Total)}");
        if (snapshot.FilesTotal > 0) parts.Add($"文件 {snapshot.FilesDone}/{snapshot.FilesTotal}");
        if (snapshot.BytesPerSecond > 0) parts.Add(Ui.FormatBytes(snapshot.BytesPerSecond) + "/s");
        _numbers.Text = string.Join(" · ", parts);
        _detail.Text = snapshot.Detail;
    }

    private void Cancel()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _cancel.IsEnabled = false;
        _stage.Text = "正在取消…";
    }

    protected override void OnEscape() => Cancel();
}
