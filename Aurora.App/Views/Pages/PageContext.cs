/*
 * What every page reaches the program through: the services App created, the facade over them and
 * the main window's toasts. The interfaces are how MainWindow tells a page that it was shown or
 * hidden, that the installed versions changed, that the theme changed or that the account changed.
 */
using Aurora.App.Services;
using Aurora.App.Views.Controls;

namespace Aurora.App.Views.Pages;

public static class PageContext
{
    public static AppServices Services => App.Services;
    public static LauncherFacade Launcher => App.Services.Launcher;

    public static void Toast(string message, ToastKind kind = ToastKind.Info) => Ui.Toast(message, kind);
}

/// <summary>页面切换与版本列表变化的通知。</summary>
public interface IPageLifecycle
{
    void OnActivated();
    void OnDeactivated();
    void OnVersionsChanged();
}

/// <summary>主题或强调色变化后重新取色。</summary>
public interface IThemed
{
    void ApplyTheme();
}

/// <summary>当前账户变化的通知。</summary>
public interface IAccountAware
{
    void OnAccountChanged();
}
