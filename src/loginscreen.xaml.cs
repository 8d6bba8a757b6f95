/*
 * Login dialog with localized labels; Save copies the entered name and password into the public
 * Username and Password fields and closes the window. Callers read those fields after it closes,
 * and closing it any other way leaves them null.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace AgentNotifications
{
    /// <summary>
    /// Interaction logic for LoginScreen.xaml
    /// </summary>
    public partial class LoginScreen : Window
    {
        public string Username;
        public string Password;

        public LoginScreen()
        {
            InitializeComponent();
            lblLogin.Content = LocRm.GetString("login");
            lblUsername.Content = LocRm.GetString("username");
            lblPassword.Content = LocRm.GetString("password");
            btnSubmit.Content = LocRm.GetString("save");

            lblNote.Content = LocRm.GetString("loginnote");

            this.FlowDirection = LocRm.FlowDirection;
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            this.Username = txtUsername.Text;
            this.Password = txtPassword.Password;
            Close();
        }
    }
}
