using J1939DatalinkDiagnosticTool.Recording;
using System;

namespace J1939DatalinkDiagnosticTool.Services
{
  /// <summary>
  /// Track the ellapsed time since the last start
  /// </summary>
  /// 
  public interface IRecordingService
  {
    /// <summary>
    /// Event that is raised after a stop/start event, to reset the elapsed timer
    /// </summary>
    event EventHandler ElapsedTimeChanged;
    /// <summary>
    /// Event that is raised on the start event
    /// </summary>
    event EventHandler RecordingStarted;
    /// <summary>
    /// Event that is raised on the stop event
    /// </summary>
    event EventHandler RecordingStopped;
    /// <summary>
    /// Event that is raised on the write status change event
    /// </summary>
    event EventHandler<StringEventArgs> WriteDataStatusChanged;
    /// <summary>
    /// The value in seconds of how long the recording service has been capturing data
    /// </summary>
    int ElapsedTime { get; }
    /// <summary>
    /// Determines if the recording service has started and is saving the data to disk
    /// </summary>
    bool IsRecording { get; }
    /// <summary>
    /// Gets the next possible recording file name to use as the title
    /// </summary>
    /// <returns>A string of <RecordingServiceName>_[YYYYMMDD#].rec</returns>
    string GetRecordingFileName();
    /// <summary>
    /// Signals the recording service to start recording and capturing the data
    /// </summary>
    void StartRecording();
    /// <summary>
    /// Signals the recording service to stop recording and save the data to disk
    /// </summary>
    void StopRecording();
  }
}
