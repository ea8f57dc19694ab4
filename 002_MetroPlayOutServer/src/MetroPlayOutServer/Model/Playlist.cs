/*
 * Builds a line's playlist for one day from the remote server's XML, linking each listed id to the
 * shared Movie from MoviesCollection, and can store that XML in MovieDb. CheckMoviesAnSaveToAirx
 * then makes sure those movies are described and queued, and writes the day's air file with the
 * stored alarm and live events first and the blocks ordered by their real start time.
 */
using MetroPlayOutServer.ExternalEvents.Model;
using MetroPlayOutServer.Properties;
using MetroPlayOutServer.Tools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MetroPlayOutServer.Model
{
    /// <summary>
    /// A line's playlist for one broadcast day, which runs from date + AutoLoadTime to the same
    /// time the next day; a block time before AutoLoadTime belongs to the next calendar day.
    /// </summary>
    public class Playlist
    {
        private Playlist(MoviesCollection movies, DateTime date, int metroId)
        {
            Movies = movies;
            // Only the calendar day is kept, so DayStart and StartOf always add to midnight.
            Date = date.Date;
            MetroId = metroId;
        }

        public MoviesCollection Movies { get; }
        public DateTime Date { get; }
        public int MetroId { get; }
        public string Token { get; private set; } = "";
        public List<PlaylistBlock> Blocks { get; } = new List<PlaylistBlock>();

        private DateTime DayStart => Date + Settings.Default.AutoLoadTime;

        /// <summary>
        /// E.g. with AutoLoadTime 05:00, a block at 06:00 starts at 06:00 on Date, but one at 03:00
        /// starts at 03:00 the next day.
        /// </summary>
        private DateTime StartOf(PlaylistBlock block) => Date + block.Time + (block.Time < Settings.Default.AutoLoadTime ? TimeSpan.FromDays(1) : TimeSpan.Zero);

        /// <summary>
        /// Parses &lt;blocks token="T"&gt;&lt;block time="06:00:00"&gt;&lt;movie id="ad1"/&gt;...; any other
        /// root throws. With save, the XML is stored as the line's copy for the date.
        /// </summary>
        public static Playlist LoadFromRemoteXml(MoviesCollection movies, string xml, DateTime date, int metroId, bool save = false)
        {
            var root = XDocument.Parse(xml).Root;
            if (root.Name != "blocks")
                throw new InvalidDataException($"Invalid playlist for metro{metroId} {date:yyyy-MM-dd}: root '{root.Name}' instead of 'blocks'");

            // A missing token attribute gives an empty token, which is later passed along with the
            // queued downloads.
            var playlist = new Playlist(movies, date, metroId) { Token = (string)root.Attribute("token") ?? "" };
            foreach (var blockElem in root.Elements("block"))
            {
                // A block without a time attribute makes TimeSpan.Parse throw, and a movie without
                // an id makes GetOrAdd throw, so the XML is stored only when it parsed fully.
                var block = new PlaylistBlock { Time = TimeSpan.Parse((string)blockElem.Attribute("time"), CultureInfo.InvariantCulture) };
                block.Movies.AddRange(blockElem.Elements("movie").Select(m => movies.GetOrAdd((string)m.Attribute("id"))));
                playlist.Blocks.Add(block);
            }

            if (save)
            {
                using (var mdb = new MovieDb())
                {
                    mdb.InsertOrUpdate(new PlayListDbPresenter
                    {
                        Key = $"metro{metroId}_{playlist.Date:yyyy-MM-dd}",
                        MetroId = metroId,
                        UtcDate = playlist.Date.ToUniversalTime(),
                        Xml = xml
                    });
                }
            }
            return playlist;
        }

        /// <summary>
        /// Describes the movies never described, queues those not ready for download, then writes
        /// DataDir/Air&lt;N&gt;_&lt;yyyyMMdd&gt;.airx: the alarm and live events of the day, then the
        /// blocks that start from the cursor those leave. Failures are logged.
        /// </summary>
        public void CheckMoviesAnSaveToAirx()
        {
            try
            {
                // GetOrAdd hands out one object per id, so a movie repeated in several blocks is
                // handled once.
                foreach (var movie in Blocks.SelectMany(b => b.Movies).Distinct())
                {
                    if (string.IsNullOrWhiteSpace(movie.Checksum))
                    {
                        // A failed description is logged and the loop goes on, so one bad id does
                        // not stop the air file.
                        try
                        {
                            movie.GetInfo();
                        }
                        catch (Exception e)
                        {
                            Logger.Error($"GetAdFile({movie.Id}) failed", e);
                        }
                    }
                    movie.LastAccess = DateTime.Now;
                    Movies.Save(movie);
                    if (!movie.IsReady)
                        Movies.QueueDownload(movie, Token);
                }

                Alarm alarm;
                Live live;
                using (var mdb = new MovieDb())
                {
                    alarm = mdb.QueryAlarm(MetroId, Date);
                    live = mdb.QueryLive(MetroId, Date);
                }
                alarm.SaveTask();

                var fileName = Path.Combine(Settings.Default.DataDir, $"Air{MetroId}_{Date:yyyyMMdd}.airx");
                using (var xmlWr = XmlWriter.Create(fileName, new XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true }))
                {
                    xmlWr.WriteStartElement("playlist");
                    // The events are placed within the broadcast day from DayStart to the same
                    // time a day later, and the returned cursor decides which blocks follow: only
                    // those starting at or after it are written, in start order.
                    var cursor = xmlWr.WriteExternalEvent(alarm, live, DayStart, DayStart.AddDays(1));
                    foreach (var block in Blocks.OrderBy(StartOf).Where(b => StartOf(b) >= cursor))
                        xmlWr.WriteBlock(block, TimeSpan.MinValue);
                    xmlWr.WriteEndElement();
                }
                Logger.Info($"Airx saved: {fileName}");
            }
            catch (Exception e)
            {
                Logger.Error($"Airx for metro{MetroId} {Date:yyyy-MM-dd} failed", e);
            }
        }
    }
}
