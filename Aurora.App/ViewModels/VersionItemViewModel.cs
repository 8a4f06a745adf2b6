/*
 * One installed version as the home page lists it. Everything but IsRunning is fixed when Reload
 * builds the row; IsRunning changes while the game runs. LoaderBrush gives each loader name the
 * pages use its own colour, shared by the home, instances and download pages.
 */
using System.Windows.Media;

namespace Aurora.App.ViewModels;

public sealed class VersionItemViewModel : ObservableObject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string BaseVersion { get; init; } = "";
    public string Loader { get; init; } = "原版";
    public string LoaderVersion { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string BadgeText { get; init; } = "MC";
    public Brush BadgeBrush { get; init; } = LoaderBrush("原版");
    public long LastPlayed { get; init; }
    public int PlayCount { get; init; }

    private bool _isRunning;
    public bool IsRunning { get => _isRunning; set => Set(ref _isRunning, value); }

    /// <summary>
    /// Unknown names, vanilla included, get the vanilla blue. The brushes are frozen, so they can
    /// be shared between rows and threads.
    /// </summary>
    public static Brush LoaderBrush(string loader)
    {
        var brush = new SolidColorBrush(loader switch
        {
            "Fabric" => Color.FromRgb(0xC2, 0x9A, 0x5E),
            "Quilt" => Color.FromRgb(0x8E, 0x5C, 0xE6),
            "Forge" => Color.FromRgb(0x3E, 0x5C, 0x89),
            "NeoForge" => Color.FromRgb(0xE0, 0x7B, 0x22),
            _ => Color.FromRgb(0x2D, 0x8C, 0xF0),
        });
        brush.Freeze();
        return brush;
    }
}
