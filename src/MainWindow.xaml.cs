/*
 * Runs the main shell window. It builds the shared services once and passes the same instances
 * into every view, so settings and tunnel state are seen everywhere. Navigation swaps the prebuilt
 * views into one content host. A tray icon whose menu tracks tunnel state lets the window hide
 * instead of close, and only the tray's Exit item truly shuts down. On load the window refreshes
 * the cached profile from the API, may auto-connect, and starts an update check whose result
 * arrives through an event. EnsureLoggedIn gates actions: login first, then an active
 * subscription.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Hardcodet.Wpf.TaskbarNotification;
using ValdaLix.Models;
using ValdaLix.Services;
using ValdaLix.Views;

namespace ValdaLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// One instance of each service for the whole window; the tunnel and all views receive these
    /// same objects.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly ApiService _apiService;
    private readonly LocationService _locationService;
    private readonly TunnelService _tunnelService;
    private readonly UpdateService _updateService;

    /// <summary>
    /// Views are created once and reused, so switching pages keeps each view's state instead of
    /// rebuilding it.
    /// </summary>
    private readonly HomeView _homeView;
    private readonly LocationsView _locationsView;
    private readonly SecurityView _securityView;
    private readonly SettingsView _settingsView;
    private readonly HelpView _helpView;

    private TaskbarIcon? _trayIcon;
    /// <summary>
    /// Set only by the tray Exit item; OnClosing lets a close through only when this is true.
    /// </summary>
    private bool _isExplicitExit = false;
    /// <summary>
    /// Limits the "running in background" balloon to one showing per process.
    /// </summary>
    private bool _hasShownTrayBalloon = false;
    private MenuItem? _trayToggleItem;
    private MenuItem? _trayPauseItem;

    public MainWindow()
    {
        InitializeComponent();

        _settingsService = new SettingsService();
        _apiService = new ApiService();
        _locationService = new LocationService();
        _tunnelService = new TunnelService(_settingsService, _apiService, _locationService);
        _updateService = new UpdateService();
        // Subscribed before the Loaded handler starts the check, so an early result is not missed.
        _updateService.UpdateAvailable += OnUpdateAvailable;

        _homeView = new HomeView(_settingsService, _tunnelService);
        _locationsView = new LocationsView(_locationService, _settingsService, _tunnelService);
        _securityView = new SecurityView(_settingsService, _tunnelService);
        _settingsView = new SettingsView(_settingsService, _tunnelService);
        _helpView = new HelpView();

        // The tray is built in the constructor and subscribes to StateChanged, so tray state
        // follows the tunnel from the start.
        InitializeTrayIcon();

        // Navigate to Locations from Home view requests
        _homeView.NavigateToLocationsRequested += () => SwitchView("Locations");

        // Force UI refresh when selecting new location from Locations View
        _locationsView.LocationSelectedAndConnectRequested += () =>
        {
            _homeView.RefreshUi();
            SwitchView("Home");
        };

        // Async void handler; awaits resume on the UI thread, and an exception escaping
        // ConnectAsync is raised on the dispatcher and reaches App's dispatcher handler.
        this.Loaded += async (s, e) =>
        {
            TxtAppVersion.Text = "v" + UpdateService.CurrentVersion;

            // The card first shows cached settings; it is redrawn after a successful profile sync.
            UpdateUserCard();
            SwitchView("Home");

            // Sync profile from cloud if logged in
            if (_settingsService.Current.IsLoggedIn && !string.IsNullOrEmpty(_settingsService.Current.AuthToken))
            {
                try
                {
                    // Profile fields are copied and saved only when Success is true; a failed or
                    // throwing call leaves the cached values in place.
                    var profile = await _apiService.FetchUserProfileAsync(_settingsService.Current.AuthToken);
                    if (profile.Success)
                    {
                        _settingsService.Current.UserPlan = profile.Plan;
                        _settingsService.Current.VpnStatus = profile.VpnStatus;
                        _settingsService.Current.ExpiresAtFormatted = profile.ExpiresAtFormatted;
                        _settingsService.Current.ExpiresAtTimestamp = profile.ExpiresAtTimestamp;
                        _settingsService.Save();
                        UpdateUserCard();
                    }
                }
                catch { }
            }

            // The tunnel's own gate keeps this behind the subscription check.
            if (_settingsService.Current.ConnectOnStartup)
            {
                await _tunnelService.ConnectAsync();
            }

            // Check for software updates on startup
            _updateService.CheckForUpdateAsync();
        };
    }

    private void OnUpdateAvailable(UpdateInfo info)
    {
        // Invoke marshals to the UI thread and blocks the raising thread until the modal dialog
        // closes.
        Dispatcher.Invoke(() =>
        {
            var updateDialog = new UpdateDialog(_updateService, info)
            {
                Owner = this
            };
            updateDialog.ShowDialog();
        });
    }

    // ============ WINDOW CONTROLS ============
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is only called while pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    // ============ NATIVE SYSTEM TRAY ============
    private void InitializeTrayIcon()
    {
        // Tray setup is all-or-nothing best effort; on failure the window runs without a tray, and
        // UpdateTrayState then returns early.
        try
        {
            _trayIcon = new TaskbarIcon
            {
                ToolTipText = "ValdaLix - Protected"
            };

            // Safely set the icon from the application base directory folder ('Assets/icon.ico')
            string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "icon.ico");
            // A missing icon file leaves the tray icon without an image instead of failing setup.
            if (File.Exists(iconPath))
            {
                _trayIcon.Icon = new System.Drawing.Icon(iconPath);
            }

            // Build Tray Context Menu
            var contextMenu = new ContextMenu
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 24, 34)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(45, 55, 72)),
                BorderThickness = new Thickness(1)
            };

            var openMenuItem = new MenuItem
            {
                Header = "🛡️  Open ValdaLix",
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            };
            openMenuItem.Click += (s, e) => RestoreWindow();
            contextMenu.Items.Add(openMenuItem);

            contextMenu.Items.Add(new Separator { Background = new SolidColorBrush(Color.FromRgb(45, 55, 72)) });

            _trayToggleItem = new MenuItem
            {
                Header = "⚡  Connect",
                Foreground = Brushes.White
            };
            // Connected disconnects and Paused resumes; any other state, Connecting included,
            // starts a new connect.
            _trayToggleItem.Click += async (s, e) =>
            {
                if (_tunnelService.State == VpnConnectionState.Connected)
                {
                    await _tunnelService.DisconnectAsync();
                }
                else if (_tunnelService.State == VpnConnectionState.Paused)
                {
                    await _tunnelService.ResumeFromSnoozeAsync();
                }
                else
                {
                    await _tunnelService.ConnectAsync();
                }
            };
            contextMenu.Items.Add(_trayToggleItem);

            // Starts disabled and is enabled only in the Connected state, via UpdateTrayState.
            _trayPauseItem = new MenuItem
            {
                Header = "⏸  Pause Protection (15m)",
                Foreground = Brushes.White,
                IsEnabled = false
            };
            _trayPauseItem.Click += async (s, e) =>
            {
                if (_tunnelService.State == VpnConnectionState.Connected)
                {
                    // The state is checked again at click time, so a stale enabled item does
                    // nothing unless still connected.
                    await _tunnelService.SnoozeAsync(15);
                }
            };
            contextMenu.Items.Add(_trayPauseItem);

            contextMenu.Items.Add(new Separator { Background = new SolidColorBrush(Color.FromRgb(45, 55, 72)) });

            var exitMenuItem = new MenuItem
            {
                Header = "🚪  Exit ValdaLix",
                Foreground = new SolidColorBrush(Color.FromRgb(225, 29, 72))
            };
            exitMenuItem.Click += async (s, e) =>
            {
                // The flag must be set before Shutdown so OnClosing does not cancel the close and
                // hide instead.
                _isExplicitExit = true;
                if (_trayIcon != null)
                {
                    _trayIcon.Visibility = Visibility.Collapsed;
                    _trayIcon.Dispose();
                }
                // Only a Connected tunnel is disconnected before shutdown; Paused or Connecting
                // states are left as they are.
                if (_tunnelService.State == VpnConnectionState.Connected)
                {
                    await _tunnelService.DisconnectAsync();
                }
                Application.Current.Shutdown();
            };
            contextMenu.Items.Add(exitMenuItem);

            _trayIcon.ContextMenu = contextMenu;

            // Double-click to restore
            _trayIcon.TrayMouseDoubleClick += (s, e) => RestoreWindow();
            // A single left press already restores, so the double-click handler mostly repeats the
            // same restore.
            _trayIcon.TrayLeftMouseDown += (s, e) => RestoreWindow();

            // After subscribing, the current state is applied once, so the menu matches even if no
            // change event ever fires.
            _tunnelService.StateChanged += OnTrayTunnelStateChanged;
            UpdateTrayState(_tunnelService.State);
        }
        catch (Exception)
        {
            // Do not crash startup if tray initialization fails
        }
    }

    private void OnTrayTunnelStateChanged(VpnConnectionState state)
    {
        // StateChanged may be raised off the UI thread; Invoke marshals the menu and tooltip
        // updates to the dispatcher.
        Dispatcher.Invoke(() => UpdateTrayState(state));
    }

    private void UpdateTrayState(VpnConnectionState state)
    {
        if (_trayIcon == null) return;

        switch (state)
        {
            case VpnConnectionState.Connected:
                // The server name is read at the moment of the change, so the tooltip shows the
                // server connected at that time.
                _trayIcon.ToolTipText = $"ValdaLix - Protected ({_settingsService.Current.SelectedServerName})";
                if (_trayToggleItem != null) _trayToggleItem.Header = "✕  Disconnect";
                if (_trayPauseItem != null) _trayPauseItem.IsEnabled = true;
                break;
            case VpnConnectionState.Paused:
                _trayIcon.ToolTipText = "ValdaLix - Protection Paused";
                if (_trayToggleItem != null) _trayToggleItem.Header = "▶  Resume Protection";
                if (_trayPauseItem != null) _trayPauseItem.IsEnabled = false;
                break;
            case VpnConnectionState.Connecting:
                _trayIcon.ToolTipText = "ValdaLix - Connecting...";
                if (_trayToggleItem != null) _trayToggleItem.Header = "⚡  Connecting...";
                if (_trayPauseItem != null) _trayPauseItem.IsEnabled = false;
                break;
            // Disconnected and any other state not listed above all fall back to the "not
            // protected" look.
            default:
                _trayIcon.ToolTipText = "ValdaLix - Not Protected";
                if (_trayToggleItem != null) _trayToggleItem.Header = "⚡  Connect";
                if (_trayPauseItem != null) _trayPauseItem.IsEnabled = false;
                break;
        }
    }

    public void RestoreWindow()
    {
        // Show undoes Hide, Normal undoes minimize, and setting Topmost on then off brings the
        // window to the front without leaving it always-on-top.
        Show();
        WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_isExplicitExit)
        {
            // Cancelling turns every close other than tray Exit (title bar, Alt+F4) into a hide,
            // keeping the tunnel and tray alive.
            e.Cancel = true;
            Hide();
            
            if (!_hasShownTrayBalloon && _trayIcon != null)
            {
                _hasShownTrayBalloon = true;
                _trayIcon.ShowBalloonTip("ValdaLix", "ValdaLix is running in the background to keep you safe.", BalloonIcon.Info);
            }
        }
        else
        {
            base.OnClosing(e);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Instead of closing, hide the window to the tray
        Hide();
        
        // Same one-time balloon as OnClosing, so whichever path hides first shows it.
        if (!_hasShownTrayBalloon && _trayIcon != null)
        {
            _hasShownTrayBalloon = true;
            _trayIcon.ShowBalloonTip("ValdaLix", "ValdaLix is running in the background to keep you safe.", BalloonIcon.Info);
        }
    }

    private void NavButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the view name; an unknown name clears all highlights and leaves
        // the current content unchanged.
        if (sender is Button btn && btn.Tag is string viewName)
        {
            SwitchView(viewName);
        }
    }

    private void SwitchView(string viewName)
    {
        // Every button is reset before one is highlighted, so exactly one nav item looks active
        // after a known view name.
        ResetNavButtons();

        switch (viewName)
        {
            case "Home":
                MainContentHost.Content = _homeView;
                // Only Home is refreshed on each visit; the other views keep whatever they last
                // displayed.
                _homeView.RefreshUi();
                HighlightNav(NavHome);
                break;
            case "Locations":
                MainContentHost.Content = _locationsView;
                HighlightNav(NavLocations);
                break;
            case "Security":
                MainContentHost.Content = _securityView;
                HighlightNav(NavSecurity);
                break;
            case "Settings":
                MainContentHost.Content = _settingsView;
                HighlightNav(NavSettings);
                break;
            case "Help":
                MainContentHost.Content = _helpView;
                HighlightNav(NavHelp);
                break;
        }
    }

    private void HighlightNav(Button btn)
    {
        // "bd" and "txt" are named parts of the button template; if either is missing, the button
        // keeps its current styling.
        var border = btn.Template.FindName("bd", btn) as Border;
        var textBlock = btn.Template.FindName("txt", btn) as TextBlock;
        if (border != null && textBlock != null)
        {
            border.Background = new SolidColorBrush(Color.FromRgb(27, 34, 48)); // darker surface
            textBlock.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            textBlock.FontWeight = FontWeights.Bold;
        }
    }

    private void ResetNavButtons()
    {
        ResetNav(NavHome);
        ResetNav(NavLocations);
        ResetNav(NavSecurity);
        ResetNav(NavSettings);
        ResetNav(NavHelp);
    }

    private void ResetNav(Button btn)
    {
        var border = btn.Template.FindName("bd", btn) as Border;
        var textBlock = btn.Template.FindName("txt", btn) as TextBlock;
        if (border != null && textBlock != null)
        {
            border.Background = Brushes.Transparent;
            textBlock.Foreground = new SolidColorBrush(Color.FromRgb(142, 153, 168)); // muted
            textBlock.FontWeight = FontWeights.Normal;
        }
    }

    // ============ LOGIN / AUTHENTICATION HANDLERS ============
    public bool EnsureLoggedIn()
    {
        var settings = _settingsService.Current;
        if (!settings.IsLoggedIn)
        {
            var loginDlg = new LoginDialog(_apiService, _settingsService)
            {
                Owner = this
            };
            // The dialog result alone is not trusted; IsLoggedIn is checked again, so a dialog
            // that returns true without logging in still fails.
            bool? result = loginDlg.ShowDialog();
            if (result != true || !settings.IsLoggedIn)
            {
                return false;
            }
            UpdateUserCard();
        }

        // Check if subscription is active
        if (!settings.IsSubscriptionActive())
        {
            var checkoutResult = MessageBox.Show(this,
                "Your subscription or free trial has expired.\n\nPlease choose a plan on our website to continue protecting your device.",
                "Subscription Required",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information);

            if (checkoutResult == MessageBoxResult.OK)
            {
                // UseShellExecute true hands the URL to the default browser; launch failures are
                // ignored.
                try { Process.Start(new ProcessStartInfo("https://www.secure-tunnel.example/#pricing") { UseShellExecute = true }); } catch { }
            }
            return false;
        }

        return true;
    }

    public void UpdateUserCard()
    {
        var current = _settingsService.Current;
        // A logged-in user without a stored email still sees the trial card and the "Log In"
        // label.
        if (current.IsLoggedIn && !string.IsNullOrEmpty(current.UserEmail))
        {
            TxtUserStatus.Text = current.UserEmail;
            TxtPlanStatus.Text = current.GetFormattedPlanText();
            if (BtnAuth.Template.FindName("txt", BtnAuth) is TextBlock txtAuth)
            {
                txtAuth.Text = "Log Out";
            }
        }
        else
        {
            TxtUserStatus.Text = "3-Day Free Trial";
            TxtPlanStatus.Text = "Click to Activate Plan";
            if (BtnAuth.Template.FindName("txt", BtnAuth) is TextBlock txtAuth)
            {
                txtAuth.Text = "Log In";
            }
        }
    }

    private void AccountCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var current = _settingsService.Current;
        // The card click only acts for logged-out users or inactive subscriptions; active
        // subscribers get no response.
        if (!current.IsLoggedIn || !current.IsSubscriptionActive())
        {
            try { Process.Start(new ProcessStartInfo("https://www.secure-tunnel.example/#pricing") { UseShellExecute = true }); } catch { }
        }
    }

    private void BtnAuth_Click(object sender, RoutedEventArgs e)
    {
        var settings = _settingsService.Current;
        if (settings.IsLoggedIn)
        {
            var result = MessageBox.Show(this, "Are you sure you want to log out?", "ValdaLix", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Logout clears only the flag and token before saving; plan, status and expiry
                // fields stay in settings.
                settings.IsLoggedIn = false;
                settings.AuthToken = "";
                _settingsService.Save();
                UpdateUserCard();
            }
        }
        else
        {
            var loginDlg = new LoginDialog(_apiService, _settingsService)
            {
                Owner = this
            };
            // The card is redrawn only when the dialog reports success.
            if (loginDlg.ShowDialog() == true)
            {
                UpdateUserCard();
            }
        }
    }
}
