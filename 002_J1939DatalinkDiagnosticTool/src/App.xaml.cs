using System.Windows;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.ViewModel;

namespace J1939DatalinkDiagnosticTool
{
    /// <summary>
    /// Starts the program: MVVM Light's dispatcher first, then the main window on its view model.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherHelper.Initialize();
            base.OnStartup(e);

            new MainWindow { DataContext = ViewModelLocator.MainViewModel }.Show();
        }
    }
}
