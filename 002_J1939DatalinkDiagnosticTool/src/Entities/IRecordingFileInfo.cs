/*
 * Pairs a recording file's file-system details with its snapshot header.
 */
using J1939DatalinkDiagnosticTool.Recording;

namespace J1939DatalinkDiagnosticTool.Entities
{
  public interface IRecordingFileInfo
  {
    System.IO.FileInfo FileInformation { get; set; }
    SnapshotHeader FileHeader { get; set; }
  }
}
