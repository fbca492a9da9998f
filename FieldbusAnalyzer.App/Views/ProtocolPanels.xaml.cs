using System.Windows.Controls;

namespace FieldbusAnalyzer.App.Views
{
    /// <summary>
    /// Tracer, alarm and recording panels that every protocol view shows; they bind the members of
    /// ProtocolViewModelBase through the DataContext inherited from the view.
    /// </summary>
    public partial class ProtocolPanels : UserControl
    {
        public ProtocolPanels() { InitializeComponent(); }
    }
}
