using MetroPlayOutServer.ExternalEvents.Model;
using MetroPlayOutServer.Model;
using MetroPlayOutServer.Properties;
using MetroPlayOutServer.Server;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace MetroPlayOutServer.Tests
{
    /// <summary>
    /// The rules under the server's jobs, run in this process against a data folder of its own;
    /// the remote ad server is not there.
    /// </summary>
    public class RulesTests
    {
        private static readonly DateTime date = new DateTime(2031, 6, 10);
        private static readonly Lazy<MoviesCollection> movies = new Lazy<MoviesCollection>(() =>
        {
            Settings.Default.DataDir = Path.Combine(Path.GetTempPath(), "MetroPlayOutServer.Tests", Guid.NewGuid().ToString("N"));
            Settings.Default.AutoLoadTime = TimeSpan.FromHours(5);
            Settings.Default.AlarmTitleName = "Alarm";
            Settings.Default.remoteUrl = "http://127.0.0.1";
            Settings.Default.remotePort = ServerHost.FreePort();
            Directory.CreateDirectory(Settings.Default.DataDir);
            return new MoviesCollection();
        });
        private const string playlist = "<blocks><block time='06:00:00'><movie id='a'/></block><block time='07:30:00'><movie id='b'/></block><block time='09:00:00'><movie id='c'/></block></blocks>";

        private static string Crc(string text) =>
            string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));

        private static string[] WriteAirx(int line)
        {
            Playlist.LoadFromRemoteXml(movies.Value, playlist, date, line).CheckMoviesAnSaveToAirx();
            return XElement.Load(Path.Combine(Settings.Default.DataDir, $"Air{line}_20310610.airx")).Elements()
                .Select(e => $"{e.Name} {(string)e.Attribute("channel") ?? (string)e.Attribute("time") ?? Path.GetFileName((string)e.Attribute("file") ?? (string)e.Attribute("value") ?? (string)e.Attribute("target"))}")
                .ToArray();
        }

        [Fact]
        public void AirxWithAnAlarmWritesItsStartAndStopAndLeavesOutTheBlocksBeforeItsEnd()
        {
            var alarm = new Alarm { LineId = 11, MessageId = 5, Text = "Fire", Checksum = Crc("5Fire"), Duration = TimeSpan.FromHours(1), UtcStartTime = (date + TimeSpan.FromHours(7)).ToUniversalTime() };
            using (var mdb = new MovieDb())
                mdb.InsertOrUpdate(alarm);
            Assert.Equal(new[] { "wait 07:00:00.00", "live 1", "titleload Alarm_M11.txt", "titleon Alarm", "wait 08:00:00.00", "titleabort Alarm", "live 1", "wait 09:00:00.00", "movie c.avi", "live 1" },
                WriteAirx(11));
            Assert.Equal("Fire", File.ReadAllText(Path.Combine(Settings.Default.DataDir, "Alarm_M11.txt")));
        }

        [Fact]
        public void AirxWithALiveStreamSwitchesToItsInputAndBack()
        {
            var live = new Live(new JLiveStream { Selector = { Type = "line", Value = 12 }, Stream = { InputLine = 2, DurationSec = 3600 } }) { UtcStartTime = (date + TimeSpan.FromHours(7)).ToUniversalTime() };
            using (var mdb = new MovieDb())
                mdb.InsertOrUpdate(live);
            Assert.Equal(new[] { "wait 07:00:00.00", "live 2", "wait 08:00:00.00", "live 1", "wait 09:00:00.00", "movie c.avi", "live 1" },
                WriteAirx(12));
        }

        [Fact]
        public void ChecksumMismatchLeavesTheMovieNotReadyWithItsErrorCounted()
        {
            var movie = movies.Value.GetOrAdd("mismatch");
            var file = Path.Combine(Settings.Default.DataDir, "source.mp4");
            File.WriteAllText(file, "not the announced bytes");
            movie.Checksum = Crc("other bytes");
            movie.FileId = "mismatch";
            movie.RemotePath = new Uri(file).AbsoluteUri;
            movies.Value.QueueDownload(movie, "T-1");
            ServerHost.WaitFor(() => movie.LastAttemptToDownload != default(DateTime));
            Assert.False(movie.IsReady);
            Assert.Equal(1, movie.ErrorLoadCounter);
            Assert.Equal("Movie(mismatch). Verify checksum failed.", movie.LastErrorMessage);
            Assert.False(File.Exists(movie.LocalPath));
        }

        [Fact]
        public void AlarmIsValidOnlyWithTheSha256OfIdAndTextInAnyCase()
        {
            var alarm = new Alarm { MessageId = 7, Text = "Evacuate", Duration = TimeSpan.FromMinutes(1) };
            alarm.Checksum = Crc("7Evacuate").ToUpperInvariant();
            Assert.True(alarm.IsValid());
            alarm.Checksum = Crc("7Evacuate!");
            Assert.False(alarm.IsValid());
        }

        [Fact]
        public void StopWaitAfterStopWaitsForTheListenerWithoutThrowing()
        {
            Settings.Default.localPort = ServerHost.FreePort();
            var server = new MetroServer();
            server.Start();
            server.Stop();
            server.StopWait();
        }

        [Fact]
        public void PlaylistNeedsABlocksRootAndHasAnEmptyTokenWithoutOne()
        {
            Assert.Throws<InvalidDataException>(() => Playlist.LoadFromRemoteXml(movies.Value, "<html/>", date, 13));
            Assert.Equal("", Playlist.LoadFromRemoteXml(movies.Value, playlist, date, 13).Token);
        }
    }
}
