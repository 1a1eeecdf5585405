/*
 * Code-behind for the connection bar user control, which only loads its XAML-defined layout.
 */
using J1939DatalinkDiagnosticTool.ViewModel;
using System.Windows.Controls;

namespace J1939DatalinkDiagnosticTool.View
{
    /// <summary>
    /// ConnectionBar.xaml 的交互逻辑
    /// </summary>
    public partial class ConnectionBar : UserControl
    {
        public ConnectionBar()
        {
            InitializeComponent();
        }
    }
}
