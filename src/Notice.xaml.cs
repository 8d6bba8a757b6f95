/*
 * Window that shows a passed-in text and one localized OK button that closes it; its layout
 * direction is copied from LocRm.FlowDirection when it is built.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace AgentNotifications
{
    /// <summary>
    /// Interaction logic for Notice.xaml
    /// </summary>
    public partial class Notice : Window
    {
        public Notice(string content = "")
        {
            InitializeComponent();
            btnSubmit.Content = LocRm.GetString("ok");
            this.FlowDirection = LocRm.FlowDirection;
            this.txtContent.Text = content;
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
