/*
 * Acts as the code-behind for the main WPF window. It forwards the window's Loaded and Closing
 * events to commands on the MainViewModel held in DataContext. It also listens on the MVVM Light
 * default messenger for dialog requests, window enable or disable notifications and busy-message
 * show or hide notifications. Busy state lives on the view model as BusyMessage and ShowAdorner,
 * and is changed through the UI dispatcher.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.Messaging;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.ViewModel;
using GalaSoft.MvvmLight.Threading;

namespace J1939DatalinkDiagnosticTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The cast needs DataContext to be a MainViewModel before Loaded or Closing fire, or the
        /// command calls below fail.
        /// </summary>
        public MainViewModel Vm
        {
            get { return (MainViewModel) DataContext; }
        }

        public MainWindow()
        {
            InitializeComponent();

            //set the Icon.  Set here since the binding to the view model isn't working for some reason.
            Icon = BitmapFrame.Create(new System.Uri("pack://application:,,,/Images/Torlalor-logo.ico"));

            // Dialog requests are registered with Application.Current as the recipient rather than
            // this window, but each dialog is still shown with this window as its owner.
            Messenger.Default.Register<DialogMessage>(Application.Current, HandleDialogMessage);
            Messenger.Default.Register<NotificationMessage<bool>>(this, HandleNotificationMessageWithBoolContent);
            Messenger.Default.Register<NotificationMessage<string>>(this, HandleNotificationMessageWithStringContent);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The close command gets the same CancelEventArgs before the base handler runs, so it
            // can read or set Cancel.
            Vm.CloseWindowCommand.Execute(e);
            // Tells every other messenger recipient, by the ApplicationClosing token, that the
            // application is closing.
            Messenger.Default.Send(new NotificationMessage<bool>(true, NotificationTokens.ApplicationClosing));
            base.OnClosing(e);
        }

        private void HandleDialogMessage(DialogMessage message)
        {
            // A null caption becomes an empty string, and the other dialog settings pass straight
            // through from the message.
            MessageBoxResult result = MessageBox.Show(this,
                                                      message.Content,
                                                      message.Caption ?? string.Empty,
                                                      message.Button,
                                                      message.Icon,
                                                      message.DefaultResult,
                                                      message.Options);
            // Hands the button the user chose back to whoever sent the dialog request.
            message.ProcessCallback(result);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Vm.LoadedWindowCommand.Execute(e);
        }

        private void HandleNotificationMessageWithBoolContent(NotificationMessage<bool> message)
        {
            switch (message.Notification)
            {
                // All three tokens set IsEnabled from the content, so true enables the whole
                // window and false disables it.
                case NotificationTokens.EnableMainWindow:
                case NotificationTokens.ShowCanBusStatisticsView:
                case NotificationTokens.ShowModuleSummaryView:
                    IsEnabled = message.Content;
                    break;
            }
        }

        private void HandleNotificationMessageWithStringContent(NotificationMessage<string> message)
        {
            switch (message.Notification)
            {
                case NotificationTokens.ShowBusyMessage:
                    ShowBusyMessage(message.Content);
                    break;
                case NotificationTokens.HideBusyMessage:
                    HideBusyMessage();
                    break;
            }
        }

        /// <summary>
        /// Put up the busy message
        /// </summary>
        /// <param name="message"></param>
        private void ShowBusyMessage(string message)
        {
            // Both properties are set inside one dispatcher callback, which runs at once on the UI
            // thread and is queued from any other thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Vm.BusyMessage = message;
                Vm.ShowAdorner = true;
            });
        }

        /// <summary>
        /// Hide the busy message
        /// </summary>
        private void HideBusyMessage()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                                  {
                                                      // The adorner stays visible while AdornerContent is
                                                      // non-null, so only the busy text is cleared in that
                                                      // case.
                                                      Vm.BusyMessage = null;

                                                      //if not busy show we can hide the adorner, otherwise if should be visible since we have the busy wheel up
                                                      if (Vm.AdornerContent == null)
                                                          Vm.ShowAdorner = false;
                                                      
                                                  });
        }
    }
}
