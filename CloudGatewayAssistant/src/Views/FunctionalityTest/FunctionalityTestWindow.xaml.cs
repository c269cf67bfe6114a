/*
 * Lists the gateway's functionality test results once the window has loaded, after waiting the
 * number of seconds given to the constructor; links in the results open in the system's browser.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Cloud_Gateway_Assistant.CloudGateway;

namespace Cloud_Gateway_Assistant.Views.FunctionalityTest
{
    public partial class FunctionalityTestWindow : Window
    {
        /// <summary>
        /// Seconds to wait before the gateway is asked; after the first setup the gateway needs
        /// that time before its test is meaningful.
        /// </summary>
        private readonly int _delaySeconds;

        public FunctionalityTestWindow(int delaySeconds)
        {
            InitializeComponent();
            _delaySeconds = delaySeconds;
            // Loading starts on Loaded, not in the constructor, so the window is already on screen
            // during the wait.
            Loaded += async (s, e) => await LoadResultsAsync();
        }

        private async Task LoadResultsAsync()
        {
            // With 0 seconds, as the main window passes, the wait ends at once.
            await Task.Delay(TimeSpan.FromSeconds(_delaySeconds));
            ResultList.ItemsSource = await new CloudGatewayInfo().GetFunctionalityTestAsync();
            StatusText.Text = "Ergebnis des Funktionstests:";
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser; without it the address would be started as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }
    }
}
