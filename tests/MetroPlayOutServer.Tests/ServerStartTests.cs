/*
 * Drives a server host through xUnit tests of startup and reload behaviour. The first test
 * replaces the stored ad answer with an HTML file and later stops the ad server; each time a
 * shared helper checks that the playlist is rebuilt with ad1.mp4 and a new failed mail is logged.
 * The second test writes settings only to SettingsFile("") and checks that startup copies them
 * into the instance's own settings file.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace MetroPlayOutServer.Tests
{
    public class ServerStartTests
    {
        [Fact]
        public async Task PlaylistFallsBackToTheStoredCopyAndMailsWhenTheAnswerIsNotBlocksOrTheAdServerIsDownAtRestart()
        {
            using (var host = new ServerHost("fallback"))
            {
                // Waiting for the confirmation lets the first load finish before the ad answer is
                // overwritten.
                ServerHost.WaitForFile(host.Confirmations, text => text.Contains("id=ad1&token=T-0001&status=ok"));
                File.WriteAllText(Path.Combine(host.AdDir, $"metro1_{host.Date:yyyy-MM-dd}.xml"), "<html/>");
                FallsBackToTheStoredCopy(host, () => host.Get($"/ReloadPlaylist/?Platform=metro1&date={host.Date:yyyy-MM-dd}").Wait());
                host.StopAdServer();
                FallsBackToTheStoredCopy(host, host.Restart);
                Assert.Contains("<state state=\"Ready\" errorLoadCounter=\"0\">ok</state>", (await host.Get("/GetReport/")).Item2);
            }
        }

        private static void FallsBackToTheStoredCopy(ServerHost host, Action reload)
        {
            // The log keeps earlier failures, so a new one shows as a rise over the count taken
            // first.
            int Mails() => Regex.Matches(File.ReadAllText(host.LogFile), "Mail 'MetroPlayOut ERROR' to operator@localhost failed").Count;
            var mails = Mails();
            // An IOException means the file is still held, so the delete is retried until it
            // succeeds.
            ServerHost.WaitFor(() => { try { File.Delete(host.Airx(1, host.Date)); return true; } catch (IOException) { return false; } });
            reload();
            // Waiting for the closing tag avoids reading a partly written file.
            var airx = ServerHost.WaitForFile(host.Airx(1, host.Date), text => text.EndsWith("</playlist>"));
            Assert.Contains("ad1.mp4", airx);
            ServerHost.WaitFor(() => Mails() > mails);
        }

        [Fact]
        public void SettingsFoundOnlyInAnOlderFolderAreReadAndCarriedIntoTheInstanceFolder()
        {
            using (var host = new ServerHost("carried", start: false))
            {
                File.Delete(host.SettingsFile("carried"));
                host.WriteSettings(host.SettingsFile(""));
                host.Start();
                var carried = XElement.Load(host.SettingsFile("carried"));
                Assert.Equal(host.Port.ToString(), carried.Element("localPort").Value);
                Assert.Equal(host.DataDir, carried.Element("DataDir").Value);
            }
        }
    }
}
