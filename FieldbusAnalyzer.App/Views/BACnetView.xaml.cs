/*
 * Code-behind that only loads the BACnet view's XAML, and its behavior comes from bindings to its
 * data context.
 */
using System.Windows.Controls;
using FieldbusAnalyzer.App.ViewModels;
using FieldbusAnalyzer.Core.BACnet;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Infrastructure;

namespace FieldbusAnalyzer.App.Views
{
    public partial class BACnetView : UserControl
    {
        public BACnetView() { InitializeComponent(); }
    }
}
