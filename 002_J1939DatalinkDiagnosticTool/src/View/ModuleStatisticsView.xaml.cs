/*
 * Code-behind for the module statistics view, which copies four numbers from the shared bus
 * statistics view model into ModuleStatisticsViewModel. The view refreshes its FoundModules grid
 * when Modules changes. It also listens to the CanBusStatisticsViewModel held by ViewModelLocator,
 * and on each CompleteStatistics change it reads four WatchStatistics entries by parameter id. The
 * bus-off entry's Current text becomes TotalCanErrors, and the Average text of the other three
 * sets the voltage and bus-load averages. Entries that are missing or fail to parse leave the
 * earlier value in place.
 */
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.ViewModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Threading;
using Dorvodor.Rp1210Api.Ioctl;

namespace J1939DatalinkDiagnosticTool.View
{
    public partial class ModuleStatisticsView : UserControl
    {
        public ModuleStatisticsView()
        {
            InitializeComponent();

            ((ModuleStatisticsViewModel)DataContext).PropertyChanged += ViewModel_PropertyChanged;

            // The subscription is to the locator's shared instance, not to this view's
            // DataContext.
            ViewModelLocator.CanBusStatisticsViewModel.PropertyChanged += CanBusStatistics_PropertyChanged;
        }

        private void CanBusStatistics_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName != nameof(CanBusStatisticsViewModel.CompleteStatistics))
            {
                return;
            }

            // UpdateStatistic chooses the target property from the parameter id.
            UpdateStatistic(BusStatsParamId.NetworkBusOffsParamId, ((ModuleStatisticsViewModel)DataContext).TotalCanErrors);
            UpdateStatistic(BusStatsParamId.CanBusHighVoltageLevelParamId, ((ModuleStatisticsViewModel)DataContext).AverageVoltageHigh);
            UpdateStatistic(BusStatsParamId.CanBusLowVoltageLevelParamId, ((ModuleStatisticsViewModel)DataContext).AverageVoltageLow);
            UpdateStatistic(BusStatsParamId.Network1BusLoadPctParamId, ((ModuleStatisticsViewModel)DataContext).AverageBusLoad);
        }

        private void UpdateStatistic(BusStatsParamId parameterToUpdate, double viewModelPropertyToUpdate)
        {
            // A null entry means no reading for this id has arrived yet, so nothing is written.
            if (ViewModelLocator.CanBusStatisticsViewModel.WatchStatistics[parameterToUpdate] == null)
            {
                //Probably haven't gotten any information about this statistic yet
                return;
            }

            double val;
            // The bus-off count uses the latest reading (Current), not an average. For example,
            // Current "3" sets TotalCanErrors to 3.0. TryParse uses the current culture because no
            // format provider is passed.
            if (parameterToUpdate == BusStatsParamId.NetworkBusOffsParamId &&
                double.TryParse(ViewModelLocator.CanBusStatisticsViewModel.WatchStatistics[parameterToUpdate].Current,
                out val))
            {
                ((ModuleStatisticsViewModel)DataContext).TotalCanErrors = val;
                return;
            }
            // The other ids use Average. Text such as "n/a" fails to parse and leaves the property
            // unchanged.
            if (parameterToUpdate != BusStatsParamId.NetworkBusOffsParamId &&
                double.TryParse(ViewModelLocator.CanBusStatisticsViewModel.WatchStatistics[parameterToUpdate].Average,
                out val))
            {
                switch (parameterToUpdate)
                {
                    case BusStatsParamId.CanBusHighVoltageLevelParamId:
                        ((ModuleStatisticsViewModel)DataContext).AverageVoltageHigh = val;
                        break;
                    case BusStatsParamId.CanBusLowVoltageLevelParamId:
                        ((ModuleStatisticsViewModel)DataContext).AverageVoltageLow = val;
                        break;
                    case BusStatsParamId.Network1BusLoadPctParamId:
                        ((ModuleStatisticsViewModel)DataContext).AverageBusLoad = val;
                        break;
                    // Any other id that parses is dropped here.
                    default:
                        break;

                }
            }
        }

        private void ViewModel_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if(e.PropertyName != "Modules")
            {
                return;
            }

            // The refresh is queued through the dispatcher helper because the notification may
            // come from a non-UI thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() => { FoundModules.Items.Refresh(); });
        }
    }
}
