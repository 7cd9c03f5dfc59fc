/*
 * Help page whose two buttons open the support chat and the product website in the default
 * browser, ignoring any launch failure.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ValdaLix.Views;

public partial class HelpView : UserControl
{
    public HelpView()
    {
        InitializeComponent();
    }

    private void BtnTelegram_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://t.me/securetunnel_support");
    }

    private void BtnWebsite_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://www.secure-tunnel.example");
    }

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute true is required to open a URL through the shell; with it false, a
            // URL is not run as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch { }
    }
}
