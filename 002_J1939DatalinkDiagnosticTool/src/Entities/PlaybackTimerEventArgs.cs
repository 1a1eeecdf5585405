/*
 * Event payload carrying one time value for a playback timer. The value is set once in the
 * constructor and then exposed read-only.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Entities
{
    public class PlaybackTimerEventArgs : EventArgs
    {
        #region Private Fields

        /// <summary>
        /// Readonly, so no handler can change the time for the others.
        /// </summary>
        private readonly long currentTime;

        #endregion Private Fields

        #region Public Constructors

        public PlaybackTimerEventArgs(long currentTime)
        {
            this.currentTime = currentTime;
        }

        #endregion Public Constructors

        #region Public Properties

        public long CurrentTime => currentTime;

        #endregion Public Properties
    }
}
