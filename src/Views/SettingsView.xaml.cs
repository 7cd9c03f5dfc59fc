/*
 * Shows the device's public key, assigned address, startup toggle and version from
 * SettingsService.Current. Each toggle click saves immediately. The update button runs an
 * UpdateService check and either opens UpdateDialog or reports that the version is current.
 */
using ValdaLix.Services;
using ValdaLix.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ValdaLix.Views;

public partial class SettingsView : UserControl
{
    private readonly SettingsService _settingsService;
    private readonly TunnelService? _tunnelService;

    public SettingsView(SettingsService settingsService, TunnelService? tunnelService = null)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _tunnelService = tunnelService;

        // The fields are filled on Loaded rather than in the constructor, so they are re-read
        // whenever the control is loaded into the window again.
        this.Loaded += (s, e) =>
        {
            LoadSettings();
        };
    }

    private void LoadSettings()
    {
        var settings = _settingsService.Current;
        TxtPubKey.Text = settings.DevicePublicKey;
        // The address is shown with a "/32" host suffix; an empty address shows just "/32".
        TxtAllocatedIp.Text = settings.AssignedClientIp + "/32";
        ToggleStartup.IsChecked = settings.ConnectOnStartup;
        TxtSettingsVersion.Text = "v" + UpdateService.CurrentVersion;
    }

    private void ToggleStartup_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsService == null || _settingsService.Current == null) return;
        // A null IsChecked counts as off. Save runs on every click, so the setting persists
        // without a separate apply step.
        _settingsService.Current.ConnectOnStartup = ToggleStartup.IsChecked ?? false;
        _settingsService.Save();
    }

    private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until finally, which also spans the modal dialog or message
        // box below, so checks can't overlap.
        BtnCheckUpdate.IsEnabled = false;
        TxtUpdateStatus.Text = "Checking for latest updates...";
        TxtUpdateStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 201, 178)); // Ralvivan Teal

        try
        {
            var updater = new UpdateService();
            var info = await updater.CheckForUpdateAsync();

            // A null result takes the "up to date" branch, the same as a result with IsAvailable
            // false.
            if (info != null && info.IsAvailable)
            {
                TxtUpdateStatus.Text = $"Update available: v{info.Version} ({info.FileSize})";
                TxtUpdateStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 214, 104));
                
                // Show the update dialog window
                var mainWindow = System.Windows.Window.GetWindow(this);
                // The same updater instance that produced info is handed to the dialog for the
                // download. With Owner set, ShowDialog keeps the dialog modal over the main
                // window.
                var dialog = new UpdateDialog(updater, info) { Owner = mainWindow };
                dialog.ShowDialog();
            }
            else
            {
                TxtUpdateStatus.Text = "✓ Your version is up to date (v" + UpdateService.CurrentVersion + ")";
                TxtUpdateStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 214, 104)); // Soft Green
                
                var mainWindow = System.Windows.Window.GetWindow(this);
                System.Windows.MessageBox.Show(mainWindow, 
                    "You are running the latest version of ValdaLix (v" + UpdateService.CurrentVersion + ").\n\nNo updates are needed at this time.", 
                    "ValdaLix - Up to Date", 
                    System.Windows.MessageBoxButton.OK, 
                    System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // A failed check is reported only in the status text, in red, with no message box.
            TxtUpdateStatus.Text = "Failed to check for updates: " + ex.Message;
            TxtUpdateStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 29, 72)); // Deep Red
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
        }
    }
}
