/*
 * The main window: navigation between the five pages, toasts, the status line and the current
 * account. Pages are created on first visit and then kept, each in the same host grid with only
 * the current one visible, so a page keeps its state and loads itself once through its Loaded
 * event; later visits reach it through IPageLifecycle.OnActivated. Status text and toasts may
 * arrive from any thread and are brought to this window's thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Aurora.App.Services;
using Aurora.App.Views;
using Aurora.App.Views.Controls;
using Aurora.App.Views.Pages;

namespace Aurora.App;

public partial class MainWindow : Window
{
    private static readonly (string Key, string Text, string Icon, Func<UserControl> Create)[] PageList =
    {
        ("home", "主页", Icons.Home, () => new HomePage()),
        ("download", "下载中心", Icons.Download, () => new DownloadPage()),
        ("instances", "实例管理", Icons.Instances, () => new InstancesPage()),
        ("resources", "资源中心", Icons.Mods, () => new ResourcePage()),
        ("settings", "设置", Icons.Settings, () => new SettingsPage()),
    };

    private readonly Dictionary<string, UserControl> _pages = new();
    private readonly Dictionary<string, Button> _navButtons = new();
    private string? _current;

    public MainWindow()
    {
        InitializeComponent();
        Title = $"spaceCL v{App.Services.Version}";
        foreach (var (key, text, icon, _) in PageList)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var path = new Path { Data = Icons.Make(icon), Width = 16, Height = 16, Stretch = Stretch.Uniform, StrokeThickness = 1.8, Margin = new Thickness(0, 0, 10, 0) };
            path.SetResourceReference(Shape.StrokeProperty, "Brush.TextSecondary");
            row.Children.Add(path);
            row.Children.Add(new TextBlock { Text = text, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            var button = new Button
            {
                Content = row, Height = 40, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 0, 4),
                HorizontalContentAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            };
            button.Click += (_, _) => Navigate(key);
            _navButtons[key] = button;
            NavPanel.Children.Add(button);
        }
        App.Services.Launcher.StatusChanged += SetStatus;
        ThemeService.ThemeChanged += OnThemeChanged;
        Closed += (_, _) =>
        {
            App.Services.Launcher.StatusChanged -= SetStatus;
            ThemeService.ThemeChanged -= OnThemeChanged;
        };
        Navigate("home");
        RefreshAccount();
    }

    /// <summary>
    /// Shows the page under key, creating it on first use. versionsChanged tells every page made so
    /// far that the installed versions changed (after an install, say) before the switch. An
    /// unknown key changes nothing.
    /// </summary>
    public void Navigate(string key, bool versionsChanged = false)
    {
        var entry = PageList.FirstOrDefault(p => p.Key == key);
        if (entry.Create is null) return;
        if (versionsChanged)
        {
            foreach (var known in _pages.Values.OfType<IPageLifecycle>()) known.OnVersionsChanged();
        }
        if (key == _current) return;
        if (_current is not null)
        {
            _pages[_current].Visibility = Visibility.Collapsed;
            (_pages[_current] as IPageLifecycle)?.OnDeactivated();
        }
        var existed = _pages.TryGetValue(key, out var page);
        if (!existed)
        {
            page = entry.Create();
            _pages[key] = page;
            PageHost.Children.Add(page);
        }
        page!.Visibility = Visibility.Visible;
        _current = key;
        foreach (var (navKey, button) in _navButtons)
        {
            if (navKey == key) button.SetResourceReference(BackgroundProperty, "Brush.PrimarySoft");
            else button.Background = Brushes.Transparent;
        }
        // A new page loads itself when it enters the tree; only a page seen before is told.
        if (existed) (page as IPageLifecycle)?.OnActivated();
    }

    /// <summary>
    /// Errors stay six seconds, the rest three; a click dismisses a toast at once, and only the
    /// newest four are kept.
    /// </summary>
    public void ShowToast(string message, ToastKind kind = ToastKind.Info)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ShowToast(message, kind));
            return;
        }
        var toast = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock { Text = message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
        };
        toast.SetResourceReference(Border.BackgroundProperty, kind switch
        {
            ToastKind.Success => "Brush.Success",
            ToastKind.Warning => "Brush.Warning",
            ToastKind.Error => "Brush.Danger",
            _ => "Brush.Primary",
        });
        toast.MouseLeftButtonUp += (_, _) => ToastPanel.Children.Remove(toast);
        ToastPanel.Children.Add(toast);
        while (ToastPanel.Children.Count > 4) ToastPanel.Children.RemoveAt(0);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 6 : 3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ToastPanel.Children.Remove(toast);
        };
        timer.Start();
    }

    public void SetStatus(string text)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => SetStatus(text));
            return;
        }
        StatusText.Text = text;
    }

    /// <summary>Shows the selected account on the account button and tells the pages that care.</summary>
    public void RefreshAccount()
    {
        var account = App.Services.Config.CurrentAccount;
        AccountNameText.Text = account?.Name ?? "未登录";
        AccountKindText.Text = account is null ? "点击添加账户" : account.KindText;
        foreach (var page in _pages.Values.OfType<IAccountAware>()) page.OnAccountChanged();
    }

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        new AccountDialog { Owner = this }.ShowDialog();
        RefreshAccount();
    }

    private void OnThemeChanged(string theme)
    {
        foreach (var page in _pages.Values.OfType<IThemed>()) page.ApplyTheme();
    }
}
