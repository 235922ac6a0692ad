/*
 * Runs the account dialog for login, registration and logout, links the transcript journal and
 * cloud to the window's status text and shutdown, and checks for, downloads and installs client
 * updates. A signed-in session is marked by a non-blank access token in a process environment
 * variable, and the saved-account store optionally keeps the credentials. The update check sets
 * availableRelease, which the install step then uses. The checkingClientUpdate and
 * clientUpdateBusy flags keep checks and installs from overlapping, and updateLifetime cancels
 * both when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using TaldeRen.ASR;
using TaldeRen.Audio;
using TaldeRen.Core;
using System.Security.Cryptography;

namespace TaldeRen.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the account dialog in code and shows it modally. The local registering flag, flipped
    /// by the mode button, decides whether the confirm, email and code fields are checked and sent.
    /// All the handlers below share the controls, the store and the cancellation source that this
    /// method creates.
    /// </summary>
    private void ConfigureServiceAccount()
    {
        var options = Options().Soniox;
        var registering = false;
        var accountStore = new SavedAccountStore(options.BrokerUrl);
        // Load may return null. In that case the fields start empty and the remember and
        // auto-login boxes start unchecked.
        var saved = accountStore.Load();
        var account = new TextBox { Style = (Style)FindResource(typeof(TextBox)), MinWidth = 380, MaxLength = 254, Margin = new Thickness(0, 6, 0, 12) };
        var password = new PasswordBox { MaxLength = 256, Margin = new Thickness(0, 6, 0, 12), Style = (Style)FindResource(typeof(PasswordBox)) };
        var confirm = new PasswordBox { MaxLength = 256, Margin = new Thickness(0, 6, 0, 12), Style = (Style)FindResource(typeof(PasswordBox)) };
        var confirmPanel = new StackPanel { Visibility = Visibility.Collapsed };
        var email = new TextBox { MaxLength = 254, Margin = new Thickness(0, 6, 0, 12) };
        var code = new TextBox { MaxLength = 6, Margin = new Thickness(0, 6, 0, 12) };
        var sendCode = new Button { Content = "发送验证码", Margin = new Thickness(0, 0, 0, 12) };
        if (saved is not null)
        {
            account.Text = saved.Account;
            password.Password = saved.Password;
        }

        var remember = new CheckBox { Content = "记住账号和密码", IsChecked = saved is not null, Margin = new Thickness(0, 0, 0, 8) };
        var automatic = new CheckBox
        {
            Content = "启动时自动登录",
            IsChecked = saved?.AutoLogin ?? false,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // Auto-login depends on remembering: ticking it forces remember on, and unticking remember
        // clears auto-login and deletes the stored account at once. If the delete fails, remember
        // is ticked again so the box still matches a store that holds data.
        automatic.Checked += (_, _) => remember.IsChecked = true;
        remember.Unchecked += (_, _) =>
        {
            automatic.IsChecked = false;
            try { accountStore.Clear(); }
            catch (Exception)
            {
                remember.IsChecked = true;
                SpeakStatus.Text = "无法清除保存的账户，请检查本机权限。";
            }
        };

        confirmPanel.Children.Add(new TextBlock { Text = "确认密码" });
        confirmPanel.Children.Add(confirm);
        confirmPanel.Children.Add(new TextBlock { Text = "邮箱" });
        confirmPanel.Children.Add(email);
        confirmPanel.Children.Add(sendCode);
        confirmPanel.Children.Add(new TextBlock { Text = "邮箱验证码（10分钟有效）" });
        confirmPanel.Children.Add(code);
        var save = new Button { Content = "登录", IsDefault = true, Style = (Style)FindResource("PrimaryButton"), MinWidth = 140 };
        var mode = new Button { Content = "注册账号", Style = (Style)FindResource(typeof(Button)), Margin = new Thickness(10, 0, 0, 0) };
        // Logout is enabled only while the token variable holds a non-blank value, so it starts
        // disabled when nobody is signed in.
        var logout = new Button { Content = "退出当前账户", Style = (Style)FindResource(typeof(Button)), Margin = new Thickness(10, 0, 0, 0), IsEnabled = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(options.AccessTokenEnvironmentVariable)) };
        var panel = new StackPanel { Margin = new Thickness(28), MaxWidth = 520 };
        var title = new TextBlock { Text = "登录 Translavo", FontSize = 22, FontWeight = FontWeights.SemiBold };
        panel.Children.Add(title);
        panel.Children.Add(new TextBlock { Text = "每月免费30分钟 · PC与浏览器共享额度", Margin = new Thickness(0, 10, 0, 18), Foreground = Brushes.LightSlateGray });
        panel.Children.Add(new TextBlock { Text = "账号" });
        panel.Children.Add(account);
        panel.Children.Add(new TextBlock { Text = "密码（至少6位）" });
        panel.Children.Add(password);
        panel.Children.Add(confirmPanel);
        panel.Children.Add(remember);
        panel.Children.Add(automatic);
        panel.Children.Add(new TextBlock { Text = "记住的密码使用 Windows 当前用户加密保护。", Foreground = Brushes.LightSlateGray, FontSize = 12, Margin = new Thickness(0, 0, 0, 16), TextWrapping = TextWrapping.Wrap });
        var actions = new WrapPanel();
        actions.Children.Add(save);
        actions.Children.Add(mode);
        actions.Children.Add(logout);
        panel.Children.Add(actions);
        var validation = new TextBlock { Foreground = Brushes.Salmon, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(validation);
        panel.Children.Add(new TextBlock { Text = options.BrokerUrl, Foreground = Brushes.LightSlateGray, FontSize = 11, Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap });

        var dialog = new Window
        {
            Title = "Translavo 账户",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height - 120)
            },
            Background = new SolidColorBrush(Color.FromRgb(20, 31, 48)),
            Foreground = Brushes.White,
            FontFamily = FontFamily
        };
        WindowAppearance.FrameDialog(dialog, "登录与注册");
        // Requests are cancelled either when this dialog closes or when serviceAccountLifetime is
        // cancelled. The source is disposed once ShowDialog returns.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(serviceAccountLifetime.Token);
        try
        {
            dialog.Closed += (_, _) => cancellation.Cancel();
            // The button stays disabled through the send and a 60 s cooldown after a successful
            // send. On failure, finally re-enables it at once. If the dialog closes, the cancelled
            // delay ends quietly.
            sendCode.Click += async (_, _) =>
            {
                sendCode.IsEnabled = false;
                try
                {
                    using var accounts = new UserAccountClient(options);
                    await accounts.SendEmailCodeAsync(email.Text.Trim(), cancellation.Token);
                    validation.Text = "验证码已发送，请检查收件箱或垃圾邮件。";
                    await Task.Delay(TimeSpan.FromSeconds(60), cancellation.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception)
                {
                    validation.Text = "验证码邮件发送失败，请检查邮箱或稍后重试。";
                }
                finally
                {
                    sendCode.IsEnabled = true;
                }
            };

            // Switches between login and register mode and clears any earlier validation message.
            mode.Click += (_, _) =>
            {
                registering = !registering;
                confirmPanel.Visibility = registering ? Visibility.Visible : Visibility.Collapsed;
                title.Text = registering ? "注册 Translavo 账号" : "登录 Translavo";
                save.Content = registering ? "注册并登录" : "登录";
                mode.Content = registering ? "已有账号，去登录" : "注册账号";
                validation.Text = "";
            };

            save.Click += async (_, _) =>
            {
                // These local checks run before any network call: the password must have at least
                // six characters, and in register mode it must match the confirmation. The account
                // text is trimmed but not checked here.
                if (password.Password.Length < 6)
                {
                    validation.Text = "密码至少6位。";
                    return;
                }

                if (registering && password.Password != confirm.Password)
                {
                    validation.Text = "两次输入的密码不一致。";
                    return;
                }

                var loginAccount = account.Text.Trim();
                var loginPassword = password.Password;
                // All three buttons are disabled so a second login or a logout cannot overlap this
                // request.
                save.IsEnabled = mode.IsEnabled = logout.IsEnabled = false;
                try
                {
                    // The old token and transcript account are cleared before the request, so a
                    // failed attempt leaves the app signed out rather than still on the previous
                    // account.
                    Environment.SetEnvironmentVariable(options.AccessTokenEnvironmentVariable, null);
                    SetTranscriptAccount(null, null, null);
                    using var accounts = new UserAccountClient(options);
                    var login = await accounts.LoginAsync(
                        loginAccount,
                        loginPassword,
                        registering,
                        cancellation.Token,
                        registering ? email.Text.Trim() : null,
                        registering ? code.Text.Trim() : null);
                    Environment.SetEnvironmentVariable(options.AccessTokenEnvironmentVariable, login.AccessToken);
                    SetTranscriptAccount(options, login.AccessToken, login.User?.Id);
                    // usageSummary is null when the response has no usage; otherwise it is
                    // formatted from the remaining and limit seconds.
                    usageSummary = login.Usage is null ? null : UsageTime.Format(login.Usage.RemainingSeconds, login.Usage.LimitSeconds);
                    // A failure to save or clear the credentials leaves the login in effect. The
                    // return keeps the dialog open with a message and skips clearing the password
                    // boxes, while finally still restores the buttons.
                    try
                    {
                        if (remember.IsChecked.GetValueOrDefault())
                            accountStore.Save(new SavedAccount(loginAccount, loginPassword, automatic.IsChecked.GetValueOrDefault()));
                        else accountStore.Clear();
                    }
                    catch (Exception)
                    {
                        validation.Text = "登录成功，但无法安全保存密码；请检查本机权限。";
                        return;
                    }
                    password.Clear();
                    confirm.Clear();
                    // DialogResult is set only while the dialog is still loaded, because the
                    // window may have closed during the await.
                    if (dialog.IsLoaded) dialog.DialogResult = true;
                }
                catch (Exception exception)
                {
                    // A cancellation gets its own message. ServiceAccessException and
                    // ArgumentException show their own text, and any other error gets a generic
                    // connection message.
                    validation.Text = exception is OperationCanceledException
                        ? "登录已取消或超时。"
                        : exception is ServiceAccessException or ArgumentException
                            ? exception.Message
                            : "账户连接失败，请检查服务地址和网络。";
                }
                finally
                {
                    save.IsEnabled = mode.IsEnabled = true;
                    // Logout is re-enabled from the variable: after a success the token is set,
                    // and after a failure it stays empty because it was cleared before the
                    // request.
                    logout.IsEnabled = !string.IsNullOrWhiteSpace(
                        Environment.GetEnvironmentVariable(options.AccessTokenEnvironmentVariable));
                }
            };

            logout.Click += async (_, _) =>
            {
                // If the saved credentials cannot be removed, the handler stops and the session
                // stays untouched.
                try { accountStore.Clear(); }
                catch (Exception)
                {
                    validation.Text = "无法清除保存的账户，请检查本机权限。";
                    return;
                }
                remember.IsChecked = automatic.IsChecked = false;
                password.Clear();
                logout.IsEnabled = false;
                // The server logout is best effort. Any error is ignored, and the local sign-out
                // below runs regardless.
                try
                {
                    using var accounts = new UserAccountClient(options);
                    await accounts.LogoutAsync(cancellation.Token);
                }
                catch (Exception) { }

                Environment.SetEnvironmentVariable(options.AccessTokenEnvironmentVariable, null);
                SetTranscriptAccount(null, null, null);
                usageSummary = null;
                validation.Text = "已退出账户，请重新登录。";
                SetControls();
            };

            // ShowDialog blocks until the dialog closes, and the handlers above run during it.
            // Afterwards the password boxes are cleared on every path and the main controls are
            // refreshed.
            if (dialog.ShowDialog() == true)
                SpeakStatus.Text = "账户已登录，可开始在线语音翻译。";
            password.Clear();
            confirm.Clear();
            SetControls();
        }
        finally
        {
            cancellation?.Dispose();
        }
    }

    /// <summary>
    /// Any open transcript window belongs to the previous account, so it is closed before the cloud
    /// is rebound. Null arguments mean signed out.
    /// </summary>
    private void SetTranscriptAccount(SonioxOptions? options, string? token, string? userId)
    {
        transcriptWindow?.Close();
        transcriptCloud.SetAccount(options, token, userId);
    }

    /// <summary>
    /// When a journal session ends, its upload starts without being awaited. Status and failure
    /// messages go through the Dispatcher, so their events can be raised from any thread.
    /// </summary>
    private void SetupTranscripts()
    {
        transcriptJournal.SessionEnded += id =>
            _ = transcriptCloud.CompleteAsync(transcriptJournal, id);
        transcriptCloud.Status += message =>
            _ = Dispatcher.InvokeAsync(() => ListenStatus.Text = UiLanguage.T(message));
        Closed += (_, _) => transcriptCloud.Dispose();
        transcriptJournal.Failed += message =>
        {
            log.Write(message);
            _ = Dispatcher.InvokeAsync(() => ListenStatus.Text = message);
        };
        // The first close is cancelled so the journal can be disposed asynchronously. The handler
        // then sets transcriptsClosed and calls Close again, and that second pass lets the window
        // close. Nothing happens here if another handler has already cancelled the close.
        Closing += async (_, e) =>
        {
            if (e.Cancel || transcriptsClosed) return;
            e.Cancel = true;
            await transcriptJournal.DisposeAsync();
            transcriptsClosed = true;
            Close();
        };
    }

    private void TranscriptLogsClick(object sender, RoutedEventArgs e)
    {
        // Only one transcript window exists at a time. A repeat click brings it forward, and the
        // field is reset to null when it closes.
        if (transcriptWindow is not null) { transcriptWindow.Activate(); return; }
        transcriptWindow = new TranscriptWindow(transcriptJournal, transcriptCloud) { Owner = this };
        transcriptWindow.Closed += (_, _) => transcriptWindow = null;
        transcriptWindow.Show();
    }

    /// <summary>
    /// On load, a silent update check runs and then any earlier install result is read, unless
    /// TALDEREN_UI_TEST is "1". Clicking the version text opens settings and runs a visible check.
    /// Closing the window cancels any running check or download.
    /// </summary>
    private void SetupClientUpdates()
    {
        Loaded += async (_, _) =>
        {
            if (Environment.GetEnvironmentVariable("TALDEREN_UI_TEST") != "1")
            {
                await CheckClientUpdateAsync(silent: true);
                ReadPreviousUpdateResult();
            }
        };
        ClientVersionText.MouseLeftButtonUp += async (_, _) =>
        {
            NavSettings.IsChecked = true;
            await CheckClientUpdateAsync(silent: false);
        };
        Closed += (_, _) =>
        {
            updateLifetime.Cancel();
            updateLifetime.Dispose();
        };
    }

    /// <summary>
    /// Looks at the ten newest update folders, newest first. It skips reparse points and any result
    /// that is missing or larger than 8192 bytes, and stops at the first folder whose result was
    /// already read. For example, if the newest folder has no result and the next holds result.json
    /// with ok false, the failure status is shown for that one and the loop ends.
    /// </summary>
    private void ReadPreviousUpdateResult()
    {
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Translavo", "Updates");
            if (!Directory.Exists(root)) return;
            foreach (var folder in new DirectoryInfo(root).EnumerateDirectories().OrderByDescending(d => d.LastWriteTimeUtc).Take(10))
            {
                if ((folder.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (File.Exists(Path.Combine(folder.FullName, "result-read.json"))) break;
                var result = Path.Combine(folder.FullName, "result.json");
                if (!File.Exists(result) || new FileInfo(result).Length > 8192) continue;
                using var document = JsonDocument.Parse(File.ReadAllText(result));
                // A missing "ok" property throws KeyNotFoundException, and a non-boolean value
                // throws InvalidOperationException. Both are caught below and only logged.
                if (!document.RootElement.GetProperty("ok").GetBoolean())
                    ClientUpdateStatus.Text = UiLanguage.T("UI_029");
                // Renaming the file to result-read.json means the result is reported once, and it
                // also marks the point where later scans stop.
                File.Move(result, Path.Combine(folder.FullName, "result-read.json"), true);
                break;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            log.Write("Update result unavailable", exception);
        }
    }

    private async void CheckUpdateClick(object sender, RoutedEventArgs e) =>
        await CheckClientUpdateAsync(silent: false);

    private async Task CheckClientUpdateAsync(bool silent)
    {
        // A check already in progress, or an install, makes this call return. Only a visible call
        // during a running check gets a message.
        if (checkingClientUpdate || clientUpdateBusy)
        {
            if (!silent && !clientUpdateBusy)
                ClientUpdateStatus.Text = UiLanguage.T("UI_030");
            return;
        }

        checkingClientUpdate = true;
        if (!silent) ClientUpdateStatus.Text = UiLanguage.T("UI_031");
        try
        {
            using var updates = new ClientUpdates(manifest: UpdateManifest());
            var found = await updates.CheckAsync(updateLifetime.Token);
            var current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
            if (Version.Parse(found.Version) > current)
            {
                availableRelease = found;
                ClientUpdateStatus.Text = $"{UiLanguage.T("UI_032")} {found.Version}";
                InstallClientUpdate.Visibility = Visibility.Visible;
                // A silent check also puts the update notice in the version text's tooltip.
                if (silent) ClientVersionText.ToolTip = ClientUpdateStatus.Text;
            }
            else
            {
                availableRelease = null;
                InstallClientUpdate.Visibility = Visibility.Collapsed;
                if (!silent) ClientUpdateStatus.Text = UiLanguage.T("UI_033");
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation normally comes from the window closing, so the text is set only while
            // the window is still loaded.
            if (!silent && IsLoaded) ClientUpdateStatus.Text = UiLanguage.T("UI_034");
        }
        catch (Exception exception)
        {
            log.Write("Update check failed", exception);
            if (!silent) ClientUpdateStatus.Text = UiLanguage.T("UI_030");
        }
        finally
        {
            checkingClientUpdate = false;
        }
    }

    private async void InstallUpdateClick(object sender, RoutedEventArgs e)
    {
        if (clientUpdateBusy || availableRelease is not { } release) return;
        // Installing is refused while audio capture, playback, preview, device probing, a wizard
        // or a picker is active.
        if (listening is not null || speaking is not null || preview is not null || installing ||
            deviceProbeCancellation is not null || deviceWizard is not null || windowPicker is not null)
        {
            ClientUpdateStatus.Text = UiLanguage.T("UI_089");
            return;
        }
        // Uses the release notes for the current UI locale, and falls back to the default notes.
        var notes = release.Translations?.GetValueOrDefault(UiLanguage.Locale) ?? release.Notes;
        var answer = MessageBox.Show(this,
            $"{UiLanguage.T("UI_090")}\n\n{release.Version}\n{string.Join("\n", notes)}",
            UiLanguage.T("UI_091"), MessageBoxButton.YesNo);
        if (answer != MessageBoxResult.Yes) return;

        // If the helper is started, clientUpdateBusy is never reset, which blocks further checks
        // and installs until the process exits.
        clientUpdateBusy = true;
        InstallClientUpdate.IsEnabled = false;
        SetControls();
        var handedOff = false;
        try
        {
            var root = Path.GetFullPath(AppContext.BaseDirectory);
            // Writing and then deleting a randomly named file in the install folder makes the
            // update fail here, before the download, if that folder is not writable.
            var probe = Path.Combine(root, ".translavo-update-" + Guid.NewGuid().ToString("N"));
            try { await File.WriteAllTextAsync(probe, "", updateLifetime.Token); }
            finally { if (File.Exists(probe)) File.Delete(probe); }

            // Each download gets a new GUID folder under the same root that
            // ReadPreviousUpdateResult scans.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Translavo", "Updates", Guid.NewGuid().ToString("N"));
            using var updates = new ClientUpdates(manifest: UpdateManifest());
            var package = await updates.DownloadAsync(
                release, folder,
                new Progress<int>(value => ClientUpdateStatus.Text = $"{UiLanguage.T("UI_092")} {value}%"),
                updateLifetime.Token);
            var helper = Path.Combine(folder, "update-client.ps1");
            File.Copy(Path.Combine(root, "tools", "update-client.ps1"), helper);
            var powershell = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
            var start = new ProcessStartInfo(powershell)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The start info's environment begins as a copy of this process's environment.
            // Removing the token variable keeps the helper from inheriting the session token.
            start.Environment.Remove(Options().Soniox.AccessTokenEnvironmentVariable);
            // ArgumentList passes each value as its own argument with quoting done by the runtime.
            // The values include this process id and the release's expected SHA-256.
            foreach (var argument in new[] {
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", helper, "-Package", package, "-InstallRoot", root,
                "-ProcessId", Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                "-ExpectedSha256", release.Sha256
            }) start.ArgumentList.Add(argument);
            // A null result from Process.Start becomes an IOException, which is logged in the
            // general catch.
            using var process = Process.Start(start)
                ?? throw new IOException("更新程序无法启动。");
            // Once the helper is running, the window asks to exit and closes, handing the install
            // over to the script.
            handedOff = true;
            exitRequested = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            if (IsLoaded) ClientUpdateStatus.Text = UiLanguage.T("UI_094");
        }
        catch (Exception exception)
        {
            log.Write("Client update failed", exception);
            ClientUpdateStatus.Text = UiLanguage.T("UI_093");
        }
        finally
        {
            // The busy state and the button are restored only when no helper was started, so a
            // failed or cancelled install can be tried again.
            if (!handedOff)
            {
                clientUpdateBusy = false;
                InstallClientUpdate.IsEnabled = true;
                if (IsLoaded) SetControls();
            }
        }
    }
}
