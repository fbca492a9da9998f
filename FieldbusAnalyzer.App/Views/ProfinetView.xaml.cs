/*
 * Code-behind that only loads the PROFINET view's XAML, and its behavior comes from bindings to
 * its assigned data context.
 */
using System.Windows.Controls;
using FieldbusAnalyzer.App.ViewModels;
using FieldbusAnalyzer.Core.Common;
using FieldbusAnalyzer.Core.Profinet;
using FieldbusAnalyzer.Infrastructure;

namespace FieldbusAnalyzer.App.Views
{
    public partial class ProfinetView : UserControl
    {
        public ProfinetView() { InitializeComponent(); }
    }
}
