/*
 * Asks for a user name and a password and exposes them as read-only properties. These are filled
 * only when OK is pressed and otherwise stay null. A hyperlink in the window opens its target
 * through the operating system's shell.
 */
using System.Windows;

namespace Cloud_Gateway_Assistant.Views.Setup
{
    public partial class CredentialInputWindow : Window
    {
        public string EnteredUsername { get; private set; }
        public string EnteredPassword { get; private set; }

        public CredentialInputWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            EnteredUsername = UsernameTextBox.Text;
            EnteredPassword = PasswordBox.Password;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the URL to the system's default handler instead of trying to
            // start it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
    }
}
