/*
 * Code-behind that loads the settings XAML and opens clicked hyperlinks outside the app.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using FieldbusAnalyzer.App.ViewModels;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Infrastructure;

namespace FieldbusAnalyzer.App.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView() { InitializeComponent(); }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the system's registered handler open the URI instead of
            // starting it as a program. Setting Handled stops WPF from navigating further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
