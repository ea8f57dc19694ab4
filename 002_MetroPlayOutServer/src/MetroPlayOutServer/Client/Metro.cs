/*
 * Drives playlist loading for one line, identified by Id, and answers that line's alarm,
 * live-stream, statistics and reload events. Start arms a daily Timer that calls StartSchedule,
 * which runs Schedule for a day and the next. Schedule fetches the playlist remotely and, on
 * failure, falls back to the stored database copy and retries through ReSchedule. Alarm and
 * live-stream handlers ignore requests for other lines, write the record to MovieDb on a
 * background task, and then RewritePlayList rebuilds the two current days from the database.
 * Schedule locks on the instance so its runs do not overlap.
 */
using MetroPlayOutServer.ExternalEvents.Model;
using MetroPlayOutServer.Mail;
using MetroPlayOutServer.Model;
using MetroPlayOutServer.Server;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Alarm = MetroPlayOutServer.ExternalEvents.Model.Alarm;
using Live = MetroPlayOutServer.ExternalEvents.Model.Live;
using JLiveStream = MetroPlayOutServer.ExternalEvents.Model.JLiveStream;
using MetroPlayOutServer.Properties;
using System.Threading;


namespace MetroPlayOutServer.Client
{

    public class Metro
    {
        public Metro(int id, MoviesCollection movies)
        {
            Id = id;
            Movies = movies;
        }

        /// <summary>
        /// Daily schedule timer; Start disposes the previous one before creating another, and Stop
        /// disposes it.
        /// </summary>
        private Timer Timer {get;set;}

        public int Id { get; }

        public MoviesCollection Movies { get; private set; }

        /// <summary>
        /// When sheduleAtStart is true, the current broadcast day and the next are loaded at once
        /// on a background task, independent of the timer. The first due time is the next
        /// occurrence of Settings.Default.ScheduleTime: with ScheduleTime 03:00 and now 10:00,
        /// startAt becomes one day plus 03:00, the due time is 17 hours, and afterwards the timer
        /// fires every 24 hours.
        /// </summary>
        public void Start(bool sheduleAtStart)
        {
            if (sheduleAtStart)
            {
                Task.Run(() => StartSchedule(true));
            }

            DateTime dateTimeNow = DateTime.Now;
            TimeSpan startAt = Settings.Default.ScheduleTime;
            // At exactly ScheduleTime the run is pushed to tomorrow instead of firing immediately
            // with a zero due time.
            if (dateTimeNow.TimeOfDay >= startAt)
            {
                startAt += TimeSpan.FromDays(1);
            }

            // Disposing the old timer keeps a repeated Start from leaving two timers firing.
            Timer?.Dispose(); 
            // Timer runs pass false, so StartSchedule takes today's calendar date, not the
            // broadcast day, and loads it and tomorrow.
            Timer = new Timer(
                (state) => StartSchedule(false),
                this,
                startAt - dateTimeNow.TimeOfDay,
                TimeSpan.FromDays(1));
        }

