/*
 * Parses an XML report sent by a playout host into objects. ReportFromHost.FromXml reads the
 * root's metro_list attribute into distinct integers and turns each movie element into a
 * MovieReport through FromXElement. A single field that is missing or fails to parse falls back to
 * a default instead of throwing. Malformed XML as a whole still throws from XDocument.Parse.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace MetroPlayOutReport.Model
{
	class MovieReport
	{
		/// <summary>
		/// Shows the layout the parsers read: a report root with metro_list, movie elements with id
		/// and date attributes, a checksum child, and a state child with state and errorLoadCounter
		/// attributes whose text is the message.
		/// </summary>
		private const string xmlSample = @"
<report metro_list='1,2'>
  <movie id='DemoDV' FileId='DemoDV' CreationDate='0001-01-01T00:00:00Z' LastAccess='2019-06-13T10:31:37.5464916Z' LastAttemptToDownload='0001-01-01T00:00:00Z'>
    <checksum>79469baf4dca0daad0eeb9ea99af964e803381f2ce3147e0138303898fe6957b</checksum>
    <state state='Ready' errorLoadCounter='0'>ok</state>
  </movie>
  <movie id='Hobit.2012.Dt.DVDScr' FileId='Hobit.2012.Dt.DVDScr' CreationDate='0001-01-01T00:00:00Z' LastAccess='2019-06-13T10:31:37.3073768Z' LastAttemptToDownload='2019-05-17T11:38:22.713823Z'>
    <checksum>2f46f783107ea127980fa1b67c1925ec833a51db904860a3a95bb811fa16e483</checksum>
    <state state='Ready' errorLoadCounter='0'>ok</state>
  </movie>
  <movie id='In-Grid  --Tu Es Foutu' FileId='In-Grid  --Tu Es Foutu' CreationDate='0001-01-01T00:00:00Z' LastAccess='2019-06-13T10:31:37.780815Z' LastAttemptToDownload='0001-01-01T00:00:00Z'>
    <checksum>77b5ad077015f7b426cdbdf1cd2011e3e8d782d1ce35ad46fe11bc13c862b955</checksum>
    <state state='Ready' errorLoadCounter='0'>ok</state>
  </movie>
  <movie id='Lvenok_i_Cherepaha' FileId='Lvenok_i_Cherepaha' CreationDate='0001-01-01T00:00:00Z' LastAccess='2019-06-13T10:31:37.4389184Z' LastAttemptToDownload='2019-06-13T10:41:58.3930088Z'>
    <checksum>6a816d839c00be412b85fcbe89638ccd11008b519c6281a8f5a7ff79df1751281</checksum>
    <state state='Error' errorLoadCounter='10'>The remote server returned an error: (404) Not Found.</state>
  </movie>
  <movie id='its-my-life' FileId='its-my-life' CreationDate='0001-01-01T00:00:00Z' LastAccess='2019-06-13T10:31:38.0695872Z' LastAttemptToDownload='2019-06-13T10:42:08.4007169Z'>
    <checksum>f19893c4bfe2ba1439c70f12c23a04a80cad96dda8c770b355c55b38c103aeac</checksum>
    <state state='Error' errorLoadCounter='10'>The remote server returned an error: (404) Not Found.</state>
  </movie>
</report>";

		public string Id { get; set; }
		public string FileId { get; set; }
		public string Checksum { get; set; }
		public string RemotePath { get; set; }
		/// <summary>
		/// These Now defaults survive only on objects that FromXElement returns without an id; for
		/// parsed movies they are overwritten with the parsed date or DateTime.MinValue.
		/// </summary>
		public DateTime CreationDate { get; internal set; } = DateTime.Now;
		public DateTime LastAccess { get; internal set; } = DateTime.Now;
		public int ErrorLoadCounter { get; internal set; }
		public DateTime LastAttemptToDownload { get; internal set; }
		public MovieState State { get; set; }
		/// <summary>
		/// "Unknown" remains only on reports without an id; otherwise this holds the state
		/// element's text.
		/// </summary>
		public string ErrorMessage { get; set; } = "Unknown";

		internal static MovieReport FromXElement(XElement movieElem)
		{
			var res = new MovieReport();
			// A null element gives an empty report whose Id is null.
			if (movieElem is null) return res;
			
			var Id = movieElem.Attribute("id")?.Value ?? "";
			var FileId = movieElem.Attribute("FileId")?.Value ?? "";
			DateTime CreationDate;
			// TryParse uses the current culture; a missing or unreadable date becomes
			// DateTime.MinValue.
			if (!DateTime.TryParse(movieElem.Attribute("CreationDate")?.Value ?? "", out CreationDate)) CreationDate = default;
			DateTime LastAccess;
			if (!DateTime.TryParse(movieElem.Attribute("LastAccess")?.Value ?? "", out LastAccess)) LastAccess = default;
			DateTime LastAttemptToDownload;
			if (!DateTime.TryParse(movieElem.Attribute("LastAttemptToDownload")?.Value ?? "", out LastAttemptToDownload)) LastAttemptToDownload = default;

			var RemotePath = movieElem.Element("RemotePath")?.Value ?? "";
			var Checksum = movieElem.Element("checksum")?.Value ?? "";
			MovieState State;
			// The match is case-sensitive, so 'Ready' gives MovieState.Ready and 'ready' gives
			// None. Enum.TryParse also accepts numbers, so "3" gives Ready.
			if (!Enum.TryParse(movieElem.Element("state")?.Attribute("state")?.Value ?? "", out State)) State = MovieState.None;
			int ErrorLoadCounter;
			// A missing or non-numeric counter becomes int.MinValue, so it can be told apart from
			// a real count of 0.
			if (!int.TryParse(movieElem.Element("state")?.Attribute("errorLoadCounter")?.Value ?? "", out ErrorLoadCounter)) ErrorLoadCounter = int.MinValue;
			// The text is "ok" for ready files or the download error, as in the sample.
			var ErrorMessage = movieElem.Element("state")?.Value ?? "";

			// Если обнаружен ID то всё ок и приравниваем результат в res
			// Иначе возвращаем пустой объект
			if (!string.IsNullOrWhiteSpace(Id))
			{
				res.Id = Id;
				res.FileId = FileId;
				res.Checksum = Checksum;
				res.RemotePath = RemotePath;
				res.CreationDate = CreationDate;
				res.LastAccess = LastAccess;
				res.ErrorLoadCounter = ErrorLoadCounter;
				res.LastAttemptToDownload = LastAttemptToDownload;
				res.State = State;
				res.ErrorMessage = ErrorMessage;
			}
			return res;

		}
	}
	/// <summary>
	/// Holds one host's report: the platform numbers it lists and its movies.
	/// </summary>
	internal class ReportFromHost
	{
		public string Host { get; set; }
		public int[] Metros { get; private set; }
		public MovieReport[] Movies { get; private set; }

		public ReportFromHost(string host, string metro_list, MovieReport[] movies)
		{
			this.Host = host;
			this.Metros = TryParseList(metro_list);
			this.Movies = movies;
		}

		/// <summary>
		/// Example: " 1,2, " is trimmed of spaces and commas to "1,2", giving [1,2], and "1,1, 3"
		/// gives [1,3]. A null or empty input, or any item that is not an integer, throws inside
		/// the try, and the whole result becomes an empty array.
		/// </summary>
		public static int[] TryParseList(string metroList)
		{
			try
			{
				return metroList.Trim(" ,".ToArray())
							.Split(',')
							.Select(m => int.Parse(m))
							.Distinct()
							.ToArray();
			}
			catch 
			{
			}
			return new int[] { };
		}

		internal static ReportFromHost FromXml(string host, string reportXml)
		{

			// Malformed XML throws XmlException here; it is not caught.
			var res = XDocument.Parse(reportXml);
			// A missing root or metro_list passes null, which TryParseList turns into an empty
			// array. Descendants finds movie elements at any depth.
			return new ReportFromHost(host,
				res.Element("report")?.Attribute("metro_list")?.Value,
				res.Descendants("movie").Select(mr => MovieReport.FromXElement(mr)).ToArray());
		}
	}
}
