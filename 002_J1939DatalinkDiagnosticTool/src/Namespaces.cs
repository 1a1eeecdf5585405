// Namespaces that files name in a using but that hold nothing.
namespace J1939DatalinkDiagnosticTool.Interfaces { }

namespace J1939DatalinkDiagnosticTool.Models { }

namespace J1939DatalinkDiagnosticTool.Entities.CanBusStatistics { }

namespace Abt.Controls.SciChart.Visuals.Annotations { }
