using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.ViewModel;
using J1939DatalinkDiagnosticTool.ViewModel.Playback;
using System;
using System.Windows;
using System.Windows.Controls;

namespace J1939DatalinkDiagnosticTool.View.Playback
{
    /// <summary>
    /// Interaction logic for PlaybackModuleStatisticsView.xaml
    /// </summary>
    public partial class PlaybackModuleStatisticsView : UserControl
    {
        /// <summary>
        /// Subscribes to the view model from the XAML DataContext, so the view model must be
        /// created by InitializeComponent; the cast throws if it is missing or of another type.
        /// </summary>
        public PlaybackModuleStatisticsView()
        {
            InitializeComponent();
            ((PlaybackModuleStatisticsViewModel)DataContext).PropertyChanged += ViewModel_PropertyChanged;
        }
 
        /// <summary>
        /// Ignores every property change except CompleteStatistics, then copies the four watched
        /// statistics into this view model.
        /// </summary>
        private void PlaybackCanBusStatisticsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CompleteStatistics")
            {
                return;
            }

            UpdateStatistic(Dorvodor.Rp1210Api.Ioctl.BusStatsParamId.CanErrorCount);
            UpdateStatistic(Dorvodor.Rp1210Api.Ioctl.BusStatsParamId.VbattHigh);
            UpdateStatistic(Dorvodor.Rp1210Api.Ioctl.BusStatsParamId.VbattLow);
            UpdateStatistic(Dorvodor.Rp1210Api.Ioctl.BusStatsParamId.BusLoad);
        }

        /// <summary>
        /// Reads the shared statistics view model through the locator, not this view's DataContext.
        /// A null entry means that statistic was absent from the latest update. As in the live
        /// view, the error count reads Current and the voltages and bus load read Average; a text
        /// that does not parse as a double is skipped, so the last good value stays shown.
        /// </summary>
        private void UpdateStatistic(Dorvodor.Rp1210Api.Ioctl.BusStatsParamId parameterToUpdate)
        {
            double value = 0; 
            if (ViewModelLocator.CanBusStatisticsViewModel.WatchStatistics[parameterToUpdate] == null)
            {
                return;
            }

            if(!Double.TryParse(parameterToUpdate == Dorvodor.Rp1210Api.Ioctl.BusStatsParamId.CanErrorCount ? ViewModelLocator.CanBusStatisticsViewModel.WatchStatistics[parameterToUpdate].Current : ViewModelLocator.CanBusStatisticsViewModel.WatchStatistics[parameterToUpdate].Average, out value))
            {
                return;
            }

            switch (parameterToUpdate)
            {
                case Dorvodor.Rp1210Api.Ioctl.BusStatsParamId.CanErrorCount:
                    ((PlaybackModuleStatisticsViewModel)DataContext).TotalCanErrors = value;
                    break;
                case Dorvodor.Rp1210Api.Ioctl.BusStatsParamId.VbattHigh:
                    ((PlaybackModuleStatisticsViewModel)DataContext).AverageVoltageHigh = value;
                    break;
                case Dorvodor.Rp1210Api.Ioctl.BusStatsParamId.VbattLow:
                    ((PlaybackModuleStatisticsViewModel)DataContext).AverageVoltageLow = value;
                    break;
                case Dorvodor.Rp1210Api.Ioctl.BusStatsParamId.BusLoad:
                    ((PlaybackModuleStatisticsViewModel)DataContext).AverageBusLoad = value;
                    break;
                // Only the four watched parameters map to a property; any other id changes
                // nothing.
                default:
                    break;
            }
        }

        private void ViewModel_PropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Modules" || e.PropertyName == "UpdateModuleGrid")
            {
                // Refreshes on the UI thread, because the notification may come from a background
                // thread.
                GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(() => FoundModules.Items.Refresh());
            }
        }
    }
}
