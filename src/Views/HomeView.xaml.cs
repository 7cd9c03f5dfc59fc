/*
 * Drives the home screen of a tunnel client: it shows the selected server, its flag, the public IP
 * and a status area whose colours, texts and button panels follow the tunnel's connection state.
 * The tunnel service pushes state, elapsed time, IP and pause countdown through four events, each
 * marshalled onto the UI thread before it touches a control. RefreshUi reads the current settings
 * and tunnel state in one pass, and UpdateConnectionVisuals holds the per-state layout both paths
 * share. Button handlers call the tunnel service and then rely on its events to redraw the screen.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ValdaLix.Services;
using ValdaLix.Models;

namespace ValdaLix.Views
{
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// Raised when the location card is activated; the host decides what navigation means.
        /// </summary>
        public event Action? NavigateToLocationsRequested;

        /// <summary>
        /// Both overloads raise the same event, so a routed click and a mouse press on the card
        /// behave alike.
        /// </summary>
        void BtnLocationCard_Click(object sender, RoutedEventArgs e) => NavigateToLocationsRequested?.Invoke();
        void BtnLocationCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => NavigateToLocationsRequested?.Invoke();
        private readonly SettingsService _settingsService;
        private readonly TunnelService _tunnelService;

        /// <summary>
        /// Subscribes to the tunnel events before the first draw, so changes that arrive after
        /// construction are not missed.
        /// </summary>
        public HomeView(SettingsService settingsService, TunnelService tunnelService)
        {
            InitializeComponent();

            _settingsService = settingsService;
            _tunnelService = tunnelService;

            // Attach tunnel events
            _tunnelService.StateChanged += OnTunnelStateChanged;
            _tunnelService.DurationTick += OnDurationTick;
            _tunnelService.PublicIpChanged += OnPublicIpChanged;
            _tunnelService.SnoozeTick += OnTunnelSnoozeTick;

            // Loaded can fire again whenever the view is re-attached to the visual tree, so the
            // screen re-reads settings and state each time it is shown.
            this.Loaded += (s, e) => RefreshUi();
        }

        /// <summary>
        /// Rebuilds the screen from scratch: server texts, flag, IP and state visuals all come from
        /// the services' current values, not from earlier events.
        /// </summary>
        public void RefreshUi()
        {
            var settings = _settingsService.Current;

            // Server info
            TxtServerName.Text = settings.SelectedServerName.ToUpperInvariant();
            TxtServerCity.Text = settings.SelectedServerCity;

            // Flag
            var code = (settings.SelectedServerCode ?? "SG").ToLowerInvariant();
            if (code.Contains("_")) code = code.Substring(0, code.IndexOf('_'));
            var flagPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "flags", $"{code}.png");
            
            // Fallback search in source Assets
            if (!File.Exists(flagPath))
            {
                // When no flag sits beside the executable, a fixed absolute folder is tried next.
                flagPath = Path.Combine(@"C:\Users\DevUser\Desktop\ValdaLix\windows_desktop\Assets\flags", $"{code}.png");
            }

            if (File.Exists(flagPath))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(flagPath, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the file is not kept open
                    // after loading.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    ImgServerFlag.Source = bitmap;
                    ImgServerFlag.Visibility = Visibility.Visible;
                    TxtServerFlag.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    ImgServerFlag.Visibility = Visibility.Collapsed;
                    TxtServerFlag.Text = settings.SelectedServerCode;
                    TxtServerFlag.Visibility = Visibility.Visible;
                }
            }
            else
            {
                ImgServerFlag.Visibility = Visibility.Collapsed;
                TxtServerFlag.Text = settings.SelectedServerCode;
                TxtServerFlag.Visibility = Visibility.Visible;
            }

            TxtPublicIp.Text = _tunnelService.CurrentPublicIp;

            UpdateConnectionVisuals(_tunnelService.State);
        }

        /// <summary>
        /// Tunnel events may be raised off the UI thread. Invoke runs the update on the dispatcher
        /// and blocks the raising thread until it finishes.
        /// </summary>
        private void OnTunnelStateChanged(VpnConnectionState state)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateConnectionVisuals(state);
            });
        }

        private void OnDurationTick(long seconds)
        {
            Dispatcher.Invoke(() =>
            {
                var ts = TimeSpan.FromSeconds(seconds);
                // Hours come from TotalHours, so they keep counting past a day. For example, 90061
                // seconds shows as "25:01:01", not "01:01:01".
                TxtDuration.Text = $"{(long)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            });
        }

        private void OnPublicIpChanged(string ip)
        {
            Dispatcher.Invoke(() =>
            {
                TxtPublicIp.Text = ip;
            });
        }

        /// <summary>
        /// Only the badge and tagline change each second. If the state is no longer Paused when the
        /// tick runs, a late tick is ignored, so it cannot overwrite other visuals.
        /// </summary>
        private void OnTunnelSnoozeTick(int secondsRemaining)
        {
            Dispatcher.Invoke(() =>
            {
                if (_tunnelService.State == VpnConnectionState.Paused)
                {
                    // Minutes and seconds come from plain division, for example 125 remaining
                    // seconds shows as "02:05".
                    int m = secondsRemaining / 60;
                    int s = secondsRemaining % 60;
                    string timeText = $"{m:D2}:{s:D2}";
                    TxtStatusBadge.Text = $"PAUSED ({timeText})";
                    TxtTagline.Text = $"Protection paused. Auto-resumes in {timeText}...";
                }
            });
        }

        /// <summary>
        /// Each case sets which of the connect button, the connecting indicator, the connected
        /// actions and the paused actions is visible. Exactly one of them is shown in every state
        /// except Disconnecting, which shows only the indicator.
        /// </summary>
        private void UpdateConnectionVisuals(VpnConnectionState state)
        {
            var settings = _settingsService.Current;

            switch (state)
            {
                case VpnConnectionState.Disconnected:
                    AnimateMapCrossfade(0);
                    StatusDot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(142, 153, 168));
                    TxtStatusBadge.Text = "SHIELD READY";
                    TxtStatusBadge.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(142, 153, 168));
                    TxtConnectionStatus.Text = "Not connected";
                    TxtConnectionStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 210, 195));
                    TxtTagline.Text = "Your privacy, anywhere in the world.";
                    BorderTimer.Visibility = Visibility.Collapsed;
                    BtnConnect.Visibility = Visibility.Visible;
                    BorderConnecting.Visibility = Visibility.Collapsed;
                    PanelConnectedActions.Visibility = Visibility.Collapsed;
                    PanelPausedActions.Visibility = Visibility.Collapsed;
                    break;

                // The map is not animated here, so it keeps whatever crossfade the previous state
                // left.
                case VpnConnectionState.Connecting:
                    StatusDot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 201, 178));
                    TxtStatusBadge.Text = "CONNECTING...";
                    TxtStatusBadge.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 201, 178));
                    TxtConnectionStatus.Text = $"Connecting to {settings.SelectedServerName}...";
                    TxtConnectionStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 201, 178));
                    TxtTagline.Text = "Routing double-hop stealth tunnel...";
                    BorderTimer.Visibility = Visibility.Collapsed;
                    BtnConnect.Visibility = Visibility.Collapsed;
                    BorderConnecting.Visibility = Visibility.Visible;
                    TxtConnectingMsg.Text = "Connecting...";
                    PanelConnectedActions.Visibility = Visibility.Collapsed;
                    PanelPausedActions.Visibility = Visibility.Collapsed;
                    break;

                case VpnConnectionState.Connected:
                    AnimateMapCrossfade(1);
                    StatusDot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 214, 104));
                    TxtStatusBadge.Text = "PROTECTED • 10 GBPS";
                    TxtStatusBadge.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 214, 104));
                    TxtConnectionStatus.Text = "Connected";
                    TxtConnectionStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 214, 104));
                    TxtTagline.Text = $"Connected to {settings.SelectedServerName} ({settings.SelectedServerCity})";
                    BorderTimer.Visibility = Visibility.Visible;
                    BtnConnect.Visibility = Visibility.Collapsed;
                    BorderConnecting.Visibility = Visibility.Collapsed;
                    PanelConnectedActions.Visibility = Visibility.Visible;
                    PanelPausedActions.Visibility = Visibility.Collapsed;
                    break;

                case VpnConnectionState.Paused:
                    AnimateMapCrossfade(0.2);
                    StatusDot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                    // The countdown is read directly so the badge is correct at once, before the
                    // first snooze tick. For example, 900 seconds shows "15:00".
                    int rem = _tunnelService.SnoozeRemainingSeconds;
                    int remM = rem / 60;
                    int remS = rem % 60;
                    TxtStatusBadge.Text = $"PAUSED ({remM:D2}:{remS:D2})";
                    TxtStatusBadge.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                    TxtConnectionStatus.Text = "Protection Paused";
                    TxtConnectionStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                    TxtTagline.Text = $"Protection paused. Auto-resumes in {remM:D2}:{remS:D2}...";
                    BorderTimer.Visibility = Visibility.Collapsed;
                    BtnConnect.Visibility = Visibility.Collapsed;
                    BorderConnecting.Visibility = Visibility.Collapsed;
                    PanelConnectedActions.Visibility = Visibility.Collapsed;
                    PanelPausedActions.Visibility = Visibility.Visible;
                    break;

                // Only the status text and the button panels change. The dot, badge, tagline,
                // timer and map keep the values from the previous state.
                case VpnConnectionState.Disconnecting:
                    TxtConnectionStatus.Text = "Disconnecting...";
                    BorderConnecting.Visibility = Visibility.Visible;
                    TxtConnectingMsg.Text = "Closing Tunnel...";
                    BtnConnect.Visibility = Visibility.Collapsed;
                    PanelConnectedActions.Visibility = Visibility.Collapsed;
                    PanelPausedActions.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// The two maps crossfade in opposite directions, so their opacities always add to 1. For
        /// example, 0.2 sets the glow map to 0.2 and the matte map to 0.8. With no From value, each
        /// animation starts at the current opacity, and a new call replaces one still running.
        /// </summary>
        private void AnimateMapCrossfade(double targetGlowOpacity)
        {
            var animOn = new DoubleAnimation(targetGlowOpacity, TimeSpan.FromMilliseconds(450)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } };
            var animOff = new DoubleAnimation(1.0 - targetGlowOpacity, TimeSpan.FromMilliseconds(450)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } };

            ImgGlowMap.BeginAnimation(OpacityProperty, animOn);
            ImgMatteMap.BeginAnimation(OpacityProperty, animOff);
        }

        // ─────────────────────────────────────────────────────────────────────
        // EVENT HANDLERS
        // ─────────────────────────────────────────────────────────────────────
        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // When the host window is a MainWindow and its login check fails, the connect request
            // is dropped. When the view is hosted elsewhere, it connects without that check.
            var win = Window.GetWindow(this) as MainWindow;
            if (win != null && !win.EnsureLoggedIn()) return;

            // The view is not updated here; the service's StateChanged event drives the visuals.
            await _tunnelService.ConnectAsync();
        }

        private async void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            await _tunnelService.DisconnectAsync();
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            // A fresh menu is built on every click and opened above the pause button. Each item
            // passes its minute count to SnoozeAsync.
            var menu = new ContextMenu
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 24, 34)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 55, 72)),
                BorderThickness = new Thickness(1),
                PlacementTarget = BtnPause,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top
            };

            var m5 = new System.Windows.Controls.MenuItem { Header = "⏸  Pause for 5 minutes", Foreground = System.Windows.Media.Brushes.White };
            m5.Click += async (s, ev) => await _tunnelService.SnoozeAsync(5);

            var m15 = new System.Windows.Controls.MenuItem { Header = "⏸  Pause for 15 minutes", Foreground = System.Windows.Media.Brushes.White };
            m15.Click += async (s, ev) => await _tunnelService.SnoozeAsync(15);

            var m60 = new System.Windows.Controls.MenuItem { Header = "⏸  Pause for 1 hour", Foreground = System.Windows.Media.Brushes.White };
            m60.Click += async (s, ev) => await _tunnelService.SnoozeAsync(60);

            menu.Items.Add(m5);
            menu.Items.Add(m15);
            menu.Items.Add(m60);
            menu.IsOpen = true;
        }

        private async void BtnResume_Click(object sender, RoutedEventArgs e)
        {
            await _tunnelService.ResumeFromSnoozeAsync();
        }

        private void BtnCancelPause_Click(object sender, RoutedEventArgs e)
        {
            // Runs synchronously, unlike resume. Any visual change again arrives through the
            // tunnel events.
            _tunnelService.CancelSnooze();
        }

        private async void BtnCopyIp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the displayed text, so whatever the last IP event or refresh wrote is
                // what lands on the clipboard.
                Clipboard.SetText(TxtPublicIp.Text);
                TxtCopyStatus.Text = "✓ Copied!";
                // The confirmation label stays for 1.5 seconds and then reverts. If the clipboard
                // call throws, the exception is swallowed and the label stays unchanged.
                await System.Threading.Tasks.Task.Delay(1500);
                TxtCopyStatus.Text = "📋 Copy";
            }
            catch { }
        }
    }
}
