using log4net.Config;
using MetroPlayOutReport.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MetroPlayOutReport
{
	static class Program
	{
		/// <summary>
		/// Each argument is a host URL (http://host:port); a first argument beginning with '#'
		/// names the settings instance and is not a host. Without a host the default MetroReport
		/// (http://localhost:4443) is asked.
		/// </summary>
		static void Main(string[] args)
		{
			XmlConfigurator.Configure();
			var hosts = args.Where((arg, i) => !(i == 0 && arg.StartsWith("#"))).ToList();
			if (hosts.Count == 0)
			{
				hosts.Add(new MetroReport().GetHost());
			}
			foreach (var host in hosts)
			{
				PrintReport(host);
			}
		}

		private static void PrintReport(string host)
		{
			try
			{
				var uri = new Uri(host);
				var metroReport = new MetroReport($"{uri.Scheme}://{uri.Host}", uri.Port);
				var xml = metroReport.GetReportXml();
				if (string.IsNullOrEmpty(xml))
				{
					Console.WriteLine($"{metroReport}: no answer");
					return;
				}
				var report = ReportFromHost.FromXml(metroReport.ToString(), xml);
				if (report.Metros.Length == 0 && report.Movies.Length == 0)
				{
					Console.WriteLine($"{report.Host}: the answer is not a report");
					return;
				}
				Console.WriteLine($"{report.Host}: lines {string.Join(",", report.Metros)}");
				foreach (var movie in report.Movies)
				{
					Console.WriteLine($"  {movie.Id}\t{movie.State}\terrors:{movie.ErrorLoadCounter}\t{movie.ErrorMessage}");
				}
			}
			catch (Exception e)
			{
				Console.WriteLine($"{host}: the answer is not a report ({e.Message})");
			}
		}
	}
}
