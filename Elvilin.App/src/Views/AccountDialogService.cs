/*
 * Shows a modal dialog for signing in to or registering a member account. It resolves the service
 * client, app data and account lifecycle service from the app's service container. A radio
 * selector switches between the login and register modes, showing the register-only fields and
 * relabelling the primary button. The primary-button handler checks the input, ends a different
 * user's session, registers if needed and then logs in. It cancels the button click on any
 * failure, so the dialog stays open with an error message. The caller gets true only when the
 * dialog closes through the primary button and app data reports a unified account session.
 */
using System;
using System.Threading.Tasks;
using Elvilin.Core;
using Elvilin.Core.Api;
using Elvilin.Core.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Elvilin.App.Views;

internal static class AccountDialogService
{
    public static async Task<bool> ShowAsync(XamlRoot xamlRoot)
    {
        var client = App.Services.GetRequiredService<MagServiceClient>();
        var appData = App.Services.GetRequiredService<AppData>();
        var lifecycle = App.Services.GetRequiredService<Elvilin.App.Composition.AccountLifecycleService>();
        var mode = new RadioButtons { ItemsSource = new[] { "登录", "注册" }, SelectedIndex = 0 };
        var user = new TextBox { Header = "账号", PlaceholderText = "请输入账号" };
        var password = new PasswordBox { Header = "密码", PlaceholderText = "请输入密码" };
        var confirm = new PasswordBox { Header = "确认密码", PlaceholderText = "请再次输入密码", Visibility = Visibility.Collapsed };
        var email = new TextBox { Header = "邮箱", PlaceholderText = "请输入邮箱", Visibility = Visibility.Collapsed };
        var invite = new TextBox { Header = "邀请码（按服务端要求填写）", Visibility = Visibility.Collapsed };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Colors.IndianRed) };
        var panel = new StackPanel { Spacing = 10, MinWidth = 340 };
        panel.Children.Add(mode);
        panel.Children.Add(user);
        panel.Children.Add(password);
        panel.Children.Add(confirm);
        panel.Children.Add(email);
        panel.Children.Add(invite);
        panel.Children.Add(status);
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "会员账号",
            Content = panel,
            PrimaryButtonText = "登录",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        // Index 1 is the register option. Switching modes also clears any status text left from an
        // earlier attempt.
        mode.SelectionChanged += (_, _) =>
        {
            var isRegister = mode.SelectedIndex == 1;
            confirm.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
            email.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
            invite.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
            dialog.PrimaryButtonText = isRegister ? "注册并登录" : "登录";
            status.Text = "";
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral makes the dialog wait for this async handler. Cancel is set to true
            // first, so every early return or exception keeps the dialog open. Only a completed
            // login, where Cancel is set back to false, lets it close.
            var deferral = args.GetDeferral();
            args.Cancel = true;
            try
            {
                var userId = user.Text.Trim();
                if (userId.Length == 0 || password.Password.Length == 0)
                {
                    status.Text = "请输入账号和密码。";
                    return;
                }
                if (mode.SelectedIndex == 1 && password.Password != confirm.Password)
                {
                    status.Text = "两次输入的密码不一致。";
                    return;
                }
                if (mode.SelectedIndex == 1 && string.IsNullOrWhiteSpace(email.Text))
                {
                    status.Text = "请输入邮箱。";
                    return;
                }

                // A configured account whose name differs from the entered one, ignoring case, is
                // signed out before any service call. This happens even if the registration or
                // login that follows fails. Entering the same name keeps the existing session.
                if (appData.IsConfigured && !string.Equals(appData.VipName, userId, StringComparison.OrdinalIgnoreCase))
                    await lifecycle.SignOutAsync();

                Result<AccountTokenResponse> result;
                if (mode.SelectedIndex == 1)
                {
                    // Email is known to be non-blank from the check above, so EmptyToNull returns
                    // its trimmed text here. A blank invite code is sent as null.
                    var registration = await client.RegisterAccountAsync(new AccountRegisterRequest
                    {
                        UserId = userId,
                        Password = password.Password,
                        ConfirmPassword = confirm.Password,
                        Email = EmptyToNull(email.Text)!,
                        InviteCode = EmptyToNull(invite.Text)
                    });
                    if (!registration.IsSuccess)
                    {
                        status.Text = FriendlyError(registration.Error);
                        return;
                    }
                }

                // After a successful registration, control falls through to a login with the same
                // credentials, so a new account ends up signed in.
                result = await client.LoginAccountAsync(userId, password.Password);
                if (!result.IsSuccess)
                {
                    status.Text = FriendlyError(result.Error);
                    return;
                }
                args.Cancel = false;
            }
            catch (Exception exception)
            {
                status.Text = "账号服务连接失败：" + exception.Message;
            }
            finally
            {
                // Both password boxes are emptied after every attempt, whether it succeeded or
                // failed, so a retry needs the passwords typed again.
                password.Password = "";
                confirm.Password = "";
                deferral.Complete();
            }
        };
        // The session check means a primary close alone is not enough for the result to be true.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && appData.HasUnifiedAccountSession;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and other text is trimmed, for example " abc "
    /// becomes "abc".
    /// </summary>
    private static string? EmptyToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Maps known service error messages to fixed text. Any other non-empty message is appended to
    /// a generic failure prefix. A null error, or an empty message, yields the service-unavailable
    /// text.
    /// </summary>
    private static string FriendlyError(MagApiError? error) => error?.Message switch
    {
        "invalid_credentials" or "invalid credentials" => "账号或密码错误。",
        "bad_user_id" => "账号格式不符合要求。",
        "weak_password" => "密码强度不足。",
        "user_exists" or "user already exists" => "账号已经存在。",
        "missing_fields" => "请填写所有必填信息。",
        "bad_email" => "邮箱格式不正确。",
        "password_mismatch" => "两次输入的密码不一致。",
        "registration_closed" => "当前暂未开放注册。",
        { Length: > 0 } value => "账号操作失败：" + value,
        _ => "账号服务暂不可用。"
    };
}
