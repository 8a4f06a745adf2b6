/*
 * Asks for one line of text. The box starts with the given value selected, and a placeholder shows
 * while it is empty. Accepting sets DialogResult to true; Value is the trimmed text.
 */
using System.Windows;
using System.Windows.Controls;

namespace Aurora.App.Views;

public sealed class PromptDialog : DialogWindow
{
    private readonly TextBox _input;

    public string Value => _input.Text.Trim();

    public PromptDialog(string title, string message, string value = "", string placeholder = "") : base(420)
    {
        SetTitle(title);
        AddBody(BodyText(message));
        _input = new TextBox
        {
            Text = value, Height = 32, Padding = new Thickness(6, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center, Style = (Style?)TryResource("TextBox.Base"),
        };
        // The placeholder lies over the box and lets clicks through to it.
        var hint = new TextBlock
        {
            Text = placeholder, IsHitTestVisible = false, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = value.Length == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        _input.TextChanged += (_, _) => hint.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var box = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        box.Children.Add(_input);
        box.Children.Add(hint);
        AddBody(box);
        AddButton("取消", false, Close);
        AddButton("确定", true, () => DialogResult = true);
        Loaded += (_, _) =>
        {
            _input.Focus();
            _input.SelectAll();
        };
    }
}
