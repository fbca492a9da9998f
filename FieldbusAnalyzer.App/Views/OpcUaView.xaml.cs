/*
 * Code-behind that only loads the OPC UA view's XAML, and its behavior comes from bindings to its
 * data context.
 */
using System.Windows.Controls;
using FieldbusAnalyzer.App.ViewModels;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Core.OpcUa;
using FieldbusAnalyzer.Infrastructure;

namespace FieldbusAnalyzer.App.Views
{
    public partial class OpcUaView : UserControl
    {
        public OpcUaView() { InitializeComponent(); }
    }
}
