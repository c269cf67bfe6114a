/*
 * Shows the gateway's connection status, the registered customer and the connected software
 * partners, and opens the setup, test, maintenance and proxy windows from its buttons.
 * StartMainWindow shows the window first and then fills these fields in the background from
 * CloudGatewayStatus and CloudGatewayInfo, so each label stays empty until its await returns.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Cloud_Gateway_Assistant.CloudGateway;
using Cloud_Gateway_Assistant.CloudGateway.Setup;
using Cloud_Gateway_Assistant.Views.FunctionalityTest;
using Cloud_Gateway_Assistant.Views.Maintenance;

namespace Cloud_Gateway_Assistant
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        public void StartMainWindow()
        {
            Show();
            // The load is not awaited, so the window can be used at once and StartMainWindow
            // returns before any data arrives.
            _ = LoadGatewayDataAsync();
        }

        private async Task LoadGatewayDataAsync()
        {
            var status = await new CloudGatewayStatus().GetStatusAsync();
            StatusText.Text = status.StatusMessage;

            var info = new CloudGatewayInfo();
            var registrationInfo = await info.GetRegistrationInfoAsync();
            // GetRegistrationInfoAsync gives null when the gateway rejects the key, as the tests
            // show; the fallback text then stands in the customer field.
            CustomerText.Text = registrationInfo?.CustomerName ?? "Keine Kundendaten verfügbar";

            var softwarePartners = await info.GetConnectedSoftwarepartnersAsync();
            SoftwarePartnerList.ItemsSource = softwarePartners.Select(p => p.ClientName).ToList();
        }

        private void SetupButton_Click(object sender, RoutedEventArgs e)
        {
            new SetupManager().InitiateSetup(this);
        }

        private void FunctionalityTestButton_Click(object sender, RoutedEventArgs e)
        {
            // A delay of 0 asks the gateway at once, since the wait is only needed right after the
            // first setup.
            new FunctionalityTestWindow(0) { Owner = this }.Show();
        }

        private void MaintenanceButton_Click(object sender, RoutedEventArgs e)
        {
            // Modal, unlike the test window, so the main window waits until maintenance is closed.
            new MaintenanceWindow { Owner = this }.ShowDialog();
        }

        private void ProxySettingsButton_Click(object sender, RoutedEventArgs e)
        {
            new Views.ProxySettingsWindow.ProxySettingsWindow { Owner = this }.ShowDialog();
        }

        private async void UploadLogsButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button keeps a second click from starting another upload while one
            // runs; it is enabled again before the result is shown.
            UploadLogsButton.IsEnabled = false;
            bool success = await new CloudGatewayLogCollector().UploadLogsAsync();
            UploadLogsButton.IsEnabled = true;

            if (success)
                MessageBox.Show("Die Logs wurden erfolgreich hochgeladen.", "Logs hochladen", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Die Logs konnten nicht hochgeladen werden.", "Logs hochladen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
