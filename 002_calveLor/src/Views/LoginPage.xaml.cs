/*
 * A login page that checks a typed account by fetching its user info from the API client, saves
 * the account the server returns and navigates the frame to MainPage with it. On load it fills in
 * the last saved account and focuses the text box. In the workspace visual preview it instead
 * clears and disables the form. An isBusy flag, set through SetBusyState before the request is
 * awaited, gates both the button and the Enter key so a second request cannot start. An inline
 * update binding is attached on load and disposed on unload.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using calveLor.Services;

namespace calveLor.Views;

public sealed partial class LoginPage : Page
{
    private readonly RalteVelApiClient apiClient = new(ClientEnvironment.ApiBaseUrl);
    private readonly ClientSessionService clientSessionService = new();
    /// <summary>
    /// Set by SetBusyState; only a failed login clears it, since a successful one navigates away.
    /// </summary>
    private bool isBusy;

    public string LoginAccount { get; set; } = string.Empty;

    public LoginPage()
    {
        this.InitializeComponent();
        LoginFormShadow.Receivers.Add(LoginShadowReceiver);
        Loaded += OnLoaded;
        Unloaded += OnInlineUpdateUnloaded;
    }

    public string DisplayVersion => WindowsClientVersion.DisplayVersion;

    private void OnBrandImageOpened(object sender, RoutedEventArgs e) => BrandAssetImageEvents.OnOpened(sender, e);

    private void OnBrandImageFailed(object sender, ExceptionRoutedEventArgs e) => BrandAssetImageEvents.OnFailed(sender, e);

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (App.IsWorkspaceVisualPreview)
        {
            LoginAccount = string.Empty;
            // LoginAccount raises no change notification, so the compiled bindings must be
            // refreshed by hand to show the new value.
            Bindings.Update();
            AccountTextBox.IsEnabled = false;
            LoginButton.IsEnabled = false;
            AttachInlineUpdates();
            return;
        }

        var savedAccount = clientSessionService.GetSavedAccount();
        if (!string.IsNullOrWhiteSpace(savedAccount))
        {
            LoginAccount = savedAccount;
            Bindings.Update();
        }

        AccountTextBox.Focus(FocusState.Programmatic);

        // The login surface is user-visible, so the inline updater reports/installs
        // here as well, not only on the MainPage update target.
        AttachInlineUpdates();
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        if (App.IsWorkspaceVisualPreview || isBusy)
        {
            return;
        }

        // Guards against the binding having written null, then trims, so "  user1 " is sent as
        // "user1".
        var account = (LoginAccount ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(account))
        {
            StatusTextBlock.Text = "请输入有效的 RalteVel 账号后再登录。";
            AccountTextBox.Focus(FocusState.Programmatic);
            return;
        }

        SetBusyState(true, "正在连接工作台…");
        try
        {
            var info = await apiClient.GetUserInfoAsync(account);
            // The server's account, trimmed, wins when present; an empty or whitespace reply falls
            // back to what was typed.
            var resolvedAccount = string.IsNullOrWhiteSpace(info.Account) ? account : info.Account.Trim();
            clientSessionService.SaveAccount(resolvedAccount);
            Frame?.Navigate(typeof(MainPage), resolvedAccount);
        }
        catch (Exception ex)
        {
            // Any exception from the request lands here, and the flattened message becomes the
            // status text while the form is re-enabled.
            StatusTextBlock.Text = $"登录失败：{TrimError(ex.Message)}";
            SetBusyState(false, StatusTextBlock.Text);
        }
    }

    private void OnAccountKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter || isBusy)
        {
            return;
        }

        e.Handled = true;
        // Reusing the click handler keeps the preview, busy and empty-input checks in one place;
        // Handled stops the key from routing further.
        OnLoginClick(LoginButton, new RoutedEventArgs());
    }

    /// <summary>
    /// The parameter shadows the field, hence the explicit this.isBusy.
    /// </summary>
    private void SetBusyState(bool isBusy, string statusText)
    {
        this.isBusy = isBusy;
        AccountTextBox.IsEnabled = !isBusy;
        LoginButton.IsEnabled = !isBusy;
        LoginProgressRing.IsActive = isBusy;
        LoginProgressRing.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        StatusTextBlock.Text = statusText;
    }

    /// <summary>
    /// Each \r and \n becomes a space, so "timeout\r\nretry" becomes "timeout  retry" with two
    /// spaces; null or blank text gives the fallback message.
    /// </summary>
    private static string TrimError(string? message) => string.IsNullOrWhiteSpace(message) ? "未知错误" : message.Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>
    /// Null means no binding is attached; the null check in AttachInlineUpdates keeps a repeated
    /// Loaded from creating a second one.
    /// </summary>
    private InlineUpdateBinding? inlineUpdateBinding;

    private void AttachInlineUpdates()
    {
        // In the workspace preview, updates attach only when the update visual preview is also on.
        if (inlineUpdateBinding is not null || (App.IsWorkspaceVisualPreview && !App.HasUpdateVisualPreview))
        {
            return;
        }

        var app = (App)Application.Current;
        // Only the visual preview runs without checks of its own; a normal login page passes
        // periodicChecks true, so it checks now and every fifteen minutes and reports what it
        // finds, while installing stays available through the panel's button.
        inlineUpdateBinding = new InlineUpdateBinding(
            app.UpdateCoordinator,
            this,
            InlineUpdatePanel,
            InlineUpdateButton,
            InlineUpdateLabel,
            InlineUpdateDetail,
            InlineUpdateProgress,
            periodicChecks: !App.IsWorkspaceVisualPreview);
    }

    private async void OnInlineUpdateClick(object sender, RoutedEventArgs e)
    {
        // Installing is allowed only while a binding exists, that is, while the page is loaded and
        // updates were attached.
        if (inlineUpdateBinding is null)
        {
            return;
        }

        var app = (App)Application.Current;
        await app.UpdateCoordinator.InstallAsync();
    }

    private void OnInlineUpdateUnloaded(object sender, RoutedEventArgs e)
    {
        // Clearing the field after disposing lets the next Loaded attach a fresh binding.
        inlineUpdateBinding?.Dispose();
        inlineUpdateBinding = null;
    }
}
