/*
 * Shows the official version manifest as a filterable list and installs the chosen version, either
 * plain or with a mod loader. Reload fetches the manifest, marks entries already present locally
 * and rebuilds _all. ApplyFilter then narrows _all into the bound _items collection and restores a
 * selection. The selected entry and the loader box together drive the side panel, the list of
 * loader versions and whether installing is allowed. A successful install reloads the list and can
 * store the version as the last one used before navigating home.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Aurora.App.Services;
using Aurora.App.Views.Controls;
using Aurora.Core;

namespace Aurora.App.Views.Pages;

public partial class DownloadPage : UserControl, IPageLifecycle, IThemed
{
    /// <summary>
    /// Bound to VersionList. Only ApplyFilter refills it, so it always holds a filtered subset of
    /// _all.
    /// </summary>
    private readonly ObservableCollection<ManifestItem> _items = new();
    private List<ManifestItem> _all = new();
    /// <summary>
    /// One of "release", "old" or "all". Any other value shows every entry, the same as "all".
    /// </summary>
    private string _filter = "release";
    private ManifestItem? _selected;
    /// <summary>
    /// Set while a fetch runs, so a Reload that arrives meanwhile, such as a refresh click, is
    /// dropped rather than run in parallel.
    /// </summary>
    private bool _loading;

    public DownloadPage()
    {
        InitializeComponent();
        VersionList.ItemsSource = _items;
        Loaded += (_, _) => Reload();
    }

    public void OnActivated() => Reload();
    public void OnDeactivated() { }
    public void OnVersionsChanged() => Reload();

    private async void Reload(bool force = false)
    {
        if (_loading) return;
        _loading = true;
        ManifestHint.Text = force ? "正在重新获取版本清单…" : "正在获取 Mojang 官方版本清单…";
        try
        {
            var manifest = await PageContext.Launcher.GetManifestAsync(force);
            // A manifest entry counts as installed if any local version has it as its base version
            // or as its id. For example, a local loader build based on 1.20.1 also marks 1.20.1 as
            // installed.
            var installed = PageContext.Launcher.ScanInstalled().Select(v => v.BaseVersion)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var v in PageContext.Launcher.ScanInstalled()) installed.Add(v.Id);
            _all = manifest.Versions.Select(v => new ManifestItem
            {
                Id = v.Id, Type = v.Type, ReleaseTime = v.ReleaseTime, Installed = installed.Contains(v.Id)
            }).ToList();
            ManifestHint.Text = $"共 {_all.Count} 个版本 · 最新正式版 {manifest.LatestRelease} · 最新快照 {manifest.LatestSnapshot}";
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // On failure _all keeps its previous contents and the list is not rebuilt.
            ManifestHint.Text = "版本清单获取失败：" + ErrorText.Describe(ex);
            PageContext.Toast(ErrorText.Describe(ex), ToastKind.Error);
        }
        finally { _loading = false; }
    }

    private void ApplyFilter()
    {
        IEnumerable<ManifestItem> query = _all;
        // Filters apply in this order: type, then keyword, then snapshots. The snapshot box only
        // matters under "all", because "release" and "old" already exclude snapshots.
        query = _filter switch
        {
            "release" => query.Where(v => v.Type == "release"),
            "old" => query.Where(v => v.Type is "old_beta" or "old_alpha"),
            _ => query
        };
        var keyword = SearchBox.Text.Trim();
        if (!string.IsNullOrEmpty(keyword))
        {
            query = query.Where(v => v.Id.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }
        if (SnapshotCheck.IsChecked != true)
        {
            query = query.Where(v => v.Type != "snapshot");
        }
        // Only the first 400 matches, in manifest order, are displayed. A keyword search can reach
        // entries beyond that cap.
        var list = query.Take(400).ToList();
        _items.Clear();
        foreach (var item in list)
        {
            // Installed rows get a disabled button and a fixed green brush. The row button ignores
            // the loader box, unlike InstallButton.
            item.ActionText = item.Installed ? "已安装" : "安装";
            item.CanInstall = !item.Installed;
            item.ActionBrush = item.Installed
                ? new SolidColorBrush(Color.FromRgb(31, 169, 113))
                : VersionItemViewModel.LoaderBrush("原版");
            _items.Add(item);
        }
        // The previous selection is kept, by version id, if it is still listed. Otherwise the first
        // row, or null for an empty list, is chosen. Selecting a row fires
        // VersionList_SelectionChanged, which also refreshes the loader versions.
        var kept = _items.FirstOrDefault(i => i.Id == _selected?.Id);
        _selected = kept;
        VersionList.SelectedItem = kept ?? _items.FirstOrDefault();
        UpdateSelection();
        UpdateFilterButtons();
    }

    private void UpdateFilterButtons()
    {
        FilterStyle(FilterAll, _filter == "all");
        FilterStyle(FilterRelease, _filter == "release");
        FilterStyle(FilterOld, _filter == "old");
    }

    private void VersionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (VersionList.SelectedItem is ManifestItem item)
        {
            // A kept version's new row keeps the loader versions already listed.
            var changed = item.Id != _selected?.Id;
            _selected = item;
            UpdateSelection();
            if (changed) _ = RefreshLoaderVersionsAsync();
        }
    }

    private void UpdateSelection()
    {
        if (_selected is null)
        {
            SelectedVersionText.Text = "未选择版本";
            SelectedVersionMeta.Text = "在左侧选择要安装的 Minecraft 版本";
            InstallButton.IsEnabled = false;
            return;
        }
        SelectedVersionText.Text = "Minecraft " + _selected.Id;
        SelectedVersionMeta.Text = $"{_selected.Tag} · 发布于 {_selected.ReleaseTime.LocalDateTime:yyyy-MM-dd}" +
                                   (_selected.Installed ? " · 已安装在本地" : "");
        var loader = SelectedLoader;
        // Reinstalling an installed version is allowed only with a loader. For an installed
        // 1.20.1, Vanilla disables the button and Fabric enables it.
        InstallButton.IsEnabled = !_selected.Installed || loader != "vanilla";
        InstallButton.Content = _selected.Installed ? "重新安装 / 安装加载器" : "开始安装";
    }

    /// <summary>
    /// Reads the Tag of the chosen ComboBoxItem and falls back to "vanilla" when nothing is
    /// selected. SelectedKind likewise maps unknown tags to Vanilla.
    /// </summary>
    private string SelectedLoader => (LoaderBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "vanilla";

    private InstallKind SelectedKind => SelectedLoader switch
    {
        "fabric" => InstallKind.Fabric,
        "quilt" => InstallKind.Quilt,
        "forge" => InstallKind.Forge,
        "neoforge" => InstallKind.NeoForge,
        _ => InstallKind.Vanilla
    };

    private async void Loader_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection events raised before the page has loaded.
        if (!IsLoaded) return;
        await RefreshLoaderVersionsAsync();
        UpdateSelection();
    }

    private async Task RefreshLoaderVersionsAsync()
    {
        var kind = SelectedKind;
        LoaderVersionPanel.Visibility = kind == InstallKind.Vanilla ? Visibility.Collapsed : Visibility.Visible;
        InstallHint.Text = kind switch
        {
            InstallKind.Fabric => "Fabric 安装由启动器直接完成：先安装原版，再写入 Fabric 配置并下载依赖，无需运行外部安装器。",
            InstallKind.Quilt => "Quilt 安装方式与 Fabric 相同，启动器会直接写入配置并下载依赖。",
            InstallKind.Forge => "Forge 将调用官方安装器（需要联网访问 Forge Maven / BMCLAPI），耗时可能较长。",
            InstallKind.NeoForge => "NeoForge 将调用官方安装器（需要联网访问 NeoForged Maven / BMCLAPI），耗时可能较长。",
            _ => "将自动下载游戏本体、依赖库与全部资源文件，并校验 SHA1。安装完成后可直接在首页启动。"
        };
        // Without a loader or a selected version the box is emptied, so a loader install finds no
        // version to use.
        if (kind == InstallKind.Vanilla || _selected is null)
        {
            LoaderVersionBox.ItemsSource = null;
            return;
        }
        LoaderVersionBox.ItemsSource = new[] { "正在获取版本…" };
        LoaderVersionBox.SelectedIndex = 0;
        var id = _selected.Id;
        try
        {
            // The request runs on the thread pool with the id of _selected. The result is applied
            // back on the UI dispatcher, and an empty list shows a single notice instead. A result
            // for a version or loader no longer selected is dropped; the newer fetch fills the box.
            var versions = await Task.Run(() => PageContext.Launcher.GetLoaderVersionsAsync(kind, id));
            if (kind != SelectedKind || id != _selected?.Id) return;
            await Dispatcher.InvokeAsync(() =>
            {
                LoaderVersionBox.ItemsSource = versions;
                if (versions.Count > 0) LoaderVersionBox.SelectedIndex = 0;
                else LoaderVersionBox.ItemsSource = new[] { "没有可用版本" };
            });
        }
        catch (Exception ex)
        {
            if (kind != SelectedKind || id != _selected?.Id) return;
            // Errors end up as a single message item in the box rather than as a toast.
            LoaderVersionBox.ItemsSource = new[] { "获取失败：" + ErrorText.Describe(ex) };
            LoaderVersionBox.SelectedIndex = 0;
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        ManifestItem? item = null;
        // Row buttons carry their ManifestItem in Tag. InstallButton has no such Tag, so it falls
        // back to the current selection. The loader box belongs to the selection, so a row button
        // installs the plain game, as its state (disabled once installed) says.
        if (sender is Button button && button.Tag is ManifestItem tagged) item = tagged;
        item ??= _selected;
        if (item is null)
        {
            PageContext.Toast("请先在左侧选择一个版本", ToastKind.Warning);
            return;
        }
        await InstallAsync(item, sender is Button { Tag: ManifestItem } ? InstallKind.Vanilla : SelectedKind);
    }

    private async Task InstallAsync(ManifestItem item, InstallKind kind)
    {
        var loaderVersion = kind == InstallKind.Vanilla ? null : LoaderVersionBox.SelectedItem as string;
        // A loader install needs a string version from LoaderVersionBox. If that is null, or the box
        // holds a notice (an array) rather than the fetched list, the install stops with a warning.
        if (kind != InstallKind.Vanilla && (loaderVersion is null || LoaderVersionBox.ItemsSource is not List<string>))
        {
            PageContext.Toast("还没有取得可用的加载器版本，请稍后再试", ToastKind.Warning);
            return;
        }
        var kindText = kind switch
        {
            InstallKind.Fabric => "Fabric",
            InstallKind.Quilt => "Quilt",
            InstallKind.Forge => "Forge",
            InstallKind.NeoForge => "NeoForge",
            _ => "原版"
        };
        var title = kind == InstallKind.Vanilla ? "安装 Minecraft " + item.Id : "安装 " + kindText + " · " + item.Id;
        // InstallButton is disabled during ProgressDialog.Run and re-enabled once it returns,
        // whatever the result.
        InstallButton.IsEnabled = false;
        var installedId = ProgressDialog.Run(Window.GetWindow(this), title,
            async (reporter, ct) => kind == InstallKind.Vanilla
                ? await PageContext.Launcher.InstallVanillaAsync(item.Id, reporter, ct)
                : await PageContext.Launcher.InstallLoaderAsync(item.Id, kind, loaderVersion!, reporter, ct));
        InstallButton.IsEnabled = true;
        // A non-empty id returned by the install is treated as success. Null or empty ends with no
        // further action here.
        if (!string.IsNullOrEmpty(installedId))
        {
            item.Installed = true;
            PageContext.Toast("安装完成：" + installedId, ToastKind.Success);
            // Reload rescans local versions, so the Installed flags and the row buttons pick up
            // the new version.
            Reload();
            PageContext.Launcher.SetStatus("已安装 " + installedId);
            if (Ui.Confirm("安装完成", "「" + installedId + "」已准备就绪。\n要回到首页启动游戏吗？",
                    "立即启动", "稍后", false))
            {
                // Saves the installed id as LastVersion before navigating home.
                PageContext.Services.Config.LastVersion = installedId;
                PageContext.Services.Config.Save();
                Shell?.Navigate("home", true);
            }
        }
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        // TextChanged can fire before the page loads. Filtering is skipped then, and Reload
        // applies the filter once the manifest arrives.
        if (IsLoaded) ApplyFilter();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) ApplyFilter();
    }

    private void FilterAll_Click(object sender, RoutedEventArgs e) { _filter = "all"; ApplyFilter(); }
    private void FilterRelease_Click(object sender, RoutedEventArgs e) { _filter = "release"; ApplyFilter(); }
    private void FilterOld_Click(object sender, RoutedEventArgs e) { _filter = "old"; ApplyFilter(); }
    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload(force: true);

    private void OpenDir_Click(object sender, RoutedEventArgs e)
    {
        // Creates the game directory first, so a fresh setup opens an empty folder rather than a
        // missing path.
        Directory.CreateDirectory(PageContext.Services.Config.GameDirectory);
        Ui.OpenPath(PageContext.Services.Config.GameDirectory);
    }

    /// <summary>
    /// Running both updates again applies the current theme brushes, because FilterStyle looks its
    /// resources up on every call.
    /// </summary>
    public void ApplyTheme()
    {
        UpdateFilterButtons();
        UpdateSelection();
    }

    private MainWindow? Shell => Window.GetWindow(this) as MainWindow;

    /// <summary>
    /// Active buttons get the primary brush and white text. Inactive ones are transparent with the
    /// border brush. Resources are resolved from the application at call time.
    /// </summary>
    internal static void FilterStyle(Button button, bool active)
    {
        button.Background = active
            ? (Brush)Application.Current.FindResource("Brush.Primary")!
            : Brushes.Transparent;
        button.Foreground = active ? Brushes.White : (Brush)Application.Current.FindResource("Brush.TextSecondary")!;
        button.BorderBrush = active ? Brushes.Transparent : (Brush)Application.Current.FindResource("Brush.Border")!;
        button.BorderThickness = new Thickness(1);
    }
}

/// <summary>清单版本项（含是否已安装标记）。</summary>
public sealed class ManifestItem : ObservableObject
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public DateTimeOffset ReleaseTime { get; init; }
    /// <summary>
    /// Plain property without change notification. Bound text such as Subtitle only changes when
    /// Reload builds new items.
    /// </summary>
    public bool Installed { get; set; }
    private string _actionText = "安装";
    public string ActionText { get => _actionText; set => Set(ref _actionText, value); }

    private bool _canInstall = true;
    public bool CanInstall { get => _canInstall; set => Set(ref _canInstall, value); }

    private Brush _actionBrush = VersionItemViewModel.LoaderBrush("原版");
    public Brush ActionBrush { get => _actionBrush; set => Set(ref _actionBrush, value); }

    /// <summary>
    /// Returns a new brush on every read. Types other than release and snapshot, such as old_beta,
    /// share the gray brush.
    /// </summary>
    public Brush TypeBrush => Type switch
    {
        "release" => new SolidColorBrush(Color.FromRgb(31, 169, 113)),
        "snapshot" => new SolidColorBrush(Color.FromRgb(232, 148, 12)),
        _ => new SolidColorBrush(Color.FromRgb(147, 160, 176))
    };

    public Brush TagBrush => TypeBrush;

    /// <summary>
    /// Unrecognized types are shown as the raw type string.
    /// </summary>
    public string Tag => Type switch
    {
        "release" => "正式版",
        "snapshot" => "快照",
        "old_beta" => "Beta",
        "old_alpha" => "Alpha",
        _ => Type
    };

    public string Subtitle => $"{ReleaseTime.LocalDateTime:yyyy-MM-dd} · {Tag}" + (Installed ? " · 已安装" : "");
}
