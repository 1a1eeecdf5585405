using Dorvodor.Rp1210Api.Ioctl;
using System;
using System.Globalization;
using System.Windows.Data;

namespace J1939DatalinkDiagnosticTool.Converters
{
  public class BusErrorValueConverter : IMultiValueConverter
  {
    /// <summary>
    /// Returns a bool for error styling; any unrecognised input yields false rather than throwing.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      // Ensure the binding passed two values into the converter
      if (values.Length < 2)
      {
        return false;
      }

      // Ensure the binding passed in a bus stats param ID; if not, return not visible
      if (!(values[0] is BusStatsParamId busStatsParamId))
      {
        return false;
      }

      switch (busStatsParamId)
      {
        // RxError and BusDiag read a third binding value, a bool; without one they show no error.
        case BusStatsParamId.RxError:
        case BusStatsParamId.BusDiag:
          return values.Length > 2 && values[2] is bool error && error;
        // An empty or null reading is treated as bus-off, so a missing value shows as an error.
        case BusStatsParamId.BusOff:
          string busOff = values[1] as string;
          return (string.IsNullOrEmpty(busOff) || busOff.ToLower().Contains(Strings.BusOff.ToLower()));
        // Matching is case-insensitive substring search on the displayed text, so any reading
        // containing the error or warning word triggers it.
        case BusStatsParamId.DB9Voltage:
        case BusStatsParamId.Vpwr:
          string batVoltage = values[1] as string;
          return (string.IsNullOrEmpty(batVoltage) ||
            batVoltage.ToLower().Contains(Strings.Error.ToLower()) ||
            batVoltage.ToLower().Contains(Strings.Warning.ToLower()));
        default:
          // This statistic does not require a visibility binding
          return false;
      }
    }

    /// <summary>
    /// Binding is one-way; returning null means no value is pushed back.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
      return null;    // no convert back - one way binding
    }
  }
}
