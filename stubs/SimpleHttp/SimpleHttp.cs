// Stand-in for the SimpleHTTP library, which no package registry here serves: a small working
// replacement on System.Net.HttpListener with only the members that MetroPlayOutServer calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SimpleHttp
{
    /// <summary>
    /// Routes: each pattern is a regular expression matched against the whole Url.PathAndQuery,
    /// where {name} stands for one part (no '/', '?' or '&amp;') handed to the action under that
    /// name. Routes are tried in the order they were added; a request none takes answers 404.
    /// </summary>
    public static class Route
    {
        private static readonly List<(string Method, Regex Pattern, Action<HttpListenerRequest, HttpListenerResponse, Dictionary<string, string>> Action)> routes =
            new List<(string, Regex, Action<HttpListenerRequest, HttpListenerResponse, Dictionary<string, string>>)>();

        /// <summary>Runs first; true means the request is handled.</summary>
        public static Func<HttpListenerRequest, HttpListenerResponse, bool> Before { get; set; }

        /// <summary>Called when a route throws.</summary>
        public static Action<HttpListenerRequest, HttpListenerResponse, Exception> Error { get; set; }

        public static void Add(string pattern, Action<HttpListenerRequest, HttpListenerResponse, Dictionary<string, string>> action, string method = "GET")
        {
            var regex = new Regex("^" + Regex.Replace(pattern, @"\{(\w+)\}", "(?<$1>[^/?&]*)") + "$");
            routes.Add((method, regex, action));
        }

        public static Task OnHttpRequestAsync(HttpListenerRequest rq, HttpListenerResponse rp)
        {
            return Task.Run(() =>
            {
                if (Before?.Invoke(rq, rp) == true)
                    return;
                foreach (var route in routes)
                {
                    var match = route.Pattern.Match(rq.Url.PathAndQuery);
                    if (!match.Success || !string.Equals(route.Method, rq.HttpMethod, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var args = route.Pattern.GetGroupNames().Where(name => !char.IsDigit(name[0]))
                        .ToDictionary(name => name, name => match.Groups[name].Value);
                    try
                    {
                        route.Action(rq, rp, args);
                    }
                    catch (Exception ex) when (Error != null)
                    {
                        Error(rq, rp, ex);
                    }
                    return;
                }
                rp.WithCode(HttpStatusCode.NotFound).AsText("Not found", "text/plain");
            });
        }
    }

    public static class HttpServer
    {
        /// <summary>
        /// Listens on every address of the port until the token is cancelled.
        /// </summary>
        public static async Task ListenAsync(int port, CancellationToken token, Func<HttpListenerRequest, HttpListenerResponse, Task> onRequest)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
            using (token.Register(listener.Stop))
            {
                while (!token.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                    _ = onRequest(context.Request, context.Response);
                }
            }
            listener.Close();
        }
    }

    public static class ResponseExtensions
    {
        /// <summary>
        /// Writes the text in the response's ContentEncoding (UTF-8 when unset) and closes it.
        /// </summary>
        public static void AsText(this HttpListenerResponse response, string text, string mime)
        {
            var encoding = response.ContentEncoding ?? Encoding.UTF8;
            var body = encoding.GetBytes(text);
            response.ContentType = $"{mime}; charset={encoding.WebName}";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        public static HttpListenerResponse WithCode(this HttpListenerResponse response, HttpStatusCode code)
        {
            response.StatusCode = (int)code;
            return response;
        }
    }
}
