using System.Windows;
using FieldbusAnalyzer.Core.Modbus;

namespace FieldbusAnalyzer.App
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // MainWindow is opened through StartupUri after OnStartup returns, so Database and
            // Prefs are already set.
            InitializeComponent();
        }
    }
}
