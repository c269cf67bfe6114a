using System;
using System.Windows;

namespace Cloud_Gateway_Assistant.Views.Setup
{
    public partial class DATEVconnectEndpointInputWindow : Window
    {
        public string EnteredHost { get; private set; } = string.Empty;
        public int EnteredPort { get; private set; }

        public DATEVconnectEndpointInputWindow(string reasonMessage)
        {
            InitializeComponent();

            ReasonTextBlock.Text = reasonMessage;

            // Vorbelegung aus Config
            HostTextBox.Text = ConfigManager.Instance.GetValue("localForwardAddress") ?? "127.0.0.1";
            PortTextBox.Text = ConfigManager.Instance.GetValue("localForwardPort") ?? "58452";

            HostTextBox.Focus();
            HostTextBox.SelectAll();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The message is cleared on each attempt so an earlier error does not stay visible
            // after the input is corrected.
            ValidationTextBlock.Text = string.Empty;

            var host = (HostTextBox.Text ?? string.Empty).Trim();
            var portText = (PortTextBox.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(host))
            {
                ValidationTextBlock.Text = "Bitte Host/IP angeben.";
                return;
            }

            // IP oder Hostname erlauben
            var isIp = System.Net.IPAddress.TryParse(host, out _);
            // A host passes if it parses as an IP address or if Uri.CheckHostName recognises it as
            // a DNS name; it is rejected only when both checks fail.
            var isHostname = Uri.CheckHostName(host) != UriHostNameType.Unknown;

            if (!isIp && !isHostname)
            {
                ValidationTextBlock.Text = "Host/IP ist ungültig (bitte IP oder gültigen Hostnamen angeben).";
                return;
            }

            // For example, "58452" passes, while "0", "65536" or a non-numeric text is rejected.
            if (!int.TryParse(portText, out var port) || port < 1 || port > 65535)
            {
                ValidationTextBlock.Text = "Port ist ungültig (1–65535).";
                return;
            }

            EnteredHost = host;
            EnteredPort = port;

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
