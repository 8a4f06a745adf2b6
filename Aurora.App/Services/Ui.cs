/*
 * Shell helpers used across the interface. Toasts go to the main window. Confirm, prompt and
 * message dialogs are modal and owned by the main window. Folders and links open through the
 * shell. The class also formats sizes, counts and last-launch times as compact text and searches
 * the visual tree depth-first. Each helper resolves the main window through Application.Current at
 * call time. Toast does nothing when that window is absent or is not a MainWindow.
 */
using System.Diagnostics;
using System.Windows;
using Aurora.App.Views;
using Aurora.App.Views.Controls;

namespace Aurora.App.Services;

public static class Ui
{
    public static MainWindow? Shell => Application.Current?.MainWindow as MainWindow;

    public static void Toast(string message, ToastKind kind = ToastKind.Info)
        => Shell?.ShowToast(message, kind);

    public static bool Confirm(string title, string message, string yes = "确定", string no = "取消", bool danger = false)
    {
        var dialog = new ConfirmDialog(title, message, yes, no, danger)
        {
            Owner = Application.Current?.MainWindow,
        };
        // ShowDialog returns a nullable bool. Closing without accepting gives false or null, and
        // both count as no.
        return dialog.ShowDialog() == true;
    }

    public static string? Prompt(string title, string message, string value = "", string placeholder = "")
    {
        var dialog = new PromptDialog(title, message, value, placeholder)
        {
            Owner = Application.Current?.MainWindow,
        };
        // Returns null on cancel, so callers can tell it apart from an accepted empty string.
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    public static void Alert(string title, string message, bool error = false)
    {
        var dialog = new MessageDialog(title, message, error ? MessageKind.Error : MessageKind.Info)
        {
            Owner = Application.Current?.MainWindow,
        };
        dialog.ShowDialog();
    }

    public static void OpenPath(string path)
    {
        try
        {
            if (System.IO.Directory.Exists(path) || System.IO.File.Exists(path))
            {
                // Existence is checked first so a missing path gives a warning toast instead of
                // opening Explorer. The path is quoted so spaces survive.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            }
            else
            {
                Toast("路径不存在：" + path, ToastKind.Warning);
            }
        }
        catch (Exception ex)
        {
            Toast("无法打开目录：" + ex.Message, ToastKind.Error);
        }
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute the system opens the URL with its default handler. Failures
            // become an error toast rather than an exception.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Toast("无法打开链接：" + ex.Message, ToastKind.Error);
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
    /// becomes "1.5 KB" and 512 becomes "512 B" with no decimals. Larger values stay in TB, so 2048
    /// TB is shown as is.
    /// </summary>
    public static string FormatBytes(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var index = 0;
        while (bytes >= 1024 && index < units.Length - 1)
        {
            bytes /= 1024;
            index++;
        }
        return index == 0 ? $"{bytes:0} {units[index]}" : $"{bytes:0.##} {units[index]}";
    }

    /// <summary>
    /// Groups by 10^4 and 10^8 with one optional decimal: 12345 gives "1.2 万" and 150000000 gives
    /// "1.5 亿". Counts below 10000 use digits grouped by the current culture.
    /// </summary>
    public static string FormatCount(long count)
        => count >= 100000000 ? $"{count / 100000000d:0.#} 亿" : count >= 10000 ? $"{count / 10000d:0.#} 万" : count.ToString("N0");

    /// <summary>
    /// A non-positive timestamp means never launched. Differences are truncated, so 90 minutes
    /// reads as 1 hour and 29.9 days as 29 days. At 30 days or more the local date is shown. A
    /// future time gives a negative difference and reads as just now.
    /// </summary>
    public static string FormatRelative(long unixSeconds)
    {
        if (unixSeconds <= 0) return "从未启动";
        var time = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
        var delta = DateTime.Now - time;
        if (delta.TotalMinutes < 1) return "刚刚";
        if (delta.TotalHours < 1) return $"{(int)delta.TotalMinutes} 分钟前";
        if (delta.TotalDays < 1) return $"{(int)delta.TotalHours} 小时前";
        if (delta.TotalDays < 30) return $"{(int)delta.TotalDays} 天前";
        return time.ToString("yyyy-MM-dd");
    }

    public static void Show(Window window, Window? owner = null)
    {
        window.Owner = owner ?? Application.Current?.MainWindow;
        window.ShowDialog();
    }

    /// <summary>
    /// Walks depth-first in child order, yielding a match before its descendants, and keeps
    /// searching inside matches.
    /// </summary>
    public static IEnumerable<T> FindAll<T>(DependencyObject root) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T found) yield return found;
            foreach (var deeper in FindAll<T>(child)) yield return deeper;
        }
    }
}
