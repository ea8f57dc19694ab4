/*
 * Builds query-string GET requests against a remote server and returns the response body as text.
 * HttpMethod holds a path and an ordered list of HttpParam name/value pairs, and its ToString
 * renders them as "path?name=value&...", which RequestGet and RequestGetAsync append to a host.
 * The host comes from the remoteUrl and remotePort settings unless the caller passes one. Each
 * subclass presets the path and parameters for one endpoint and exposes those parameters through
 * properties backed by the case-insensitive indexer, so callers can change values before sending.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using MetroPlayOutServer.Properties;

namespace MetroPlayOutServer.Model
{

    /// <summary>
    /// A request path plus its parameters, both fixed at construction; the list itself is shared,
    /// so adding to or editing it changes later requests.
    /// </summary>
    public class HttpMethod
    {

        public HttpMethod(string _method, List<HttpParam> _params)
        {
            Method = _method;
            Params = _params;
        }

        public string Method
        {
            get;
        }

        public List<HttpParam> Params
        {
            get;
        }

        public int ParamsCount
        {
            get
            {
                return this.Params.Count;
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            // For example, path "data/GetAdFile/" with one param id=7 renders
            // "data/GetAdFile/?id=7"; with no params the result ends in a bare "?".
            builder.Append(Method + "?");
            // string.Join calls each HttpParam.ToString, which formats and URL-encodes the value.
            builder.Append(string.Join("&", Params));

            return builder.ToString();
        }

        public HttpParam this[string index]
        {
            get
            {
                // Name matching ignores case, so this["Date"] finds "date"; with duplicate names
                // the first wins, and First throws InvalidOperationException when none match.
                return Params.First(p => string.Equals(p.Name, index, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        public string RequestGet()
        {
            return RequestGet(GetHost());
        }

        public string RequestGet(string host)
        {
            Uri uri = new Uri($"{host.TrimEnd('/')}/{ToString()}");
            string result = string.Empty;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            
            request.Method = "GET";

            switch (request.Method.ToUpper())
            {
                case "GET":
                    {
                        Properties.Logger.Info($"HttpRequest '{request.Address}'");
                        // HttpWebRequest.GetResponse throws WebException for error statuses, so
                        // only successful responses reach the body read.
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            Properties.Logger.Debug($"HttpResponse status:{response.StatusCode} ContentType:{response.ContentType}");
                            using (var stream = response.GetResponseStream())
                            {
                                // The whole body is read into one string before the stream is
                                // closed.
                                result = new StreamReader(stream).ReadToEnd();
                                Properties.Logger.Debug(result ?? "");
                            }
                        }
                        break;
                    }
            }

            return result;
        }

        public async Task<string> RequestGetAsync()
        {
            return await RequestGetAsync(GetHost());
        }

        public async Task<string> RequestGetAsync(string host)
        {
            Uri uri = new Uri($"{host.TrimEnd('/')}/{ToString()}");
            // Unlike RequestGet, this path does not log; an error status throws
            // HttpRequestException.
            using (var client = new HttpClient())
            using (var result = await client.GetAsync(uri))
                return await result.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        }

        public static string GetHost()
        {
            StringBuilder builder = new StringBuilder();

            builder.Append($"{Settings.Default.remoteUrl}");
            if (Settings.Default.remotePort != 80)
            {
                builder.Append($":{Settings.Default.remotePort}");
            }

            return builder.ToString();
        }
    }

    public class HttpParam
    {
        /// <summary>
        /// Backing field for Value; its type at construction decides how later assignments are
        /// handled.
        /// </summary>
        private object value;

        public HttpParam(string name, object value)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            // Assigning through the property runs the setter while the field is still null, so the
            // value is stored unchanged and a DateTime here makes this a date parameter from then
            // on.
            this.Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Name
        {
            get;
        }

        public object Value
        {
            get
            {
                return value;
            }

            set
            {
                // A date parameter stays a DateTime: strings are parsed and any other type throws,
                // while non-date parameters accept any object.
                if (this.value is DateTime)
                {
                    if (value is string)
                    {
                        // DateTime.Parse uses the current culture and throws FormatException for
                        // text it cannot read.
                        this.value = DateTime.Parse(value as string);
                        return;
                    }
                    if (value is DateTime)
                    {
                        this.value = value;
                        return;
                    }
                    throw new ArgumentException("Value must be 'string' or 'DateTime'");
                }

                this.value = value;
            }
        }

        public override string ToString()
        {
            // DateTime values keep only the day, e.g. 2024-03-05 14:30 becomes "date=2024-03-05",
            // and other values use their own ToString. Values are URL-encoded, so a value holding
            // '&', '=' or a space stays one value.
            string value = this.Value is DateTime ? ((DateTime)this.Value).ToString("yyyy-MM-dd") : this.Value.ToString();
            return $"{this.Name}={Uri.EscapeDataString(value)}";
        }
    }

    /// <summary>
    /// Playlist request for one platform, e.g. metro 2 sends Platform=metro2, with today's date and
    /// the configured root; Date and Root let callers adjust those before sending.
    /// </summary>
    public class GetPlaylistMethod : HttpMethod
    {
        public GetPlaylistMethod(int metro) : base(
            "data/GetPlaylist/", new List<HttpParam>
            {
                new HttpParam("Platform", $"metro{metro}"),
                new HttpParam("date", DateTime.Now),
                new HttpParam("root", Properties.Settings.Default.Root)
            })
        { }

        public HttpParam Date
        {
            get { return this["date"]; }
        }

        public HttpParam Root
        {
            get { return this["root"]; }
        }
    }

    public class PlaylistLoadedMethod : HttpMethod
    {
        /// <summary>
        /// Playlist acknowledgement for one platform, carrying today's date, a token, and the
        /// configured host and root; each is reachable through a property so callers can set the
        /// values for the playlist they loaded.
        /// </summary>
        public PlaylistLoadedMethod(int metro) : base(
            "data/PlaylistLoaded/", new List<HttpParam>
            {
                new HttpParam("Platform", $"metro{metro}"),
                new HttpParam("date", DateTime.Now),
                new HttpParam("token", "PlatformPlaylistToken"),
                new HttpParam("host", Properties.Settings.Default.Host),
                new HttpParam("root", Properties.Settings.Default.Root)
            })
        { }

        public HttpParam Date
        {
            get { return this["date"]; }
        }

        public HttpParam Token
        {
            get { return this["token"]; }
        }

        public HttpParam Host
        {
            get { return this["host"]; }
        }

        public HttpParam Root
        {
            get { return this["root"]; }
        }
    }

    public class GetAdFileMethod : HttpMethod
    {
        /// <summary>
        /// The id parameter starts as a string, so its setter will take a value of any type.
        /// </summary>
        public GetAdFileMethod() : base(
            "data/GetAdFile/", new List<HttpParam> {
                new HttpParam("id", "PlannedAds.ID")
            })
        { }

        public HttpParam id
        {
            get
            {
                return this["id"];
            }
        }
    }

    public class AdFileLoadedMethod : HttpMethod
    {
        /// <summary>
        /// Ad-file acknowledgement whose id, token, status, host and root all start as strings and
        /// can be replaced through the properties below.
        /// </summary>
        public AdFileLoadedMethod() : base(
            "data/AdFileLoaded/", new List<HttpParam>
            {
                new HttpParam("id", "PlannedAds.ID"),
                new HttpParam("token", "PlatformPlaylistToken"),
                new HttpParam("status", "ok"),
                new HttpParam("host", Properties.Settings.Default.Host),
                new HttpParam("root", Properties.Settings.Default.Root)
            })
        { }

        public HttpParam id
        {
            get
            {
                return this["id"];
            }
        }

        public HttpParam Token
        {
            get
            {
                return this["token"];
            }
        }

        public HttpParam Status
        {
            get
            {
                return this["status"];
            }
        }

        public HttpParam Host
        {
            get
            {
                return this["host"];
            }
        }

        public HttpParam Root
        {
            get
            {
                return this["root"];
            }
        }
    }
}
