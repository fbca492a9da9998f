/*
 * Code-behind that only loads the Modbus view's XAML. Its behavior comes from bindings to the data
 * context that the tab supplies.
 */
using System.Windows;
using System.Windows.Controls;
using FieldbusAnalyzer.App.ViewModels;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Core.Modbus;
using FieldbusAnalyzer.Infrastructure;
using Microsoft.Win32;
using Loc = FieldbusAnalyzer.App.Localization.Loc;

namespace FieldbusAnalyzer.App.Views
{
    public partial class ModbusView : UserControl
    {
        public ModbusView() { InitializeComponent(); }
    }
}
