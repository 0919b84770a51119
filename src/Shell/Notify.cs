/*
 * Wraps the Windows App SDK notification manager. Register records whether registration succeeded,
 * and Show and Unregister do nothing unless it did; their own failures are ignored.
 */
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Fenmetor.Shell;

public static class Notify
{
    static bool _registered;

    public static void Register()
    {
        try
        {
            AppNotificationManager.Default.Register();
            _registered = true;
        }
        catch { _registered = false; }
    }

    public static void Show(string title, string body)
    {
        if (!_registered) return;
        try
        {
            // Each toast has two text lines, the title first and then the body.
            AppNotificationManager.Default.Show(new AppNotificationBuilder()
                .AddText(title)
                .AddText(body)
                .BuildNotification());
        }
        catch { }
    }

    public static void Unregister()
    {
        if (_registered) try { AppNotificationManager.Default.Unregister(); } catch { }
    }
}
