/*
 * Shows the launcher configuration on one scrollable page and writes each edit back to the shared
 * config object, calling Save at once. LoadValues copies config into the controls on Loaded, on
 * activation and when versions change, and sets _initializing so change events raised by that
 * copying are not written back. Java detection runs in the background and guards the Java list
 * with its own counter, _detectingJava. Handlers update config, call Save and sometimes show a toast;
 * the download source is also pushed to the downloader, and theme or accent changes go through
 * ThemeService and then rebuild the swatch row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Aurora.App.Services;
using Aurora.App.Views.Controls;
using Aurora.Core;

namespace Aurora.App.Views.Pages;

/// <summary>
/// 设置页面：账户、游戏目录、内存、Java、下载源、外观主题与缓存。
/// 每项设置改动后立即写入配置文件。
/// </summary>
public partial class SettingsPage : UserControl, IPageLifecycle
{
    /// <summary>
    /// True only while LoadValues is running; the value-changed handlers for memory, JVM args, Java
    /// and download source return early while it is set, so filling the controls does not save
    /// anything.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Above zero while a DetectJavaAsync swaps the Java list's items, so the selection changes this
    /// causes are not saved as a new Java choice; a count, so an earlier run that ends first does not
    /// clear the guard of one still running.
    /// </summary>
    private int _detectingJava;

    public SettingsPage()
    {
        InitializeComponent();
        // Subscribed after InitializeComponent, so the slider properties set in XAML do not raise
        // this handler.
        MemorySlider.ValueChanged += Memory_Changed;
        Loaded += (_, _) => LoadValues();
    }

    /// <summary>
    /// The page reloads from config every time it is activated and whenever versions change, so it
    /// never shows stale values.
    /// </summary>
    public void OnActivated() => LoadValues();
    public void OnDeactivated() { }
    public void OnVersionsChanged() => LoadValues();

    /// <summary>把当前配置显示到控件上。</summary>
    private void LoadValues()
    {
        _initializing = true;
        var cfg = PageContext.Services.Config;

        GameDirText.Text = cfg.GameDirectory;
        // Example: a reported 16384 MB becomes 16896, so the slider's Maximum becomes 16896; a
        // smaller machine keeps the 8192 limit.
        var total = SystemMemoryMb();
        MemorySlider.Maximum = Math.Max(8192, total);
        // Clamping keeps a saved value outside 1024 to Maximum from being rejected by the slider.
        MemorySlider.Value = Math.Clamp(cfg.MemoryMb, 1024, (int)MemorySlider.Maximum);
        MemoryText.Text = $"{cfg.MemoryMb} MB";
        MemoryHint.Text = $"物理内存约 {total / 1024.0:0.#} GB，推荐 {RecommendedMemory(cfg.MemoryMb)} MB";

        IsolateSwitch.IsChecked = cfg.IsolateVersions;
        CloseOnLaunchSwitch.IsChecked = cfg.CloseOnLaunch;
        AutoJavaSwitch.IsChecked = cfg.AutoDownloadJava;
        JvmArgsBox.Text = cfg.ExtraJvmArgs;

        SourceBox.SelectedIndex = cfg.DownloadSource switch
        {
            "official" => 1,
            "mirror" => 2,
            _ => 0,
        };

        ThemeSwitch.IsChecked = ThemeService.IsDark;
        ThemeText.Text = ThemeService.IsDark ? "暗色" : "亮色";
        BuildAccents();

        var account = cfg.CurrentAccount;
        AccountSummary.Text = account == null ? "还没有账户" : $"{account.KindText} · {account.Name}";
        AboutText.Text = $"v{PageContext.Services.Version} · MIT License · .NET {Environment.Version}";

        // Runs synchronously up to its first await, so the placeholder item and _detectingJava are
        // set before _initializing is cleared; the rest of detection finishes later.
        _ = DetectJavaAsync();
        _initializing = false;
    }

    /// <summary>物理内存（MB），取不到时按 8G 处理。</summary>
    private static int SystemMemoryMb()
    {
        // Any failure, or a result of zero or less, falls back to 8192 MB.
        try
        {
            var info = GC.GetGCMemoryInfo();
            var bytes = info.TotalAvailableMemoryBytes;
            // Integer division by 1048576 converts bytes to MB, and 512 is then added to the
            // result.
            var mb = (int)(bytes / 1048576);
            return mb > 0 ? mb + 512 : 8192;
        }
        catch { return 8192; }
    }

    private static int RecommendedMemory(int current)
    {
        // Examples: 1024 gives 2048, 6000 stays 6000, 20000 gives 16384; zero or a negative value
        // gives 4096.
        if (current > 0) return Math.Clamp(current, 2048, 16384);
        return 4096;
    }

    // ---------------------- 账户 ----------------------

    private void Accounts_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AccountDialog { Owner = Window.GetWindow(this) };
        // ShowDialog blocks until the account dialog closes, so the summary and main window are
        // refreshed only after any changes have been made.
        dialog.ShowDialog();
        LoadValues();
        (Window.GetWindow(this) as MainWindow)?.RefreshAccount();
    }

    private void Memory_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns without saving during LoadValues, when the current application is not App, or
        // when no services are set.
        if (_initializing || Application.Current is not App || PageContext.Services == null) return;
        // Rounds to the nearest multiple of 256, so 3000 becomes 3072.
        var value = (int)(Math.Round(e.NewValue / 256) * 256);
        MemoryText.Text = $"{value} MB";
        PageContext.Services.Config.MemoryMb = value;
        PageContext.Services.Config.Save();
    }

    private void Isolate_Click(object sender, RoutedEventArgs e)
    {
        PageContext.Services.Config.IsolateVersions = IsolateSwitch.IsChecked == true;
        PageContext.Services.Config.Save();
        PageContext.Toast("版本隔离已" + (PageContext.Services.Config.IsolateVersions ? "开启" : "关闭"), ToastKind.Info);
    }

    private void CloseOnLaunch_Click(object sender, RoutedEventArgs e)
    {
        PageContext.Services.Config.CloseOnLaunch = CloseOnLaunchSwitch.IsChecked == true;
        PageContext.Services.Config.Save();
    }

    private void JvmArgs_Changed(object sender, TextChangedEventArgs e)
    {
        if (_initializing) return;
        PageContext.Services.Config.ExtraJvmArgs = JvmArgsBox.Text;
        PageContext.Services.Config.Save();
    }

    // ---------------------- 游戏目录 ----------------------

    private void OpenGameDir_Click(object sender, RoutedEventArgs e)
        => Ui.OpenPath(PageContext.Services.Config.GameDirectory);

    /// <summary>
    /// Cancelling the folder dialog leaves config untouched; on success the new folder is saved,
    /// the page is refreshed and installed versions are scanned again in that folder.
    /// </summary>
    private void ChangeGameDir_Click(object sender, RoutedEventArgs e)
    {
        // 使用 .NET 自带的文件夹选择（Vista+ 文件对话框）
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择 Minecraft 游戏目录",
        };
        if (dialog.ShowDialog() != true) return;
        PageContext.Services.Config.GameDirectory = dialog.FolderName;
        PageContext.Services.Config.Save();
        LoadValues();
        PageContext.Services.Launcher.ScanInstalled();
        PageContext.Toast("游戏目录已更新", ToastKind.Success);
    }

    // ---------------------- Java ----------------------

    private IReadOnlyList<JavaRuntime> _javaRuntimes = Array.Empty<JavaRuntime>();

    /// <summary>检测本机 Java 并填充下拉框。</summary>
    private async Task DetectJavaAsync()
    {
        _detectingJava++;
        // A one-item placeholder list stays in place while detection runs.
        JavaBox.ItemsSource = new[] { "正在检测本机 Java…" };
        JavaBox.SelectedIndex = 0;
        try
        {
            var cfg = PageContext.Services.Config;
            // Detection runs on a worker thread; the await returns to the UI thread, where the
            // list is filled. The facade lists the downloaded runtimes' folder and a saved JavaPath.
            _javaRuntimes = await Task.Run(() => PageContext.Launcher.DetectJava());
            // Index 0 always means automatic selection, so runtime i is shown at index i + 1.
            var items = new List<string> { "自动选择（推荐）" };
            items.AddRange(_javaRuntimes.Select(r => $"Java {r.Major} · {r.Vendor} · {r.Path}"));
            JavaBox.ItemsSource = items;
            var selected = 0;
            if (!string.IsNullOrEmpty(cfg.JavaPath))
            {
                // Paths are matched ignoring case; if the saved path was not found, index 0
                // (automatic) is selected.
                var idx = _javaRuntimes.ToList().FindIndex(r => string.Equals(r.Path, cfg.JavaPath, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) selected = idx + 1;
            }
            JavaBox.SelectedIndex = selected;
            if (_javaRuntimes.Count == 0)
                PageContext.Toast("未检测到 Java，启动时会自动下载", ToastKind.Warning);
        }
        catch (Exception ex)
        {
            // On failure the list holds only the error text, so a later selection of index 0
            // clears the pinned path.
            JavaBox.ItemsSource = new[] { "检测失败：" + ex.Message };
            JavaBox.SelectedIndex = 0;
        }
        finally
        {
            _detectingJava--;
        }
    }

    private void DetectJava_Click(object sender, RoutedEventArgs e) => _ = DetectJavaAsync();

    private void Java_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || _detectingJava > 0) return;
        if (JavaBox.SelectedIndex < 0) return;
        // Example: SelectedIndex 2 pins _javaRuntimes[1]; index 0, or an index past the detected
        // list, saves an empty path, which means automatic.
        var idx = JavaBox.SelectedIndex - 1;
        PageContext.Services.Config.JavaPath = idx >= 0 && idx < _javaRuntimes.Count
            ? _javaRuntimes[idx].Path
            : "";
        PageContext.Services.Config.Save();
        if (JavaBox.SelectedIndex > 0)
            PageContext.Toast("已固定使用所选 Java", ToastKind.Info);
    }

    private void AutoJava_Click(object sender, RoutedEventArgs e)
    {
        PageContext.Services.Config.AutoDownloadJava = AutoJavaSwitch.IsChecked == true;
        PageContext.Services.Config.Save();
    }

    private void DownloadJava_Click(object sender, RoutedEventArgs e)
    {
        var item = JavaDownloadBox.SelectedItem as ComboBoxItem;
        // Uses the selected item's Tag as the major version, and 21 when no item is selected.
        var major = int.Parse(item?.Tag as string ?? "21");
        ProgressDialog.Run(Window.GetWindow(this), $"下载 Java {major}", async (reporter, ct) =>
        {
            await PageContext.Launcher.EnsureJavaAsync(major, reporter, ct);
        });
        // Detection runs again so that a newly installed runtime can appear in the list.
        _ = DetectJavaAsync();
    }

    // ---------------------- 下载源 ----------------------

    private void Source_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // The tag-to-value mapping matches the index mapping in LoadValues; a missing tag counts
        // as auto.
        var tag = (SourceBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";
        PageContext.Services.Config.DownloadSource = tag;
        PageContext.Services.Config.Save();
        // Setting the downloader's Source makes the change take effect at once, not only after the
        // config is read again.
        PageContext.Services.Downloader.Source = tag switch
        {
            "official" => DownloadSource.Official,
            "mirror" => DownloadSource.Mirror,
            _ => DownloadSource.Auto,
        };
        PageContext.Toast("下载源已切换", ToastKind.Success);
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Confirm("清理缓存", "将删除版本清单、加载器配置等缓存文件，不会影响已安装的游戏。继续吗？", "清理", "取消", danger: false))
            return;
        try
        {
            var dir = PageContext.Services.Config.CacheDirectory;
            // Only the contents are removed and the cache folder itself is kept; a file or folder
            // that cannot be deleted is skipped without an error.
            foreach (var file in System.IO.Directory.GetFiles(dir))
            {
                try { System.IO.File.Delete(file); } catch { }
            }
            foreach (var sub in System.IO.Directory.GetDirectories(dir))
            {
                try { System.IO.Directory.Delete(sub, true); } catch { }
            }
            PageContext.Toast("缓存已清理", ToastKind.Success);
        }
        catch (Exception ex)
        {
            // Reached when the cache folder cannot be listed, for example when it does not exist.
            PageContext.Toast("清理失败：" + ex.Message, ToastKind.Error);
        }
    }

    // ---------------------- 主题 ----------------------

    private void ThemeSwitch_Click(object sender, RoutedEventArgs e)
    {
        var mode = ThemeSwitch.IsChecked == true ? "dark" : "light";
        // The theme is applied and saved through ThemeService; the label then reads IsDark again
        // rather than trusting the toggle.
        ThemeService.SetTheme(PageContext.Services.Config, mode);
        ThemeText.Text = ThemeService.IsDark ? "暗色" : "亮色";
        BuildAccents();
    }

    /// <summary>根据预设生成点选色板。</summary>
    private void BuildAccents()
    {
        // Swatches are always rebuilt from scratch, so a click only has to save the new accent and
        // call this again to update which preset is marked.
        AccentPanel.Children.Clear();
        foreach (var preset in ThemeService.Presets)
        {
            // Only the preset whose Key equals the saved Accent gets the 2-pixel border thickness.
            var selected = preset.Key == PageContext.Services.Config.Accent;
            var dot = new Button
            {
                Width = 30,
                Height = 30,
                Margin = new Thickness(0, 0, 9, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = preset.Name,
                Background = Brushes.Transparent,
                BorderThickness = selected ? new Thickness(2) : new Thickness(0),
                BorderBrush = new SolidColorBrush(preset.Primary),
                Template = BuildSwatchTemplate(preset.Primary),
            };
            dot.Click += (_, _) =>
            {
                ThemeService.SetAccent(PageContext.Services.Config, preset.Key);
                BuildAccents();
            };
            AccentPanel.Children.Add(dot);
        }
    }

    private static ControlTemplate BuildSwatchTemplate(Color color)
    {
        // The template is a Border filled with the preset colour, inset 3 pixels inside a ring
        // that takes the button's BorderBrush and BorderThickness, so the default button look is
        // replaced and the selected preset shows its ring.
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        face.SetValue(Border.BackgroundProperty, new SolidColorBrush(color));
        face.SetValue(MarginProperty, new Thickness(3));
        var ring = new FrameworkElementFactory(typeof(Border));
        ring.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        ring.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        ring.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        ring.AppendChild(face);
        return new ControlTemplate(typeof(Button)) { VisualTree = ring };
    }

    // ---------------------- 关于 ----------------------

    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutDialog { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing if the folder already exists, and it makes sure the folder
        // exists before it is opened.
        System.IO.Directory.CreateDirectory(PageContext.Services.Config.LogDirectory);
        Ui.OpenPath(PageContext.Services.Config.LogDirectory);
    }
}
