/*
 * Creates a new view model for each protocol tab when the main window is built, so every tab keeps
 * its own state.
 */
using System.Windows;
using FieldbusAnalyzer.App.ViewModels;
using FieldbusAnalyzer.Core.Modbus;

namespace FieldbusAnalyzer.App
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Each protocol view binds its own view model; SettingsView binds App.Prefs in XAML.
            ModbusTab.DataContext   = new ModbusViewModel();
            BACnetTab.DataContext   = new BACnetViewModel();
            CanopenTab.DataContext  = new CanopenViewModel();
            EipTab.DataContext      = new EipViewModel();
            OpcUaTab.DataContext    = new OpcUaViewModel();
            ProfinetTab.DataContext = new ProfinetViewModel();
        }
    }
}
