/*
 * Shows a confirmation dialog in which OK and Cancel map to DialogResult true and false. It also
 * has a hyperlink that opens its target in the system's default handler.
 */
using System;
using System.Windows;

namespace Cloud_Gateway_Assistant.Views.Setup.Info
{
    public partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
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
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri!,
                UseShellExecute = true
            });
            // Marks the navigation request as handled so no further handlers along its route act
            // on it.
            e.Handled = true;
        }
    }
}
