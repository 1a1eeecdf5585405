// Stand-in for MVVM Light's DialogMessage (the .NET 4.5 build of MvvmLightLibs 5.4.1.1 lacks it):
// a message that asks the view to show a message box and hands the pressed button to a callback.
using System;
using System.Windows;

namespace GalaSoft.MvvmLight.Messaging
{
    public class DialogMessage : GenericMessage<string>
    {
        private readonly Action<MessageBoxResult> callback;

        public DialogMessage(string content, Action<MessageBoxResult> callback)
            : base(content)
        {
            this.callback = callback;
        }

        public string Caption { get; set; }

        public MessageBoxButton Button { get; set; }

        public MessageBoxImage Icon { get; set; }

        public MessageBoxResult DefaultResult { get; set; }

        public MessageBoxOptions Options { get; set; }

        public void ProcessCallback(MessageBoxResult result)
        {
            callback?.Invoke(result);
        }
    }
}
