/*
 * Models a live-input switch for a line. JLiveStream is the JSON shape
 * {"selector":{type,value},"stream":{input,ttl}}, and Live flattens it into the properties the
 * SQLite table stores, since the nested object itself is ignored there. Getters tolerate missing
 * parts and return defaults, while setters write through and require JLiveStream and its Selector
 * and Stream to be non-null. IsValid accepts a zero duration, which WriteExternalEvent extends to
 * the playlist stop.
 */
using System;
using System.Text;
using MetroPlayOutServer.Properties;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace MetroPlayOutServer.ExternalEvents.Model
{
    public class JLiveStream
    {
        [JsonProperty(Selector.NameStr)] public Selector Selector { get; set; } = new Selector();
        [JsonProperty(LiveStream.NameStr)] public LiveStream Stream { get; set; } = new LiveStream();

        public JLiveStream() { }
    }

    public class Live
    {
        /// <summary>Date-Time format for MetroPlayOutServer.</summary>
        internal const string dtF = "yyyy-MM-dd HH\\:mm\\:ss\\.ff";
        /// <summary>Time-Span format for MetroPlayOutServer.</summary>
        internal const string tsF = "dd\\.hh\\:mm\\:ss\\.ff";

        [Ignore] public JLiveStream JLiveStream { get; set; } = new JLiveStream();
        public int Version { get; set; } = 1;
        /// <summary>
        /// UTC start under column StartTime; StartTime converts it to local time.
        /// </summary>
        [Column("StartTime")] public DateTime UtcStartTime { get; set; } = DateTime.UtcNow;

        public Live() { }

        public Live(JLiveStream jLiveStream)
        {
            JLiveStream = jLiveStream;

        }

        public string Type
        {
            get => JLiveStream?.Selector?.Type;
            set => JLiveStream.Selector.Type = value;
        }

        [Unique, PrimaryKey] // It's a table key
        public int LineId
        {
            // A missing selector reads as -1, which IsValid rejects.
            get => JLiveStream?.Selector?.Value ?? -1;
            set => JLiveStream.Selector.Value = value;
        }

        public int InputLine
        {
            get => JLiveStream?.Stream?.InputLine ?? 0;
            set => JLiveStream.Stream.InputLine = value;
        }

        public TimeSpan Duration
        {
            // The LiveStream default of -1 reads as minus one second, so a stream without "ttl"
            // fails IsValid's non-negative duration check.
            get => TimeSpan.FromSeconds(JLiveStream?.Stream?.DurationSec ?? 0);
            // The cast drops fractions: 90.7 s is stored as 90.
            set => JLiveStream.Stream.DurationSec = (int) value.TotalSeconds;
        }

        [Ignore]
        public DateTime StartTime => UtcStartTime.ToLocalTime();
        [Ignore]
        public DateTime EndTime => StartTime + Duration;
        [Ignore]
        public string TimeInfo => $@"Live from {StartTime.ToString(dtF)} to {EndTime.ToString(dtF)}, duration {Duration.ToString(tsF)}";

        /// <summary>
        /// Writes input, ttl and the local StartTime in every case, unlike Alarm.ToString, which
        /// drops them for a zero duration.
        /// </summary>
        public override string ToString()
        {
            var s = new StringBuilder();
            s.Append("{");
            s.Append("\"selector\":{");
            s.Append("\"type\":\"" + Type + "\", ");
            s.Append($"\"{Selector.ValueStr}\":{LineId}");
            s.Append("}, ");
            s.Append("\"stream\":{");
            s.Append($"\"{LiveStream.InputStr}\":{InputLine}");
            s.Append($", \"{LiveStream.DurationStr}\":{Duration.TotalSeconds}");
            s.Append($", \"{nameof(StartTime)}\":\"{StartTime}\"");
            s.Append("}");
            s.Append("}");

            return s.ToString();
        }

        internal bool IsValid()
        {
            // A zero Duration passes here; WriteExternalEvent treats it as lasting until the
            // playlist stop.
            return Type == "line" && LineId > 0 && InputLine >= 1 && Duration >= TimeSpan.Zero;
        }
    }

    public class LiveStream
    {
        public const string NameStr = "stream";
        public const string InputStr = "input";
        public const string DurationStr = "ttl";

        [JsonProperty(InputStr)] public int InputLine { get; set; }
        /// <summary>
        /// Stays -1 when JSON omits "ttl".
        /// </summary>
        [JsonProperty(DurationStr)] public int DurationSec { get; set; } = -1;

        public LiveStream() { }
    }

    public class Selector
    {
        public const string NameStr = "selector";
        public const string TypeStr = "type";
        public const string ValueStr = "value";

        [JsonProperty(TypeStr)] public string Type { get; set; } = string.Empty;
        /// <summary>
        /// Line number of the selector; -1 when absent.
        /// </summary>
        [JsonProperty(ValueStr)] public int Value { get; set; } = -1;

        public Selector() { }
    }
}
