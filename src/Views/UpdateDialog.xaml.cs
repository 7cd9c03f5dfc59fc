/*
 * Presents an available update's version and changelog and, on request, downloads and applies it
 * through UpdateService while showing progress. A forced update hides both ways out, and the close
 * handler ignores clicks while forced.
 */
using ValdaLix.Services;
using System.Windows;
using System.Windows.Controls;

namespace ValdaLix.Views;

public partial class UpdateDialog : Window
{
    private readonly UpdateService _updateService;
    private readonly UpdateInfo _info;

    public UpdateDialog(UpdateService updateService, UpdateInfo info)
    {
        InitializeComponent();
        _updateService = updateService;
        _info = info;

        TxtVersionInfo.Text = $"Version {info.Version} ({info.FileSize})";
        // A blank or missing changelog falls back to fixed generic text.
        TxtChangelog.Text = string.IsNullOrWhiteSpace(info.Changelog) 
            ? "Performance improvements, security enhancements, and bug fixes." 
            : info.Changelog;

        if (info.ForceUpdate)
        {
            BtnLater.Visibility = Visibility.Hidden;
            BtnCloseTop.Visibility = Visibility.Hidden;
            // With Later hidden, the Update button spans both grid columns and loses its margin.
            Grid.SetColumnSpan(BtnUpdate, 2);
            BtnUpdate.Margin = new Thickness(0);
        }
    }

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        PanelButtons.Visibility = Visibility.Hidden;
        PanelProgress.Visibility = Visibility.Visible;
        BtnCloseTop.IsEnabled = false;

        // The progress callback is marshalled through Dispatcher.Invoke before it touches
        // controls, since it may run off the UI thread. On success nothing here closes the dialog,
        // which stays in its progress state.
        bool success = await _updateService.DownloadAndApplyUpdateAsync(_info.DownloadUrl, (percent) =>
        {
            this.Dispatcher.Invoke(() =>
            {
                ProgressDownload.Value = percent;
                TxtProgressPercent.Text = $"{percent}%";
            });
        });

        if (!success)
        {
            // On failure the dialog restores its buttons and close control so the user can retry.
            PanelProgress.Visibility = Visibility.Hidden;
            PanelButtons.Visibility = Visibility.Visible;
            BtnCloseTop.IsEnabled = true;
            MessageBox.Show(this, "Failed to download update. Please check your internet connection and try again.", "Update Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while an update is forced.
        if (!_info.ForceUpdate)
        {
            this.Close();
        }
    }
}
