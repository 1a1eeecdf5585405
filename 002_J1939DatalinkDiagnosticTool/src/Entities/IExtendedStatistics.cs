using Dorvodor.Rp1210Api.Ioctl;
using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Entities
{
  /// <summary>
  /// One tracked bus statistic; values are kept as display strings, while Samples and Accumulated
  /// hold the numbers behind the average.
  /// </summary>
  public interface IExtendedStatistics
  {
    /// <summary>
    /// Reference to the vendors parameter id value per statistic
    /// </summary>
    BusStatsParamId ParameterId { get; set; }
    /// <summary>
    /// Name of statistic that JD2 is tracking
    /// </summary>
    string Statistic { get; }
    /// <summary>
    /// Last / Current active value that should be shown to the user
    /// </summary>
    string Current { get; set; }
    /// <summary>
    /// The least value that was shown to the user
    /// </summary>
    string Min { get; set; }
    /// <summary>
    /// Maximum value that was shown to the user
    /// </summary>
    string Max { get; set; }
    /// <summary>
    /// Average values that the user has seen while running JD2
    /// </summary>
    string Average { get; set; }
    /// <summary>
    /// Number of average values tracked after every statistic query
    /// </summary>
    uint Samples { get; set; }
    /// <summary>
    /// Total accumulation of statistic value over time
    /// </summary>
    double Accumulated { get; set; }
    /// <summary>
    /// Track if the current statistic is in a state of climbing; more than double it's threshold
    /// </summary>
    bool StatisticClimbing { get; set; }
    /// <summary>
    /// Timestamp the statistic began to climb
    /// </summary>
    string StartClimbingTimestamp { get; set; }
    /// <summary>
    /// Current timestamp shown to the user
    /// </summary>
    string CurrentClimbingTimestamp { get; set; }
    /// <summary>
    /// Queue storing known values for a climbing stat
    /// </summary>
    Queue<double> ValuesQueue { get; set; }
    /// <summary>
    /// Determines of the statitic should be shown; used to bind UI visibility
    /// </summary>
    bool IsVisible { get; set; }
    /// <summary>
    /// Indicates if there are subitems to add to the display
    /// </summary>
    bool HasSubItems { get; set; }
    /// <summary>
    /// Indicates if the statistic subitems are shown or hidden; if null do not display
    /// </summary>
    bool? SubItemsShown { get; set; }
    /// <summary>
    /// Reset all data members to their default values
    /// </summary>
    void ResetData();
  }
}
