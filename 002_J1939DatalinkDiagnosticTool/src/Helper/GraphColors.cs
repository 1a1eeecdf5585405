/*
 * Supplies two parallel ten-entry palettes for chart series. The text colour at index i is meant
 * to stay readable on the series colour at the same index. Each property read builds a new array.
 */
namespace J1939DatalinkDiagnosticTool.Helper
{
    using System.Windows.Media;

    internal static class GraphColors
    {
        public static Color[] ColorList => new[] { Colors.Red, Colors.Green, Colors.Blue, Colors.Orange, Colors.DarkBlue, Colors.Magenta, Colors.DarkGoldenrod, Colors.CadetBlue, Colors.DarkOliveGreen, Colors.OrangeRed };

        public static Color[] TextColorList => new[] { Colors.White, Colors.White, Colors.White, Colors.Black, Colors.White, Colors.White, Colors.Black, Colors.Black, Colors.White, Colors.White };
    }
}
