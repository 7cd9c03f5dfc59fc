/*
 * Signs the user in either with email and password through ApiService.LoginAsync, or through a
 * browser round trip that ends in a request to a local HttpListener. Both paths write the profile
 * into SettingsService.Current, save it, set LoginSucceeded and close with DialogResult true. The
 * browser path owns the _httpListener and _authCts pair. Each attempt first tears down any earlier
 * pair, and a finished attempt tears down its own pair only if it is still the current one.
 * Closing the window by any route also stops the listener.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValdaLix.Models;
using ValdaLix.Services;

namespace ValdaLix.Views;

public partial class LoginDialog : Window
{
    private readonly ApiService _apiService;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// The listener and cancellation source of the running browser sign-in. Both are null when no
    /// browser sign-in is running.
    /// </summary>
    private HttpListener _httpListener;
    private CancellationTokenSource _authCts;

    /// <summary>
    /// Set only after the profile has been saved, together with DialogResult true.
    /// </summary>
    public bool LoginSucceeded { get; private set; } = false;

    public LoginDialog(ApiService apiService, SettingsService settingsService)
    {
        InitializeComponent();
        _apiService = apiService;
        _settingsService = settingsService;

        // Prefills the email field with the last saved email.
        TxtEmail.Text = _settingsService.Current.UserEmail;

        this.Closed += (s, e) => StopBrowserListener();
    }

    private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
    {
        string email = TxtEmail.Text.Trim();
        string password = TxtPassword.Password;

        // The email is trimmed but the password is checked as typed, so a password made only of
        // spaces passes this check.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            TxtError.Text = "Please enter both email and password.";
            TxtError.Visibility = Visibility.Visible;
            return;
        }

        TxtError.Visibility = Visibility.Collapsed;
        // Disabled for the duration of the request. The finally block re-enables it on every
        // outcome, including success after Close.
        BtnSubmit.IsEnabled = false;

        try
        {
            var result = await _apiService.LoginAsync(email, password);
            if (result.Success)
            {
                // Update SettingsService current profile
                var current = _settingsService.Current;
                current.IsLoggedIn = true;
                current.AuthToken = result.Token;
                current.UserEmail = email;

                // Undefined means the response carried no user data, in which case the profile
                // fields keep their previous values. Missing properties are skipped. A property
                // that is present but is not a JSON string makes GetString throw, and the catch
                // below then reports it as a login error.
                if (result.UserData.ValueKind != System.Text.Json.JsonValueKind.Undefined)
                {
                    if (result.UserData.TryGetProperty("name", out var nameProp))
                        current.UserName = nameProp.GetString() ?? "";
                    if (result.UserData.TryGetProperty("plan", out var planProp))
                        current.UserPlan = planProp.GetString() ?? "starter";
                    if (result.UserData.TryGetProperty("vpn_status", out var vpnStatusProp))
                        current.VpnStatus = vpnStatusProp.GetString() ?? "active";
                    if (result.UserData.TryGetProperty("expires_at_formatted", out var expProp))
                        current.ExpiresAtFormatted = expProp.GetString() ?? "";
                }

                _settingsService.Save();
                LoginSucceeded = true;
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                // A failed result shows the API's own message. Thrown exceptions are shown with a
                // prefix in the catch below.
                TxtError.Text = result.Message;
                TxtError.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            TxtError.Text = "Login error: " + ex.Message;
            TxtError.Visibility = Visibility.Visible;
        }
        finally
        {
            BtnSubmit.IsEnabled = true;
        }
    }


    private async void BtnBrowserAuth_Click(object sender, RoutedEventArgs e)
    {
        // TxtError doubles as the status line for this flow and is turned crimson only on failure.
        TxtError.Text = "Waiting for browser login... (Completing in your browser)";
        TxtError.Foreground = System.Windows.Media.Brushes.Teal;
        TxtError.Visibility = Visibility.Visible;

        // Closes any earlier attempt's listener before binding a new one to the same prefix, which
        // cannot be registered twice.
        StopBrowserListener();

        // This attempt's own source. It is later compared with _authCts to tell whether a newer
        // attempt or StopBrowserListener has replaced or cleared it.
        CancellationTokenSource? authCts = null;
        // Only the callback that carries this value back comes from the sign-in that opened the browser.
        string state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        try
        {
            _httpListener = new HttpListener();
            // A fixed loopback address and port, so the callback can only arrive here.
            _httpListener.Prefixes.Add("http://127.0.0.1:48231/");
            _httpListener.Start();

            // The three-minute lifetime is the sign-in timeout. When it elapses, the delay task
            // below is cancelled.
            authCts = _authCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));

            // Start browser to open
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://vpnportal.example/desktop-auth?state=" + state,
                UseShellExecute = true
            });

            // Wait for callback HTTP request
            var listenTask = _httpListener.GetContextAsync();
            // Never completes on its own. It ends only when authCts is cancelled, either by the
            // timeout or by StopBrowserListener.
            var delayTask = Task.Delay(Timeout.Infinite, authCts.Token);

            // Only the first incoming request is handled, and whichever task finishes first
            // decides the outcome.
            var firstCompleted = await Task.WhenAny(listenTask, delayTask);
            if (firstCompleted == listenTask)
            {
                var context = await listenTask;
                var request = context.Request;
                var resp = context.Response;

                // Missing query values become empty strings, except plan, which defaults to
                // "starter".
                string token = request.QueryString["token"] ?? "";
                string email = request.QueryString["email"] ?? "";
                string name = request.QueryString["name"] ?? "";
                string plan = request.QueryString["plan"] ?? "starter";

                // Send back a beautiful HTML success page to the browser
                string html = "<!DOCTYPE html>\r\n<html>\r\n<head>\r\n  <meta charset='utf-8'>\r\n  <title>ValdaLix - Authentication Successful</title>\r\n  <style>\r\n    body { background: #0D0F12; color: #FFFFFF; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; display: flex; align-items: center; justify-content: center; height: 100vh; margin: 0; }\r\n    .card { background: #171A21; border: 1px solid #282D3B; padding: 40px; border-radius: 16px; text-align: center; max-width: 440px; box-shadow: 0 10px 40px rgba(0,0,0,0.6); }\r\n    h1 { color: #17C9B2; font-size: 24px; margin-bottom: 12px; }\r\n    p { color: #94A3B8; font-size: 14px; line-height: 1.6; }\r\n    .badge { display: inline-block; background: rgba(23, 201, 178, 0.15); color: #17C9B2; padding: 8px 16px; border-radius: 20px; font-weight: bold; font-size: 12px; margin-top: 20px; }\r\n  </style>\r\n</head>\r\n<body>\r\n  <div class='card'>\r\n    <h1>✓ Authentication Successful</h1>\r\n    <p>Your ValdaLix Desktop application is now securely connected and logged in. You can safely close this browser window and return to the app.</p>\r\n    <div class='badge'>Connected to Ralvivan Desktop</div>\r\n  </div>\r\n</body>\r\n</html>";
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(html);
                resp.ContentType = "text/html; charset=utf-8";
                // The length comes from the encoded byte count rather than the string length,
                // because the page contains non-ASCII characters such as the check mark.
                resp.ContentLength64 = buffer.Length;
                await resp.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                resp.OutputStream.Close();

                // Requires both a non-empty token and the exact state sent in the browser URL.
                // Otherwise the dialog stays open, finally stops the listener, and another attempt
                // needs a new click.
                if (!string.IsNullOrEmpty(token) && request.QueryString["state"] == state)
                {
                    var current = _settingsService.Current;
                    current.IsLoggedIn = true;
                    current.AuthToken = token;
                    current.UserEmail = email;
                    current.UserName = !string.IsNullOrEmpty(name) ? name : email.Split('@')[0];
                    current.UserPlan = !string.IsNullOrEmpty(plan) ? plan : "starter";
                    current.VpnStatus = "active";

                    // Saved before the profile fetch, so the login is kept even if that fetch
                    // fails or throws.
                    _settingsService.Save();

                    // Fetch real profile details (expiry, live plan) from VPN backend
                    try
                    {
                        // The profile fetch is best effort: a failed result or an exception leaves
                        // the values taken from the callback in place.
                        var profileRes = await _apiService.FetchUserProfileAsync(token);
                        if (profileRes.Success)
                        {
                            current.UserPlan = profileRes.Plan;
                            current.ExpiresAtFormatted = profileRes.ExpiresAtFormatted;
                            current.ExpiresAtTimestamp = profileRes.ExpiresAtTimestamp;
                            _settingsService.Save();
                        }
                    }
                    catch { }

                    LoginSucceeded = true;
                    this.DialogResult = true;
                    // Close raises Closed, which runs StopBrowserListener and sets _authCts to
                    // null. The finally block then sees it differs from authCts and skips a second
                    // stop.
                    this.Close();
                }
            }
            // The delay ends only by cancellation: the timeout throws here, a newer sign-in or closing does not.
            else if (_authCts == authCts) await delayTask;
        }
        catch (OperationCanceledException)
        {
            // Reached when the timeout's cancellation surfaces through await delayTask.
            TxtError.Text = "Browser login timed out. Please try again.";
            TxtError.Foreground = System.Windows.Media.Brushes.Crimson;
        }
        catch (Exception ex)
        {
            TxtError.Text = "Browser auth error: " + ex.Message;
            TxtError.Foreground = System.Windows.Media.Brushes.Crimson;
        }
        finally
        {
            // A newer sign-in's listener is left running.
            if (_authCts == authCts) StopBrowserListener();
        }
    }

    private void StopBrowserListener()
    {
        try
        {
            // Cancelling before disposing lets a pending delay in BtnBrowserAuth_Click end.
            // Setting the field to null is what that method's _authCts == authCts checks then see.
            _authCts?.Cancel();
            _authCts?.Dispose();
            _authCts = null;

            // Only an active listener is stopped and closed, but the reference is cleared either
            // way.
            if (_httpListener != null && _httpListener.IsListening)
            {
                _httpListener.Stop();
                _httpListener.Close();
            }
            _httpListener = null;
        }
        catch { }
    }

    private void BtnRegister_Click(object sender, RoutedEventArgs e)
    {
        // Opens the registration page in the default browser. A failure to launch it is ignored.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://vpnportal.example/#pricing",
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void BtnForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the password reset page in the default browser. A failure to launch it is
            // ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://vpnportal.example/forgot-password",
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Stops the listener before DialogResult and Close. The Closed handler then calls
        // StopBrowserListener again, finding nothing left to stop.
        StopBrowserListener();
        this.DialogResult = false;
        this.Close();
    }
}
