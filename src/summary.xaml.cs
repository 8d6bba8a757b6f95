/*
 * User control that lists App.Clients through the cvs CollectionViewSource with per-row actions.
 * While visible it loads the devices of each connected server and streams their MJPEG previews
 * into each DeviceModel.Preview, cancelling those streams when it is hidden or shown again. Most
 * button handlers mark their events handled and act on the ClientConnection or DeviceModel in
 * their DataContext: toggling arm state or a device, opening the server UI, or saving credentials.
 * SaveAuth encodes the credentials, stores them in the Logins setting and hands them to the
 * client, and a click on a connected row also opens its UI.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace AgentNotifications
{
    /// <summary>
    /// Interaction logic for Summary.xaml
    /// </summary>
    public partial class Summary : UserControl
    {
        public Summary()
        {
            InitializeComponent();

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Source is set on every Loaded, so reloading the control binds again to the same
            // shared collection.
            var view = Resources["cvs"] as CollectionViewSource;
            if (view != null)
            {
                view.Source = App.Clients;
            }
        }

        private CancellationTokenSource streams;

        private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding the popup ends the live pictures; showing it loads each connected server's
            // devices and streams their pictures until it is hidden again.
            streams?.Cancel();
            if (!IsVisible) return;
            // Each showing gets a fresh token, and the source from the previous showing was
            // cancelled above.
            var token = (streams = new CancellationTokenSource()).Token;
            // ToList snapshots the connected servers so the collection can change during the
            // awaits; servers load one after another.
            foreach (var server in App.Clients.Where(p => p.connected).ToList())
            {
                await server.LoadDevicesAsync();
                foreach (var device in server.Devices)
                    _ = MjpegStream.StartAsync(server.client, device.MjpegPath, frame => device.Preview = frame, token);
            }
        }

        private void DeviceToggle_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var device = (sender as FrameworkElement)?.DataContext as DeviceModel;
            // Started without awaiting, on the server whose list holds the device.
            App.Clients.FirstOrDefault(p => p.Devices.Contains(device))?.ToggleDeviceAsync(device);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            discovery.Requery(true);
        }

        private void Row_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A row click already handled by a child element does nothing.
            if (e.Handled) return;

            var element = sender as FrameworkElement;
            var client = element?.DataContext as ClientConnection;
            if (client != null && client.connected)
            {
                App.OpenUI(client);
            }
        }


        private void ArmDisarm_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var button = sender as FrameworkElement;
            var client = button?.DataContext as ClientConnection;
            // Started without awaiting; a missing client is ignored.
            client?.ToggleArmAsync();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var button = sender as FrameworkElement;
            var client = button?.DataContext as ClientConnection;
            if (client != null)
            {
                App.OpenUI(client);
            }
        }

        private void SaveAuth_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var button = sender as Button;
            var client = button?.DataContext as ClientConnection;
            if (client == null) return;

            // The password comes from the first PasswordBox under the row's nearest
            // ContentPresenter and is empty when none is found.
            var presenter = FindAncestor<ContentPresenter>(button);
            var passwordBox = presenter != null ? FindDescendant<PasswordBox>(presenter) : null;

            var username = client.PendingUsername?.Trim() ?? "";
            var password = passwordBox?.Password ?? "";

            // Without a user name nothing is stored or sent.
            if (string.IsNullOrEmpty(username)) return;

            // Example: user bob with password pw gives bob:pw and then Ym9iOnB3; ASCII encoding
            // turns characters outside ASCII into question marks first.
            string auth = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password));

            var logins = Properties.Settings.Default.Logins;
            bool found = false;
            // Entries have the form "url=auth"; the first one for this server's URL is replaced,
            // otherwise one is appended.
            for (int i = 0; i < logins.Count; i++)
            {
                if (logins[i].StartsWith(client.url.AbsoluteUri + "="))
                {
                    logins[i] = client.url.AbsoluteUri + "=" + auth;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                logins.Add(client.url.AbsoluteUri + "=" + auth);
            }
            // Settings are persisted before the client receives the new credential.
            Properties.Settings.Default.Save();

            client.SetAuth(auth);
        }

        private static T FindAncestor<T>(DependencyObject obj) where T : DependencyObject
        {
            // Walks visual parents only and returns the nearest match, or null at the root.
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            while (parent != null)
            {
                if (parent is T t) return t;
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        private static T FindDescendant<T>(DependencyObject obj) where T : DependencyObject
        {
            // Depth-first: each child is tested before its own subtree, so the first match in that
            // order is returned.
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                if (child is T t) return t;
                var result = FindDescendant<T>(child);
                if (result != null) return result;
            }
            return null;
        }
    }
}
