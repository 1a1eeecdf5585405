/*
 * Code-behind for the recordings view. After building its XAML content, it registers with the
 * default MvvmLight messenger for NotificationMessage<bool> messages, with this view as the
 * recipient.
 */
using GalaSoft.MvvmLight.Messaging;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace J1939DatalinkDiagnosticTool.View
{
    public partial class RecordingsView : UserControl
    {
        public RecordingsView()
        {
            InitializeComponent();

            Messenger.Default.Register<NotificationMessage<bool>>(this, HandleNotificationMessageWithBoolContent);
        }

        private void HandleNotificationMessageWithBoolContent(NotificationMessage<bool> message)
        {
        }

        private void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
