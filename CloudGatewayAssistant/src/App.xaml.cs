/*
 * Starts the WPF application. Before the main window is started it checks that a consultant number
 * and API key are stored and that the gateway status call does not answer with HTTP 401. If that
 * check fails, the setup wizard is shown modally. The application shuts down if the wizard is not
 * confirmed or if the main window fails to start.
 */
using Cloud_Gateway_Assistant.CloudGateway;
using System;
using System.Windows;

namespace Cloud_Gateway_Assistant
{
    // Interaction logic for App.xaml
    public partial class App : System.Windows.Application
    {
        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // The window is built up front but only started after the credentials are valid or the
            // wizard has completed.
            MainWindow mainWindow = new MainWindow();

            if (await ValidateExistingCredentials() == false)
            {
                Views.InitialSetup.InitialSetupWindow wizard = new Views.InitialSetup.InitialSetupWindow();
                // ShowDialog returns bool?, so both false and null count as cancelling the wizard.
                if (wizard.ShowDialog() != true)
                {
                    this.Shutdown();
                    return;
                }
            }

            try
            {
                mainWindow.StartMainWindow();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"❌ Fehler beim Laden des Hauptfensters: {ex.Message}", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                this.Shutdown();
            }
        }

        /// <summary>
        /// Returns false when either value is missing or empty. This includes an apiKey that fails
        /// to decrypt, because GetValue then yields null. Otherwise every status code except 401
        /// counts as valid, errors included.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ValidateExistingCredentials()
        {
            ConfigManager config = ConfigManager.Instance;
            string? consultantNumber = config.GetValue("consultantNumber");
            string? apiKey = config.GetValue("apiKey");

            if (string.IsNullOrEmpty(consultantNumber) || string.IsNullOrEmpty(apiKey))
            {
                return false;
            }
            CloudGatewayStatus cloudGatewayStatus = new CloudGatewayStatus();
            CloudGatewayStatusResponse result = await cloudGatewayStatus.GetStatusAsync();
            
            return result.HttpCode != 401;

        }
    }
}
