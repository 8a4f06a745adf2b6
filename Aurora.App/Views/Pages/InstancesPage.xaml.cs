/*
 * Code-behind for the instances page: it lists installed instances, shows the selected one's
 * details and mods, and runs the launch, delete, mod and modpack actions. Reload rebuilds the
 * instance list from a scan and picks one to show. ShowDetail fills the detail panel and calls
 * LoadMods, which rebuilds the mod list for the same instance. The field _selected is the shared
 * state: every action reads it, and after an action the page rescans so the lists match the disk.
 * Long tasks such as launching, importing and exporting run through ProgressDialog.Run. Their
 * result decides whether a toast is shown.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Aurora.App.Services;
using Aurora.App.Views.Controls;
using Microsoft.Win32;

namespace Aurora.App.Views.Pages;

public partial class InstancesPage : UserControl, IPageLifecycle
{
    /// <summary>
    /// Bound as the ListBox source in the constructor, so clearing and refilling it redraws the
    /// list.
    /// </summary>
    private readonly ObservableCollection<InstanceItem> _instances = new();
    private readonly ObservableCollection<ModItem> _mods = new();
    /// <summary>
    /// The instance that every button acts on. ShowDetail sets it, and Delete_Click clears it.
    /// </summary>
    private InstanceItem? _selected;

    public InstancesPage()
    {
        InitializeComponent();
        InstanceList.ItemsSource = _instances;
        ModList.ItemsSource = _mods;
        // The first fill waits for Loaded, when the named controls and the page context are ready.
        Loaded += (_, _) => Reload();
    }

    public void OnActivated() => Reload();
    public void OnDeactivated() { }
    public void OnVersionsChanged() => Reload();

    private void Reload()
    {
        // Keeps the current instance across a rescan; with nothing selected, falls back to the
        // last-used id from config. For example, with "A" selected and LastVersion "B", "A" stays
        // selected if it still exists, otherwise the first entry is chosen.
        var keep = _selected?.Id ?? PageContext.Services.Config.LastVersion;
        _instances.Clear();
        foreach (var entry in PageContext.Launcher.ScanInstalled())
        {
            _instances.Add(new InstanceItem
            {
                Id = entry.Id,
                BaseVersion = entry.BaseVersion,
                Loader = entry.Loader,
                LoaderVersion = entry.LoaderVersion,
                LastPlayed = entry.LastPlayedUnix,
                PlayCount = PageContext.Services.Config.PlayCount.GetValueOrDefault(entry.Id)
            });
        }

        var select = _instances.FirstOrDefault(i => i.Id == keep) ?? _instances.FirstOrDefault();
        // Setting SelectedItem can raise SelectionChanged, which already calls ShowDetail; the
        // explicit call below makes sure the details match `select` either way.
        InstanceList.SelectedItem = select;
        _selected = select;

        // With no instances, the empty panel with the download button replaces the detail panel.
        EmptyPanel.Visibility = _instances.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = _instances.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        if (select != null)
        {
            ShowDetail(select);
        }
    }

    private void ShowDetail(InstanceItem item)
    {
        _selected = item;
        DetailName.Text = item.Id;
        DetailBadge.Text = item.BadgeText;
        DetailAvatar.Background = item.BadgeBrush;
        // The vanilla label has no loader version, so the version is only appended for other
        // loaders.
        DetailLoader.Text = item.Loader == "原版" ? "原版" : $"{item.Loader} {item.LoaderVersion}";
        DetailPlayed.Text = $"启动 {item.PlayCount} 次 · 上次 {Ui.FormatRelative(item.LastPlayed)}";

        InfoId.Text = item.Id;
        InfoBase.Text = item.BaseVersion;
        InfoLoader.Text = item.Loader == "原版" ? "原版（Vanilla）" : $"{item.Loader} {item.LoaderVersion}";
        // The instance folder is GameDirectory/versions/<id>. OpenFolder_Click and Delete_Click
        // build the same path.
        InfoDir.Text = Path.Combine(PageContext.Services.Config.GameDirectory, "versions", item.Id);

        LoadMods();
    }

    private void InstanceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InstanceList.SelectedItem is InstanceItem item)
        {
            ShowDetail(item);
        }
    }

    // ================== 模组管理 ==================

    private void LoadMods()
    {
        // Cleared first, so an unselected instance or a failed scan never leaves another
        // instance's mods on screen.
        _mods.Clear();
        if (_selected == null)
        {
            return;
        }
        try
        {
            foreach (var mod in PageContext.Launcher.ScanMods(_selected.Id))
            {
                // Title falls back to the file name when the mod has no name. Subtitle is the file
                // name and formatted size, plus " · v" and the version only when a version is
                // present.
                _mods.Add(new ModItem
                {
                    FileName = mod.FileName,
                    Title = string.IsNullOrWhiteSpace(mod.Name) ? mod.FileName : mod.Name,
                    Subtitle = $"{mod.FileName} · {Ui.FormatBytes(mod.Size)}{(string.IsNullOrWhiteSpace(mod.Version) ? "" : " · v" + mod.Version)}",
                    Enabled = mod.Enabled,
                    Entry = mod
                });
            }
        }
        catch (Exception ex)
        {
            PageContext.Toast("扫描模组失败：" + ex.Message, ToastKind.Warning);
        }
        // Counted after the try, so a scan that fails partway still updates the totals with
        // whatever was added.
        var disabled = _mods.Count(m => !m.Enabled);
        ModCountText.Text = $"{_mods.Count} 个模组" + (disabled > 0 ? $"（{disabled} 个已禁用）" : "");
        ModEmptyText.Visibility = _mods.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
        {
            return;
        }
        // Disabled until finally, which stops a second launch while one is being prepared.
        LaunchButton.IsEnabled = false;
        try
        {
            var parent = Window.GetWindow(this);
            // The id is copied now, so the background preparation doesn't read _selected if the
            // selection changes.
            var id = _selected.Id;
            var command = ProgressDialog.Run(parent, "启动 " + id,
                async (r, ct) =>
                {
                    var (c, _) = await PageContext.Launcher.PrepareLaunchAsync(id, r, ct);
                    return c;
                });
            // A null command means preparation didn't produce one, for example because the dialog
            // was cancelled. The game is then not started.
            if (command is not null)
            {
                PageContext.Launcher.StartGame(command);
                PageContext.Toast("游戏已启动", ToastKind.Success);
                if (PageContext.Services.Config.CloseOnLaunch)
                {
                    Window.GetWindow(this).WindowState = WindowState.Minimized;
                }
            }
        }
        catch (Exception ex)
        {
            PageContext.Toast(ErrorText.Describe(ex), ToastKind.Error);
        }
        finally
        {
            LaunchButton.IsEnabled = true;
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
        {
            return;
        }
        var dir = Path.Combine(PageContext.Services.Config.GameDirectory, "versions", _selected.Id);
        // Created first, so the shell always has an existing folder to open.
        Directory.CreateDirectory(dir);
        Ui.OpenPath(dir);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
        {
            return;
        }
        var id = _selected.Id;
        if (!Ui.Confirm("删除实例", $"确定删除「{id}」吗？\n该操作会移除版本配置、模组与隔离存档，且不可恢复。", "删除", "取消", true))
        {
            return;
        }
        try
        {
            var dir = Path.Combine(PageContext.Services.Config.GameDirectory, "versions", id);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
            // Cleared before Reload, so Reload falls back to LastVersion or the first instance
            // instead of the deleted id.
            _selected = null;
            Reload();
            PageContext.Toast("已删除 " + id, ToastKind.Success);
            PageContext.Launcher.SetStatus("已删除实例 " + id);
        }
        catch (Exception ex)
        {
            PageContext.Toast("删除失败：" + ex.Message, ToastKind.Error);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Reload();
        PageContext.Toast("实例列表已刷新", ToastKind.Info);
    }

    private void GoDownload_Click(object sender, RoutedEventArgs e) => Shell?.Navigate("download", true);

    private void ToggleMod_Click(object sender, RoutedEventArgs e)
    {
        // Each row's Tag is bound to its ModItem. Clicks from anything else are ignored.
        if (sender is not ToggleButton { Tag: ModItem mod })
        {
            return;
        }
        try
        {
            // The IsChecked binding is OneWay, so the toggle's own flip is not trusted. The action
            // follows the stored Enabled flag, and LoadMods then redraws every row from the
            // rescanned state.
            var result = mod.Enabled ? PageContext.Services.Mods.Disable(mod.Entry) : PageContext.Services.Mods.Enable(mod.Entry);
            PageContext.Toast((result.Enabled ? "已启用 " : "已禁用 ") + result.FileName, ToastKind.Info);
            LoadMods();
        }
        catch (Exception ex)
        {
            PageContext.Toast("操作失败：" + ex.Message, ToastKind.Error);
        }
    }

    private void DeleteMod_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ModItem mod })
        {
            return;
        }
        if (!Ui.Confirm("删除模组", $"确定删除「{mod.FileName}」吗？", "删除", "取消", true))
        {
            return;
        }
        try
        {
            PageContext.Services.Mods.Delete(mod.Entry);
            LoadMods();
            PageContext.Toast("已删除模组", ToastKind.Success);
        }
        catch (Exception ex)
        {
            PageContext.Toast("删除失败：" + ex.Message, ToastKind.Error);
        }
    }

    private void AddMods_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "选择模组文件",
            Filter = "模组文件 (*.jar)|*.jar|所有文件 (*.*)|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var modsDir = PageContext.Launcher.ModsDirectory(_selected.Id);
        Directory.CreateDirectory(modsDir);
        var copied = 0;
        foreach (var file in dialog.FileNames)
        {
            try
            {
                // Copied by file name only, with overwrite on, so a file with the same name
                // replaces the existing mod.
                File.Copy(file, Path.Combine(modsDir, Path.GetFileName(file)), overwrite: true);
                copied++;
            }
            catch (Exception ex)
            {
                // A failed file is reported and skipped, and the remaining files are still copied.
                PageContext.Toast($"复制 {Path.GetFileName(file)} 失败：{ex.Message}", ToastKind.Warning);
            }
        }
        // The list is rescanned only when at least one file actually landed in the mods folder.
        if (copied > 0)
        {
            PageContext.Toast($"已添加 {copied} 个模组文件", ToastKind.Success);
            LoadMods();
        }
    }

    private void OpenMods_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
        {
            return;
        }
        var modsDir = PageContext.Launcher.ModsDirectory(_selected.Id);
        Directory.CreateDirectory(modsDir);
        Ui.OpenPath(modsDir);
    }

    // ================== 整合包 ==================

    private void ImportModpack_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择整合包",
            Filter = "Modrinth 整合包 (*.mrpack)|*.mrpack|压缩包 (*.zip)|*.zip|所有文件 (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var suggested = Path.GetFileNameWithoutExtension(dialog.FileName);
        // Defaults to the pack's file name without its extension. A blank or dismissed prompt
        // cancels the import.
        var instanceName = Ui.Prompt("导入整合包", "为新实例取一个名字：", suggested, "");
        if (string.IsNullOrWhiteSpace(instanceName))
        {
            return;
        }

        var path = dialog.FileName;
        var parent = Window.GetWindow(this);
        var instanceId = ProgressDialog.Run(parent, "正在导入整合包",
            (reporter, ct) => PageContext.Launcher.InstallModpackAsync(path, instanceName, reporter, ct));
        // An empty or null id means no instance was installed, so nothing is refreshed or saved.
        if (!string.IsNullOrEmpty(instanceId))
        {
            PageContext.Toast("整合包已安装为实例 " + instanceId, ToastKind.Success);
            Reload();
            // Saved as the last-used instance, so later reloads can pick it when nothing else is
            // selected.
            PageContext.Services.Config.LastVersion = instanceId;
            PageContext.Services.Config.Save();
        }
    }

    private void ExportModpack_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "导出整合包",
            Filter = "Modrinth 整合包 (*.mrpack)|*.mrpack",
            FileName = _selected.Id + ".mrpack"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var path = dialog.FileName;
        var parent = Window.GetWindow(this);
        var done = ProgressDialog.Run(parent, "正在导出整合包",
            async (reporter, ct) => await PageContext.Launcher.ExportModpackAsync(_selected!.Id, path, reporter, ct));
        // A false result from the dialog gets no toast.
        if (done)
        {
            PageContext.Toast("整合包已导出：" + path, ToastKind.Success);
        }
    }

    /// <summary>
    /// Null when the page isn't hosted in MainWindow; GoDownload_Click then does nothing.
    /// </summary>
    private MainWindow? Shell => Window.GetWindow(this) as MainWindow;
}
