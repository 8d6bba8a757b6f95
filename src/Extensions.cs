/*
 * Converts a System.Drawing icon to a WPF ImageSource through its native handle, keeping the
 * icon's whole image at its own size.
 */
using System.Windows.Media;

namespace AgentNotifications
{
    public static class Extensions
    {
        public static ImageSource ToImageSource(this System.Drawing.Icon icon)
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                       icon.Handle,
                       System.Windows.Int32Rect.Empty,
                       System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
