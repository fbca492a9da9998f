/*
 * Shows a grid of OPC UA browse nodes and returns the NodeId of the chosen row through
 * SelectedNodeId. Both OK and a double-click close the dialog with true only when a row is
 * selected. With no selection they do nothing.
 */
using System.Collections.Generic;
using System.Windows;
using FieldbusAnalyzer.Core.OpcUa;

namespace FieldbusAnalyzer.App.Views
{
    public partial class OpcUaBrowseDialog : Window
    {
        public string? SelectedNodeId { get; private set; }

        public OpcUaBrowseDialog(List<OpcUaBrowseNode> nodes)
        {
            InitializeComponent();
            // The grid binds to the caller's list directly rather than to a copy.
            NodeGrid.ItemsSource = nodes;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (NodeGrid.SelectedItem is OpcUaBrowseNode node)
            {
                SelectedNodeId = node.NodeId;
                DialogResult = true;
            }
        }

        /// <summary>
        /// A double-click with nothing selected leaves the dialog open.
        /// </summary>
        private void NodeGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (NodeGrid.SelectedItem is OpcUaBrowseNode node)
            {
                SelectedNodeId = node.NodeId;
                DialogResult = true;
            }
        }
    }
}
