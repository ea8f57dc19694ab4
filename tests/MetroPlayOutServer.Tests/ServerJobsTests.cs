using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace MetroPlayOutServer.Tests
{
    /// <summary>
    /// The jobs of one running server with lines 1, 2 and 3: line 1 has the daily playlist,
    /// line 2 takes the alarms and line 3 the live streams, so the jobs leave each other alone.
    /// </summary>
    public class ServerJobsTests : IClassFixture<ServerHost>
    {
        private readonly ServerHost host;

        public ServerJobsTests(ServerHost host)
        {
            this.host = host;
        }

        private static string Crc(string text) =>
            string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));

        [Fact]
        public async Task StartServesHttpAndWritesLogDatabaseAndSettingsFile()
        {
            var (status, body) = await host.Get("/");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("MetroPlayOutServer.Server version:1.0.0.0", body);
            Assert.Contains("starts, data in", File.ReadAllText(host.LogFile));
            Assert.True(File.Exists(Path.Combine(host.DataDir, "Movies.db")));
            var settings = XElement.Load(host.SettingsFile(host.Instance));
            Assert.Equal(host.Port.ToString(), settings.Element("localPort").Value);
            Assert.Equal("05:00:00", settings.Element("AutoLoadTime").Value);
        }

        [Fact]
        public void DailyPlaylistIsConfirmedItsFilesDownloadedAndItsAirxWrittenInBroadcastDayOrder()
        {
            var log = ServerHost.WaitForFile(host.Confirmations, text => text.Contains("id=ad3"));
            Assert.Contains($"PlaylistLoaded Platform=metro1&date={host.Date:yyyy-MM-dd}&token=T-0001&host=localhost&root=metro", log);
            Assert.Contains("AdFileLoaded id=ad1&token=T-0001&status=ok&", log);
            Assert.Contains("AdFileLoaded id=ad2&token=T-0001&status=ok&", log);
            Assert.Contains("AdFileLoaded id=ad3&token=T-0001&status=The remote server returned an error: (404) Not Found.&", log);
            var movies = Path.Combine(host.DataDir, "movies");
            Assert.Equal(File.ReadAllBytes(Path.Combine(host.AdDir, "files", "ad1.mp4")), File.ReadAllBytes(Path.Combine(movies, "ad1.mp4")));

            var airx = XElement.Load(host.Airx(1, host.Date));
            Assert.Equal(new[] { "wait 06:00:00.00", "movie ad1.mp4", "movie ad2.avi", "live ", "wait 01:30:00.00", "movie ad3.avi", "live " },
                airx.Elements().Select(e => $"{e.Name} {(string)e.Attribute("time") ?? Path.GetFileName((string)e.Attribute("file"))}".Replace("live 00:00:01.00", "live ")));
        }

        [Fact]
        public async Task ReloadPlaylistFetchesAgainForEmptyOrPhpExtensionAndRefusesAnyOther()
        {
            ServerHost.WaitForFile(host.Confirmations, text => text.Contains("PlaylistLoaded"));
            foreach (var ext in new[] { "/", ".php" })
            {
                var before = File.ReadAllLines(host.Confirmations).Count(l => l.StartsWith("PlaylistLoaded Platform=metro1"));
                var (status, body) = await host.Get($"/ReloadPlaylist{ext}?Platform=metro1&date={host.Date:yyyy-MM-dd}");
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal("<success>OK</success>", body);
                ServerHost.WaitForFile(host.Confirmations, text => text.Split('\n').Count(l => l.StartsWith("PlaylistLoaded Platform=metro1")) > before);
            }
            Assert.Equal(HttpStatusCode.BadRequest, (await host.Get($"/ReloadPlaylist.asp?Platform=metro1&date={host.Date:yyyy-MM-dd}")).Item1);
            Assert.Equal(HttpStatusCode.BadRequest, (await host.Get("/ReloadPlaylist/?Platform=metro1&date=13.12.2026")).Item1);
        }

        [Fact]
        public async Task ReloadAdFileDownloadsItAgainAndConfirmsWithoutToken()
        {
            ServerHost.WaitForFile(host.Confirmations, text => text.Contains("id=ad2&token=T-0001"));
            var (status, _) = await host.Get("/ReloadAdFile/?id=ad2");
            Assert.Equal(HttpStatusCode.OK, status);
            ServerHost.WaitForFile(host.Confirmations, text => text.Contains("AdFileLoaded id=ad2&token=&status=ok"));
            Assert.True(File.Exists(Path.Combine(host.DataDir, "movies", "ad2.avi")));
        }

        [Fact]
        public async Task StatPeriodListsTheBroadcastDayFromTheDayAndNextDayPlayReports()
        {
            var date = new DateTime(2031, 3, 4);
            File.WriteAllText(Path.Combine(host.Root, "onair", "Air1_20310304.PlayReport"),
                "<root><item type='Movie' date='2031-03-04' time='06:10:00' duration='00:00:30' error='0'><movie file='ad1.mp4'/></item>" +
                "<item type='Movie' date='2031-03-04' time='04:00:00' duration='00:00:30' error='0'><movie file='early.mp4'/></item>" +
                "<item type='Live' date='2031-03-04' time='07:00:00' duration='00:00:30' error='0'><movie file='live.mp4'/></item>");
            File.WriteAllText(Path.Combine(host.Root, "onair", "Air1_20310305.PlayReport"),
                "<root><item type='Movie' date='2031-03-05' time='01:30:00' duration='00:00:20' error='1'><movie file='ad3.avi'/></item>" +
                "<item type='Movie' date='2031-03-05' time='06:30:00' duration='00:00:20' error='0'><movie file='late.avi'/></item>");
            var (status, body) = await host.Get($"/StatPeriod/?Platform=metro1&date={date:yyyy-MM-dd}");
            Assert.Equal(HttpStatusCode.OK, status);
            var movies = XElement.Parse($"<stat>{body}</stat>").Elements("movie").ToArray();
            Assert.Equal(new[] { "ad1 06:10:00 0", "ad3 01:30:00 1" }, movies.Select(m => $"{m.Attribute("id").Value} {m.Attribute("time").Value} {m.Attribute("error").Value}"));
            Assert.StartsWith("<error>", (await host.Get("/StatPeriod/?Platform=metro1&date=2031-01-01")).Item2);
        }

        [Fact]
        public void GetReportIsReadByTheReportTool()
        {
            ServerHost.WaitForFile(host.Confirmations, text => text.Contains("id=ad3"));
            var report = ServerHost.Mono("MetroPlayOutReport.exe", host.Url, host.Root);
            var output = report.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            report.WaitForExit();
            Assert.Equal($"{host.Url}: lines 1,2,3", output[0]);
            Assert.Contains("  ad1\tReady\terrors:0\tok", output);
            Assert.Contains("  ad3\tError\terrors:1\tThe remote server returned an error: (404) Not Found.", output);
        }

        [Fact]
        public async Task AlarmIsSetWithItsChecksumShownInAirxAndStatusAndCleared()
        {
            var alarm = "{\"selector\":{\"type\":\"line\",\"value\":2},\"message\":{\"id\":7,\"text\":\"Evacuate\",\"crc\":\"%CRC%\",\"ttl\":600}}";
            var (status, body) = await host.Post("/GOiCH/set_alarm", alarm.Replace("%CRC%", "00"));
            Assert.Equal((HttpStatusCode.BadRequest, "{\"state\":\"Wrong CRC\"}"), (status, body));
            (status, body) = await host.Post("/GOiCH/set_alarm", alarm.Replace("%CRC%", Crc("7Evacuate")));
            Assert.Equal((HttpStatusCode.OK, "{\"state\":\"OK\"}"), (status, body));
            var airx = ServerHost.WaitForFile(host.Airx(2, host.Date), text => text.Contains("titleon"));
            Assert.Contains($"<titleload target=\"Alarm\" value=\"{Path.Combine(host.DataDir, "Alarm_M2.txt")}\" />", airx);
            Assert.Equal("Evacuate", File.ReadAllText(Path.Combine(host.DataDir, "Alarm_M2.txt")));

            (status, body) = await host.Post("/stream/status", "{\"selector\":{\"type\":\"line\",\"value\":2}}");
            Assert.Contains("\"input\":-1", body);
            Assert.Equal(HttpStatusCode.OK, (await host.Post("/GOiCH/alive", "{\"selector\":{\"type\":\"line\",\"value\":2}}")).Item1);
            Assert.Equal(HttpStatusCode.NoContent, (await host.Post("/GOiCH/alive", "{\"selector\":{\"type\":\"line\",\"value\":9}}")).Item1);

            (status, body) = await host.Post("/GOiCH/clear_alarm", "{\"selector\":{\"type\":\"line\",\"value\":2},\"message\":{\"id\":8}}");
            Assert.Equal((HttpStatusCode.BadRequest, "{\"state\":\"Message with id:8 not present\"}"), (status, body));
            (status, body) = await host.Post("/GOiCH/clear_alarm", "{\"selector\":{\"type\":\"line\",\"value\":2},\"message\":{\"id\":7}}");
            Assert.Equal(HttpStatusCode.OK, status);
            ServerHost.WaitFor(() => !host.Post("/stream/status", "{\"selector\":{\"type\":\"line\",\"value\":2}}").Result.Item2.Contains("\"input\":-1"));
        }

        [Fact]
        public async Task LiveStreamStartsShowsInStatusAndAirxAndStops()
        {
            const string line3 = "{\"selector\":{\"type\":\"line\",\"value\":3}";
            var (status, body) = await host.Post("/stream/start_stream", line3 + ",\"stream\":{\"input\":2,\"ttl\":600}}");
            Assert.Equal((HttpStatusCode.OK, "{\"state\":\"OK\"}"), (status, body));
            ServerHost.WaitFor(() => host.Post("/stream/status", line3 + "}").Result.Item2.Contains("\"input\":2"));
            var stream = Newtonsoft.Json.Linq.JObject.Parse((await host.Post("/stream/status", line3 + "}")).Item2)["stream"];
            Assert.InRange((int)stream["ttl"], 590, 600);
            ServerHost.WaitForFile(host.Airx(3, host.Date), text => text.Contains("<live channel=\"2\""));
            // Live keeps whole seconds: a stream stopped within its first second gets duration 0,
            // which means open-ended.
            await Task.Delay(1500);

            (status, body) = await host.Post("/stream/stop_stream", line3 + "}");
            Assert.Equal((HttpStatusCode.OK, "{\"state\":\"OK\"}"), (status, body));
            ServerHost.WaitFor(() => host.Post("/stream/status", line3 + "}").Result.Item2.Contains("\"input\":0"));
            (status, body) = await host.Post("/stream/stop_stream", line3 + "}");
            Assert.Equal("{\"state\":\"Active LiveStream for line:3 is missing\"}", body);
        }

        [Fact]
        public async Task DebugRoutesAndBadRequestsAnswerAsTheyShould()
        {
            Assert.Equal((HttpStatusCode.OK, "05:00:00.000"), await host.Get("/DebugGetAutoLoadTime"));
            Assert.Equal((HttpStatusCode.BadRequest, "<error>My not implemented exception.</error>"), await host.Get("/handleException/"));
            Assert.Equal(HttpStatusCode.NotFound, (await host.Get("/nothing")).Item1);
            Assert.Equal((HttpStatusCode.BadRequest, "{\"error\":\"Invalid request format\"}"), await host.Post("/GOiCH/set_alarm", "not json"));
            Assert.Equal((HttpStatusCode.BadRequest, "{\"error\":\"Invalid request format\"}"), await host.Post("/stream/start_stream", "not json"));
        }
    }
}
