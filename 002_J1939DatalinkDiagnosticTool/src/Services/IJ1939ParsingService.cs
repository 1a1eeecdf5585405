/*
 * Contract for parsing raw message bytes and collecting the source addresses found.
 */
using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Services
{
  public interface IJ1939ParsingService
  {
    List<byte> SourceAddressesFound { get; set; }
    bool ParseMessage(List<byte> message);
  }
}
