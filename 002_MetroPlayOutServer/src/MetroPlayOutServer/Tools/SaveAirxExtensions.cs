/*
 * XmlWriter extensions that emit playlist command elements: waits, movies, live-input switches and
 * alarm title load, on and abort. WriteBlock writes a timed wait, the block's movies and a switch
 * back to live 1. WriteExternalEvent clamps an alarm and a live event to the playlist window and
 * writes start and stop sequences for each in turn. It passes a cursor time through the Start and
 * Stop helpers, each of which advances it by PreloadSec, and returns the cursor to the caller.
 * Long events get filler waits every GuardInterval.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using MetroPlayOutServer.ExternalEvents.Model;
using MetroPlayOutServer.Model;
using MetroPlayOutServer.Properties;

namespace MetroPlayOutServer.Tools
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal static class SaveAirxExtensions
    {
        private const string strWaitNode = "wait";
        private const string strStartAttr = "start";
        /// <summary>
        /// Used as the value of the "start" attribute; only with this value does WriteWaitCommand
        /// add the time and preload attributes.
        /// </summary>
        internal const string strWaitTimeAttr = "time active";
        internal const string strWaitFollowAttr = "follow";
        private const string strTimeAttr = "time";
        private const string strPreloadAttr = "preload";
        private const string strTitleOnNode = "titleon";
        private const string strTitleOffNode = "titleoff";
        private const string strTitleLoadNode = "titleload";
        private const string strTitleAbortNode = "titleabort";
        private const string strTargetAttr = "target";
        private const string strLiveNode = "live";
        private const string strValueAttr = "value";
        private const string strChannelAttr = "channel";
        private const string strTitleAttr = "title";
        private const string strMovieNode = "movie";
        private const string strFileAttr = "file";

        /// <summary>Date-Time format for MetroPlayOutServer.</summary>
        internal const string dtF = "yyyy-MM-dd HH\\:mm\\:ss\\.ff";
        /// <summary>Time-Span format for MetroPlayOutServer.</summary>
        internal const string tsF = "dd\\.hh\\:mm\\:ss\\.ff";

        internal static void WriteTitleOnCommand(this XmlWriter xmlWr, string title)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                xmlWr.WriteStartElement(strTitleOnNode);
                xmlWr.WriteAttributeString(strTargetAttr, title);
                xmlWr.WriteEndElement();
            }
        }

        internal static void WriteTitleOffCommand(this XmlWriter xmlWr, string title)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                xmlWr.WriteStartElement(strTitleOffNode);
                xmlWr.WriteAttributeString(strTargetAttr, title);
                xmlWr.WriteEndElement();
            }
        }

        internal static void WriteTitleAbortCommand(this XmlWriter xmlWr, string title)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                xmlWr.WriteStartElement(strTitleAbortNode);
                xmlWr.WriteAttributeString(strTargetAttr, title);
                xmlWr.WriteEndElement();
            }
        }

        /// <summary>
        /// Skipped when the file path is blank, whatever the title is.
        /// </summary>
        internal static void WriteTitleLoadCommand(this XmlWriter xmlWr, string title, string task)
        {
            if (!string.IsNullOrWhiteSpace(task))
            {
                xmlWr.WriteStartElement(strTitleLoadNode);
                xmlWr.WriteAttributeString(strTargetAttr, title);
                xmlWr.WriteAttributeString(strValueAttr, task);
                xmlWr.WriteEndElement();
            }
        }

        internal static void WriteLiveCommand(this XmlWriter xmlWr, int channel = 1)
        {
            xmlWr.WriteStartElement(strLiveNode);
            xmlWr.WriteAttributeString(strChannelAttr, channel.ToString());
            // Always a one-second live command, written as "00:00:01.00".
            xmlWr.WriteAttributeString(strTimeAttr, TimeSpan.FromSeconds(1).ToString("hh\\:mm\\:ss\\.ff"));
            xmlWr.WriteEndElement();
        }

        /// <summary>
        /// TimeSpan.MinValue serves as "no override", so block.Time is used instead.
        /// </summary>
        internal static void WriteBlock(this XmlWriter xmlWr, PlaylistBlock block, TimeSpan overrideTime)
        {
            if (block == null)
                return;

            xmlWr.WriteWaitCommand(strWaitTimeAttr, null, overrideTime != TimeSpan.MinValue ? overrideTime : block.Time);

            foreach (var m in block.Movies)
                xmlWr.WriteMovie(m);
            xmlWr.WriteLiveCommand(1);
        }

        /// <summary>
        /// The "hh" format drops days and wraps at 24 h, so 1.02:03:04.5 is written as
        /// "02:03:04.50". The preload attribute is PreloadSec in whole seconds, which is 5.
        /// </summary>
        internal static void WriteWaitCommand(this XmlWriter xmlWr, string waitAttr, string titleCommentAttr, TimeSpan time)
        {
            xmlWr.WriteStartElement(strWaitNode);
            if (!string.IsNullOrWhiteSpace(waitAttr))
            {
                xmlWr.WriteAttributeString(strStartAttr, waitAttr);
                if (time != TimeSpan.MinValue && waitAttr == strWaitTimeAttr)
                {
                    xmlWr.WriteAttributeString(strTimeAttr, time.ToString("hh\\:mm\\:ss\\.ff"));
                    xmlWr.WriteAttributeString(strPreloadAttr, ((int)PreloadSec.TotalSeconds).ToString());
                }
            }
            if (!string.IsNullOrWhiteSpace(titleCommentAttr))
                xmlWr.WriteAttributeString(strTitleAttr, titleCommentAttr);
            xmlWr.WriteEndElement();
        }

        /// <summary>
        /// Every Start and Stop helper returns its time plus this, so two consecutive commands are
        /// spaced at least 5 s apart.
        /// </summary>
        public static TimeSpan PreloadSec { get; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Spacing of the filler waits that WriteEmptyBlocks writes inside long events.
        /// </summary>
        public static TimeSpan GuardInterval { get; } = TimeSpan.FromHours(3);

        internal static DateTime Max(DateTime v1, DateTime v2)
        {
            return v1 > v2 ? v1 : v2;
        }

        internal static DateTime Min(DateTime v1, DateTime v2)
        {
            return v1 < v2 ? v1 : v2;
        }

        internal static DateTime WriteExternalEvent(this XmlWriter xmlWr, Alarm alarm, Live live, DateTime playlistStartDateTime, DateTime playlistStopDateTime)
        {
            // Returns without writing anything when neither event is usable. An alarm is unusable
            // when it is invalid or ended more than PreloadSec before the playlist start. A live
            // event is unusable when it is invalid, or when it has a non-zero duration and has
            // ended; an open-ended live event never counts as ended.
            if ((!alarm.IsValid() || alarm.EndTime + PreloadSec < playlistStartDateTime) && (!live.IsValid() || live.Duration > TimeSpan.Zero && live.EndTime + PreloadSec < playlistStartDateTime))
                return playlistStartDateTime;

            // These assignments change the caller's Alarm and Live objects.
            if (!alarm.IsValid())
                alarm.Duration = TimeSpan.Zero;

            if (!live.IsValid())
                live.Duration = TimeSpan.Zero;
            else if (live.Duration == TimeSpan.Zero)
                live.Duration = playlistStopDateTime - live.StartTime;

            var alarmStart = Max(playlistStartDateTime, alarm.StartTime);
            var alarmEnd = Min(alarm.EndTime, playlistStopDateTime);
            var liveStart = Max(playlistStartDateTime, live.StartTime);
            var liveEnd = Min(live.EndTime, playlistStopDateTime);

            // Worked example with a 10:00–14:00 playlist, an alarm from 10:30 lasting 30 min and a
            // live event from 10:00 with zero duration. The live duration becomes 4 h and the
            // cursor starts at 10:30. The alarm then starts at 10:30 and stops at 11:00, leaving
            // the cursor at 11:00:05. The live event starts at 11:00:05 and stops at 14:00, and
            // 14:00:05 is returned.
            var cursor = Max(alarmStart, liveStart);

            if (alarm.IsValid() && alarmEnd >= playlistStartDateTime && cursor < alarmEnd)
            {
                cursor = xmlWr.WriteAlarmStart(alarm, cursor);
                cursor = xmlWr.WriteAlarmStop(alarm, cursor, alarmEnd);
            }

            // The live event starts only after the alarm's stop, because the cursor already points
            // past it.
            if (live.IsValid() && cursor < liveEnd)
            {
                cursor = xmlWr.WriteLiveStart(live, cursor);
                cursor = xmlWr.WriteLiveStop(live, cursor, liveEnd);
            }

            return cursor;
        }

        private static DateTime WriteAlarmStop(this XmlWriter xmlWr, Alarm alarm, DateTime currTime, DateTime stopTime)
        {
            // Filler starts one GuardInterval after currTime, so events shorter than 3 h get no
            // filler.
            xmlWr.WriteEmptyBlocks(currTime + GuardInterval, stopTime);
            xmlWr.WriteWaitCommand(strWaitTimeAttr, "Stop " + alarm.TimeInfo, stopTime.TimeOfDay);
            // Removes the alarm title and returns the output to live 1.
            xmlWr.WriteTitleAbortCommand(Settings.Default.AlarmTitleName);
            xmlWr.WriteLiveCommand();
            return stopTime + PreloadSec;
        }

        private static DateTime WriteLiveStop(this XmlWriter xmlWr, Live live, DateTime currTime, DateTime stopTime)
        {
            xmlWr.WriteEmptyBlocks(currTime + GuardInterval, stopTime, live.InputLine);
            xmlWr.WriteWaitCommand(strWaitTimeAttr, "Stop " + live.TimeInfo, stopTime.TimeOfDay);
            xmlWr.WriteLiveCommand();
            return stopTime + PreloadSec;
        }

        private static DateTime WriteAlarmStart(this XmlWriter xmlWr, Alarm alarm, DateTime startTime)
        {
            xmlWr.WriteWaitCommand(strWaitTimeAttr, "Start " + alarm.TimeInfo, startTime.TimeOfDay);
            xmlWr.WriteLiveCommand();
            // Loads the text file written by Alarm.SaveTask into the alarm title before showing
            // it.
            xmlWr.WriteTitleLoadCommand(Settings.Default.AlarmTitleName, alarm.FileName);
            xmlWr.WriteTitleOnCommand(Settings.Default.AlarmTitleName);
            return startTime + PreloadSec;
        }

        private static DateTime WriteLiveStart(this XmlWriter xmlWr, Live live, DateTime startTime)
        {
            xmlWr.WriteWaitCommand(strWaitTimeAttr, "Start " + live.TimeInfo, startTime.TimeOfDay);
            xmlWr.WriteLiveCommand(live.InputLine);

            return startTime + PreloadSec;
        }

        /// <summary>
        /// Example: a 13:00 start and 17:00 stop give a wait at 13:00 followed by a live switch,
        /// then a wait at 16:00 with no switch, because 19:00 is not before 17:00. The last wait is
        /// left without a switch because the caller writes the stop wait right after it.
        /// </summary>
        internal static void WriteEmptyBlocks(this XmlWriter xmlWr, DateTime startTime, DateTime stopTime, int liveLine = 1)
        {
            for (var t = startTime; t < stopTime; t += GuardInterval)
            {
                // Only the time of day is written, so filler beyond midnight carries no date.
                xmlWr.WriteWaitCommand(strWaitTimeAttr, null, t.TimeOfDay);
                if (t + GuardInterval < stopTime)
                    xmlWr.WriteLiveCommand(liveLine);
            }
        }

        internal static void WriteMovie(this XmlWriter xmlWr, Movie movie)
        {
            xmlWr.WriteStartElement(strMovieNode);
            xmlWr.WriteAttributeString(strFileAttr, movie.LocalPath);
            xmlWr.WriteEndElement();
        }
    }
}
