/*
 * Code-behind for the playback module grid. It refreshes the FoundModules grid when its view model
 * reports that Modules changed, and on a row click it marks only the clicked module as showing
 * details. The constructor casts DataContext right after InitializeComponent, so a
 * PlaybackModuleSummaryViewModel must already be there at that point.
 */
using GalaSoft.MvvmLight;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Recording;
using J1939DatalinkDiagnosticTool.ViewModel.Playback;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace J1939DatalinkDiagnosticTool.View.Playback
{
    /// <summary>
    /// Interaction logic for PlaybackModuleSummaryView.xaml
    /// </summary>
    public partial class PlaybackModuleSummaryView : UserControl
    {
        public PlaybackModuleSummaryView()
        {
            InitializeComponent();

            ((PlaybackModuleSummaryViewModel)DataContext).PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Modules")
            {
                FoundModules.Items.Refresh();

             }
        }

        private void DataGridRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SnapshotModule module = FoundModules.SelectedItem as SnapshotModule;

            // Clicks that leave no SnapshotModule selected, such as a click on empty grid space,
            // change nothing.
            if (module == null)
            {
                return;
            }

            foreach (SnapshotModule o in ((PlaybackModuleSummaryViewModel)DataContext).Modules)
            {
                // The comparison is by reference, so the selected module ends up true and every
                // other module ends up false.
                o.DetailsShown = o == module;
            }

            // Marking the event handled stops it from bubbling further up the visual tree.
            e.Handled = true;
        }
    }
}
