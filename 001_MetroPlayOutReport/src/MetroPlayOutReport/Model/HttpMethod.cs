/*
 * Builds and sends HTTP GET requests to a configured remote server. An HttpMethod holds a relative
 * path and an ordered list of HttpParam. ToString joins them into a "path?name=value&..." query,
 * and RequestGet or RequestGetAsync appends that query to a host and returns the response body as
 * text. GetHost builds the default host from the settings. Subclasses fix the path and preset
 * parameters for one endpoint, and callers change the values through the indexer-backed
 * properties.
 */
using MetroPlayOutReport.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MetroPlayOutReport.Model
{
	public class HttpMethod
	{
		public HttpMethod(string _method, List<HttpParam> _params)
		{
			Method = _method;
			Params = _params;
		}

		public string Method { get; }

		public List<HttpParam> Params { get; }

		/// <summary>
		/// Unlike ToString, this needs Params to be non-null.
		/// </summary>
		public int ParamsCount => Params.Count;

		public override string ToString()
		{
			var sb = new StringBuilder();

			// Example: path "data/GetPlaylist/" with Platform "metro1" and a date gives
			// "data/GetPlaylist/?Platform=metro1&date=2019-06-13".
			if (Params != null && Params.Count > 0)
			{
				sb.Append(Method + "?");
				// Each HttpParam is written as name=value, the value URL-encoded.
				sb.Append(string.Join("&", Params));
			}
			else
			{
				sb.Append(Method ?? "");
			}
			return sb.ToString();
		}

		/// <summary>
		/// The name match ignores case. First throws InvalidOperationException when no parameter
		/// matches, and when names repeat the first one wins.
		/// </summary>
		public HttpParam this[string index] => Params.First(p => string.Equals(p.Name, index, StringComparison.InvariantCultureIgnoreCase));

		public string RequestGet() => RequestGet(GetHost());

		public string RequestGet(string host)
		{
			string resString = string.Empty;
			Uri requestUri = new Uri($"{host.TrimEnd('/')}/{ToString()}");

			var request = (HttpWebRequest)WebRequest.Create(requestUri);
			request.Method = "GET";

			Logger.Info($"HttpRequest '{request.Address}'");
			// GetResponse throws WebException for error statuses, so the body is read only for
			// successful responses.
			using (HttpWebResponse resp = (HttpWebResponse)request.GetResponse())
			{
				Logger.Debug($"HttpResponse status:{resp.StatusCode} ContentType:{resp.ContentType}");
				using (System.IO.Stream stream = resp.GetResponseStream())
				{
					// The reader defaults to UTF-8 unless a byte order mark in the body says
					// otherwise.
					resString = new System.IO.StreamReader(stream).ReadToEnd();
					Logger.Debug($"{resString}");
				}
			}
			return resString;
		}

		public async Task<string> RequestGetAsync(string host)
		{
			Uri requestUri = new Uri($"{host.TrimEnd('/')}/{ToString()}");

			// A new HttpClient is created per call and disposed with its response; an error
			// status throws HttpRequestException.
			using (var httpClient = new HttpClient())
			using (HttpResponseMessage res = await httpClient.GetAsync(requestUri))
				return await res.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
		}

		/// <summary>
		/// The token reaches only GetAsync; the body is read without it, so cancelling after the
		/// headers arrive does not stop the read.
		/// </summary>
		public async Task<string> RequestGetAsync(string host, CancellationToken cancelation)
		{
			Uri requestUri = new Uri($"{host.TrimEnd('/')}/{ToString()}");

			using (var httpClient = new HttpClient())
			using (HttpResponseMessage res = await httpClient.GetAsync(requestUri, cancelation))
				return await res.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
		}

		public static string GetHost()
		{
			var sb = new StringBuilder();
			sb.Append(Settings.Default.remoteUrl);
			if (Settings.Default.remotePort != 80)
			{
				sb.Append($":{Settings.Default.remotePort}");
			}

			return sb.ToString();
		}

	}

	/// <summary>
	/// One query parameter. Name and initial value must both be non-null, and the type of the first
	/// value decides how later assignments are checked.
	/// </summary>
	public class HttpParam
	{
		public HttpParam(string name, object value)
		{
			this.Name = name ?? throw new ArgumentNullException(nameof(name));
			this.Value = value ?? throw new ArgumentNullException(nameof(value));
		}

		public string Name { get; }

		private object value;
		public object Value
		{
			get => this.value;
			set
			{
				// Once the stored value is a DateTime, later assignments must be a DateTime or a
				// string that DateTime.Parse accepts in the current culture; a bad string throws
				// FormatException, and any other type throws ArgumentException. The constructor's
				// first assignment lands here with no stored value yet, so any value is taken as
				// is.
				if (this.value is DateTime)
				{
					if (value is string)
					{
						this.value = DateTime.Parse(value as string);
					}
					else if (value is DateTime)
					{
						this.value = value;
					}
					else
					{
						throw new ArgumentException("Value must be 'string' or 'DateTime'");
					}
				}
				else
				{
					this.value = value;
				}
			}
		}

		public override string ToString()
		{
			// Dates are written with the time dropped, e.g. 2019-06-13; other values use their own
			// ToString and are then escaped, so "a b" becomes "a%20b".
			string val = (Value is DateTime) ? ((DateTime)Value).ToString("yyyy-MM-dd") : Value.ToString();
			return $"{Name}={Uri.EscapeDataString(val)}";
		}
	}

	public class GetReportMethod : HttpMethod
	{
		public GetReportMethod() : base("GetReport/", new List<HttpParam>())
		{ }
	}

	public class GetPlaylistMethod : HttpMethod
	{
		/// <summary>
		/// Date starts at the current local time and, being a DateTime, later accepts only a
		/// DateTime or a parseable string.
		/// </summary>
		public GetPlaylistMethod(int metro) : base("data/GetPlaylist/", new List<HttpParam>()
		{
			new HttpParam("Platform", $"metro{metro}"),
			new HttpParam("date", DateTime.Now)
		})
		{ }

		public HttpParam Platform => this["Platform"];
		public HttpParam Date => this["date"];
	}
	public class PlaylistLoadedMethod : HttpMethod
	{
		/// <summary>
		/// The token starts as a fixed string, so it accepts any value later, while date stays
		/// limited to dates.
		/// </summary>
		public PlaylistLoadedMethod(int metro) : base("data/PlaylistLoaded/", new List<HttpParam>()
		{
			new HttpParam("Platform", $"metro{metro}"),
			new HttpParam("date", DateTime.Now),
			new HttpParam("token", "PlatformPlaylistToken")
		})
		{ }

		public HttpParam Platform => this["Platform"];
		public HttpParam Date => this["date"];
		public HttpParam Token => this["token"];
	}

	public class GetAdFileMethod : HttpMethod
	{
		/// <summary>
		/// id starts as a string, so any object can be assigned through the id property.
		/// </summary>
		public GetAdFileMethod() : base("data/GetAdFile/", new List<HttpParam>()
		{
			new HttpParam("id", "PlannedAds.ID")
		})
		{ }
		public HttpParam id => this["id"];
	}

	public class AdFileLoadedMethod : HttpMethod
	{
		public AdFileLoadedMethod() : base("data/AdFileLoaded/", new List<HttpParam>()
		{
			new HttpParam("id", "PlannedAds.ID"),
			new HttpParam("token", "PlatformPlaylistToken"),
			new HttpParam("status", "ok")
		})
		{ }

		public HttpParam id => this["id"];
		public HttpParam Token => this["token"];
		public HttpParam Status => this["status"];
	}

}
