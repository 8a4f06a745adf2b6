/*
 * Drives a catalogue search page: the search box and filter combo boxes feed SearchAsync, which
 * fetches one page of hits from the launcher, refills the bound card collection and updates the
 * paging text and buttons. Each card's icon downloads in the background and is assigned through
 * the dispatcher. Install_Click finds the active installed game, fetches compatible files,
 * confirms with a dialog and installs under a progress dialog. Filters are reseeded from installed
 * versions on load, activation and version changes, and one busy flag keeps searches from
 * overlapping.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Aurora.App.Services;
using Aurora.App.Views.Controls;
using Aurora.Core;

namespace Aurora.App.Views.Pages;

public partial class ResourcePage : UserControl, IPageLifecycle
{
    /// <summary>
    /// Hits per request, the step for Prev/Next, and the divisor for the page count.
    /// </summary>
    private const int PageSize = 20;
    /// <summary>
    /// Bound to ResultList in the constructor, so clearing and refilling it redraws the results.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ProjectCard> _cards = new();
    /// <summary>
    /// Zero-based index of the first hit on the current page; new searches and filter changes reset
    /// it to 0.
    /// </summary>
    private int _offset;
    private int _total;
    /// <summary>
    /// True for the whole of a search; SearchAsync and Filter_Changed return early while it is set,
    /// so overlapping triggers are dropped rather than queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Taken from the active install in InitFilters; _gameVersion is the fallback when the version
    /// filter is on its all-versions entry.
    /// </summary>
    private string? _gameVersion;
    private string? _loader;

    public ResourcePage()
    {
        InitializeComponent();
        ResultList.ItemsSource = _cards;
        // Seeded before the page loads, so the selection events this raises are skipped and the
        // first search runs with the filters set.
        InitFilters();
        Loaded += (_, _) => _ = SearchAsync();
    }

    public void OnDeactivated() { }
    public void OnVersionsChanged() => InitFilters();

    public void OnActivated() => InitFilters();

    private void InitFilters()
    {
        // Defaults apply only when nothing is selected yet, so later calls keep the user's type
        // choice.
        if (TypeBox.SelectedIndex < 0) TypeBox.SelectedIndex = 0;
        if (LoaderBox.SelectedIndex < 0) LoaderBox.SelectedIndex = 3; // fabric
        // Pre-fill game version from the active install.
        var installed = PageContext.Launcher.ScanInstalled();
        // The active install is the one matching the saved last version, else the first scanned;
        // with none installed, both fields end up null.
        var active = installed.FirstOrDefault(v => v.Id == PageContext.Services.Config.LastVersion) ?? installed.FirstOrDefault();
        _gameVersion = active?.BaseVersion;
        // Maps install loader names to the LoaderBox tags; vanilla or unknown loaders give null
        // and leave the loader selection as it is.
        _loader = active?.Loader switch { "Fabric" => "fabric", "Quilt" => "quilt", "Forge" => "forge", "NeoForge" => "neoforge", _ => null };
        if (_loader is not null)
        {
            foreach (ComboBoxItem it in LoaderBox.Items)
                if (it.Tag as string == _loader) LoaderBox.SelectedItem = it;
        }
        // Rebuilt on every call and reset to its first entry, whose empty tag means no explicit
        // version; distinct base versions follow in descending string order.
        var versions = new List<object> { new ComboBoxItem { Content = "全部版本", Tag = "" } };
        foreach (var v in installed.Select(v => v.BaseVersion).Distinct().OrderByDescending(v => v))
            versions.Add(new ComboBoxItem { Content = v, Tag = v });
        GameVersionBox.ItemsSource = versions;
        GameVersionBox.SelectedIndex = 0;
        if (installed.Count == 0)
            ResultHint.Text = "提示：先安装一个游戏版本，才能把模组安装到正确的实例。";
    }

    private string SelectedType => (TypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "mod";
    /// <summary>
    /// An empty tag falls back to the active install's version, not to no filter: with 1.20.1
    /// active, the all-versions entry still searches 1.20.1.
    /// </summary>
    private string? FilterGameVersion =>
        (GameVersionBox.SelectedItem as ComboBoxItem)?.Tag as string is { Length: > 0 } v ? v : _gameVersion;
    /// <summary>
    /// An empty tag gives null, meaning no loader filter.
    /// </summary>
    private string? FilterLoader => (LoaderBox.SelectedItem as ComboBoxItem)?.Tag as string is { Length: > 0 } l ? l : null;

    // ---------- actions ----------
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        _offset = 0;
        await SearchAsync();
    }

    private async void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { _offset = 0; await SearchAsync(); }
    }

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded skips selection events raised before the page has loaded.
        if (!IsLoaded || _busy) return;
        _offset = 0;
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        if (_busy) return;
        _busy = true;
        LoadingLayer.Visibility = Visibility.Visible;
        EmptyState.Visibility = Visibility.Collapsed;
        try
        {
            var type = SelectedType;
            // Only mods are filtered by loader; resource packs and shaders search without one.
            var loader = type == "mod" ? FilterLoader : null;
            var query = SearchBox.Text.Trim();
            var result = await PageContext.Launcher.SearchModsAsync(
                query, type, FilterGameVersion, loader, _offset, PageSize);
            _total = result.TotalHits;
            // Cleared only after a response arrives, so a failed search leaves the previous
            // results visible.
            _cards.Clear();
            foreach (var h in result.Hits)
            {
                var card = new ProjectCard
                {
                    Id = h.Id, Slug = h.Slug, Title = h.Title, Description = h.Description,
                    ProjectType = h.ProjectType, Author = h.Author,
                    DisplayTitle = ModNames.Display(h.Title, null, h.Slug, h.Id),
                    Downloads = h.Downloads,
                };
                _cards.Add(card);
                // Not awaited: the list appears first and icons fill in card by card.
                _ = LoadIconAsync(card, h.IconUrl);
            }
            ResultHint.Text = string.IsNullOrEmpty(query)
                ? $"热门{TypeName(type)} · 共 {Ui.FormatCount(_total)} 个项目 · 已收录 {ModNames.Dictionary.Count} 个中文译名"
                : $"“{query}”的搜索结果 · 共 {Ui.FormatCount(_total)} 个";
            // Example: 45 hits at offset 40 shows 40/20+1 = 3 of ceil(45/20) = 3, and Next is
            // disabled because 60 is not below 45; zero hits shows 1 / 1.
            PageText.Text = $"{_offset / PageSize + 1} / {Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize))}";
            PrevButton.IsEnabled = _offset > 0;
            NextButton.IsEnabled = _offset + PageSize < _total;
            EmptyState.Visibility = _cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = string.IsNullOrEmpty(query)
                ? "暂时没有结果，换个关键词试试"
                : "没有找到与“" + query + "”匹配的项目";
        }
        catch (Exception ex)
        {
            var msg = ErrorText.Describe(ex);
            ResultHint.Text = "搜索失败：" + msg;
            PageContext.Toast(msg, ToastKind.Error);
        }
        finally
        {
            LoadingLayer.Visibility = Visibility.Collapsed;
            // Reset in finally so an exception cannot leave later searches blocked.
            _busy = false;
        }
    }

    private static string TypeName(string type) => type switch { "resourcepack" => "资源包", "shader" => "光影", _ => "模组" };

    private static async Task LoadIconAsync(ProjectCard card, string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            // One client per icon with a 15-second limit; any failure, timeout included, is
            // swallowed and the card stays without an icon.
            using var client = new HttpClient(new RedirectHandler()) { Timeout = TimeSpan.FromSeconds(15) };
            var data = await client.GetByteArrayAsync(url);
            if (data.Length == 0) return;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit; Freeze then makes the bitmap usable
            // from any thread before it is handed to the dispatcher.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new System.IO.MemoryStream(data);
            bitmap.EndInit();
            bitmap.Freeze();
            await Application.Current.Dispatcher.InvokeAsync(() => card.Icon = bitmap);
        }
        catch { /* icons are cosmetic */ }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // The item template binds the button's Tag to the whole card.
        if (sender is not Button { Tag: ProjectCard card }) return;
        var installed = PageContext.Launcher.ScanInstalled();
        if (installed.Count == 0)
        {
            PageContext.Toast("请先在下载中心安装一个游戏版本", ToastKind.Warning);
            return;
        }
        // Uses the same active-install rule as InitFilters and ignores the page's filter boxes.
        var current = installed.FirstOrDefault(v => v.Id == PageContext.Services.Config.LastVersion) ?? installed[0];
        var gameVersion = card.ProjectType == "mod" ? current.BaseVersion : null;
        var loader = card.ProjectType == "mod" ? current.Loader switch { "Fabric" => "fabric", "Quilt" => "quilt", "Forge" => "forge", "NeoForge" => "neoforge", _ => null } : null;
        // Mods need a mapped loader, so vanilla installs stop here; resource packs and shaders
        // continue with a null loader.
        if (card.ProjectType == "mod" && loader is null)
        {
            PageContext.Toast("当前版本是原版，请先安装 Fabric / Forge 等加载器", ToastKind.Warning);
            return;
        }
        List<ModFile> files;
        try
        {
            files = await PageContext.Launcher.GetModFilesAsync(card.Id, card.ProjectType, gameVersion, loader);
        }
        catch (Exception ex)
        {
            PageContext.Toast("获取文件列表失败：" + ErrorText.Describe(ex), ToastKind.Error);
            return;
        }
        if (files.Count == 0)
        {
            PageContext.Toast("没有找到与当前版本兼容的文件", ToastKind.Warning);
            return;
        }
        // Only the first returned file is offered in the dialog.
        var file = files[0];
        var dialog = new ModInstallDialog(card, current, file, gameVersion, loader)
        {
            Owner = Window.GetWindow(this),
        };
        if (dialog.ShowDialog() != true) { PageContext.Services.Config.Save(); return; }

        // A null result from the progress dialog skips the success toast; otherwise its Count is
        // reported as files installed.
        var installedFiles = ProgressDialog.Run(
            Window.GetWindow(this), "安装 " + card.Title,
            (r, ct) => PageContext.Launcher.InstallModAsync(card.Id, card.ProjectType, current.Id, gameVersion, loader, r, ct));
        if (installedFiles is not null)
        {
            PageContext.Toast($"已安装 {card.Title}（{installedFiles.Count} 个文件）", ToastKind.Success);
            PageContext.Launcher.SetStatus("已安装 " + card.Title);
        }
    }

    private async void Prev_Click(object sender, RoutedEventArgs e)
    {
        // Clamped so the offset never goes below 0.
        _offset = Math.Max(0, _offset - PageSize);
        await SearchAsync();
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        // No upper bound here; NextButton is enabled only while hits remain past this page.
        _offset += PageSize;
        await SearchAsync();
    }
}
