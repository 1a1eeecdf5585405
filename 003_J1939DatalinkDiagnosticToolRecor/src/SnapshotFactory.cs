using System;

namespace J1939DatalinkDiagnosticTool.Recording
{
    public enum PlayerState
    {
        None,
        Stopped,
        Playing,
        Paused,
        // No recording is loaded: the same state as None.
        NotAvailable = None
    }

    public static class SnapshotFactory
    {
        /// <summary>
        /// Separates the fields of a recording line; Reader splits on the same character.
        /// </summary>
        public const char kSplitter = '§';
    }

    public class StringEventArgs : EventArgs
    {
        public StringEventArgs(string displayString)
        {
            this.DisplayString = displayString;
        }

        public string DisplayString { get; private set; }
    }
}
