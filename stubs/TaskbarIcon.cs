// Stand-in for Hardcodet.Wpf.TaskbarNotification's TaskbarIcon (that package is not served here):
// hands on to H.NotifyIcon.Wpf's TaskbarIcon, which has the members the tray program uses.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            // H.NotifyIcon creates the tray icon on Loaded, which an icon made in code never gets.
            // false: no efficiency mode.
            ForceCreate(false);
        }
    }
}
