/*
 * Collects a consultant number and an API key, stores both through the shared ConfigManager, and
 * accepts the dialog only once a registration lookup made after storing them returns a result.
 * Save disables its own button for the whole attempt, and a finally block re-enables it. Cancel
 * ends the entire application instead of only closing the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cloud_Gateway_Assistant.CloudGateway;

namespace Cloud_Gateway_Assistant.Views.InitialSetup
{
    public partial class InitialSetupWindow : Window
    {
        public InitialSetupWindow()
        {
            InitializeComponent();
        }

        private void OnSetupComplete(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Button thisButton = (Button)sender;
            thisButton.IsEnabled = false;
            try
            {
                string consultantNumber = TxtConsultantNumber.Text.Trim();
                string apiKey = TxtApiKey.Password.Trim();
                // Both fields are trimmed first, so input made only of spaces counts as empty and
                // nothing is written to the config.
                if (string.IsNullOrEmpty(consultantNumber) || string.IsNullOrEmpty(apiKey))
                {
                    MessageBox.Show("Bitte gib eine Beraternummer und einen API-Key ein.", "Fehlende Daten", MessageBoxButton.OK, MessageBoxImage.Warning);
                    thisButton.IsEnabled = true;
                    return;
                }
                ConfigManager config = ConfigManager.Instance;
                config.SetValue("consultantNumber", consultantNumber);
                config.SetValue("apiKey", apiKey);
                // The values are written before the check and are not reverted when the lookup
                // returns null, so they stay in ConfigManager after a failed attempt.
                config.ReloadConfig();

                CloudGatewayInfo info = new CloudGatewayInfo();
                var regInfo = await info.GetRegistrationInfoAsync();
                if (regInfo == null)
                {
                    MessageBox.Show("API Key oder Beraternummer nicht korrekt", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                    thisButton.IsEnabled = true;
                    return;
                }

                DialogResult = true;
                Close();
            }
            finally
            {
                thisButton.IsEnabled = true;
            }
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
