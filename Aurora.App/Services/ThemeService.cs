/*
 * Keeps the current light or dark theme and accent preset and pushes them into the application's
 * resources. Apply reads both from the config at startup without raising ThemeChanged. SetTheme
 * and SetAccent normalise the value, save the config, update the state, re-apply resources and
 * then notify subscribers. The theme swap replaces a merged colour dictionary, while the accent
 * writes colour and brush entries straight into Application resources. The accent must be applied
 * after the theme state is set, because the soft colour it picks depends on IsDark.
 */
using System.Windows;
using System.Windows.Media;

namespace Aurora.App.Services;

/// <summary>主题与强调色管理。</summary>
public static class ThemeService
{
    public static event Action<string>? ThemeChanged;

    /// <summary>
    /// Any theme string other than "dark" falls back to light here and in the setters.
    /// </summary>
    public static string CurrentTheme { get; private set; } = "light";
    public static string CurrentAccent { get; private set; } = "blue";
    public static bool IsDark => CurrentTheme == "dark";

    /// <summary>
    /// Soft is used in light mode and SoftDark in dark mode for the PrimarySoft and InfoSoft
    /// entries.
    /// </summary>
    public sealed record AccentPreset(string Key, string Name, Color Primary, Color Hover, Color Pressed, Color Soft, Color SoftDark);

    /// <summary>
    /// Keys are compared exactly, including case, against config values. An unknown key falls back
    /// to blue, which ApplyAccent relies on, since its First call throws when no preset matches.
    /// </summary>
    public static readonly AccentPreset[] Presets =
    {
        new("blue", "极光蓝", Color.FromRgb(0x2D, 0x8C, 0xF0), Color.FromRgb(0x4B, 0x9D, 0xF5), Color.FromRgb(0x1F, 0x79, 0xD8), Color.FromRgb(0xEA, 0xF3, 0xFF), Color.FromRgb(0x1C, 0x2E, 0x47)),
        new("violet", "星云紫", Color.FromRgb(0x7A, 0x5C, 0xFF), Color.FromRgb(0x91, 0x77, 0xFF), Color.FromRgb(0x62, 0x43, 0xE0), Color.FromRgb(0xF1, 0xED, 0xFF), Color.FromRgb(0x27, 0x23, 0x41)),
        new("green", "苔原绿", Color.FromRgb(0x18, 0xB5, 0x7A), Color.FromRgb(0x2E, 0xC9, 0x8E), Color.FromRgb(0x10, 0x93, 0x62), Color.FromRgb(0xE7, 0xF7, 0xF0), Color.FromRgb(0x14, 0x2C, 0x25)),
        new("amber", "熔金橙", Color.FromRgb(0xE8, 0x8A, 0x0C), Color.FromRgb(0xF5, 0xA0, 0x2A), Color.FromRgb(0xC7, 0x73, 0x05), Color.FromRgb(0xFF, 0xF5, 0xE2), Color.FromRgb(0x33, 0x28, 0x0F)),
    };

    public static void Apply(AppConfig config)
    {
        // CurrentTheme is assigned before ApplyAccent runs because ApplyAccent reads IsDark.
        CurrentTheme = config.Theme == "dark" ? "dark" : "light";
        CurrentAccent = Presets.Any(p => p.Key == config.Accent) ? config.Accent : "blue";
        ApplyThemeDictionary(CurrentTheme);
        ApplyAccent(CurrentAccent);
    }

    public static void SetTheme(AppConfig config, string theme)
    {
        config.Theme = theme == "dark" ? "dark" : "light";
        config.Save();
        CurrentTheme = config.Theme;
        ApplyThemeDictionary(config.Theme);
        // The accent is re-applied on a theme change because the soft accent colour differs
        // between light and dark. CurrentAccent is the one Apply or SetAccent checked, so an
        // unknown accent left in the config gives blue here too.
        ApplyAccent(CurrentAccent);
        ThemeChanged?.Invoke(config.Theme);
    }

    public static void SetAccent(AppConfig config, string accent)
    {
        config.Accent = Presets.Any(p => p.Key == accent) ? accent : "blue";
        config.Save();
        CurrentAccent = config.Accent;
        ApplyAccent(config.Accent);
        // Raises the event with the theme string even though only the accent changed.
        ThemeChanged?.Invoke(config.Theme);
    }

    private static void ApplyThemeDictionary(string theme)
    {
        if (Application.Current == null) return;
        var merged = Application.Current.Resources.MergedDictionaries;
        var uri = new Uri(theme == "dark" ? "Themes/Colors.Dark.xaml" : "Themes/Colors.Light.xaml", UriKind.Relative);
        // Finds the previous theme dictionary by a Source containing "Colors." and replaces it at
        // the same index, so its position among the merged dictionaries is kept. If none is loaded
        // yet it goes first, so dictionaries merged after it can override its keys.
        var existing = merged.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Colors."));
        var dictionary = new ResourceDictionary { Source = uri };
        if (existing != null)
        {
            merged[merged.IndexOf(existing)] = dictionary;
        }
        else
        {
            merged.Insert(0, dictionary);
        }
    }

    private static void ApplyAccent(string accentKey)
    {
        if (Application.Current == null) return;
        var preset = Presets.First(p => p.Key == accentKey);
        var soft = IsDark ? preset.SoftDark : preset.Soft;
        var res = Application.Current.Resources;
        // Writes each key both as a Color and as a SolidColorBrush. key[6..] drops the
        // six-character "Color." prefix, so "Color.Primary" also sets "Brush.Primary".
        void Set(string key, Color color)
        {
            res[key] = color;
            res["Brush." + key[6..]] = new SolidColorBrush(color);
        }
        Set("Color.Primary", preset.Primary);
        Set("Color.PrimaryHover", preset.Hover);
        Set("Color.PrimaryPressed", preset.Pressed);
        Set("Color.PrimarySoft", soft);
        Set("Color.Info", preset.Primary);
        Set("Color.InfoSoft", soft);
        // The gradient runs diagonally from Hover to Primary. The colour added at offset 1.0 is
        // the same for every preset.
        var gradient = new LinearGradientBrush(preset.Hover, preset.Primary, new Point(0, 0), new Point(1, 1));
        gradient.GradientStops.Add(new GradientStop(preset.Primary, 0.6));
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x6C, 0x6C, 0xFF), 1.0));
        res["Brush.PrimaryGradient"] = gradient;
        res["Brush.AccentGradient"] = new LinearGradientBrush(preset.Primary, Color.FromRgb(0x7A, 0x5C, 0xFF), new Point(0, 0), new Point(1, 0));
    }
}
