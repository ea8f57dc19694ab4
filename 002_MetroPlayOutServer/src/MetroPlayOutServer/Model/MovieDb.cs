/*
 * Stores movies, alarms, live-stream entries and per-day playlists in a SQLite file under the
 * configured data directory. Each instance opens its own connection and creates any missing
 * tables, while one static ReaderWriterLockSlim is shared by every instance. Queries by line and
 * day turn local midnight into UTC and match records whose end time falls after it. Each cleanup
 * method takes an upgradeable read lock, collects expired rows and escalates to a write lock only
 * when there is something to delete. QueryAllMovies, QueryAlarms, UpdateMovieNoLock and the
 * transaction methods take no lock of their own.
 */
using MetroPlayOutServer.ExternalEvents.Model;
using MetroPlayOutServer.Properties;
using MetroPlayOutServer.Tools;
using SQLite.Net;
using SQLite.Net.Platform.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MetroPlayOutServer.Model
{
    class MovieDb : IDisposable
    {
        /// <summary>
        /// Shared by all instances whatever file name they open, so reads and writes through any
        /// MovieDb in the process are serialized together.
        /// </summary>
        public static ReaderWriterLockSlim DbLock { get; } = new ReaderWriterLockSlim();

        const string defDbName = "Movies.db";

        private SQLiteConnection DB { get; set; }

        /// <summary>
        /// Stays 1 until the first constructor swaps it to 0 with Interlocked.Exchange, so the
        /// index drops below run once per process even if instances are created concurrently.
        /// </summary>
        private static volatile int firstCreate = 1;

        public MovieDb(string dbName = defDbName)
        {
            // A write lock is needed because CreateTable may change the schema of a file that
            // other instances are reading.
            using (new WriteLock(DbLock))
            {
                // DB and tables are open or create
                DB = new SQLiteConnection(new SQLitePlatformWin32(), Path.Combine(Settings.Default.DataDir, dbName));
                DB.CreateTable<Movie>();
                DB.CreateTable<Alarm>();
                DB.CreateTable<Live>();
                DB.CreateTable<PlayListDbPresenter>();
                // This value also sets the sleep interval in BeginTransaction.
                DB.BusyTimeout = TimeSpan.FromMilliseconds(100);

                // if first run: remove non unique indecies
                if (Interlocked.Exchange(ref firstCreate, 0) == 1)
                {
                    // Runs under the same write lock as table creation, so no query sees the
                    // indexes half-removed.
                    DropIndex<Live>("InputLine");
                    DropIndex<Alarm>(nameof(Alarm.MessageId)); // int Contains Index
                }
            }
        }

        /// <summary>
        /// Builds the quoted name Type_Column, so DropIndex&lt;Alarm&gt;("MessageId") executes drop
        /// index if exists "Alarm_MessageId"; the if exists clause makes a missing index a no-op,
        /// and the Execute result is returned.
        /// </summary>
        int DropIndex<T>(string columnName)
        {
            var idxname = $"\"{typeof(T).Name}_{columnName}\"";
            var cmd = $"drop index if exists {idxname}";
            return DB.Execute(cmd);
        }

        public void BeginTransaction()
        {
            // Because of the pre-decrement, i goes 19 down to 1, so there are at most 19 sleeps of
            // BusyTimeout (about 1.9 s at 100 ms). After that BeginTransaction is called even if
            // the connection still reports an open transaction.
            var i = 20;
            while (DB.IsInTransaction && --i > 0)
            { // SQLITE_BUSY support
                Thread.Sleep(DB.BusyTimeout);
            }
            DB.BeginTransaction();
        }
        public void Commit()
        {
            DB.Commit();
        }

        public Movie QueryMovie(string Id)
        {
            using (new ReadLock(DbLock)) return DB.Table<Movie>().Where(m => m.Id == Id).FirstOrDefault();
        }

        public IEnumerable<Movie> QueryAllMovies()
        {
            // The returned query is deferred, so it runs when enumerated, outside any lock.
            return DB.Table<Movie>().Select(m => m);
        }

        public void InsertOrUpdateMovie(Movie movie)
        {
            using (new WriteLock(DbLock)) DB.InsertOrReplace(movie);
        }
        public void UpdateMovieNoLock(Movie movie)
        {
            // Same write as InsertOrUpdateMovie, but DbLock is not taken.
            DB.InsertOrReplace(movie);
        }

        public void InsertOrUpdate(Alarm alarm)
        {
            using (new WriteLock(DbLock)) DB.InsertOrReplace(alarm);
        }
        public Alarm QueryAlarm(int metroId, int messageId)
        {
            // Only alarms of type "line" are considered; returns null when none matches.
            using (new ReadLock(DbLock)) return DB.Table<Alarm>().Where(m => m.Type == "line" && m.LineId == metroId && m.MessageId == messageId).FirstOrDefault();
        }
        public IEnumerable<Alarm> QueryAlarms(int metroId, DateTime date)
        {
            // Local midnight converted to UTC, e.g. on a UTC+3 machine it becomes 21:00 UTC of the
            // previous day; an alarm matches while its start plus duration is later than that.
            var utcDate = date.Date.ToUniversalTime();
            return DB.Table<Alarm>().Where(m => m.Type == "line" && m.LineId == metroId && utcDate < m.UtcStartTime + m.Duration);
        }
        public Alarm QueryAlarm(int metroId, DateTime date)
        {
            var utcDate = date.Date.ToUniversalTime();
            // DefaultIfEmpty supplies an unsaved alarm for this line starting at utcDate, so the
            // result is never null.
            using (new ReadLock(DbLock))
                return DB.Table<Alarm>().Where(m => m.Type == "line" && m.LineId == metroId && utcDate < m.UtcStartTime + m.Duration).DefaultIfEmpty(new Alarm() { LineId = metroId, UtcStartTime = utcDate }).First();
        }

        internal void Delete(Alarm alarm)
        {
            using (new WriteLock(DbLock)) DB.Delete(alarm);
        }
        public void RemoveOldAlarm(DateTime dateTime)
        {
            // The cutoff is exactly one day before dateTime, without truncating to midnight, so an
            // alarm is removed once it has been over for more than a day.
            var date = (dateTime - TimeSpan.FromDays(1)).ToUniversalTime();
            // The upgradeable read lock lets this thread take the nested WriteLock without
            // releasing it, and admits only one such cleanup at a time.
            using (new UpgradeableReadLock(DbLock))
            {
                var oldAlarms = DB.Table<Alarm>().Where(a => date > a.UtcStartTime + a.Duration).ToArray();
                if (oldAlarms.Length == 0)
                    return;
                using (new WriteLock(DbLock))
                {
                    Logger.Info("Remove old alarms:");
                    foreach (var alarm in oldAlarms)
                    {
                        Logger.Info(alarm.ToString());
                        DB.Delete(alarm);
                    }
                }
            }
        }

        public void InsertOrUpdate(Live live)
        {
            using (new WriteLock(DbLock)) DB.InsertOrReplace(live);
        }
        public Live QueryLive(int metroId, DateTime date)
        {
            var utcDate = date.Date.ToUniversalTime();
            // A zero Duration matches regardless of start time, so it is treated as open-ended; a
            // positive Duration must end after the day start. If nothing matches, an unsaved
            // placeholder with a "line" selector for metroId is returned.
            using (new ReadLock(DbLock)) return DB.Table<Live>().Where(m => m.Type == "line" && m.LineId == metroId && (m.Duration == TimeSpan.Zero || m.Duration > TimeSpan.Zero && utcDate < m.UtcStartTime + m.Duration)).DefaultIfEmpty(new Live() { JLiveStream = new JLiveStream() { Selector = new Selector { Type = "line", Value = metroId } }, UtcStartTime = utcDate }).First();
        }

        internal void Delete(Live live)
        {
            using (new WriteLock(DbLock)) DB.Delete(live);
        }
        public void RemoveOldLive(DateTime dateTime)
        {
            var date = (dateTime - TimeSpan.FromDays(1)).ToUniversalTime();
            using (new UpgradeableReadLock(DbLock))
                DB.RunInTransaction(() =>
                {
                    var oldLives = DB.Table<Live>().Where(a => date > a.UtcStartTime + a.Duration).ToArray();
                    if (oldLives.Length == 0)
                        return;
                    using (new WriteLock(DbLock))
                    {
                        Logger.Info("Remove old alarms:");
                        foreach (var live in oldLives)
                        {
                            Logger.Info(live.ToString());
                            DB.Delete(live);
                        }
                    }
                });
        }

        public void InsertOrUpdate(PlayListDbPresenter playList)
        {
            using (new WriteLock(DbLock))
                DB.InsertOrReplace(playList);
        }
        public PlayListDbPresenter QueryPlayList(int metroId, DateTime localDate)
        {
            // Matching uses exact equality on UtcDate, so stored playlists must carry local
            // midnight converted to UTC in the same way.
            var utcDate = localDate.Date.ToUniversalTime();
            using (new ReadLock(DbLock))
                return DB.Table<PlayListDbPresenter>().Where(m => m.MetroId == metroId && m.UtcDate == utcDate).FirstOrDefault();
        }

        public void RemoveOldPlayList(DateTime dateTimeNow)
        {
            // Unlike the other cleanups, this cutoff is midnight of the previous local day, so
            // yesterday's and today's playlists are kept.
            var date = dateTimeNow.Date.AddDays(-1).ToUniversalTime();
            using (new UpgradeableReadLock(DbLock))
            {
                var oldPLs = DB.Table<PlayListDbPresenter>().Where(a => date > a.UtcDate).ToArray();
                if (oldPLs.Length == 0)
                    return;
                using (new WriteLock(DbLock))
                {
                    Logger.Info("Remove old playLists:");
                    foreach (var pl in oldPLs)
                    {
                        Logger.Info($"{nameof(pl.Key)}:{pl.Key} {nameof(pl.UtcDate)}:{pl.UtcDate}");
                        DB.Delete(pl);
                    }
                }
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// The connection is disposed only on the disposing path, but DB is set to null either way;
        /// disposedValue makes repeated calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing && DB != null)
                {
                    DB.Dispose();
                }

                DB = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