        /// <summary>
        /// Reloads the current broadcast day and the next on a background task, as Start(true)
        /// does, without touching the timer.
        /// </summary>
        public void ReSchedule()
        {
            Task.Run(() => StartSchedule(true));
        }
        /// <summary>
        /// Builds a playlist from a stored record, or from an empty blocks document when plDb is
        /// null so the day still gets a playlist, and saves it through CheckMoviesAnSaveToAirx.
        /// Parse errors are logged and give false; true means a playlist was built.
        /// </summary>
        private bool PlayListLoadAndSaveToAirx(DateTime date, PlayListDbPresenter plDb)
        {
            Playlist playlist = null;
            try
            {
                if (plDb is null)
                {
                    playlist = Playlist.LoadFromRemoteXml(Movies, "<blocks></blocks>", date, Id);
                }
                else
                {
                    // The record's own UTC date, converted to local time, and its MetroId are used
                    // here, not the requested date and Id.
                    playlist = Playlist.LoadFromRemoteXml(Movies, plDb.Xml, plDb.UtcDate.ToLocalTime(), plDb.MetroId);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                // Also runs after a logged parse error, but playlist is then null and nothing is
                // saved.
                playlist?.CheckMoviesAnSaveToAirx();
            }
            return playlist != null;
        }

        /// <summary>
        /// Drops the time of day so the lookup is by calendar date. Errors from the query or the
        /// save are logged by message only and give false.
        /// </summary>
        private bool LoadPlayListFromDb(DateTime date)
        {
            try
            {
                date = date.Date;
                PlayListDbPresenter plDb;
                using (MovieDb mdb = new MovieDb())
                {
                    plDb = mdb.QueryPlayList(Id, date);
                }
                return PlayListLoadAndSaveToAirx(date, plDb);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Reloads the current broadcast day and the next from the database. Before AutoLoadTime
        /// the broadcast day is still yesterday: with AutoLoadTime 05:00, at 02:00 on the 10th it
        /// reloads the 9th and 10th, and at 06:00 it reloads the 10th and 11th.
        /// </summary>
        private void RewritePlayList()
        {
            DateTime dateTimeNow = DateTime.Now;
            DateTime date = dateTimeNow < dateTimeNow.Date + Settings.Default.AutoLoadTime ? dateTimeNow.Date.AddDays(-1) : dateTimeNow.Date;
            Logger.Debug($"{nameof(RewritePlayList)} for date {date}");
            LoadPlayListFromDb( date);
            LoadPlayListFromDb(date.AddDays(1));

        }

        #region GOiCHS

        /// <summary>
        /// A null alarm, another type or another line returns without touching e. A valid alarm is
        /// stored and the playlist rebuilt on a background task; the OK reply is set straight away
        /// and does not wait for either.
        /// </summary>
        public void OnGOiCHSSetAlarm(object sender, MetroServer.AlarmEventArgs e)
        {
            if (e.Alarm is null) return;
            if (e.Alarm.Type != "line") return;
            if (e.Alarm.LineId != this.Id) return;
            Logger.Debug($"GOiCHS set_alarm {e.Alarm}");
            
            // A failing IsValid is reported to the caller as a CRC mismatch with status 400.
            if (!e.Alarm.IsValid())
            {
                Logger.Error($"GOiCHS set_alarm error: Wrong CRC");
                e.HttpStatusCode = HttpStatusCode.BadRequest;
                e.Result = "{\"state\":\"Wrong CRC\"}";
                return;
            }
            Task.Run(() =>
            {
                using (MovieDb mdb = new MovieDb())
                {
                    mdb.InsertOrUpdate(e.Alarm);
                }
                // Переписать плейлист
                RewritePlayList();
            });
            e.Result = "{\"state\":\"OK\"}";
            e.HttpStatusCode = HttpStatusCode.OK;
        }

        /// <summary>
        /// Ends a stored alarm early by setting its Duration to the time elapsed since StartTime:
        /// started 10:00 and cleared 10:20 gives 20 minutes. An unknown message id, or an alarm
        /// whose EndTime has already passed, gets status 400 and nothing is changed.
        /// </summary>
        public void OnGOiCHSClearAlarm(object sender, MetroServer.AlarmEventArgs e)
        {
            if (e.Alarm is null) return;
            if (e.Alarm.Type != "line") return;
            if (e.Alarm.LineId != this.Id) return;
            Logger.Info($"GOiCHS alarm_clear {e.Alarm.Type}:{e.Alarm.LineId} id:{e.Alarm.MessageId}");
            Alarm alarm;
            using (MovieDb mdb = new MovieDb())
            {
                alarm = mdb.QueryAlarm(Id, e.Alarm.MessageId);
                var DateTimeNow = DateTime.Now;
                if (alarm is null || alarm.EndTime < DateTimeNow)
                {
                    e.HttpStatusCode = HttpStatusCode.BadRequest;
                    e.Result = $"{{\"state\":\"Message with id:{e.Alarm.MessageId} not present\"}}";
                    Logger.Error($"{nameof(OnGOiCHSClearAlarm)} {e.Result}");
                    return;
                }
                // A clear before StartTime is only logged; the duration set below is then zero or
                // negative.
                if (DateTimeNow <= alarm.StartTime)
                {
                    Logger.Error($"{nameof(OnGOiCHSClearAlarm)} problem: alarm start time({alarm.StartTime}) less then now({DateTimeNow})");
                }
                Logger.Debug($"GOiCHS alarm found:{alarm}, duration changed to:{ DateTimeNow - alarm.StartTime}");
                alarm.Duration = DateTimeNow - alarm.StartTime;
            }


            // The shortened alarm is saved and the playlist rebuilt in the background, after the
            // reply is already set.
            Task.Run(() =>
            {

                if (alarm != null)
                {
                    using (MovieDb mdb = new MovieDb())
                    {
                        mdb.InsertOrUpdate(alarm);
                    }
                }
                // Переписать плейлист
                RewritePlayList();
            });
            e.Result = "{\"state\":\"OK\"}";
            e.HttpStatusCode = HttpStatusCode.OK;
        }

        /// <summary>
        /// Heartbeat for this line: replies OK without reading or writing the database.
        /// </summary>
        public void OnGOiCHSAlive(object sender, MetroServer.AlarmEventArgs e)
        {
            if (e.Alarm is null) return;
            if (e.Alarm.Type != "line") return;
            if (e.Alarm.LineId != this.Id) return;
            Logger.Debug($"GOiCHS alive {e.Alarm.Type}:{e.Alarm.LineId}");
            e.Result = "{\"state\":\"OK\"}";
            e.HttpStatusCode = HttpStatusCode.OK;
        }
        #endregion

        #region LiveStream
        /// <summary>
        /// Same flow as OnGOiCHSSetAlarm for a live-stream start: invalid requests get 400 with an
        /// error body, and valid ones are stored and the playlist rebuilt in the background.
        /// </summary>
        internal void OnLiveStreamStart(object sender, MetroServer.LiveStreamEventArgs e)
        {
            if (e.Live is null) return;
            if (e.Live.Type != "line") return;
            if (e.Live.LineId != this.Id) return;
            Logger.Debug($"LiveStream start {e.Live}");
            if (!e.Live.IsValid())
            {
                Logger.Error($"LiveStream start error");
                e.HttpStatusCode = HttpStatusCode.BadRequest;
                e.Result = "{\"error\":\"Invalid request\"}";
                return;
            }
            Task.Run(() =>
            {
                using (MovieDb mdb = new MovieDb())
                {
                    mdb.InsertOrUpdate(e.Live);
                }
                // Переписать плейлист
                RewritePlayList();
            });
            e.Result = "{\"state\":\"OK\"}";
            e.HttpStatusCode = HttpStatusCode.OK;

        }
        /// <summary>
        /// Ends the live stream active now by setting its Duration to the time since StartTime. A
        /// stream with Duration zero counts as open-ended and is treated as active regardless of
        /// EndTime.
        /// </summary>
        internal void OnLiveStreamStop(object sender, MetroServer.LiveStreamEventArgs e)
        {
            if (e.Live is null) return;
            if (e.Live.Type != "line") return;
            if (e.Live.LineId != this.Id) return;
            Logger.Debug($"{nameof(OnLiveStreamStop)} {e.Live}");
            Live live;
            using (MovieDb mdb = new MovieDb())
            {
                var DateTimeNow = DateTime.Now;
                live = mdb.QueryLive(Id, DateTimeNow);
                // A missing active stream is reported with status 200 and a message body, not with
                // an error status.
                if (!live.IsValid() || (live.Duration != TimeSpan.Zero && live.EndTime < DateTimeNow))
                {
                    e.HttpStatusCode = HttpStatusCode.OK;
                    e.Result = $"{{\"state\":\"Active LiveStream for line:{Id} is missing\"}}";
                    Logger.Error($"{nameof(OnLiveStreamStop)} {e.Result}");
                    return;
                }
                if (DateTimeNow <= live.StartTime)
                {
                    Logger.Error($"{nameof(OnLiveStreamStop)} problem: LiveAtream start time({live.StartTime}) less then now({DateTimeNow})");
                }
                Logger.Debug($"{nameof(OnLiveStreamStop)} found:{live}, duration changed to:{ DateTimeNow - live.StartTime}");
                live.Duration = DateTimeNow - live.StartTime; // Делаем прямой эфир не активным
            }


            // The stored stream is saved and the playlist rebuilt in the background, after the
            // reply is already set.
            Task.Run(() =>
            {
                using (MovieDb mdb = new MovieDb())
                {
                    mdb.InsertOrUpdate(live);
                }
                // Переписать плейлист
                RewritePlayList();
            });
            e.Result = "{\"state\":\"OK\"}";
            e.HttpStatusCode = HttpStatusCode.OK;
        }
        /// <summary>
        /// Reports what the line should air now, echoing the request's Selector. An active alarm
        /// takes priority, giving InputLine -1 and the seconds until it ends: an alarm ending
        /// 17:30, asked at 17:15, gives 900. Otherwise a started live stream gives its InputLine
        /// and remaining seconds. With neither, the reply carries a freshly constructed LiveStream.
        /// </summary>
        internal void OnLiveStreamStatus(object sender, MetroServer.LiveStreamEventArgs e)
        {
            if (e.Live is null) return;
            if (e.Live.Type != "line") return;
            if (e.Live.LineId != this.Id) return;
            Logger.Debug($"{nameof(OnLiveStreamStatus)} {e.Live}");
            Live live;
            Alarm alarm;
            var DateTimeNow = DateTime.Now;
            using (MovieDb mdb = new MovieDb())
            {
                live = mdb.QueryLive(Id, DateTimeNow);
                alarm = mdb.QueryAlarm(Id, DateTimeNow);
            }
            var _jLive = new JLiveStream() {
                Selector = e.Live.JLiveStream.Selector,
                Stream=new LiveStream()
            };

            if (alarm.IsValid() && DateTimeNow < alarm.EndTime)
            {
                _jLive.Stream.InputLine = -1;
                _jLive.Stream.DurationSec = (int)(alarm.EndTime - DateTimeNow).TotalSeconds;
            }
            else
            if (live.IsValid()  && live.StartTime<=DateTimeNow)// Пример 17:15 == 17:15
            {
                if (live.JLiveStream.Stream.DurationSec == 0 || live.EndTime >= DateTimeNow)// Пример 16:15 < 17:15
                {
                    _jLive.Stream.InputLine = live.InputLine;
                    // A stream ending 18:00, asked at 17:15, gives 2700 seconds; an open-ended
                    // stream reports 0.
                    _jLive.Stream.DurationSec = live.JLiveStream.Stream.DurationSec == 0 ? 0 : (int)(live.EndTime - DateTimeNow).TotalSeconds;
                }
            }
            e.Result = JsonConvert.SerializeObject(_jLive);
            e.HttpStatusCode = HttpStatusCode.OK;
        }
        #endregion

        /// <summary>
        /// Only the instance whose Id equals PlatformId fills StatResult; the others leave it
        /// unchanged.
        /// </summary>
        internal void OnStatPeriod(object sender, MetroServer.StatPeriodEventArgs e)
        {
            if (e.PlatformId == Id)
            {
                e.StatResult = GetStats(e.Date);
            }
        }

        /// <summary>
        /// Returns the Movie events of one broadcast day as movie elements, one per line, with no
        /// enclosing root. The day runs from AutoLoadTime on date to just before AutoLoadTime on
        /// the next day: with AutoLoadTime 05:00 it takes date's items at 05:00 or later plus the
        /// next day's items before 05:00. Any failure, including a missing report for date, comes
        /// back as an error element holding the exception message.
        /// </summary>
        private string GetStats(DateTime date)
        {
            string result = "<error>error</error>";
            try
            {
                DateTime nextDate = date.AddDays(1);
                var startDayTime = Settings.Default.AutoLoadTime;
                if (!Directory.Exists(Settings.Default.OnAirReportDir))
                {
                    return "<error>Directory for PlayReports does not exists</error>";
                }
                // For Id 3 this gives Air3_ followed by the date as yyyyMMdd and the .PlayReport
                // extension.
                var onAirReportName = string.Format("Air{0}_{1:yyyyMMdd}.PlayReport", Id, date);
                var reportPath = Path.Combine(Settings.Default.OnAirReportDir, onAirReportName);
                var doc = XDocument.Parse(File.ReadAllText(reportPath, Encoding.ASCII) + "</root>"); // Reports broken,
                // some day is missing </root> in the end

                StringBuilder allRecords = new StringBuilder();
                // Список событий для эфирного дня
                foreach (XElement newItem in from item in doc.Descendants("item") // все события
                                             where (string)item.Attribute("type") == "Movie" /*item - событие*/ // события типа Movie (программа, рекламная заставка)
                                                && DateTime.Parse((string)item.Attribute("date")) == date // в эфирный день
                                                && TimeSpan.Parse((string)item.Attribute("time")) >= startDayTime // начало раньше нового дня (до начала рекламного эфира)
                                             select new XElement("movie",
                                                         new XAttribute("id", Path.GetFileNameWithoutExtension(item.Element("movie").Attribute("file").Value)),
                                                         new XAttribute("time", item.Attribute("time").Value),
                                                         new XAttribute("duration", item.Attribute("duration").Value),
                                                         new XAttribute("error", item.Attribute("error").Value)))
                {
                    // Each event becomes a movie element whose id is its movie file name without
                    // extension, with time, duration and error copied as text.
                    allRecords.AppendLine(newItem.ToString());
                }
                // Список событий для следующего дня который помогает заполнить эфирный день
                onAirReportName = string.Format("Air{0}_{1:yyyyMMdd}.PlayReport", Id, nextDate);
                // The next day's report is optional; without it only date's own items are
                // returned.
                if (File.Exists(Path.Combine(Settings.Default.OnAirReportDir, onAirReportName))) // Читаем следующий день если есть
                {
                    reportPath = Path.Combine(Settings.Default.OnAirReportDir, onAirReportName);
                    doc = XDocument.Parse(File.ReadAllText(reportPath, Encoding.ASCII) + "</root>"); // Repors broken, some day is missing </root> in the end
                    foreach (XElement newItem in from item in doc.Descendants("item") // все события
                                                 where (string)item.Attribute("type") == "Movie" /*item - событие*/ // события типа Movie (программа, рекламная заставка)
                                                    && DateTime.Parse((string)item.Attribute("date")) == nextDate // в следующий день
                                                    && TimeSpan.Parse((string)item.Attribute("time")) < startDayTime // начало после конца существующего дня, до конца рекламного эфира
                                                 select new XElement("movie",
                                                                         new XAttribute("id", Path.GetFileNameWithoutExtension(item.Element("movie").Attribute("file").Value)),
                                                                         new XAttribute("time", item.Attribute("time").Value),
                                                                         new XAttribute("duration", item.Attribute("duration").Value),
                                                                         new XAttribute("error", item.Attribute("error").Value)))
                    {
                        allRecords.AppendLine(newItem.ToString());
                    }
                }

                // Empty when no event matched.
                result = allRecords.ToString();
            }
            catch (Exception e)
            {
                result = $"<error>{e.Message}</error>";
            }
            return result;
        }

        /// <summary>
        /// Only this one day is reloaded, not the next, and only by the instance matching
        /// PlatformId.
        /// </summary>
        internal void OnReloadPlaylist(object sender, MetroServer.ReloadPlaylistEventArgs e)
        {
            if (e.PlatformId == Id)
            {
                // Да, чтобы не загрешать UI поток
                Task.Run(() => Schedule(e.Date));
            }
        }

        /// <summary>
        /// Only the daily timer is stopped; tasks already started and pending retries from
        /// ReSchedule still run.
        /// </summary>
        internal void Stop()
        {
            Timer?.Dispose();
        }

        /// <summary>
        /// With currentBroadcastDay true the date follows the AutoLoadTime rule used in
        /// RewritePlayList; with false it is today's calendar date. That day and the next are then
        /// fetched one after the other.
        /// </summary>
        private void StartSchedule(bool currentBroadcastDay)
        {
            var dateTimeNow = DateTime.Now;
            var date = currentBroadcastDay && dateTimeNow < dateTimeNow.Date + Settings.Default.AutoLoadTime ? dateTimeNow.Date.AddDays(-1) : dateTimeNow.Date;

            Schedule(date);
            Thread.Sleep(5000); // задержка между запросами, чтобы сервер успел обработать предыдущий запрос
            Schedule(date.AddDays(1));
        }

        /// <summary>
        /// Fetches the playlist for date from the remote service, parses it with LoadFromRemoteXml,
        /// and confirms the load by sending back the playlist token. The instance lock keeps timer,
        /// startup, reload and retry runs from fetching at the same time. If fetching or parsing
        /// fails, an error mail is sent, the stored database copy is used instead, and a retry is
        /// queued.
        /// </summary>
        private void Schedule(DateTime date)
        {
            lock (this)
            {
            Playlist playlist = null;
            try
            {
                    try
                    {
                    Logger.Info($"Start Schedule at date:{date}");
                    var getPlaylist = new Model.GetPlaylistMethod(Id)
                    {
                        Date = { Value = date }
                    };
                    string remoteCollection = getPlaylist.RequestGet();
                    playlist = Playlist.LoadFromRemoteXml(Movies, remoteCollection, date, this.Id, true);
                        try
                        {
                            // A failed confirmation is only logged; the fetched playlist is still
                            // kept and saved.
                            var plLoadedMeth = new Model.PlaylistLoadedMethod(Id) { Date = { Value = date }, Token = { Value = playlist.Token } };
                            plLoadedMeth.RequestGet();
                        }
                        catch (Exception e)
                        {
                            Logger.Error($"PlaylistLoaded failed/ ex:{e}");
                        }
                }
                catch (Exception e)
                {
                    Logger.Error("GetPlaylist failed", e);
                    MailSender.SendMessage("MetroPlayOut ERROR", $"ERROR #101\nMetro{Id} GetPlaylist error.\nMessage:\n{e.Message}");
                        playlist = null;
                }
                if (playlist == null)
                {
                    // LoadPlayListFromDb saves the fallback itself, so the finally block below has
                    // nothing to save in this case.
                    LoadPlayListFromDb(date);
                    ReSchedule(date, TimeSpan.FromMinutes(2));
                }
                }
            finally
            {
                    // Saves only a playlist that was fetched remotely; after a failure playlist is
                    // null.
                    playlist?.CheckMoviesAnSaveToAirx();
                }

            }
        }

        /// <summary>
        /// Retries Schedule after timeSpan on a background task, but only while the time elapsed
        /// since date is under timeSpan plus AutoLoadTime. With AutoLoadTime 05:00 and two minutes,
        /// a failed fetch for tomorrow keeps retrying, a failed fetch for today stops after 05:02,
        /// and a failure for today at 10:00 gets no retry. The wait happens before Schedule takes
        /// the lock, so a pending retry does not block other loads.
        /// </summary>
        private void ReSchedule(DateTime date, TimeSpan timeSpan)
        {
            if (DateTime.Now - date < timeSpan + Settings.Default.AutoLoadTime)
            {
                Task.Run(() => {
                    Thread.Sleep(timeSpan);
                    Schedule(date);
                });
            }
        }
    }
}
