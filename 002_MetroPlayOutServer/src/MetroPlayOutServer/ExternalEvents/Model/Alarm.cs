using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using MetroPlayOutServer.Properties;
using MetroPlayOutServer.Tools;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace MetroPlayOutServer.ExternalEvents.Model
{
    /// <summary>
    /// Holds one alarm text message for a line, stored in a SQLite table keyed by line and written
    /// out by ToString in a JSON-like form. IsValid checks the message id, duration, text and
    /// checksum. SaveTask writes the text to a per-line file that the playlist writer later loads
    /// into the alarm title. AlarmMessage maps the same fields to JSON keys, with the duration in
    /// whole seconds.
    /// </summary>
    public class Alarm
    {
        /// <summary>Date-Time format for MetroPlayOutServer.</summary>
        internal const string dtF = "yyyy-MM-dd HH\\:mm\\:ss\\.ff";
        /// <summary>Time-Span format for MetroPlayOutServer.</summary>
        internal const string tsF = "dd\\.hh\\:mm\\:ss\\.ff";

        public string Type { get; set; } = "line";
        public int MessageId { get; set; } = -1;
        public string Text { get; set; } = string.Empty;
        public string Checksum { get; set; } = string.Empty;
        public TimeSpan Duration { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// Stored in UTC under the column name StartTime; StartTime and EndTime convert it to local
        /// time for display and scheduling.
        /// </summary>
        [Column("StartTime")] public DateTime UtcStartTime { get; set; } = DateTime.UtcNow;
        [Unique, PrimaryKey] public int LineId { get; set; }
        [Ignore]
        public DateTime StartTime => UtcStartTime.ToLocalTime();
        [Ignore]
        public DateTime EndTime => StartTime + Duration;
        [Ignore]
        public string TimeInfo => $@"Alarm from {StartTime.ToString(dtF)} to {EndTime.ToString(dtF)}, duration {Duration.ToString(tsF)}";
        /// <summary>
        /// For example, LineId 3 gives "&lt;AlarmTitleName&gt;_M3.txt" inside DataDir.
        /// </summary>
        [Ignore]
        public string FileName => Path.Combine(Settings.Default.DataDir,
            $"{Settings.Default.AlarmTitleName}_M{LineId}.txt"
        );

        public static string MessageNameStr { get; } = "message";
        public static string MessageIdStr { get; } = "id";
        public static string TextStr { get; } = "text";
        public static string CheckSumStr { get; } = "crc";
        public static string DurationStr { get; } = "ttl";

        public Alarm() { }

        /// <summary>
        /// Builds the text by hand, without Text. For example, LineId 2, MessageId 7 and a 30 s
        /// duration give {"selector":{"type":"line", "value":2}, "message":{"id":7, "ttl":30,
        /// "StartTime":"…"}}. ttl and StartTime are left out when Duration is zero, and Checksum is
        /// left out when it is blank.
        /// </summary>
        public override string ToString()
        {
            var s = new StringBuilder();
            s.Append("{");
            s.Append("\"selector\":{");
            s.Append("\"type\":\"" + Type + "\", ");
            s.Append($"\"{Selector.ValueStr}\":{LineId}");
            s.Append("}, ");
            s.Append("\"message\":{");
            s.Append($"\"{MessageIdStr}\":{MessageId}");
            if (Duration != TimeSpan.Zero)
            {
                // InvariantCulture keeps a dot as the decimal separator, so 1.5 s prints as 1.5 in
                // every locale.
                s.Append($", \"{DurationStr}\":{Duration.TotalSeconds.ToString(CultureInfo.InvariantCulture)}");
                s.Append($", \"{nameof(StartTime)}\":\"{StartTime}\"");
            }
            if (!string.IsNullOrWhiteSpace(Checksum))
                s.Append(", \"Checksum\":\"" + Checksum + "\"");
            s.Append("}");
            s.Append("}");

            return s.ToString();
        }

        internal bool IsValid()
        {
            // All four must hold: a positive id, a positive duration, non-blank text, and a
            // checksum that CheckAlarmHash accepts for this id and text.
            return MessageId > 0 && Duration > TimeSpan.Zero && !string.IsNullOrWhiteSpace(Text) &&
                   CheckSum.CheckAlarmHash(MessageId, Text, Checksum);
        }

        internal void SaveTask()
        {
            // Unlike IsValid, this guard does not check the checksum, so a file can be written for
            // an alarm that IsValid rejects.
            if (MessageId <= 0 || Duration == TimeSpan.Zero || string.IsNullOrWhiteSpace(Text))
                return;

            Exception ex = null;
            // Tries up to 10 times, 10 ms apart. FileMode.Create truncates any earlier text, and
            // FileShare.Read lets readers open the file while it is written.
            for (var i = 0; i < 10; i++)
            {
                try
                {
                    using (var fileStream = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                        using (var sw = new StreamWriter(fileStream, Encoding.UTF8))
                            sw.Write(Text);

                    // Clears an earlier attempt's failure, so a later success logs nothing.
                    ex = null;
                }
                catch (Exception e)
                {
                    ex = e;
                    Thread.Sleep(10);
                    continue;
                }

                break;
            }
            if (ex != null)
                Logger.Error(@"Can't save task for Alarm", ex);
        }
    }

    internal class AlarmMessage
    {
        public const string NameStr = "message";
        public const string IdStr = "id";
        public const string TextStr = "text";
        public const string CheckSumStr = "crc";
        public const string DurationStr = "ttl";

        [JsonProperty(IdStr)] public int MessageId { get; set; } = -1;
        [JsonProperty(TextStr)] public string Text { get; set; } = string.Empty;
        [JsonProperty(CheckSumStr)] public string Checksum { get; set; } = string.Empty;
        /// <summary>
        /// Keeps -1 when the JSON omits "ttl".
        /// </summary>
        [JsonProperty(DurationStr)] public int DurationSec { get; set; } = -1;

        public AlarmMessage() { }
    }
}
