/*
 * Lets the user manage saved launcher accounts: a list at the top shows every record in
 * App.Services.Config with use and delete actions, and three tabs below add an offline name, run a
 * Microsoft device-code sign-in, or sign in to a Yggdrasil server. Every path that changes
 * accounts ends the same way: it persists the config, asks the owning MainWindow to refresh its
 * account display, then rebuilds the list from scratch. The input controls are fields created in
 * the constructor, so the async handlers can read and update them later. A single
 * CancellationTokenSource ties the Microsoft login to the Escape key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Aurora.App.Services;
using Aurora.App.Views.Controls;
using Aurora.Core;

namespace Aurora.App.Views;

/// <summary>
/// Account management: offline, Microsoft device-code, and Yggdrasil (authlib-injector) accounts,
/// plus a switcher over every saved profile.
/// </summary>
public sealed class AccountDialog : DialogWindow
{
    /// <summary>
    /// Rebuilt in full by BuildAccountList and never edited in place, so it shows Config.Accounts
    /// and SelectedAccount as they stood at the last rebuild.
    /// </summary>
    private readonly StackPanel _accountList;
    private readonly TextBox _offlineName;
    private readonly TextBox _clientId;
    private readonly TextBlock _msStatus;
    private readonly TextBox _authServer, _authUser;
    private readonly PasswordBox _authPass;
    private readonly TextBlock _authStatus;
    /// <summary>
    /// Token source for the current Microsoft device-code login only; it is replaced on each new
    /// attempt and cancelled by Escape, and the Yggdrasil login does not use it.
    /// </summary>
    private CancellationTokenSource? _loginCts;

    public AccountDialog() : base(640)
    {
        // The list panel and both status blocks must exist before BuildAccountList and the tab
        // builders run, because those methods add these fields to the visual tree.
        _accountList = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        _msStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Margin = new Thickness(0, 10, 0, 0), Foreground = (Brush?)TryResource("Brush.TextSecondary") };
        _authStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Margin = new Thickness(0, 10, 0, 0), Foreground = (Brush?)TryResource("Brush.TextSecondary") };

        SetTitle("账户管理");

        // Fills the panel that was just created, then the panel is placed above the tabs.
        BuildAccountList();
        AddBody(_accountList);

        _offlineName = new TextBox { Style = (Style?)TryResource("TextBox.Base"), Text = "Steve", Margin = new Thickness(0, 8, 0, 0) };
        // When left blank, MicrosoftLoginAsync falls back to a built-in client ID; any text
        // entered is trimmed before use.
        _clientId = new TextBox { Style = (Style?)TryResource("TextBox.Base"), Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "可留空使用默认的 Minecraft 启动器客户端 ID" };
        // Pre-filled with a default server address, so the external-login tab can be used without
        // typing one; the text is trimmed on use.
        _authServer = new TextBox { Style = (Style?)TryResource("TextBox.Base"), Text = "https://littleskin.cn/api/yggdrasil", Margin = new Thickness(0, 8, 0, 0) };
        _authUser = new TextBox { Style = (Style?)TryResource("TextBox.Base"), Margin = new Thickness(0, 8, 0, 0) };
        // Styled inline from the theme brushes rather than through a named style like the text
        // boxes.
        _authPass = new PasswordBox
        {
            Height = 36, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = (Brush?)TryResource("Brush.SurfaceAlt"),
            Foreground = (Brush?)TryResource("Brush.Text"),
            BorderBrush = (Brush?)TryResource("Brush.Border"),
            BorderThickness = new Thickness(1),
        };

        var tabs = new TabControl { Style = (Style?)TryResource("TabControl.Clean"), Margin = new Thickness(0, 12, 0, 0), MinHeight = 260 };
        tabs.ItemContainerStyle = (Style?)TryResource("TabItem.Clean");
        // Tabs are added in the order offline, Microsoft, external login, and the first one added
        // is shown when the dialog opens.
        tabs.Items.Add(BuildOfflineTab());
        tabs.Items.Add(BuildMicrosoftTab());
        tabs.Items.Add(BuildAuthlibTab());
        AddBody(tabs);

        AddButton("关闭", false, Close);
    }

    private TabItem BuildOfflineTab()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(TabText("离线账户可以游玩单机与离线服务器，用户名将作为游戏内昵称。"));
        panel.Children.Add(new TextBlock { Text = "用户名", FontSize = 12, Margin = new Thickness(0, 14, 0, 0), Foreground = (Brush?)TryResource("Brush.TextSecondary") });
        panel.Children.Add(_offlineName);
        var add = new Button
        {
            Content = "添加并切换到此账户",
            Style = (Style?)TryResource("Button.Primary"),
            Height = 34, Width = 190, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0),
        };
        add.Click += async (_, _) => await AddOfflineAsync();
        panel.Children.Add(add);
        return new TabItem { Header = "离线账户", Content = panel };
    }

    private TabItem BuildMicrosoftTab()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(TabText("使用微软账户登录（设备码流程）。首次使用会打开网页并显示一个代码，输入后即可完成授权。"));
        panel.Children.Add(new TextBlock { Text = "Azure 客户端 ID（可选）", FontSize = 12, Margin = new Thickness(0, 14, 0, 0), Foreground = (Brush?)TryResource("Brush.TextSecondary") });
        panel.Children.Add(_clientId);
        var login = new Button
        {
            Content = "开始微软登录",
            Style = (Style?)TryResource("Button.Primary"),
            Height = 34, Width = 150, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0),
        };
        // Each click starts a fresh attempt; MicrosoftLoginAsync first cancels any earlier login
        // that is still polling.
        login.Click += async (_, _) => await MicrosoftLoginAsync();
        panel.Children.Add(login);
        panel.Children.Add(new TextBlock
        {
            Text = "提示：设备码登录需要能访问 login.microsoftonline.com 与 api.minecraftservices.com。",
            Style = (Style?)TryResource("Text.Caption"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0),
        });
        panel.Children.Add(_msStatus);
        return new TabItem { Header = "微软正版", Content = panel };
    }

    private TabItem BuildAuthlibTab()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(TabText("外置登录（authlib-injector）适用于 LittleSkin、各类皮肤站等 Yggdrasil 服务。"));
        panel.Children.Add(new TextBlock { Text = "认证服务器地址", FontSize = 12, Margin = new Thickness(0, 14, 0, 0), Foreground = (Brush?)TryResource("Brush.TextSecondary") });
        panel.Children.Add(_authServer);
        panel.Children.Add(new TextBlock { Text = "邮箱 / 用户名", FontSize = 12, Margin = new Thickness(0, 12, 0, 0), Foreground = (Brush?)TryResource("Brush.TextSecondary") });
        panel.Children.Add(_authUser);
        panel.Children.Add(new TextBlock { Text = "密码", FontSize = 12, Margin = new Thickness(0, 12, 0, 0), Foreground = (Brush?)TryResource("Brush.TextSecondary") });
        panel.Children.Add(_authPass);
        var login = new Button
        {
            Content = "登录",
            Style = (Style?)TryResource("Button.Primary"),
            Height = 34, Width = 110, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0),
        };
        login.Click += async (_, _) => await AuthlibLoginAsync();
        panel.Children.Add(login);
        panel.Children.Add(_authStatus);
        return new TabItem { Header = "外置登录", Content = panel };
    }

    /// <summary>
    /// Shows one row per saved account with its initial, name, kind and optional auth server, marks
    /// the selected one, and wires the use and delete buttons. Each handler captures its row's
    /// index, so after any change to the list the whole panel has to be rebuilt, or the remaining
    /// buttons would act on shifted positions.
    /// </summary>
    private void BuildAccountList()
    {
        // Clearing first lets this run repeatedly: the header and rows are recreated, not appended
        // a second time.
        _accountList.Children.Clear();
        _accountList.Children.Add(new TextBlock
        {
            Text = "当前账户", FontSize = 12, Foreground = (Brush?)TryResource("Brush.TextSecondary"),
            Margin = new Thickness(0, 0, 0, 8),
        });

        var config = App.Services.Config;
        for (int i = 0; i < config.Accounts.Count; i++)
        {
            // A per-iteration copy: without it, the lambdas below would all capture the single
            // loop variable i and see its final value, Count.
            int index = i;
            AccountRecord account = config.Accounts[i];
            // If SelectedAccount is out of range, no row is highlighted and every row offers a use
            // button.
            bool selected = i == config.SelectedAccount;

            var row = new Border
            {
                Background = (Brush?)TryResource(selected ? "Brush.PrimarySoft" : "Brush.SurfaceAlt"),
                BorderBrush = (Brush?)TryResource(selected ? "Brush.Primary" : "Brush.Border"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 10, 9),
                Margin = new Thickness(0, 0, 0, 7),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The avatar shows the upper-cased first character of the name, or "?" when the name
            // is null or empty.
            var avatar = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = (Brush?)TryResource("Brush.PrimaryGradient"), Child = new TextBlock { Text = string.IsNullOrEmpty(account.Name) ? "?" : account.Name.Substring(0, 1).ToUpperInvariant(), Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            grid.Children.Add(avatar);

            var info = new StackPanel { Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = account.Name, FontSize = 13, FontWeight = FontWeights.SemiBold });
            // The auth server is appended after a separator only when one is set, so an account
            // without it shows its kind text alone.
            info.Children.Add(new TextBlock { Text = account.KindText + (string.IsNullOrEmpty(account.AuthServer) ? "" : " · " + account.AuthServer), FontSize = 10.5, Foreground = (Brush?)TryResource("Brush.TextMuted"), TextTrimming = TextTrimming.CharacterEllipsis });
            grid.Children.Add(info);
            Grid.SetColumn(info, 1);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The selected row gets a label instead of a use button, so the current account cannot
            // be selected again.
            if (!selected)
            {
                var use = new Button { Content = "使用", Style = (Style?)TryResource("Button.Pill"), Margin = new Thickness(0, 0, 6, 0) };
                // Sets the selection, saves, refreshes the main window and rebuilds this list so
                // the highlight moves; the as-cast gives null and skips the refresh when the host
                // window is not a MainWindow.
                use.Click += (_, _) =>
                {
                    config.SelectedAccount = index;
                    config.Save();
                    (Window.GetWindow(this) as MainWindow)?.RefreshAccount();
                    BuildAccountList();
                    Ui.Toast($"已切换到 {account.Name}", ToastKind.Success);
                };
                actions.Children.Add(use);
            }
            else
            {
                actions.Children.Add(new TextBlock { Text = "使用中", FontSize = 11, Foreground = (Brush?)TryResource("Brush.Primary"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            }
            // Delete is offered only when more than one account exists, so this button can never
            // empty the list.
            if (config.Accounts.Count > 1)
            {
                var remove = new Button { Content = "删除", Style = (Style?)TryResource("Button.Ghost"), Padding = new Thickness(8, 0, 8, 0) };
                remove.Click += (_, _) =>
                {
                    if (!Ui.Confirm("删除账户", $"确定删除账户「{account.Name}」吗？游戏文件不会受影响。", "删除"))
                    {
                        return;
                    }
                    // With accounts [A, B, C]: if 2 is selected and 0 is removed, C shifts to
                    // index 1 and the decrement keeps C selected. If 2 is selected and 2 is
                    // removed, the index is left out of range and the clamp moves it to 1 (B). If
                    // 1 is selected and 1 is removed, it stays 1, which now names C.
                    config.Accounts.RemoveAt(index);
                    if (index < config.SelectedAccount)
                    {
                        config.SelectedAccount--;
                    }
                    // Math.Max keeps the upper bound from falling below zero, so Clamp never gets
                    // a maximum under its minimum and an empty list would leave the selection at
                    // 0.
                    config.SelectedAccount = Math.Clamp(config.SelectedAccount, 0, Math.Max(0, config.Accounts.Count - 1));
                    config.Save();
                    (Window.GetWindow(this) as MainWindow)?.RefreshAccount();
                    BuildAccountList();
                };
                actions.Children.Add(remove);
            }
            grid.Children.Add(actions);
            Grid.SetColumn(actions, 2);

            row.Child = grid;
            _accountList.Children.Add(row);
        }
    }

    /// <summary>
    /// Accepts only a trimmed name of 3 to 16 ASCII letters, digits or underscores: " Steve "
    /// passes as "Steve", "Al" fails on length, and names containing spaces or non-ASCII characters
    /// fail on content. Names are not checked for duplicates, so the same name can be added twice.
    /// </summary>
    private async Task AddOfflineAsync()
    {
        string name = _offlineName.Text.Trim();
        if (name.Length < 3 || name.Length > 16 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
        {
            Ui.Toast("用户名需为 3-16 位字母、数字或下划线", ToastKind.Warning);
            return;
        }
        var config = App.Services.Config;
        config.Accounts.Add(AccountRecord.CreateOffline(name));
        // The new record is appended at index Count - 1 and becomes the selected account before
        // the config is saved.
        config.SelectedAccount = config.Accounts.Count - 1;
        config.Save();
        (Window.GetWindow(this) as MainWindow)?.RefreshAccount();
        BuildAccountList();
        Ui.Toast($"已添加离线账户 {name}", ToastKind.Success);
    }

    /// <summary>
    /// Requests a device code, shows the verification address and user code, tries to open that
    /// address in a browser, then polls for up to five minutes until the user finishes. On success
    /// the account is stored through SaveCoreAccount and the list is rebuilt. Cancellation and
    /// every other failure end in the status text and are not rethrown.
    /// </summary>
    private async Task MicrosoftLoginAsync()
    {
        _msStatus.Text = "正在请求设备码…";
        // Cancelling the previous source before replacing it stops an earlier attempt that is
        // still polling, so repeated clicks do not leave several polls running.
        _loginCts?.Cancel();
        _loginCts = new CancellationTokenSource();
        var ct = _loginCts.Token;
        try
        {
            // A blank box means the built-in client ID; otherwise the trimmed text is used, and
            // the same value goes to both the start call and the poll call.
            string clientId = string.IsNullOrWhiteSpace(_clientId.Text) ? "YOUR_AZURE_CLIENT_ID" : _clientId.Text.Trim();
            MicrosoftDeviceCode code = await App.Services.Accounts.StartDeviceCodeAsync(clientId, ct);
            _msStatus.Text = $"请在浏览器打开 {code.VerificationUri} 并输入代码：{code.UserCode}\n（已自动打开浏览器）";
            try
            {
                // UseShellExecute has the OS open the URI with its default handler; a failure here
                // is ignored, since the status text already shows the address to open by hand.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(code.VerificationUri) { UseShellExecute = true });
            }
            catch { }

            // One token covers the whole wait, so pressing Escape or starting a new attempt ends
            // polling with OperationCanceledException, which the first catch below reports.
            Account account = await App.Services.Accounts.PollDeviceCodeAsync(code, clientId, TimeSpan.FromMinutes(5), ct);
            App.Services.SaveCoreAccount(account);
            (Window.GetWindow(this) as MainWindow)?.RefreshAccount();
            BuildAccountList();
            _msStatus.Text = $"登录成功：{account.Name}";
            Ui.Toast($"已登录微软账户 {account.Name}", ToastKind.Success);
        }
        catch (OperationCanceledException)
        {
            _msStatus.Text = "登录已取消。";
        }
        catch (Exception ex)
        {
            _msStatus.Text = "登录失败：" + ErrorText.Describe(ex);
        }
    }

    /// <summary>
    /// Sends the trimmed server address and user name with the untrimmed password; if any of them
    /// is blank, a warning is shown and no request is made.
    /// </summary>
    private async Task AuthlibLoginAsync()
    {
        string server = _authServer.Text.Trim();
        string user = _authUser.Text.Trim();
        string pass = _authPass.Password;
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass))
        {
            Ui.Toast("请填写服务器地址、用户名和密码", ToastKind.Warning);
            return;
        }
        _authStatus.Text = "正在登录外置账户…";
        try
        {
            // CancellationToken.None ties this request to nothing, so Escape closes the dialog
            // without cancelling it.
            Account account = await App.Services.Accounts.LoginYggdrasilAsync(server, user, pass, CancellationToken.None);
            App.Services.SaveCoreAccount(account);
            (Window.GetWindow(this) as MainWindow)?.RefreshAccount();
            BuildAccountList();
            _authStatus.Text = $"登录成功：{account.Name}";
            Ui.Toast($"已登录外置账户 {account.Name}", ToastKind.Success);
        }
        catch (Exception ex)
        {
            _authStatus.Text = "登录失败：" + ErrorText.Describe(ex);
        }
    }

    protected override void OnEscape()
    {
        // Cancels a pending Microsoft login before closing, so its poll stops along with the
        // dialog.
        _loginCts?.Cancel();
        Close();
    }

    /// <summary>
    /// The one-argument body text used by the tabs: wrapped text at size 12.5 in the secondary
    /// colour, with a fixed line height of 19.
    /// </summary>
    private static TextBlock TabText(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = (Brush?)TryResource("Brush.TextSecondary"), LineHeight = 19 };
}
