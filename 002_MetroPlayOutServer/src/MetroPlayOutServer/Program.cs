/*
 * Starts the server: configures log4net, saves the settings once, purges expired alarms, live
 * streams and playlists at startup and then daily, and wires one MetroServer's events to a shared
 * MoviesCollection and to one Metro per line id in MetroList. Every handler is attached before
 * server.Start, and the lines are started only after it. Application.Run then keeps the process
 * running on a message loop with no form.
 */
using log4net.Config;
using MetroPlayOutServer.Client;
using MetroPlayOutServer.Model;
using MetroPlayOutServer.Properties;
using MetroPlayOutServer.Server;
using System;
using System.Linq;
using System.Windows.Forms;

namespace MetroPlayOutServer
{
    static class Program
    {
        /// <summary>
        /// A first argument beginning with '#' names the instance: its own settings folder and
        /// log file name.
        /// </summary>
        [STAThread]
        static void Main()
        {
            XmlConfigurator.Configure();
            Logger.Info($"{nameof(MetroPlayOutServer)} {MetroServer.AssemblyVersion} starts, data in {Settings.Default.DataDir}");
            // Carries a file found only in an older version's folder into the current one.
            Settings.Default.Save();

            RemoveOld();
            // The first run comes one day after start, since RemoveOld has just run. Its callback
            // runs on a thread-pool thread, where an uncaught exception would end the process, so
            // RemoveOld catches everything itself.
            var dailyCleanUp = new System.Threading.Timer(state => RemoveOld(), null, TimeSpan.FromDays(1), TimeSpan.FromDays(1));

            var movies = new MoviesCollection();
            var server = new MetroServer();
            server.ReloadAdFileEvent += movies.OnReloadAdFile;
            server.GetReportEvent += movies.OnGetReport;

            var metros = Settings.Default.MetroList.Split(',').Select(id => new Metro(int.Parse(id), movies)).ToList();
            foreach (var metro in metros)
            {
                server.ReloadPlaylistEvent += metro.OnReloadPlaylist;
                server.StatPeriodEvent += metro.OnStatPeriod;
                server.GOiCHSSetAlarmEvent += metro.OnGOiCHSSetAlarm;
                server.GOiCHSAlarmClearEvent += metro.OnGOiCHSClearAlarm;
                server.GOiCHSAliveEvent += metro.OnGOiCHSAlive;
                server.LiveStreamStartEvent += metro.OnLiveStreamStart;
                server.LiveStreamStopEvent += metro.OnLiveStreamStop;
                server.LiveStreamStatusEvent += metro.OnLiveStreamStatus;
            }

            server.Start();
            metros.ForEach(metro => metro.Start(true));
            Application.Run();
            // Keeps the timer reachable until Application.Run returns; a Timer with no live
            // reference can be collected and stop firing.
            GC.KeepAlive(dailyCleanUp);
        }

        /// <summary>
        /// Removes the alarms, live streams and playlists that are over.
        /// </summary>
        private static void RemoveOld()
        {
            try
            {
                var now = DateTime.Now;
                using (var mdb = new MovieDb())
                {
                    mdb.RemoveOldAlarm(now);
                    mdb.RemoveOldLive(now);
                    mdb.RemoveOldPlayList(now);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Removing old alarms, live streams and playlists failed", e);
            }
        }
    }
}
