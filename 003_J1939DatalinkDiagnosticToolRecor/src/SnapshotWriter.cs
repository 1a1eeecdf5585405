/*
 * Writes a recording snapshot as a sectioned text file in which each line holds fields joined by
 * SnapshotFactory.kSplitter. A caller opens the file through the constructor, writes the header,
 * and then appends the bus statistics, modules and per-module statistics sections. WriteEndTime
 * rewrites the whole file so that stop and elapsed times sit beside the start time. Each section
 * builder writes its text in chunks once it grows large, then writes any remainder at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace J1939DatalinkDiagnosticTool.Recording
{
    // SNAPSHOT VERSION 1
    internal class SnapshotWriter : IDisposable
    {
        /// <summary>
        /// Kept so WriteEndTime can reread and reopen the same file after closing it.
        /// </summary>
        private readonly string filePath;
        public const int Version = 1;
        /// <summary>
        /// 16 MiB FileStream buffer (16 × 1024 × 1024).
        /// </summary>
        private const int writeBufferSize = 16777216;
        private System.IO.FileStream fileStream;
        private System.IO.StreamWriter writer;

        public SnapshotWriter(string path)
        {
            filePath = path;
            fileStream = new System.IO.FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Write, writeBufferSize);
            writer = new System.IO.StreamWriter(fileStream);
            // Each write goes straight through to the FileStream.
            writer.AutoFlush = true;
        }

        /// <summary>
        /// Reads the current stream, which is the reopened one once WriteEndTime has run.
        /// </summary>
        public long Length => writer.BaseStream.Length;

        /// <summary>
        /// Writes the [HEADER] marker and then key/value lines; a null header writes only the
        /// marker. The StartTime line must be formatted exactly as WriteEndTime rebuilds it, or
        /// WriteEndTime cannot find it.
        /// </summary>
        public void WriteHeader(SnapshotHeader header)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[HEADER]");
            if (header != null)
            {
                sb.AppendFormat($"ApplicationVersion{SnapshotFactory.kSplitter}v{header.Version}");
                sb.AppendLine();
                sb.Append($"SessionName{SnapshotFactory.kSplitter}" + header.SessionName);
                sb.AppendLine();
                sb.AppendFormat($"StartTime{SnapshotFactory.kSplitter}" + header.StartRecordTime);
            }
            writer.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Rebuilds the exact StartTime line text to locate it among the file's lines.
        /// </summary>
        public void WriteEndTime(SnapshotHeader header)
        {
            string findText = $"StartTime{SnapshotFactory.kSplitter}" + header.StartRecordTime;
            // Closing the writer also closes fileStream and frees the file so ReadAllLines can
            // open it.
            writer.Close();

            var lines = System.IO.File.ReadAllLines(filePath).ToList();
            // The second insert searches again, so it lands after StopTime; for example, StartTime
            // at index 3 puts StopTime at 4 and ElapsedTime at 5. If StartTime is absent, IndexOf
            // returns -1, so the two lines go to indexes 0 and 1.
            lines.Insert(lines.IndexOf(findText) + 1, $"StopTime{SnapshotFactory.kSplitter}" + header.StopRecordTime);              
            lines.Insert(lines.IndexOf(findText) + 2, $"ElapsedTime{SnapshotFactory.kSplitter}{header.ElapsedTime}");      
       
            // OpenOrCreate does not truncate, so the rewrite starts at offset 0 over the old
            // bytes.
            fileStream = new System.IO.FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write,
                                      writeBufferSize);
            writer = new System.IO.StreamWriter(fileStream);
            writer.AutoFlush = true;

            // The writer ends up at the end of the rewritten text, so later sections append after
            // it.
            foreach(string line in lines)
                writer.WriteLine(line);
        }

        /// <summary>
        /// Writes a blank line and the [BUS_STATISTICS] marker, then one eleven-field line per
        /// statistic, formatted with the current culture.
        /// </summary>
        public void WriteCanBusStatistics(IEnumerable<SnapshotBusStatistics> statistics)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("[BUS_STATISTICS]");
            foreach (SnapshotBusStatistics stats in statistics)
            {
                sb.AppendFormat
                (
                    CultureInfo.CurrentCulture,
                    "{0}" + SnapshotFactory.kSplitter + "{1}" + SnapshotFactory.kSplitter + "{2}" + SnapshotFactory.kSplitter 
                    + "{3}" + SnapshotFactory.kSplitter + "{4}" + SnapshotFactory.kSplitter + "{5}" + SnapshotFactory.kSplitter 
                    + "{6}" + SnapshotFactory.kSplitter + "{7}" + SnapshotFactory.kSplitter + "{8}" + SnapshotFactory.kSplitter 
                    + "{9}" + SnapshotFactory.kSplitter + "{10}",
                    stats.SystemTimeTicks,
                    stats.Timestamp,
                    (uint)stats.ParameterId,
                    stats.Statistic,
                    stats.Current,
                    stats.Min,
                    stats.Max,
                    stats.Average,
                    stats.StatisticClimbing,
                    stats.StartClimbingTimestamp,
                    stats.CurrentClimbingTimestamp
                );
                sb.AppendLine();

                // Once the builder grows past the threshold, it is written out and cleared, which
                // bounds memory use for large collections.
                WriteLinesToFile(sb);
            }

            // The builder can be empty only if the last chunk was just written out; otherwise it
            // holds the marker and any unwritten lines.
            if(!string.IsNullOrEmpty(sb.ToString()))
            {
                writer.WriteLine(sb.ToString());
                writer.Flush();
            }
        }

        /// <summary>
        /// Same layout as the bus statistics section, with a ten-field line per module.
        /// </summary>
        public void WriteModules(IEnumerable<SnapshotModule> modules)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("[MODULES]");
            foreach (SnapshotModule module in modules)
            {
                sb.AppendFormat
                (
                    CultureInfo.CurrentCulture,
                        "{0}" + SnapshotFactory.kSplitter 
                        + "{1}" + SnapshotFactory.kSplitter 
                        + "{2}" + SnapshotFactory.kSplitter
                        + "{3}" + SnapshotFactory.kSplitter 
                        + "{4}" + SnapshotFactory.kSplitter 
                        + "{5}" + SnapshotFactory.kSplitter
                        + "{6}" + SnapshotFactory.kSplitter 
                        + "{7}" + SnapshotFactory.kSplitter 
                        + "{8}" + SnapshotFactory.kSplitter
                        + "{9}",
                    module.SourceAddress,
                    module.Channel,
                    module.ModuleDescription,
                    module.Manufacturer,
                    module.IndustryGroup,
                    module.SerialNumber,
                    module.ArbitraryAddressCapable,
                    module.ClaimAddressFirstTimeStamp,
                    module.ClaimAddressCurrentTimeStamp,
                    module.ClaimAddressTimestampDeltaInSeconds
                );
                sb.AppendLine();

                WriteLinesToFile(sb);
            }
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                writer.WriteLine(sb.ToString());
                writer.Flush();
            }
        }

        /// <summary>
        /// Writes one line per ModuleData entry of each module, starting with the entry key and
        /// then the module Id. Unlike the other sections, no blank line precedes this marker.
        /// </summary>
        public void WriteModuleStatistics(IEnumerable<SnapshotModule> modules)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[MODULE_STATISTICS]");
            foreach (SnapshotModule module in modules)
            {
                foreach (var data in module.ModuleData)
                {
                    var moduleData = data.Value;
                    sb.AppendFormat
                    (
                        CultureInfo.CurrentCulture,
                        "{0}" + SnapshotFactory.kSplitter + "{1}" + SnapshotFactory.kSplitter 
                            + "{2}" + SnapshotFactory.kSplitter + "{3}" + SnapshotFactory.kSplitter + "{4}",
                        data.Key,
                        module.Id,
                        moduleData.MessageTimeStampDelta,
                        moduleData.LastTimeStamp,
                        moduleData.IsCommunicating
                    );
                    sb.AppendLine();

                    WriteLinesToFile(sb);
                }
            }
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                writer.WriteLine(sb.ToString());
                writer.Flush();
            }
        }

        /// <summary>
        /// Writes and clears the builder only when it holds more than 8,388,608 characters; smaller
        /// builders are left for the caller to write.
        /// </summary>
        private void WriteLinesToFile(StringBuilder sb)
        {
            if(sb.Length <= 8388608)
                return;


            writer.WriteLine(sb.ToString());
            writer.Flush();
            sb.Clear();
        }

        /// <summary>
        /// Disposing the writer also closes the underlying fileStream; with disposing false,
        /// nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Disposes the writer and skips finalization for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
