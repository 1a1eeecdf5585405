/*
 * Formats SciChart axis labels and cursor labels the same way through one shared helper. Only
 * double values produce text, rounded to two decimals in the current culture, so 3.14159 gives
 * "3.14". Null and any other type, such as an int, give an empty label.
 */
namespace J1939DatalinkDiagnosticTool.Helper
{
    using System;
    using Abt.Controls.SciChart.Visuals.Axes;

    public class LiveDataChannelLabelProvider : NumericLabelProvider
    {
        public override void Init(IAxis parentAxis)
        {
            base.Init(parentAxis);
        }

        public override string FormatLabel(IComparable dataValue)
        {
            return this.GetFormattedLabel(dataValue);
        }

        public override string FormatCursorLabel(IComparable dataValue)
        {
            return this.GetFormattedLabel(dataValue);
        }

        private string GetFormattedLabel(IComparable dataValue)
        {
            if (dataValue == null)
            {
                return string.Empty;
            }

            if (dataValue is double value)
            {
                return value.ToString("0.00");
            }

            return string.Empty;
        }
    }
}
