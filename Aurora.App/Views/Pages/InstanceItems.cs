/*
 * Defines list-row models: InstanceItem describes an installed version and derives its badge and
 * subtitle from the loader, while ModItem wraps a mod entry and derives an on/off badge from
 * Enabled. Data is set once through init.
 */
using System.Windows.Media;
using Aurora.Core;

namespace Aurora.App.Views.Pages;

public sealed class InstanceItem : ObservableObject
{
    public string Id { get; init; } = "";
    public string BaseVersion { get; init; } = "";
    public string Loader { get; init; } = "原版";
    public string LoaderVersion { get; init; } = "";
    public long LastPlayed { get; init; }
    public int PlayCount { get; init; }
    public string Name => Id;
    public Brush BadgeBrush => VersionItemViewModel.LoaderBrush(Loader);
    /// <summary>
    /// Same loader-to-badge mapping as HomePage's version rows.
    /// </summary>
    public string BadgeText => Loader switch { "Fabric" => "FB", "Quilt" => "QT", "Forge" => "FG", "NeoForge" => "NF", _ => "MC" };
    /// <summary>
    /// Vanilla shows the base version alone, others show loader then base version.
    /// </summary>
    public string Subtitle => Loader == "原版" ? BaseVersion : Loader + " · " + BaseVersion;
}

public sealed class ModItem : ObservableObject
{
    public string FileName { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public bool Enabled { get; init; }
    public ModEntry Entry { get; init; } = null!;
    /// <summary>
    /// A new brush on every read: green when enabled, grey when disabled.
    /// </summary>
    public Brush BadgeBrush => Enabled ? new SolidColorBrush(Color.FromRgb(0x1F, 0xA9, 0x71)) : new SolidColorBrush(Color.FromRgb(0x93, 0xA0, 0xB0));
    public string BadgeText => Enabled ? "ON" : "OFF";
}
