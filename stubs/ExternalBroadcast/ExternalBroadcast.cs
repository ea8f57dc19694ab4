// Stand-in for the remote ad server that MetroPlayOutServer asks (an ad service: a plain
// stand-in, not a rebuild). It serves playlists and ad files from a folder, computes each
// checksum from the file, and records the two confirmations.
//
//   mono ExternalBroadcast.exe [--port 8080] [--dir DIR]
//
//   DIR/metro<N>_<yyyy-MM-dd>.xml   the playlist of line N for that date (404 when there is none)
//   DIR/files/<id>.<ext>            the ad file <id>
//   DIR/confirmations.log           one line per PlaylistLoaded and AdFileLoaded
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ExternalBroadcast
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = 8080;
            var dir = ".";
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--dir")
                    dir = args[i + 1];
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
            Console.WriteLine($"ExternalBroadcast stand-in on port {port}, data in {Path.GetFullPath(dir)}");
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Answer(context, dir));
            }
        }

        private static void Answer(HttpListenerContext context, string dir)
        {
            var request = context.Request;
            var query = request.QueryString;
            var path = request.Url.AbsolutePath;
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
            try
            {
                switch (path)
                {
                    case "/data/GetPlaylist/":
                        SendFile(context, Path.Combine(dir, $"{query["Platform"]}_{query["date"]}.xml"), "text/xml");
                        break;
                    case "/data/GetAdFile/":
                        var file = FindAdFile(dir, query["id"]);
                        if (file == null)
                        {
                            Send(context, 404, Encoding.UTF8.GetBytes("<error>no such ad file</error>"), "text/xml");
                            break;
                        }
                        string checksum;
                        using (var sha = SHA256.Create())
                        using (var stream = File.OpenRead(file))
                            checksum = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
                        var url = $"http://{request.Url.Authority}/files/{Uri.EscapeDataString(Path.GetFileName(file))}";
                        var movie = new XElement("movie", new XAttribute("id", query["id"]),
                            new XElement("file", url),
                            new XElement("checksum", checksum),
                            new XElement("file_id", query["id"]));
                        Send(context, 200, Encoding.UTF8.GetBytes(movie.ToString()), "text/xml");
                        break;
                    case "/data/PlaylistLoaded/":
                    case "/data/AdFileLoaded/":
                        lock (typeof(Program))
                        {
                            File.AppendAllText(Path.Combine(dir, "confirmations.log"),
                                $"{path.Split('/')[2]} {Uri.UnescapeDataString(request.Url.Query.TrimStart('?'))}{Environment.NewLine}");
                        }
                        Send(context, 200, Encoding.UTF8.GetBytes("<success>OK</success>"), "text/xml");
                        break;
                    default:
                        SendFile(context, path.StartsWith("/files/") ? Path.Combine(dir, "files", Path.GetFileName(Uri.UnescapeDataString(path))) : null, "application/octet-stream");
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Send(context, 500, Encoding.UTF8.GetBytes(e.Message), "text/plain");
            }
        }

        private static string FindAdFile(string dir, string id)
        {
            var files = Path.Combine(dir, "files");
            return Directory.Exists(files) ? Directory.GetFiles(files).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == id) : null;
        }

        private static void SendFile(HttpListenerContext context, string file, string mime)
        {
            if (file != null && File.Exists(file))
                Send(context, 200, File.ReadAllBytes(file), mime);
            else
                Send(context, 404, Encoding.UTF8.GetBytes("Not found"), "text/plain");
        }

        private static void Send(HttpListenerContext context, int status, byte[] body, string mime)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = mime;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
