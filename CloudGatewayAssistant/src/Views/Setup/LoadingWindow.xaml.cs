using System.Windows;

namespace Cloud_Gateway_Assistant.Views.Setup
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
        }

        // Status-Text aktualisieren
        public void UpdateStep(string stepText)
        {
            txtStep.Text = stepText;
            // Ein DoEvents-ähnlicher Refresh: Application.DoEvents() wäre in WPF zu grob;
            // Dispatcher.Invoke-Aufruf stellt sicher, dass der Text gerendert wird
            Dispatcher.Invoke(new System.Action(() => { }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
