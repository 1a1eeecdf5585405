/*
 * Pairs a recording file on disk with its snapshot header to satisfy IRecordingFileInfo. Both are
 * stored as passed and can be replaced through their setters.
 */
using J1939DatalinkDiagnosticTool.Recording;
using System.IO;

namespace J1939DatalinkDiagnosticTool.Entities
{
    public class RecordingFileInfo : IRecordingFileInfo
    {
        public RecordingFileInfo(FileInfo file, SnapshotHeader snapshotHeader)
        {
            FileInformation = file;
            FileHeader = snapshotHeader;
        }

        public FileInfo FileInformation { get; set; }
        public SnapshotHeader FileHeader { get; set; }
    }
}
