/*
 * Shows the list of ECUs reported by the module service and keeps it current. The constructor
 * subscribes to the service's ModulesUpdated event. The handler swaps in the event's collection on
 * the UI thread, but skips updates that bring the same count and no changed claim address. The
 * clear command forwards to the service to clear address claims, and deactivating the view
 * collapses every shown module's details.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Services;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    public class ModuleSummaryViewModel : ViewModelBase
    {
        private RelayCommand viewActivatedCommand;
        private RelayCommand viewDeactivatedCommand;
        private RelayCommand ClearModuleTimeStampRelayCommand;
        private ObservableCollection<IEcu> modules;
        private readonly IModuleService moduleService;

        public ObservableCollection<IEcu> Modules
        {
            get => modules;

            set
            {
                if (Set(ref modules, value))
                {
                    RaisePropertyChanged(() => Modules);
                }
            }
        }


        /// <summary>
        /// Hands out the RelayCommand created in the constructor and caches it in
        /// clearModuleTimeStampCommand on first read.
        /// </summary>
        public ICommand ClearModuleTimeStampCommand
        {
            get
            {
                if (clearModuleTimeStampCommand == null)
                {
                    clearModuleTimeStampCommand = ClearModuleTimeStampRelayCommand;
                }

                return clearModuleTimeStampCommand;
            }
        }

        /// <summary>
        /// Created lazily on first read and then cached, so every binding receives the same
        /// instance.
        /// </summary>
        public RelayCommand ViewActivatedCommand
        {
            get
            {
                if (viewActivatedCommand == null)
                {
                    viewActivatedCommand = new RelayCommand(OnViewActivated);
                }

                return viewActivatedCommand;
            }
        }

        public RelayCommand ViewDeactivatedCommand
        {
            get 
            {
                if (viewDeactivatedCommand == null)
                {
                    viewDeactivatedCommand = new RelayCommand(OnViewDeactivated);
                }

                return viewDeactivatedCommand;
            }
        }

        private ICommand clearModuleTimeStampCommand;

        /// <summary>
        /// Initializes a new instance of the ModuleSummaryViewModel class.
        /// </summary>
        public ModuleSummaryViewModel(IModuleService moduleService)
        {
            Modules = new ObservableCollection<IEcu>();
            ClearModuleTimeStampRelayCommand = new RelayCommand(OnClearModuleTimeStamp);
            RaisePropertyChanged(() => Modules);

            this.moduleService = moduleService;
            // From here on, the service's updates drive Modules through
            // ModuleService_ModulesUpdated.
            this.moduleService.ModulesUpdated += ModuleService_ModulesUpdated;
            
            var moduleStatisticsViewModel = ViewModelLocator.ModuleStatisticsViewModel;
        }

        private void OnClearModuleTimeStamp()
        {
            // This method does not touch Modules; the displayed list changes only if the service
            // later raises ModulesUpdated.
            moduleService.ClearModuleAddressClaims();
        }

        private void ModuleService_ModulesUpdated(object sender, ModulesUpdatedEventArgs e)
        {
            // Optimize to prevent unnecessary updates.
            if (Modules.Count == e.Modules.Count)
            {
                // See if the Claim address has been updated on any module.
                var claimUpdated = e.Modules.FirstOrDefault(module => module.ClaimAddressUpdated);

                // Example: with 3 modules shown, an update of 3 where none has ClaimAddressUpdated
                // set returns here and leaves the UI untouched. An update of 4 modules, or one
                // with any flagged module, falls through to the replace.
                if (claimUpdated == null)
                {
                    return;
                }
            }

            // CheckBeginInvokeOnUI runs the action directly when already on the dispatcher thread
            // and otherwise queues it there, so the bound collection is only replaced on the UI
            // thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Assigns the event's collection instance itself rather than copying its items.
                Modules = e.Modules;
                RaisePropertyChanged(() => Modules);

            });
        }


        private void OnViewActivated()
        {
        }

        private void OnViewDeactivated()
        {
            // Walks the collection that was last assigned, so only the modules currently displayed
            // get DetailsShown reset.
            foreach (var module in modules)
            {
                module.DetailsShown = false;
            }
        }
    }
}
