/*
 * Code-behind that only loads the EtherNet/IP view's XAML, and its behavior comes from bindings to
 * its data context.
 */
using System.Windows.Controls;
using FieldbusAnalyzer.App.ViewModels;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Core.EtherNetIP;
using FieldbusAnalyzer.Infrastructure;

namespace FieldbusAnalyzer.App.Views
{
    public partial class EipView : UserControl
    {
        public EipView() { InitializeComponent(); }
    }
}
