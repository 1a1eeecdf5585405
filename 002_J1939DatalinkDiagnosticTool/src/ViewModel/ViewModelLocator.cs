/*
 * Wires the application's services and view models into MVVM Light's SimpleIoc container and
 * exposes each view model as a static property for bindings. The static constructor runs once,
 * before any member is used. It points the common service locator at the container and registers
 * each service interface with its implementation, plus every view model type. Each property
 * resolves through that locator. SimpleIoc builds the default instance on first request, injecting
 * registered services through constructor parameters, and returns that same instance afterwards,
 * so every binding shares one view model per type.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using J1939DatalinkDiagnosticTool.Services;
using J1939DatalinkDiagnosticTool.ViewModel.Graphs;
using J1939DatalinkDiagnosticTool.ViewModel.Playback;
using Recording = J1939DatalinkDiagnosticTool.Recording;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Registration only records types and constructs nothing, so the order of the calls below
        /// does not matter as long as every constructor dependency is registered before the first
        /// resolve.
        /// </summary>
        static ViewModelLocator()
        {
            // This statement is necessary to let the MVVM Light IoC handle the construction of the ViewModels.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            //
            // Register Services that should only have ONE instance for each
            //
            SimpleIoc.Default.Register<IBusStatisticsService, BusStatisticsService>();
            // ModuleStatisticsViewModel, for example, receives the bus statistics, module and
            // connection services registered here through its constructor.
            SimpleIoc.Default.Register<IConnectionService, ConnectionService>();
            SimpleIoc.Default.Register<IJ1939ParsingService, J1939ParsingService>();
            SimpleIoc.Default.Register<IMessagingService, MessagingService>();
            SimpleIoc.Default.Register<IModuleService, ModuleService>();
            SimpleIoc.Default.Register<INavigationService, NavigationService>();
            SimpleIoc.Default.Register<IRecordingService, RecordingService>();
            SimpleIoc.Default.Register<IPlaybackService, PlaybackService>();
            SimpleIoc.Default.Register<IRp1210Service, Rp1210Service>();


            // View models are registered by concrete type, which is the same type the static
            // properties pass when resolving.
            SimpleIoc.Default.Register<CanBusStatisticsViewModel>();
            SimpleIoc.Default.Register<ConnectionBarViewModel>();
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<ModuleGraphsViewModel>();
            SimpleIoc.Default.Register<ModuleStatisticsViewModel>();
            SimpleIoc.Default.Register<ModuleSummaryViewModel>();
            SimpleIoc.Default.Register<SettingsViewModel>();
            SimpleIoc.Default.Register<RecordingsViewModel>();
            SimpleIoc.Default.Register<PlaybackModuleSummaryViewModel>();
            SimpleIoc.Default.Register<PlaybackCanBusStatisticsViewModel>();
            SimpleIoc.Default.Register<PlaybackModuleStatisticsViewModel>();
            SimpleIoc.Default.Register<PlaybackModuleGraphViewModel>();
            SimpleIoc.Default.Register<PlaybackCanBusStaticGraphViewModel>();
        }

        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
        }

        #region Live Streaming



        /// <summary>
        /// Each read resolves again through the locator but gets back the same cached instance.
        /// </summary>
        public static MainViewModel MainViewModel
        {
            get
            {
                return GetLocatorInstance<MainViewModel>();
            }
        }

        public static SettingsViewModel SettingsViewModel
        {
            get
            {
                return GetLocatorInstance<SettingsViewModel>();
            }
        }


        public static ModuleSummaryViewModel ModuleSummaryViewModel
        {
            get
            {
                return GetLocatorInstance<ModuleSummaryViewModel>();
            }
        }

        public static ModuleStatisticsViewModel ModuleStatisticsViewModel
        {
            get
            {
                return GetLocatorInstance<ModuleStatisticsViewModel>();
            }
        }
        

        public static ConnectionBarViewModel ConnectionBarViewModel
        {
            get
            {
                return GetLocatorInstance<ConnectionBarViewModel>();
            }
        }

        public static CanBusStatisticsViewModel CanBusStatisticsViewModel
        {
            get
            {
                return GetLocatorInstance<CanBusStatisticsViewModel>();
            }
        }

        /// <summary>
        /// The property name differs from the type it resolves (ModuleGraphsViewModel); bindings
        /// refer to the property name.
        /// </summary>
        public static ModuleGraphsViewModel ModuleGraphViewModel
        {
            get
            {
                return GetLocatorInstance<ModuleGraphsViewModel>();
            }
        }


        public static RecordingsViewModel RecordingsViewModel
        {
            get
            {
                return GetLocatorInstance<RecordingsViewModel>();
            }
        }

        #endregion


        #region Playback



        public static PlaybackModuleSummaryViewModel PlaybackModuleSummaryViewModel
        {
            get
            {
                return GetLocatorInstance<PlaybackModuleSummaryViewModel>();
            }
        }

        public static PlaybackCanBusStatisticsViewModel PlaybackCanBusStatisticsViewModel
        {
            get
            {
                return GetLocatorInstance<PlaybackCanBusStatisticsViewModel>();
            }
        }


        public static PlaybackModuleStatisticsViewModel PlaybackModuleStatisticsViewModel
        {
            get
            {
                return GetLocatorInstance<PlaybackModuleStatisticsViewModel>();
            }
        }

        public static PlaybackModuleGraphViewModel PlaybackModuleGraphViewModel
        {
            get
            {
                return GetLocatorInstance<PlaybackModuleGraphViewModel>();
            }
        }

        /// <summary>
        /// The property name differs from the type it resolves
        /// (PlaybackCanBusStaticGraphViewModel); bindings refer to the property name.
        /// </summary>
        public static PlaybackCanBusStaticGraphViewModel PlaybackGraphViewModel
        {
            get
            {
                return GetLocatorInstance<PlaybackCanBusStaticGraphViewModel>();
            }
        }
        #endregion

        /// <summary>
        /// Goes through ServiceLocator.Current, which the static constructor set to
        /// SimpleIoc.Default, and asks for the default instance registered under exactly T.
        /// </summary>
        private static T GetLocatorInstance<T>()
        {
            //Warning. covariance will screw up dependancy retrival. To combat should send in a type name 
            return ServiceLocator.Current.GetInstance<T>();
        }

        public static void Initialize()
        {

        }


        public static void Cleanup()
        {
            
        }
    }
}
