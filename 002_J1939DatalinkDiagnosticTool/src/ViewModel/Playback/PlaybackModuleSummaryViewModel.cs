/*
 * Shows the modules known to the playback service in a bindable collection, refilled from the
 * service each time the view runs ViewActivatedCommand; deactivation does nothing. The constructor
 * also reads four locator properties so those playback view models get built along with this one.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using J1939DatalinkDiagnosticTool.Services;
using J1939DatalinkDiagnosticTool.Recording;

namespace J1939DatalinkDiagnosticTool.ViewModel.Playback
{
    public class PlaybackModuleSummaryViewModel : ViewModelBase
    {
        //Services
        private readonly IPlaybackService playbackService;

        //Commands
        private RelayCommand viewActivatedCommand;
        /// <summary>
        /// Each command is created on first access and then reused.
        /// </summary>
        public RelayCommand ViewActivatedCommand => viewActivatedCommand ?? (viewActivatedCommand = new RelayCommand(ViewActivated));
        private RelayCommand viewDeactivatedCommand;
        public RelayCommand ViewDeactivatedCommand => viewDeactivatedCommand ?? (viewDeactivatedCommand = new RelayCommand(ViewDeactivated));

        /// <summary>
        /// List of modules reporting on the network
        /// </summary>
        private ObservableCollection<SnapshotModule> modules;
        public ObservableCollection<SnapshotModule> Modules
        {
            get => modules;
            set
            {
                // The extra notification is raised only when Set reports that the reference
                // changed, so assigning the same collection raises nothing.
                if (Set(ref modules, value))
                    RaisePropertyChanged(() => Modules);
            }
        }

        public PlaybackModuleSummaryViewModel(IPlaybackService playbackService)
        {
            this.playbackService = playbackService;
            
            //initialize reference so that viewmodel locator goes ahead and constructs view models
            var canBusStats = ViewModelLocator.PlaybackCanBusStatisticsViewModel;
            var moduleStats = ViewModelLocator.PlaybackModuleStatisticsViewModel;
            var moduleGraph = ViewModelLocator.PlaybackModuleGraphViewModel;
            var canBusGraph = ViewModelLocator.PlaybackGraphViewModel;
        }

        //Lifecycle
        private void ViewActivated()
        {
            // The existing collection is cleared and refilled, not replaced, so bound views keep
            // the same instance; only the first activation creates it.
            if (modules != null)
                Modules.Clear();
            else
                Modules = new ObservableCollection<SnapshotModule>();

            // Clearing first means repeated activations mirror the service's current modules
            // without duplicates.
            foreach (var module in playbackService.Modules)
                Modules.Add(module);
            RaisePropertyChanged(() => Modules);
        }
        private static void ViewDeactivated()
        {
            //don't do anything interesting
        }
    }
}
