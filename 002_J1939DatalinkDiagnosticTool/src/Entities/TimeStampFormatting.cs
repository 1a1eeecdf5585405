/*
 * Turns elapsed times into display strings. Message time stamps in milliseconds become mm:ss.fff,
 * with hours shown only when nonzero. Elapsed durations become hh:mm:ss through TimeSpan.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Entities
{
    public class TimeStampFormatting
    {
        public static string FormatMessageTimeStamp(ulong messageTimeStampInMs)
        {
            //1000ms is a second.
            //3,600,000ms is an hour.
            //60,000ms is a minute.

            ushort hours = (ushort)(messageTimeStampInMs / 3600000);
            // Modulo 60 keeps minutes in 0-59 because whole hours are shown separately. For
            // example, 3,725,042 ms gives 1 h, 2 min, 5 s and 42 ms, which formats as
            // 01:02:05.042.
            ushort minutes = (ushort)((messageTimeStampInMs / 60000) % 60);
            ushort seconds = (ushort)((messageTimeStampInMs / 1000) % 60);
            ushort milliseconds = (ushort)(messageTimeStampInMs % 1000);

            string hoursStr = string.Format("{0:G}", hours);
            string minutesStr = string.Format("{0:G}", minutes);
            string secondsStr = string.Format("{0:G}", seconds);
            string millisecondsStr = string.Format("{0:G}", milliseconds);

            string timestamp = minutesStr.PadLeft(2, '0') + ":" +
                               secondsStr.PadLeft(2, '0') + "." +
                               millisecondsStr.PadLeft(3, '0');
            // Hours are prefixed only when nonzero, so 65,007 ms formats as 01:05.007.
            if (hours != 0)
            {
                timestamp = hoursStr.PadLeft(2, '0') + ":" + timestamp;
            }

            return timestamp;
        }

        public static string FormatTimeStamp(double elapsedTimeInSeconds, bool fromSeconds = false)
        {
            TimeSpan start;

            if (fromSeconds)
            {
                start = TimeSpan.FromSeconds(elapsedTimeInSeconds);
            }
            else //From milliseconds.
            {
                // The value is read as milliseconds unless fromSeconds is true.
                start = TimeSpan.FromMilliseconds(elapsedTimeInSeconds);
            }

            // The hh format shows only the hours component, so any whole days in the span are
            // dropped.
            return start.ToString(@"hh\:mm\:ss");
        }
    }
}
