using MetroPlayOutReport.Model;
using MetroPlayOutReport.Properties;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace MetroPlayOutReport.Tests
{
	public class ReportTests
	{
		private const string report = @"<report metro_list='1,2'>
  <movie id='DemoDV' FileId='DemoDV' CreationDate='0001-01-01T00:00:00Z' LastAccess='2019-06-13T10:31:37Z' LastAttemptToDownload='0001-01-01T00:00:00Z'>
    <checksum>79469baf</checksum>
    <state state='Ready' errorLoadCounter='0'>ok</state>
  </movie>
  <movie id='its-my-life' FileId='its-my-life' CreationDate='0001-01-01T00:00:00Z' LastAccess='2019-06-13T10:31:38Z' LastAttemptToDownload='2019-06-13T10:42:08Z'>
    <checksum>f19893c4</checksum>
    <state state='Error' errorLoadCounter='10'>The remote server returned an error: (404) Not Found.</state>
  </movie>
</report>";

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		[Fact]
		public async Task MainPrintsEveryAdFileOfAHostAndOneLineForAHostThatIsDown()
		{
			Settings.Default.DataDir = Path.Combine(Path.GetTempPath(), "MetroPlayOutReport.Tests");
			var port = FreePort();
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			_ = Task.Run(() =>
			{
				for (var n = 0; ; n++)
				{
					var context = listener.GetContext();
					// The first request gets the report, the later ones an error page.
					context.Response.StatusCode = n == 0 ? 200 : 404;
					var body = Encoding.UTF8.GetBytes(n == 0 ? report : "<error/>");
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
			});
			var output = new StringWriter();
			var stdout = Console.Out;
			Console.SetOut(output);
			try
			{
				typeof(MetroReport).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "#test", $"http://127.0.0.1:{port}", $"http://127.0.0.1:{FreePort()}" } });
				await Assert.ThrowsAsync<HttpRequestException>(() => new MetroReport("http://127.0.0.1", port).GetReportXmlAsync(CancellationToken.None));
			}
			finally
			{
				Console.SetOut(stdout);
				listener.Close();
			}
			var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(4, lines.Length);
			Assert.Equal($"http://127.0.0.1:{port}: lines 1,2", lines[0]);
			Assert.Equal("  DemoDV\tReady\terrors:0\tok", lines[1]);
			Assert.Equal("  its-my-life\tError\terrors:10\tThe remote server returned an error: (404) Not Found.", lines[2]);
			Assert.EndsWith(": no answer", lines[3]);
		}

		[Fact]
		public void TryParseListDropsRepeatsAndTrailingCommasAndGivesNothingForABadEntry()
		{
			Assert.Equal(new[] { 1, 2 }, ReportFromHost.TryParseList("1,2,2,"));
			Assert.Empty(ReportFromHost.TryParseList("1,x"));
			Assert.Empty(ReportFromHost.TryParseList(null));
		}

		[Fact]
		public void FromXElementFallsBackForMissingValuesAndIgnoresAMovieWithoutId()
		{
			var movie = MovieReport.FromXElement(XElement.Parse("<movie id='a' LastAccess='not a date'><state state='Lost'/></movie>"));
			Assert.Equal("a", movie.Id);
			Assert.Equal(DateTime.MinValue, movie.LastAccess);
			Assert.Equal(MovieState.None, movie.State);
			Assert.Equal(int.MinValue, movie.ErrorLoadCounter);
			Assert.Equal("", movie.ErrorMessage);

			var noId = MovieReport.FromXElement(XElement.Parse("<movie FileId='f'><state state='Ready'>ok</state></movie>"));
			Assert.Null(noId.FileId);
			Assert.Equal(MovieState.None, noId.State);
			Assert.Equal("Unknown", noId.ErrorMessage);
		}
	}
}
