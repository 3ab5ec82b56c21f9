/*
 * Shows an About dialog whose text carries the assembly's three-part version; its OK handler
 * closes the window.
 */
using System.Windows;

namespace ElnoFen
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            VersionText.Text = "Version " + typeof(AboutWindow).Assembly.GetName().Version?.ToString(3);
        }

        private void OnOk(object sender, RoutedEventArgs e) => Close();
    }
}
