using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Recording;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace J1939DatalinkDiagnosticTool.Services
{
  /// <summary>
  /// Replays a loaded recording on a timer. Start loads the file, and Stop, Pause, Resume, Restart
  /// and ChangeCurrentTimestamp then act on the loaded data. All timestamps are in ticks, while the
  /// elapsed and total times are in whole seconds. For example, a file spanning 600,000,000 ticks
  /// of 100 ns gives a TotalPlaybackTimeInSeconds of 60. Exit is only for cancelling a load that is
  /// in progress. IsRunning is about the playback task, whereas IsPlaying, IsPaused and IsStopped
  /// are about the playback state.
  /// </summary>
  public interface IPlaybackService
  {
    /// <summary>
    /// Event that is raised on Start/Pause/Stop state
    /// </summary>
    event EventHandler PlaybackStateChanged;
    /// <summary>
    /// Event that is raised when a playback timer tick interval elapses
    /// </summary>
    event EventHandler<SnapshotCanBusStatisticsUpdatedEventArgs> CanBusStatisticUpdated;
    /// <summary>
    /// Event that is raised when a new module data object is available
    /// </summary>
    event EventHandler<SnapshotModuleDataUpdatedEventArgs> ModuleUpdated;
    /// <summary>
    /// Event that is rasied when a playback timer tick interval elpases
    /// </summary>
    event EventHandler<PlaybackTimerEventArgs> PlaybackTimerTick;
    /// <summary>
    /// Event that is raised when the recording file has been loaded to start the playback
    /// </summary>
    event EventHandler PlaybackStarted;
    /// <summary>
    /// Event that is raised when the recording file is being loaded by the LoadFileToMemory task
    /// </summary>
    event EventHandler<StringEventArgs> LoadStatusChanged;
    /// <summary>
    /// Value determines if there is an active recording being played back
    /// </summary>
    bool IsPlaying { get; }
    /// <summary>
    /// Value determines if a recording playback is paused
    /// </summary>
    bool IsPaused { get; }
    /// <summary>
    /// Value determines if the recording playback has been stopped, reset state
    /// </summary>
    bool IsStopped { get; }
    /// <summary>
    /// Value determines if the playback service has stared BeginPlayback task
    /// </summary>
    bool IsRunning { get; }
    /// <summary>
    /// Timestamp, in ticks, of when the snapshot/playback file started
    /// </summary>
    long StartTimestamp { get; }
    /// <summary>
    /// Timestamp, in ticks, of when the snapshop/playback file ended
    /// </summary>
    long EndTimestamp { get; }
    /// <summary>
    /// Current timestamp in the snapshot/playback file on the next playback/timer interval
    /// </summary>
    long CurrentTimestamp { get; }
    /// <summary>
    /// The timestamp of where to resume in the playback file
    /// </summary>
    long ResumeTimestamp { get; set; }
    /// <summary>
    /// List of all bus statistics found in the loaded recording file
    /// </summary>
    List<SnapshotBusStatistics> BusStatistics { get; }
    /// <summary>
    /// List of all vehicle modules found in the loaded recording file
    /// </summary>
    List<SnapshotModule> Modules { get; }
    /// <summary>
    /// List of all module data found in the loaded recording file
    /// </summary>
    List<SnapshotModuleData> ModulesData { get; }
    /// <summary>
    /// Determines if the program is currently in playback mode
    /// </summary>
    bool InPlaybackMode { get; }
    /// <summary>
    /// Time, in seconds, of where the playback file is relative to the start timestamp
    /// </summary>
    long ElapsedTimeInSeconds { get; set; }
    /// <summary>
    /// Total time, in seconds, that is available for the current playback file.
    /// This is the difference of (end timestamp - start timestamp)
    /// </summary>
    long TotalPlaybackTimeInSeconds { get; }

    /// <summary>
    /// Task that loads the record file to start playback
    /// </summary>
    /// <param name="recordingFile">The name of the recording file</param>
    /// <returns></returns>
    Task Start(string recordingFile);
    /// <summary>
    /// Task that stops the playback from the timer tick
    /// </summary>
    /// <returns>Task</returns>
    void Stop();
    /// <summary>
    /// Task that pauses the playback from the timer tick 
    /// </summary>
    /// <returns>Task</returns>
    void Pause();
    /// <summary>
    /// Task that resumes the playback from a last state
    /// </summary>
    /// <returns>Task</returns>
    void Resume();
    /// <summary>
    /// Task that restart the playback from the beginning
    /// </summary>
    /// <returns>Task</returns>
    void Restart();
    /// <summary>
    /// Task that exits the playback service start sequence upon load to memory cancellation
    /// </summary>
    void Exit();
    /// <summary>
    /// Action that allows the playback service to change the current timestamp
    /// </summary>
    /// <param name="timestampChange">Value the array index changes to set the next time stamp if seeking fwd or bwd</param>
    void ChangeCurrentTimestamp(double timestampChange);
  }
}
