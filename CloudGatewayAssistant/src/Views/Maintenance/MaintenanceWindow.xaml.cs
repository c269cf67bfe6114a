/*
 * Shows and switches a maintenance mode whose state comes from ConfigManager's "maintenanceMode"
 * value, where only "1" counts as active. On Loaded and after every toggle, LoadMaintenanceStatus
 * redraws the panel, the button caption and the user and password boxes from that value. The
 * toggle picks activate or deactivate from the same value, logs the action, runs the matching
 * async call, and shows a message box when the call returns false.
 */
using System.Threading.Tasks;
using System.Windows;
using Cloud_Gateway_Assistant.CloudGateway;

namespace Cloud_Gateway_Assistant.Views.Maintenance
{
    public partial class MaintenanceWindow : Window
    {
        private readonly CloudGatewayStatus cloudgatewayStatus = new CloudGatewayStatus();
        private readonly CloudGatewayMaintenanceMode _maintenanceMode;

        public MaintenanceWindow()
        {
            InitializeComponent();
            _maintenanceMode = new CloudGatewayMaintenanceMode();

            Loaded += async (s, e) =>
            {
                await LoadMaintenanceStatus();
            };
        }

        private async Task LoadMaintenanceStatus()
        {
            // The updates run through the window's Dispatcher so the controls are touched on their
            // owning thread.
            await Dispatcher.InvokeAsync(() =>
            {
                bool isActive = ConfigManager.Instance.GetValue("maintenanceMode") == "1";

                ActiveMaintenancePanel.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
                InfoText.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;

                ToggleMaintenanceButton.Content = isActive ? "Wartungsmodus beenden" : "Wartungsmodus aktivieren";

                if (isActive)
                {
                    // The stored account and password are shown only while the mode is active. A
                    // null value from the config becomes an empty box.
                    UsernameTextBox.Text = ConfigManager.Instance.GetValue("userAccount") ?? "";
                    PasswordTextBox.Text = ConfigManager.Instance.GetValue("maintenancePassword") ?? "";
                }
                else
                {
                    UsernameTextBox.Text = "";
                    PasswordTextBox.Text = "";
                }
            });
        }

        private async void ToggleMaintenanceMode_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled while the call runs so a second click cannot start another
            // switch.
            ToggleMaintenanceButton.IsEnabled = false;

            if (ConfigManager.Instance.GetValue("maintenanceMode") == "1")
            {
                cloudgatewayStatus.SendClientLogEntryAsync("Deactivating Maintenance Mode");

                bool success = await _maintenanceMode.DeactivateMaintenanceModeAsync();
                if (!success)
                {
                    MessageBox.Show("Fehler beim Beenden des Wartungsmodus.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                cloudgatewayStatus.SendClientLogEntryAsync("Activating Maintenance Mode");

                bool success = await _maintenanceMode.ActivateMaintenanceModeAsync();
                if (!success)
                {
                    MessageBox.Show("Fehler beim Aktivieren des Wartungsmodus.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // The status is reloaded from the config whether or not the call succeeded, so the
            // window shows the state the config now holds rather than assuming the switch
            // happened.
            await LoadMaintenanceStatus();
            ToggleMaintenanceButton.IsEnabled = true;
        }
    }
}
