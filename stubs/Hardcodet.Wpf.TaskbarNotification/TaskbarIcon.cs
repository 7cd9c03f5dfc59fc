// Stand-in for the Hardcodet.Wpf.TaskbarNotification tray library, which the package registry
// does not serve: a thin adapter over its maintained successor, H.NotifyIcon.Wpf.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public TaskbarIcon()
    {
        // The icon is created in code rather than in XAML, so it has to be shown explicitly.
        ForceCreate(false);
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        ShowNotification(title, message, symbol switch
        {
            BalloonIcon.Info => NotificationIcon.Info,
            BalloonIcon.Warning => NotificationIcon.Warning,
            BalloonIcon.Error => NotificationIcon.Error,
            _ => NotificationIcon.None,
        });
    }
}

public enum BalloonIcon { None, Info, Warning, Error }
