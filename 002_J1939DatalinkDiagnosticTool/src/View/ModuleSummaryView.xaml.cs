/*
 * Code-behind for the module summary grid. It keeps the grid sorted by SourceAddress, ascending,
 * refreshes it when Modules changes, and on a row click marks the selected module as the only one
 * with details shown.
 */
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.ViewModel;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Threading;

namespace J1939DatalinkDiagnosticTool.View
{
    /// <summary>
    /// Interaction logic for ModuleSummaryView.xaml
    /// </summary>
    public partial class ModuleSummaryView : UserControl
    {
        public ModuleSummaryView()
        {
            InitializeComponent();

            ((ModuleSummaryViewModel)DataContext).PropertyChanged += ViewModel_PropertyChanged;

            // The sort lives on the grid's item view, so each later Refresh applies it again.
            FoundModules.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("SourceAddress", ListSortDirection.Ascending));
        }

        private void ViewModel_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "Modules")
            {
                // The refresh runs directly without the dispatcher, so Modules notifications must
                // be raised on the UI thread.
                FoundModules.Items.Refresh();
            }
        }

        private void DataGridRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            IEcu modSelected = FoundModules.SelectedItem as IEcu;
            if(modSelected == null) { return; }

            foreach(IEcu mod in ((ModuleSummaryViewModel)DataContext).Modules)
            {
                // The modules are compared by reference. Every other module is set to false, so at
                // most one is expanded.
                mod.DetailsShown = (mod == modSelected);
            }

            // Marking the event handled stops it from bubbling further.
            e.Handled = true;
        }
    }
}
