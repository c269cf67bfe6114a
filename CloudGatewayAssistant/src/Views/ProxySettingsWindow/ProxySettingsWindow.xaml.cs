/*
 * Edits the single "ignoreProxy" setting as a checkbox, which is checked only when the stored
 * value is "1"; a missing value reads as "0". OK writes "1" or "0" back, while Cancel leaves the
 * config untouched.
 */
using System.Windows;

namespace Cloud_Gateway_Assistant.Views.ProxySettingsWindow
{
    public partial class ProxySettingsWindow : Window
    {

        public ProxySettingsWindow()
        {
            InitializeComponent();

            chkIgnoreProxy.IsChecked = (ConfigManager.Instance.GetValue("ignoreProxy") ?? "0") == "1";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetValue("ignoreProxy", chkIgnoreProxy.IsChecked == true ? "1" : "0");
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
