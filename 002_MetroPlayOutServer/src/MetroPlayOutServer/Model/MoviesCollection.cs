/*
 * Keeps one shared Movie object per id, loaded from MovieDb at start and saved after each change
 * made here. Playlists and the reload handler pass movies to QueueDownload with a token; a pool
 * worker downloads each one, records the outcome on the movie, saves it and reports the status
 * with AdFileLoaded. A timer polls downloading movies for timeouts, and OnGetReport turns the
 * whole set into report XML.
 */
using MetroPlayOutServer.Client;
using MetroPlayOutServer.Properties;
using MetroPlayOutServer.Server;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace MetroPlayOutServer.Model
{
    /// <summary>
    /// The movies known, one object per id, kept in Movies.db. Downloads run on a
    /// CustomThreadPool, one queue entry per movie; each download is confirmed to the remote
    /// server with AdFileLoaded.
    /// </summary>
    public class MoviesCollection
    {
        private readonly ConcurrentDictionary<string, Movie> movies;
        /// <summary>The token of the playlist that asked for each queued movie.</summary>
        private readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        private readonly CustomThreadPool downloads = new CustomThreadPool(2);
        private readonly Timer timeOutTimer;

        public MoviesCollection()
        {
            using (var mdb = new MovieDb())
            {
                // ToDictionary throws if the database holds two movies with the same id, which
                // stops construction.
                movies = new ConcurrentDictionary<string, Movie>(mdb.QueryAllMovies().ToDictionary(m => m.Id));
            }
            // The callback runs every 10 s, first after 10 s, on a timer thread alongside the
            // download workers.
            timeOutTimer = new Timer(state =>
            {
                foreach (var movie in movies.Values.Where(m => m.IsDowloading))
                    movie.CheckTimeOutAndCancel();
            }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// The movie with this id; a new id is added and stored.
        /// </summary>
        public Movie GetOrAdd(string id)
        {
            // Under contention ConcurrentDictionary may run the factory more than once for one id,
            // so one id can be saved twice, but only one Movie object is kept.
            return movies.GetOrAdd(id, newId =>
            {
                var movie = new Movie { Id = newId };
                Save(movie);
                return movie;
            });
        }

        public void Save(Movie movie)
        {
            using (var mdb = new MovieDb())
            {
                mdb.InsertOrUpdateMovie(movie);
            }
        }

        public void QueueDownload(Movie movie, string token)
        {
            if (movie.IsDowloading)
                return;
            // The token is stored before queuing so Download can find it; a second call for the
            // same movie before its download ends replaces it.
            tokens[movie.Id] = token;
            downloads.QueueWorkItemIfObjectNoExist(Download, movie);
        }

        private void Download(object state)
        {
            var movie = (Movie)state;
            movie.IsDowloading = true;
            try
            {
                if (string.IsNullOrWhiteSpace(movie.Checksum))
                    movie.GetInfo();
                if (!movie.CheckLocalFile())
                {
                    movie.GenerateTmpPathAndUpdateState();
                    Exception error = null;
                    using (var completed = new ManualResetEventSlim())
                    {
                        // The handler is attached before LoadAsync so a completion raised at once
                        // is not missed, and Wait blocks this worker until LoadCompleted fires.
                        EventHandler<Movie.LoadCompletedEventArgs> onCompleted = (s, e) => { error = e.Error; completed.Set(); };
                        movie.LoadCompleted += onCompleted;
                        movie.LoadAsync();
                        completed.Wait();
                        movie.LoadCompleted -= onCompleted;
                    }
                    if (error != null)
                        throw error;
                    // A load that ended without error but left the movie not ready is counted as a
                    // failure.
                    if (!movie.IsReady)
                        throw new OperationCanceledException($"Load Movie({movie.Id}) canceled");
                }
                movie.LastErrorMessage = "ok";
            }
            catch (Exception e)
            {
                movie.ErrorLoadCounter++;
                movie.LastErrorMessage = e.Message;
                Logger.Error($"Download of movie {movie.Id} failed", e);
            }
            finally
            {
                movie.IsDowloading = false;
            }
            // Set after both success and failure, and saved together with the outcome below.
            movie.LastAttemptToDownload = DateTime.Now;
            try
            {
                Save(movie);
                tokens.TryRemove(movie.Id, out var token);
                var adFileLoaded = new AdFileLoadedMethod();
                adFileLoaded.id.Value = movie.Id;
                // A movie queued without a recorded token reports an empty token.
                adFileLoaded.Token.Value = token ?? "";
                // Status is "ok" on success or the exception message, e.g. the cancellation text
                // above.
                adFileLoaded.Status.Value = movie.LastErrorMessage;
                adFileLoaded.RequestGet();
            }
            catch (Exception e)
            {
                Logger.Error($"AdFileLoaded({movie.Id}) failed", e);
            }
        }

        /// <summary>
        /// /ReloadAdFile: the movie forgets its description and its file and is queued again.
        /// </summary>
        public void OnReloadAdFile(object sender, MetroServer.ReloadAdFileEventArgs e)
        {
            var movie = GetOrAdd(e.Id);
            movie.Delete();
            // Clearing Checksum makes Download call GetInfo again; a movie already downloading is
            // not queued again by QueueDownload.
            movie.Checksum = null;
            movie.RemotePath = null;
            movie.FileId = null;
            Save(movie);
            QueueDownload(movie, "");
        }

        /// <summary>
        /// /GetReport/: &lt;report metro_list="1,2"&gt; with one &lt;movie&gt; per known movie.
        /// </summary>
        public void OnGetReport(object sender, MetroServer.GetReportEventArgs e)
        {
            // The state attribute is "Error" only for a movie that is not ready and whose last
            // message is neither empty nor "ok"; a ready movie with an old error message still
            // shows its State. Dates are UTC round-trip strings and movies are sorted by id.
            e.ReportResult = new XElement("report",
                new XAttribute("metro_list", Settings.Default.MetroList),
                movies.Values.OrderBy(m => m.Id).Select(m => new XElement("movie",
                    new XAttribute("id", m.Id),
                    new XAttribute("FileId", m.FileId ?? ""),
                    new XAttribute("CreationDate", m.CreationDate.ToUniversalTime().ToString("o")),
                    new XAttribute("LastAccess", m.LastAccess.ToUniversalTime().ToString("o")),
                    new XAttribute("LastAttemptToDownload", m.LastAttemptToDownload.ToUniversalTime().ToString("o")),
                    new XElement("checksum", m.Checksum ?? ""),
                    new XElement("RemotePath", m.RemotePath ?? ""),
                    new XElement("state",
                        new XAttribute("state", m.IsReady || string.IsNullOrEmpty(m.LastErrorMessage) || m.LastErrorMessage == "ok" ? m.State.ToString() : "Error"),
                        new XAttribute("errorLoadCounter", m.ErrorLoadCounter),
                        m.LastErrorMessage ?? "")))).ToString();
        }
    }
}
