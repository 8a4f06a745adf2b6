/*
 * A display model for one project result on the resource page. Fixed data is set once through init
 * properties, and the computed properties turn it into the text the UI shows. Only Icon raises
 * change notification, so it can be filled in after the card appears.
 */
using System.Windows.Media.Imaging;
using Aurora.App.Services;

namespace Aurora.App.Views.Pages;

public sealed class ProjectCard : ObservableObject
{
    public string Id { get; init; } = "";
    public string Slug { get; init; } = "";
    public string Title { get; init; } = "";
    public string DisplayTitle { get; init; } = "";
    public string Description { get; init; } = "";
    public string ProjectType { get; init; } = "mod";
    public string? Author { get; init; } = "";
    public long Downloads { get; init; }

    private BitmapImage? _icon;
    /// <summary>
    /// Set raises change notification, so a loaded icon appears on a card that is already shown.
    /// </summary>
    public BitmapImage? Icon { get => _icon; set => Set(ref _icon, value); }

    public string AuthorLine => string.IsNullOrEmpty(Author) ? "社区作者" : "by " + Author;
    /// <summary>
    /// Shows the title's first character in upper case, or "?" when the title is empty.
    /// </summary>
    public string IconFallback => string.IsNullOrEmpty(Title) ? "?" : Title[..1].ToUpperInvariant();
    public string DownloadsText => Ui.FormatCount(Downloads);
    /// <summary>
    /// Unknown types, including "mod", show the mod label.
    /// </summary>
    public string TypeText => ProjectType switch
    {
        "resourcepack" => "资源包",
        "shader" => "光影",
        "modpack" => "整合包",
        _ => "模组"
    };
    public string ProjectId => Id;
}
