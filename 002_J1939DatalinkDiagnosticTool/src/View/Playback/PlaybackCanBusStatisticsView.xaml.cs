/*
 * Code-behind for the playback statistics view. It listens to the locator's shared
 * PlaybackCanBusStatisticsViewModel and refreshes the main or other grid when MainStats or
 * OtherStats changes.
 */
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.ViewModel.Playback;
using J1939DatalinkDiagnosticTool.ViewModel;
using System.ComponentModel;
using System.Windows.Controls;

namespace J1939DatalinkDiagnosticTool.View.Playback
{
    /// <summary>
    /// Interaction logic for PlaybackCanBusStatisticsView.xaml
    /// </summary>
    public partial class PlaybackCanBusStatisticsView : UserControl
    {
        public PlaybackCanBusStatisticsView()
        {
            InitializeComponent();

            ViewModelLocator.PlaybackCanBusStatisticsViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            // The name check runs inside the queued lambda, so every notification schedules a UI
            // call. Other property names do nothing when it runs.
            DispatcherHelper.CheckBeginInvokeOnUI(() => 
            {
                if (e.PropertyName == nameof(PlaybackCanBusStatisticsViewModel.MainStats))
                {
                    MainBusStatistics.Items.Refresh();
                }
                else if(e.PropertyName == nameof(PlaybackCanBusStatisticsViewModel.OtherStats))
                {
                     OtherBusStatistics.Items.Refresh();
                }
            });
        }
    }
}
