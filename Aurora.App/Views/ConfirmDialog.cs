/*
 * Asks a yes-or-no question. Accepting sets DialogResult to true; the other button, Escape and
 * the close box leave it unset, which callers read as no. A dangerous action paints the accepting
 * button with the danger brush.
 */
namespace Aurora.App.Views;

public sealed class ConfirmDialog : DialogWindow
{
    public ConfirmDialog(string title, string message, string yes = "确定", string no = "取消", bool danger = false) : base(420)
    {
        SetTitle(title);
        AddBody(BodyText(message));
        AddButton(no, false, Close);
        var accept = AddButton(yes, true, () => DialogResult = true);
        if (danger) accept.SetResourceReference(BackgroundProperty, "Brush.Danger");
    }
}
