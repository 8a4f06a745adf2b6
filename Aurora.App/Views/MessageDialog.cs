/*
 * Builds a fixed-width dialog that shows a message beside a colored icon badge and has a single
 * confirming button. The message kind picks both the icon geometry and a theme brush key. The
 * brush is looked up once; the icon stroke uses it and the badge background a faded copy. Closing through
 * the button sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Aurora.App.Views.Controls;

namespace Aurora.App.Views;

/// <summary>信息 / 警告 / 错误提示，带图形图标。</summary>
public sealed class MessageDialog : DialogWindow
{
    public MessageDialog(string title, string message, MessageKind kind) : base(460)
    {
        SetTitle(title);
        // Warning and Error share the same geometry and differ only by brush key. Any kind not
        // listed, including an informational one, falls to the default pair.
        var (geometry, brushKey) = kind switch
        {
            MessageKind.Success => (Icons.Check, "Brush.Success"),
            MessageKind.Warning => (Icons.Warn, "Brush.Warning"),
            MessageKind.Error => (Icons.Warn, "Brush.Danger"),
            _ => (Icons.Info, "Brush.Primary")
        };
        // If the lookup does not yield a Brush, brush is null, and the badge and icon are drawn
        // without fill or stroke.
        var brush = TryResource(brushKey) as Brush;
        // The badge is a faded copy of the brush, so the low opacity does not also fade the icon
        // drawn inside it.
        var faded = brush?.Clone();
        if (faded != null) faded.Opacity = 0.14;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var badge = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
            Background = faded, VerticalAlignment = VerticalAlignment.Top
        };
        var icon = new Path
        {
            Data = Icons.Make(geometry), Stroke = brush, StrokeThickness = 1.9,
            Width = 16, Height = 16, Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        badge.Child = icon;
        var text = BodyText(message);
        text.Margin = new Thickness(12, 2, 0, 0);
        grid.Children.Add(badge);
        grid.Children.Add(text);
        Grid.SetColumn(text, 1);
        AddBody(grid);
        AddButton("知道了", primary: true, () =>
        {
            DialogResult = true;
            Close();
        });
    }
}
