/*
 * Window for editing the Servers user setting as free text. The constructor loads it, shows null
 * as empty and sets the localized labels; Save stores the text back, persists the settings and
 * closes.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace AgentNotifications
{
    /// <summary>
    /// Interaction logic for RemoteServers.xaml
    /// </summary>
    public partial class RemoteServers : Window
    {
        public RemoteServers()
        {
            InitializeComponent();
            var servers = Properties.Settings.Default.Servers;
            if (string.IsNullOrEmpty(servers))
                servers = "";
            txtServers.Text = servers;

            lblRemoteServers.Content = LocRm.GetString("remoteservers");
            lblOnePerLine.Content = LocRm.GetString("oneperline");
            btnSubmit.Content = LocRm.GetString("save");
            lblExampleServer.Content = LocRm.GetString("example");
            this.FlowDirection = LocRm.FlowDirection;
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // The text is saved unchanged, line breaks included.
            Properties.Settings.Default.Servers = txtServers.Text;
            Properties.Settings.Default.Save();

            this.Close();
        }
    }
}
