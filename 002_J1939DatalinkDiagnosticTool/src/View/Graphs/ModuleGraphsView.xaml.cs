using System.Windows.Controls;

namespace J1939DatalinkDiagnosticTool.View.Graphs
{
    /// <summary>
    /// Interaction logic for ModuleGraphsView.xaml
    /// </summary>
    public partial class ModuleGraphsView : UserControl
    {
        public ModuleGraphsView()
        {
            InitializeComponent();
        }
    }
}
