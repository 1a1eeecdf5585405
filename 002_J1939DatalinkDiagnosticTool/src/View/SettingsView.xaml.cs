/*
 * Code-behind for the settings view. It listens on the default messenger for boolean notifications
 * and runs its view model's ViewClosingCommand when the application is closing.
 */
using GalaSoft.MvvmLight.Messaging;
using J1939DatalinkDiagnosticTool.ViewModel;
using System.Windows.Controls;
using J1939DatalinkDiagnosticTool.Entities;

namespace J1939DatalinkDiagnosticTool.View
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();

            Messenger.Default.Register<NotificationMessage<bool>>(this, HandleNotificationMessageWithBoolContent);
        }

        private void HandleNotificationMessageWithBoolContent(NotificationMessage<bool> message)
        {
            // Only the ApplicationClosing token is handled; the bool content is not read, and the
            // command gets a null parameter.
            if (message.Notification == NotificationTokens.ApplicationClosing)
            {
                ((SettingsViewModel)DataContext).ViewClosingCommand.Execute(null);
            }
        }
    }
}
