/*
 * Code-behind for a view with two statistics grids that keeps them in step with its
 * CanBusStatisticsViewModel and lets the user expand or hide rows. Property changes from the view
 * model queue a refresh of both grids through the MvvmLight dispatcher helper, so notifications
 * raised off the UI thread are safe to act on. Clicking a parent row flips the IsVisible flag of
 * its detail rows in CompleteStatistics.ExtStats, and then stores the new state in the parent's
 * SubItemsShown.
 */
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Helper;
using J1939DatalinkDiagnosticTool.ViewModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Threading;
using Dorvodor.Rp1210Api.Ioctl;

namespace J1939DatalinkDiagnosticTool.View
{
    public partial class CanBusStatisticsView : UserControl
    {
        /// <summary>
        /// After InitializeComponent the DataContext must already be a CanBusStatisticsViewModel;
        /// the direct cast throws if it is null or of another type.
        /// </summary>
        public CanBusStatisticsView()
        {
            InitializeComponent();
            ((CanBusStatisticsViewModel)DataContext).PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            // Either name triggers a refresh, because both grids show data drawn from these
            // properties.
            if (e.PropertyName == "Statistics" || e.PropertyName == nameof(CanBusStatisticsViewModel.CompleteStatistics))
            {
                // Each grid is refreshed in its own queued call, and Items.Refresh makes it
                // re-read its bound collection.
                DispatcherHelper.CheckBeginInvokeOnUI(() => { MainBusStatistics.Items.Refresh(); });
                DispatcherHelper.CheckBeginInvokeOnUI(() => { OtherBusStatistics.Items.Refresh(); });
            }
        }


        /// <summary>
        /// The walk goes up from the clicked button to the row that holds it. Only that visual row
        /// is collapsed; its item stays in the collection.
        /// </summary>
        private void HideRow_OnButtonClicked(object sender, RoutedEventArgs e)
        {
            DataGridRow row;
            if(FindParentRow.TryFindParentRow(sender as DependencyObject, out row))
            {
                row.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Senders that are not a DataGridRow, and rows whose item is not an IExtendedStatistics,
        /// are ignored.
        /// </summary>
        private void DataGridRow_Click(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = sender as DataGridRow;
            if(row == null) { return; }

            IExtendedStatistics s = row.Item as IExtendedStatistics;
            if(s == null) { return; }

            // Only these two parameter ids act as expandable parents; a click on any other row
            // changes nothing.
            switch (s.ParameterId)
            {
                case BusStatsParamId.NetworkBusOffsParamId:
                    {
                        CanBusStatisticsViewModel vm = DataContext as CanBusStatisticsViewModel;
                        // The detail rows are toggled, not set, so a second click on the same
                        // parent undoes the first.
                        IExtendedStatistics txErrors = vm.CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.NetworkTxErrorsParamId);
                        txErrors.IsVisible = !txErrors.IsVisible;

                        IExtendedStatistics rxErrors = vm.CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.NetworkRxErrorsParamId);
                        rxErrors.IsVisible = !rxErrors.IsVisible;

                        // The parent's SubItemsShown follows the Rx row's new state. For example,
                        // both children start hidden, one click shows both, and SubItemsShown
                        // becomes true.
                        s.SubItemsShown = rxErrors.IsVisible;
                    }

                    break;

                // The bus-load row controls three rows, all toggled together.
                case BusStatsParamId.Network1BusLoadPctParamId:
                    {
                        CanBusStatisticsViewModel vm = DataContext as CanBusStatisticsViewModel;
                        IExtendedStatistics idleTime = vm.CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.Network1BusOffRecoveryTimeParamId);
                        idleTime.IsVisible = !idleTime.IsVisible;

                        IExtendedStatistics offTime = vm.CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.Network1BusOffInhibCntDownParamId);
                        offTime.IsVisible = !offTime.IsVisible;

                        IExtendedStatistics rxTime = vm.CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.Network1CtrlrRxRecoveryTimeParamId);
                        rxTime.IsVisible = !rxTime.IsVisible;

                        s.SubItemsShown = idleTime.IsVisible;
                    }
                    break;
            }
        }
    }
}
