/*
 * Holds fixed string tokens with distinct texts that code can pass to name a notification. They
 * are const, so their values are compiled into each caller, and a changed value takes effect only
 * after those callers are rebuilt.
 */
namespace J1939DatalinkDiagnosticTool.Entities
{
    public class NotificationTokens
    {
        #region Constants/Messages

        public const string EnableMainWindow = "Enable Main Window";
        public const string ShowModuleSummaryView = "Show Module Summary View";
        public const string ShowCanBusStatisticsView = "Show CAN Bus Statistics View";
        public const string ClearCanBusStats = "Clear CAN Bus Statistics";
        public const string ConnectionChanged = "Connection Changed";
        public const string ApplicationClosing = "Application Closing";
        /// <summary>
        /// Several tokens come in pairs: enter/leave playback, enable/disable playback buttons,
        /// saving start/complete and show/hide busy. Receivers that compare the text depend on each
        /// value staying unique.
        /// </summary>
        public const string EnterPlaybackMode = "Enter Playback Mode";
        public const string LeavePlaybackMode = "Leaving Playback Mode";
        public const string EnablePlaybackButtons = "Enable Playback Buttons";
        public const string DisablePlaybackButtons = "Disable Playback Buttons";
        public const string SavingRecordingData = "Saving Recording Data";
        public const string SavingRecordingDataComplete = "Saving Recording Data Complete";
        public const string ShowBusyMessage = "Show Busy Message";
        public const string HideBusyMessage = "Hide Busy Message";

        #endregion Constants/Messages
    }
}
