/*
 * Binds four on/off switches to the matching flags in SettingsService.Current. The flags are
 * copied into the toggles on each Loaded event. Each click writes its toggle's value back, saves
 * the settings, and starts a tunnel refresh that runs only if a connection is up. The refresh is
 * not awaited, so the click returns at once and no result or error of that task is seen here.
 */
using System.Windows;
using System.Windows.Controls;
using ValdaLix.Models;
using ValdaLix.Services;

namespace ValdaLix.Views;

public partial class SecurityView : UserControl
{
    private readonly SettingsService _settingsService;
    private readonly TunnelService _tunnelService;

    public SecurityView(SettingsService settingsService, TunnelService tunnelService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _tunnelService = tunnelService;

        // Reads the values on every Loaded, so the toggles match the saved settings each time the
        // view is shown.
        this.Loaded += (s, e) => LoadSettings();
    }

    private void LoadSettings()
    {
        var current = _settingsService.Current;
        ToggleCleanWeb.IsChecked = current.IsCleanWebEnabled;
        ToggleAdultFilter.IsChecked = current.IsAdultFilterEnabled;
        ToggleGamingMode.IsChecked = current.IsGamingModeEnabled;
        ToggleKillSwitch.IsChecked = current.IsKillSwitchEnabled;
    }

    private void ToggleCleanWeb_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsService?.Current == null) return;
        // IsChecked is nullable, and only true turns the option on, so an indeterminate state
        // counts as off.
        _settingsService.Current.IsCleanWebEnabled = ToggleCleanWeb.IsChecked == true;
        _settingsService.Save();
        // Fire-and-forget: the save above has already happened, whatever this refresh does.
        _ = _tunnelService.RefreshTunnelSettingsIfConnectedAsync();
    }

    private void ToggleAdultFilter_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsService?.Current == null) return;
        _settingsService.Current.IsAdultFilterEnabled = ToggleAdultFilter.IsChecked == true;
        _settingsService.Save();
        _ = _tunnelService.RefreshTunnelSettingsIfConnectedAsync();
    }

    private void ToggleGamingMode_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsService?.Current == null) return;
        _settingsService.Current.IsGamingModeEnabled = ToggleGamingMode.IsChecked == true;
        _settingsService.Save();
        _ = _tunnelService.RefreshTunnelSettingsIfConnectedAsync();
    }

    private void ToggleKillSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsService?.Current == null) return;
        _settingsService.Current.IsKillSwitchEnabled = ToggleKillSwitch.IsChecked == true;
        _settingsService.Save();
        _ = _tunnelService.RefreshTunnelSettingsIfConnectedAsync();
    }
}
