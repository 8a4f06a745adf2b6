/*
 * Drives the home page. Reload rescans installed versions into the bound list and restores a
 * selection, then either shows an empty-state prompt or passes the selection to UpdateHero, which
 * fills the hero panel and resolves Java on a worker thread. The play button and each row's
 * quick-play button both go through LaunchAsync, which the _launching flag guards, streams
 * progress to OnProgress and stores the resulting GameSession. The launcher's GameExited event
 * comes back through the dispatcher to clear the running state and rescan. _selected and _session
 * are the state every handler reads.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Aurora.App.Services;
using Aurora.Core;

namespace Aurora.App.Views.Pages;

public partial class HomePage : UserControl, IPageLifecycle, IThemed, IAccountAware
{
    /// <summary>
    /// Mirrors the list selection; background Java lookups compare against it to drop results for a
    /// version no longer selected.
    /// </summary>
    private VersionItemViewModel? _selected;
    /// <summary>
    /// Most recently started session, or null before any launch; play and the button text check
    /// IsRunning and VersionId on it.
    /// </summary>
    private GameSession? _session;
    /// <summary>
    /// True from the start of LaunchAsync until its finally block; it blocks a second launch and
    /// makes the hero show the preparing state.
    /// </summary>
    private bool _launching;

    /// <summary>
    /// The list is bound to _items once, so later reloads only mutate the collection; the
    /// GameExited subscription lasts for the page's lifetime.
    /// </summary>
    public HomePage()
    {
        InitializeComponent();
        VersionList.ItemsSource = _items;
        Loaded += (_, _) => Reload();
        PageContext.Launcher.GameExited += OnGameExited;
        // A game started from the instances page becomes the session Play_Click can stop.
        PageContext.Launcher.GameStarted += session => _session = session;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the collection is ready when the
    /// constructor binds it despite being declared below.
    /// </summary>
    private readonly ObservableCollection<VersionItemViewModel> _items = new();

    public void OnActivated()
    {
        Reload();
        UpdateAccountHint();
    }

    /// <summary>
    /// After an install or import LastVersion names the new version, so it wins over the current
    /// pick here.
    /// </summary>
    public void OnVersionsChanged()
    {
        _selected = null;
        Reload();
    }

    public void OnDeactivated() { }

    public void OnAccountChanged() => UpdateAccountHint();

    private void Reload()
    {
        var scanned = PageContext.Launcher.ScanInstalled();
        // The current pick wins over the saved LastVersion; it is read before Clear so the rebuild
        // can restore it.
        var previous = _selected?.Id ?? PageContext.Services.Config.LastVersion;
        _items.Clear();
        foreach (var version in scanned)
        {
            var loaderText = version.LoaderVersion;
            // A Fabric entry with a loader version reads "Fabric <version> · <relative time>"; an
            // empty loader version drops the number and its space, and vanilla shows only its
            // label and the time.
            var subtitle = version.Loader == "原版"
                ? "原版 · " + Ui.FormatRelative(version.LastPlayedUnix)
                : version.Loader + (string.IsNullOrEmpty(loaderText) ? "" : " " + loaderText)
                  + " · " + Ui.FormatRelative(version.LastPlayedUnix);
            // Marks the saved choice even when a different item ends up selected.
            if (version.Id == PageContext.Services.Config.LastVersion) subtitle = "上次选择 · " + subtitle;
            // The four known loaders get two-letter badges and anything else, vanilla included,
            // gets MC; a version with no recorded play count shows 0.
            _items.Add(new VersionItemViewModel
            {
                Id = version.Id,
                Name = version.Id,
                BaseVersion = version.BaseVersion,
                Loader = version.Loader,
                LoaderVersion = loaderText,
                Subtitle = subtitle,
                BadgeText = version.Loader switch { "Fabric" => "FB", "Quilt" => "QT", "Forge" => "FG", "NeoForge" => "NF", _ => "MC" },
                BadgeBrush = VersionItemViewModel.LoaderBrush(version.Loader),
                LastPlayed = version.LastPlayedUnix,
                PlayCount = PageContext.Services.Config.PlayCount.GetValueOrDefault(version.Id),
            });
        }

        // Falls back from the previous id to the first item, and to null when the list is empty.
        var selected = _items.FirstOrDefault(i => i.Id == previous) ?? _items.FirstOrDefault();
        // Assigning SelectedItem can raise SelectionChanged, which persists LastVersion; _selected
        // is also set directly because no event fires when the selection is unchanged.
        VersionList.SelectedItem = selected;
        _selected = selected;
        if (_items.Count == 0)
        {
            HeroVersion.Text = "尚未安装版本";
            HeroMeta.Text = "前往「下载中心」安装你的第一个游戏版本，支持原版、Fabric、Quilt、Forge 与 NeoForge。";
            LoaderLabel.Text = "开始";
            StateLabel.Text = "等待安装";
            PlayText.Text = "去下载";
            // Stays enabled in the empty state because Play_Click navigates to the download page
            // when there are no items.
            PlayButton.IsEnabled = true;
            DetailJava.Text = "—";
            DetailLoader.Text = "—";
            DetailDir.Text = PageContext.Services.Config.GameDirectory;
            StatLaunchCount.Text = "0";
            StatLastPlayed.Text = "从未启动";
        }
        else
        {
            PlayButton.IsEnabled = true;
            UpdateHero(selected);
        }
        // Megabytes shown as gigabytes with at most one decimal: 4096 gives "4 GB", 2560 gives
        // "2.5 GB".
        StatMemory.Text = $"{PageContext.Services.Config.MemoryMb / 1024.0:0.#} GB";
    }

    /// <summary>
    /// Fills the hero synchronously, then in the background gets the required major version, lists
    /// detected runtimes and lets Pick choose one, weighing the configured Java path, before
    /// posting the text back through the dispatcher.
    /// </summary>
    private void UpdateHero(VersionItemViewModel? item)
    {
        if (item is null) return;
        HeroVersion.Text = item.Id;
        LoaderLabel.Text = item.Loader == "原版" ? "原版" : item.Loader.ToUpperInvariant();
        // Shows the running label only when the live session belongs to this exact version.
        PlayText.Text = _session is { IsRunning: true } && _session.VersionId == item.Id ? "运行中" : "启动游戏";
        StateLabel.Text = _launching ? "正在准备" : "已就绪";
        HeroMeta.Text = "基础版本 " + item.BaseVersion + " · 上次启动 " + Ui.FormatRelative(item.LastPlayed);
        DetailLoader.Text = item.Loader == "原版" ? "原版（Vanilla）" : item.Loader + " " + item.LoaderVersion;
        // With isolated versions (or an isolated modpack instance) each version uses versions/<id>
        // under the game directory, otherwise all share the game directory; OpenGameDir_Click
        // applies the same rule.
        DetailDir.Text = PageContext.Services.Config.IsolateVersions || PageContext.Services.IsIsolated(item.Id)
            ? System.IO.Path.Combine(PageContext.Services.Config.GameDirectory, "versions", item.Id)
            : PageContext.Services.Config.GameDirectory;
        StatLaunchCount.Text = item.PlayCount.ToString();
        StatLastPlayed.Text = Ui.FormatRelative(item.LastPlayed);
        DetailJava.Text = "检测中…";
        // Captured so the task and its staleness check use the id this call started with.
        var versionId = item.Id;
        _ = Task.Run(async () =>
        {
            try
            {
                var major = await PageContext.Launcher.RequiredJavaAsync(versionId);
                var runtimes = PageContext.Launcher.DetectJava();
                var picked = PageContext.Services.Java.Pick(runtimes, major, PageContext.Services.Config.JavaPath);
                await Dispatcher.InvokeAsync(() =>
                {
                    // Discards the result if another version was selected while detection ran.
                    if (_selected?.Id != versionId) return;
                    DetailJava.Text = picked is null ? $"需要 Java {major}（未安装，启动时自动下载）" : $"Java {picked.Major} · {picked.Vendor}（需要 {major}）";
                });
            }
            catch
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_selected?.Id == versionId) DetailJava.Text = "无法读取版本信息";
                });
            }
        });
    }

    /// <summary>
    /// Writes only when an account exists and nothing is selected, so it never overwrites a
    /// selected version's details.
    /// </summary>
    private void UpdateAccountHint()
    {
        var account = PageContext.Services.Config.CurrentAccount;
        if (account is not null && VersionList.SelectedItem is null)
        {
            HeroMeta.Text = "当前账户：" + account.Name + "。前往「下载中心」安装版本后即可开始游戏。";
        }
    }

    private void VersionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Null selections, such as the one while Reload clears the list, are ignored so _selected
        // and the saved id survive a rescan.
        if (VersionList.SelectedItem is not VersionItemViewModel item) return;
        _selected = item;
        // Remember the last selection so the player doesn't repick every launch.
        PageContext.Services.Config.LastVersion = item.Id;
        PageContext.Services.Config.Save();
        UpdateHero(item);
    }

    /// <summary>
    /// With no versions it navigates to the download page; with any running session, even one for a
    /// different version, it offers to kill the game's process tree; otherwise it launches the
    /// selection.
    /// </summary>
    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_launching) return;
        if (_items.Count == 0)
        {
            Shell?.Navigate("download");
            return;
        }
        if (_session is { IsRunning: true })
        {
            if (Ui.Confirm("游戏正在运行", "要强制结束当前游戏进程吗？未保存的进度可能丢失。", "结束进程", "继续游戏", danger: true))
            {
                // Failures such as the process already being gone become a warning toast; the exit
                // itself is handled by OnGameExited.
                try { System.Diagnostics.Process.GetProcessById(_session.ProcessId).Kill(entireProcessTree: true); }
                catch (Exception ex) { PageContext.Toast("无法结束进程：" + ex.Message, Controls.ToastKind.Warning); }
            }
            return;
        }
        await LaunchAsync(_selected);
    }

    private async void QuickPlay_Click(object sender, RoutedEventArgs e)
    {
        // The row button carries its item through the Tag binding; selecting it first makes the
        // hero show the version being launched.
        if (sender is not Button { Tag: VersionItemViewModel item }) return;
        VersionList.SelectedItem = item;
        await LaunchAsync(item);
    }

    /// <summary>
    /// Shows busy state, prepares the launch on a worker thread, starts the process from the
    /// returned command and records the session. Cancellation and other errors get different
    /// statuses, and errors also show the latest log path when one exists; the finally block always
    /// restores the button and hides the progress panel.
    /// </summary>
    private async Task LaunchAsync(VersionItemViewModel? item)
    {
        if (item is null || _launching) return;
        _launching = true;
        PlayButton.IsEnabled = false;
        PlayText.Text = "正在准备…";
        StateLabel.Text = "正在准备";
        LaunchProgressPanel.Visibility = Visibility.Visible;
        LaunchProgress.IsIndeterminate = true;
        ProgressStage.Text = "连接版本服务器…";
        ProgressDetail.Text = "";

        // Preparation progress reaches OnProgress through this reporter's Updated event.
        var reporter = new UiReporter();
        reporter.Updated += OnProgress;
        try
        {
            // The await resumes on the UI thread, so the lines after it may touch controls.
            var (command, java) = await Task.Run(() => PageContext.Launcher.PrepareLaunchAsync(item.Id, reporter));
            ProgressStage.Text = "启动游戏进程…";
            ProgressDetail.Text = java.Path;
            _session = PageContext.Launcher.StartGame(command);
            _session.OutputLine += _ => { };
            item.IsRunning = true;
            SetStatus("游戏运行中 · " + item.Id, running: true);
            PageContext.Toast("游戏已启动，祝你冒险愉快！", Controls.ToastKind.Success);
            // The setting minimizes the window rather than closing it, so the page remains to
            // handle the game's exit.
            if (PageContext.Services.Config.CloseOnLaunch)
            {
                var window = Window.GetWindow(this);
                if (window is not null) window.WindowState = WindowState.Minimized;
            }
        }
        catch (OperationCanceledException)
        {
            PageContext.Toast("已取消启动");
            SetStatus("已取消", false);
        }
        catch (Exception ex)
        {
            var text = ErrorText.Describe(ex);
            SetStatus("启动失败", false);
            PageContext.Toast(text, Controls.ToastKind.Error);
            var log = PageContext.Launcher.LatestLog(item.Id);
            new MessageDialog("启动失败", text + (log is null ? "" : "\n\n日志：" + log), MessageKind.Error) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        finally
        {
            _launching = false;
            PlayButton.IsEnabled = true;
            LaunchProgressPanel.Visibility = Visibility.Collapsed;
            // A successful launch leaves the running label, while a failure or cancellation resets
            // it.
            PlayText.Text = _session is { IsRunning: true } ? "运行中" : "启动游戏";
        }
    }

    /// <summary>
    /// With a known total the bar is determinate and shows percent plus speed, e.g. Fraction 0.42
    /// gives "42%"; with Total of zero or less the bar spins and the label shows the stage's string
    /// form.
    /// </summary>
    private void OnProgress(ProgressSnapshot snapshot)
    {
        LaunchProgressPanel.Visibility = Visibility.Visible;
        ProgressStage.Text = snapshot.StageText;
        ProgressDetail.Text = snapshot.Detail;
        if (snapshot.Total > 0)
        {
            LaunchProgress.IsIndeterminate = false;
            LaunchProgress.Value = snapshot.Fraction;
            // Percentage plus live download speed.
            ProgressPercent.Text = $"{snapshot.Fraction * 100:0}% · {Ui.FormatBytes(snapshot.BytesPerSecond)}/s";
        }
        else
        {
            LaunchProgress.IsIndeterminate = true;
            ProgressPercent.Text = snapshot.Stage.ToString();
        }
    }

    /// <summary>
    /// Resets the hero only when the exited session matches the selected version; exit code 0 reads
    /// as a normal exit, any other code is shown; the list is rescanned in every case.
    /// </summary>
    private void OnGameExited(GameSession session, int code)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_selected is not null && _selected.Id == session.VersionId)
            {
                _selected.IsRunning = false;
                SetStatus(code == 0 ? "游戏已退出" : $"游戏异常退出（{code}）", false);
                PlayText.Text = "启动游戏";
            }
            Reload();
        });
    }

    private void SetStatus(string text, bool running)
    {
        // Running wins; otherwise text containing the exit or failure words gives the stopped
        // label and anything else, such as the cancel text, gives ready.
        StateLabel.Text = running ? "运行中" : (text.Contains("退出") || text.Contains("失败") ? "已停止" : "已就绪");
        Shell?.SetStatus(text);
    }

    private void ChooseVersion_Click(object sender, RoutedEventArgs e) => Shell?.Navigate("download");

    private void OpenGameDir_Click(object sender, RoutedEventArgs e)
    {
        var dir = _selected is null ? PageContext.Services.Config.GameDirectory
            : PageContext.Services.Config.IsolateVersions || PageContext.Services.IsIsolated(_selected.Id) ? System.IO.Path.Combine(PageContext.Services.Config.GameDirectory, "versions", _selected.Id)
            : PageContext.Services.Config.GameDirectory;
        // CreateDirectory does nothing if the folder exists, so it opens even before the first
        // launch.
        System.IO.Directory.CreateDirectory(dir);
        Ui.OpenPath(dir);
    }

    private void OpenModsDir_Click(object sender, RoutedEventArgs e)
    {
        // The mods folder is looked up per version id, so nothing happens without a selection.
        if (_selected is null) return;
        var dir = PageContext.Launcher.ModsDirectory(_selected.Id);
        System.IO.Directory.CreateDirectory(dir);
        Ui.OpenPath(dir);
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the selected version's latest log, falls back to logs/latest.log in the game
        // directory, and shows a toast instead of the viewer when that file is missing.
        var log = _selected is null ? null : PageContext.Launcher.LatestLog(_selected.Id);
        log ??= System.IO.Path.Combine(PageContext.Services.Config.GameDirectory, "logs", "latest.log");
        if (!System.IO.File.Exists(log)) { PageContext.Toast("还没有启动日志，先启动一次游戏吧"); return; }
        var dialog = new LogWindow(log) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Reload();
        PageContext.Toast("版本列表已刷新");
    }

    /// <summary>
    /// Null when the page is not hosted in MainWindow, so every use goes through the
    /// null-conditional.
    /// </summary>
    private MainWindow? Shell => Window.GetWindow(this) as MainWindow;

    /// <summary>
    /// A theme change re-renders the hero for the current selection, which also reruns Java
    /// detection.
    /// </summary>
    public void ApplyTheme() => UpdateHero(_selected);
}
