/*
 * Confirms a catalogue install: which project and file, for which game version and loader, into
 * which folder of which installed version, and how many required dependencies come along.
 * Accepting sets DialogResult to true; the page then installs under a progress dialog.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Aurora.App.Services;
using Aurora.App.Views.Pages;
using Aurora.Core;

namespace Aurora.App.Views;

public sealed class ModInstallDialog : DialogWindow
{
    public ModInstallDialog(ProjectCard card, InstalledVersion version, ModFile file, string? gameVersion, string? loader) : base(500)
    {
        SetTitle("安装" + card.TypeText + " · " + (string.IsNullOrEmpty(card.DisplayTitle) ? card.Title : card.DisplayTitle));
        if (!string.IsNullOrEmpty(card.Description)) AddBody(BodyText(card.Description, true));
        // Mods go into the version's mods folder, which honours isolation; other project types go
        // into their own folder beside it.
        var root = Path.GetDirectoryName(PageContext.Launcher.ModsDirectory(version.Id))!;
        var target = Path.Combine(root, ModrinthClient.GetSubdirectory(card.ProjectType));
        var required = file.Dependencies.Count(d => d.DependencyType == "required");
        AddBody(Row("文件", file.FileName + (file.Size > 0 ? "（" + Ui.FormatBytes(file.Size) + "）" : "")));
        AddBody(Row("版本", string.IsNullOrEmpty(file.VersionName) ? file.VersionId : file.VersionName));
        AddBody(Row("适用", (gameVersion is null ? "任意游戏版本" : "Minecraft " + gameVersion) + " · " + (loader ?? "不限加载器")));
        AddBody(Row("安装到", version.Id + "\n" + target));
        if (required > 0) AddBody(Row("依赖", $"另有 {required} 个必需依赖，将一并安装到 mods 文件夹"));
        AddButton("取消", false, Close);
        AddButton("安装", true, () => DialogResult = true);
    }

    private static Grid Row(string label, string value)
    {
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var name = new TextBlock { Text = label, FontSize = 13 };
        name.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
        var text = BodyText(value);
        Grid.SetColumn(text, 1);
        grid.Children.Add(name);
        grid.Children.Add(text);
        return grid;
    }
}
