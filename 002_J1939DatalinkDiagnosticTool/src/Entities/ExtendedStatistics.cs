/*
 * Holds one bus statistic's display values as strings, along with a sample count and an
 * accumulated total for averaging and a queue of recent values for climb tracking. The constructor
 * creates the queue before calling ResetData, which clears it, so ResetData can run again later to
 * restore the starting values.
 */
using GalaSoft.MvvmLight;
using Dorvodor.Rp1210Api.Ioctl;
using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Entities
{
  public class ExtendedStatistics : IExtendedStatistics
  {
    private string statistic;
    private string current;
    private string min;
    private string max;
    private string average;
    private uint samples;
    private double accumulated;

    public BusStatsParamId ParameterId { get; set; }
    /// <summary>
    /// Has no setter, so the name is fixed at construction.
    /// </summary>
    public string Statistic { get => statistic; }
    public string Current { get => current; set => current = value; }
    public string Min { get => min; set => min = value; }
    public string Max { get => max; set => max = value; }
    public string Average { get => average; set => average = value; }
    public uint Samples { get => samples; set => samples = value; }
    public double Accumulated { get => accumulated; set => accumulated = value; }
    public bool StatisticClimbing { get; set; }
    public bool IsVisible { get; set; }
    public bool HasSubItems { get; set; }
    public bool? SubItemsShown { get; set; }
    public string StartClimbingTimestamp { get; set; }
    public string CurrentClimbingTimestamp { get; set; }
    public Queue<double> ValuesQueue { get; set; }
    public ExtendedStatistics(string name, BusStatsParamId parameterId)
    {
      this.ParameterId = parameterId;
      this.statistic = name;
      // The queue must exist before ResetData runs because ResetData calls Clear on it, so
      // swapping these two lines would throw a NullReferenceException.
      this.ValuesQueue = new Queue<double>();
      this.ResetData();
    }
    /// <summary>
    /// Current restarts at "0" while Min, Max and Average show the not-available text until new
    /// values arrive. The climbing, visibility and sub-item flags are left unchanged.
    /// </summary>
    public void ResetData()
    {
      this.current = "0";
      this.min = Strings.N_A;
      this.max = Strings.N_A;
      this.average = Strings.N_A;
      this.samples = 0;
      this.accumulated = 0;
      this.StartClimbingTimestamp = string.Empty;
      this.CurrentClimbingTimestamp = string.Empty;
      this.ValuesQueue.Clear();
    }
  }
}
