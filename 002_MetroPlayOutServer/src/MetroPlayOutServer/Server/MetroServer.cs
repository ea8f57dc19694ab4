/*
 * Runs the embedded HTTP endpoint of the play-out server. It registers URL patterns on the static
 * Route table, turns each matched request into a typed EventArgs object, raises the matching
 * public event, and builds the reply from whatever the subscribers left in that object. Each
 * request goes route handler, then parse or validate, then an OnXxx method, then the event, then
 * the reply. Subscribers can therefore set Result, HttpStatusCode, StatResult or ReportResult
 * before the response is written. Start or StartAsync opens the listener under a fresh
 * CancellationTokenSource, Stop cancels it, and StopWait waits briefly for the task that Start
 * launched.
 */
namespace MetroPlayOutServer.Server
{
    using ExternalEvents.Model;
    using SimpleHttp;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Tools;

    public class MetroServer
    {
        /// <summary>
        /// Token source for the running listener; cancelTasks() cancels it and sets it to null, so
        /// null means no listener is waiting on it.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Listener task created by Start only; StartAsync leaves it unset.
        /// </summary>
        private Task ts;

        public MetroServer()
        {
            // Route members are static, so the handlers registered here are shared process-wide
            // while calling the instance methods of this object.
            InitializeRoutes();
            // Cancels the listener when the WinForms application exits, even if Stop was never
            // called.
            Application.ApplicationExit += (s, e) => { cancelTasks(); };
        }

        /// <summary>
        /// Read through reflection on every access, so the reply of the "/" route always matches
        /// the loaded assembly.
        /// </summary>
        public static string AssemblyVersion
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        internal void InitializeRoutes()
        {
            Route.Before = (rq, rp) =>
            {
                Properties.Logger.Debug($"Requested: {rq.Url.PathAndQuery}");
                return false;
            };

            Route.Error = (rq, rp, ex) =>
            {
                // A status already set outside 2xx is kept; a success code left by a handler that
                // then threw becomes 400.
                if (rp.StatusCode >= 200 && rp.StatusCode <= 299) rp.StatusCode = (int)HttpStatusCode.BadRequest;
                rp.ContentEncoding = Encoding.UTF8;
                // The message is XML-escaped so characters such as < or & can't break the <error>
                // element.
                rp.AsText("<error>" + System.Security.SecurityElement.Escape(ex.Message) + "</error>", "text/xml"); 
            };

            Route.Add("/", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/ rq.Url:{rq.Url}");
                rp.ContentEncoding = Encoding.UTF8;
                rp.AsText($"{nameof(MetroPlayOutServer)}.{nameof(Server)} version:{AssemblyVersion}", "text/html");
            });

            // ExternalBroadcast timesheet reload
            Route.Add("/ReloadPlaylist/\\?Platform=metro{mNo}&date={date}", (rq, rp, args) =>
            {
                // In the pattern, {mNo} and {date} become keys of args, and the escaped ? matches
                // the literal query separator.
                Properties.Logger.Info($"/ReloadPlaylist metro{args["mNo"]} date:{args["date"]} rq.Url:{rq.Url}");
                rp.ContentEncoding = Encoding.UTF8;
                OnReloadPlaylist(rp, args);
            });

            // The doubled braces in this interpolated string produce literal {ext}, {mNo} and
            // {date} placeholders, giving the same pattern as the route above plus an extension
            // slot.
            Route.Add($"/ReloadPlaylist{{ext}}\\?Platform=metro{{mNo}}&date={{date}}", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/ReloadPlaylist{args["ext"]} metro{args["mNo"]} date:{args["date"]} rq.Url:{rq.Url}");
                // An empty extension or ".php" in any letter case is accepted; ".html", for
                // example, throws, and the Error handler then sends 400 with an XML error.
                if (!String.IsNullOrWhiteSpace(args["ext"]) && !String.Equals(args["ext"], ".php", StringComparison.OrdinalIgnoreCase)) throw new System.ArgumentException();
                rp.ContentEncoding = Encoding.UTF8;
                OnReloadPlaylist(rp, args);
            });
            // ExternalBroadcast ad reload
            Route.Add($"/ReloadAdFile/\\?id={{adsId}}", (rq, rp, args) =>
            {
                // Unescaped here only for the log line; ReloadAdFileEventArgs unescapes
                // args["adsId"] again by itself.
                string ad = System.Uri.UnescapeDataString(args["adsId"]);
                Properties.Logger.Info($"/ReloadAdFile ad={ad}");
                rp.ContentEncoding = Encoding.UTF8;
                OnReloadAdFile(rp, args);
            });

            Route.Add($"/ReloadAdFile{{ext}}\\?id={{adsId}}", (rq, rp, args) =>
            {
                string ad = System.Uri.UnescapeDataString(args["adsId"]);
                Properties.Logger.Info($"/ReloadAdFile{args["ext"]} ad={ad}");
                if (!String.IsNullOrWhiteSpace(args["ext"]) && !String.Equals(args["ext"], ".php", StringComparison.OrdinalIgnoreCase)) throw new System.ArgumentException();
                rp.ContentEncoding = Encoding.UTF8;
                OnReloadAdFile(rp, args);
            });

            // Get statistics - without file downloading
            Route.Add("/StatPeriod/\\?Platform=metro{mNo}&date={date}", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/StatPeriod metro{args["mNo"]} date:{args["date"]} rq.Url:{rq.Url}");
                rp.ContentEncoding = Encoding.UTF8;
                OnStatPeriod(rp, args);
            });

            Route.Add($"/StatPeriod{{ext}}\\?Platform=metro{{mNo}}&date={{date}}", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/StatPeriod{args["ext"]} metro{args["mNo"]} date:{args["date"]} rq.Url:{rq.Url}");
                if (!String.IsNullOrWhiteSpace(args["ext"]) && !String.Equals(args["ext"], ".php", StringComparison.OrdinalIgnoreCase)) throw new System.ArgumentException();
                rp.ContentEncoding = Encoding.UTF8;
                OnStatPeriod(rp, args);
            });

            // GetReport
            Route.Add("/GetReport/", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/GetReport rq.Url:{rq.Url}");
                rp.ContentEncoding = Encoding.UTF8;
                OnGetReport(rp, args);
            });

            // GOiCH

            Route.Add("/GOiCH/set_alarm", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/GOiCH/set_alarm rq.Url:{rq.Url} ContentType=\"{rq.ContentType}\" encoding=\"{rq.ContentEncoding}\"");
                rp.ContentEncoding = Encoding.UTF8;

                // ParseAlarm reads the POST body into args and returns false when it couldn't; in
                // that case no event is raised and the client gets a 400 JSON error.
                if (rq.ParseAlarm(args))
                {
                    OnGOiCHSSetAlarm(rp, args);
                }
                else
                {
                    rp.WithCode(HttpStatusCode.BadRequest).AsText("{\"error\":\"Invalid request format\"}", "application/json");
                }
            }, "POST");

            Route.Add("/GOiCH/clear_alarm", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/GOiCH/clear_alarm rq.Url:{rq.Url} ContentType=\"{rq.ContentType}\" encoding=\"{rq.ContentEncoding}\""); rp.ContentEncoding = Encoding.UTF8;

                if (rq.ParseAlarmClear(args))
                {
                    OnGOiCHSAlarmClear(rp, args);
                }
                else
                {
                    rp.WithCode(HttpStatusCode.BadRequest).AsText("{\"error\":\"Invalid request format\"}", "application/json");
                }
            }, "POST");

            // This route and the two GOiCH routes above it accept POST only and share the same
            // parse-then-raise pattern.
            Route.Add("/GOiCH/alive", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/GOiCH/alive rq.Url:{rq.Url} ContentType=\"{rq.ContentType}\" encoding=\"{rq.ContentEncoding}\"");
                rp.ContentEncoding = Encoding.UTF8;

                if (rq.ParseAlive(args))
                {
                    OnGOiCHSAlive(rp, args);
                }
                else
                {
                    rp.WithCode(HttpStatusCode.BadRequest).AsText("{\"error\":\"Invalid request format\"}", "application/json");
                }
            }, "POST");

            // STREAM

            Route.Add("/stream/start_stream", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/stream/start_stream rq.Url:{rq.Url} ContentType=\"{rq.ContentType}\" encoding=\"{rq.ContentEncoding}\"");
                rp.ContentEncoding = Encoding.UTF8;
                // The parsed object may be null or incomplete; LiveStreamEventArgs checks it and
                // turns bad input into a 400 reply.
                JLiveStream liveStream = rq.ParseLiveStreamStart();
                OnLiveStreamStart(rp, liveStream);
            }, "POST");

            Route.Add("/stream/stop_stream", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/stream/stop_stream rq.Url:{rq.Url} ContentType=\"{rq.ContentType}\" encoding=\"{rq.ContentEncoding}\"");
                rp.ContentEncoding = Encoding.UTF8;
                // Stop and status reuse the start-request parser, so all three stream routes
                // expect the same body shape.
                OnLiveStreamStop(rp, rq.ParseLiveStreamStart());
            }, "POST");

            Route.Add("/stream/status", (rq, rp, args) =>
            {
                Properties.Logger.Info($"/stream/status rq.Url:{rq.Url} ContentType=\"{rq.ContentType}\" encoding=\"{rq.ContentEncoding}\"");
                rp.ContentEncoding = Encoding.UTF8;
                OnLiveStreamStatus(rp, rq.ParseLiveStreamStart());
            }, "POST");

            Route.Add("/DebugGetAutoLoadTime", (rq, rp, args) =>
            {
                rp.ContentEncoding = Encoding.UTF8;
                // The colons and the dot are escaped as literals, so the text reads like
                // "06:30:00.000" in any culture.
                string timeString = Properties.Settings.Default.AutoLoadTime.ToString("hh\\:mm\\:ss\\.fff", CultureInfo.InvariantCulture);
                Properties.Logger.Info($"/DebugGetAutoLoadTime rq.Url:{rq.Url} time:{timeString}");
                rp.AsText(timeString, "text/plain");
            });

            // Test action for error handling testing
            Route.Add("/handleException/", (rq, rp, args) =>
            {
                Properties.Logger.Debug($"/handleException/ rq.Url:{rq.Url}");
                // Thrown on purpose: the default status is still in the 2xx range, so the Error
                // handler answers 400 with the escaped message inside <error>.
                throw new NotImplementedException("My not implemented exception.");
            });
        }

        private void OnReloadPlaylist(HttpListenerResponse rp, Dictionary<string, string> args)
        {
            // Subscribers run synchronously before the reply. A parse failure in the EventArgs
            // constructor throws before any subscriber runs, and the reply is then "OK" no matter
            // what the subscribers did.
            ReloadPlaylistEvent?.Invoke(this, new ReloadPlaylistEventArgs(args));
            rp.AsText("<success>OK</success>", "text/xml");
        }

        private void OnReloadAdFile(HttpListenerResponse rp, Dictionary<string, string> args)
        {
            ReloadAdFileEvent?.Invoke(this, new ReloadAdFileEventArgs(args));
            rp.AsText("<success>OK</success>", "text/xml");
        }

        private void OnStatPeriod(HttpListenerResponse rp, Dictionary<string, string> args)
        {
            var statArgs = new StatPeriodEventArgs(args);
            StatPeriodEvent?.Invoke(this, statArgs);
            // A subscriber supplies the statistics XML through StatResult; with no subscriber, or
            // if it sets nothing, an empty <stat></stat> element is sent.
            rp.AsText(statArgs.StatResult ?? "<stat></stat>", "text/xml");
        }

        private void OnGetReport(HttpListenerResponse rp, Dictionary<string, string> args)
        {
            var reportArgs = new GetReportEventArgs(args);
            GetReportEvent?.Invoke(this, reportArgs);
            // Same fallback as statistics: an empty <report></report> is sent when ReportResult
            // stays null.
            rp.AsText(reportArgs.ReportResult ?? "<report></report>", "text/xml");
        }

        private void OnGOiCHSSetAlarm(HttpListenerResponse rp, Dictionary<string, string> args)
        {
            var alarmArgs = new AlarmEventArgs(args);
            GOiCHSSetAlarmEvent?.Invoke(this, alarmArgs);
            // Status and body come from the args object, so with no subscriber the client gets the
            // constructor's defaults: 204 for a well-formed alarm, or 400 when "type" was missing.
            rp.WithCode(alarmArgs.HttpStatusCode).AsText(alarmArgs.Result, "application/json");
        }

        private void OnGOiCHSAlarmClear(HttpListenerResponse rp, Dictionary<string, string> args)
        {
            var alarmArgs = new AlarmEventArgs(args);
            GOiCHSAlarmClearEvent?.Invoke(this, alarmArgs);
            rp.WithCode(alarmArgs.HttpStatusCode).AsText(alarmArgs.Result, "application/json");
        }

        private void OnGOiCHSAlive(HttpListenerResponse rp, Dictionary<string, string> args)
        {
            var alarmArgs = new AlarmEventArgs(args);
            GOiCHSAliveEvent?.Invoke(this, alarmArgs);
            rp.WithCode(alarmArgs.HttpStatusCode).AsText(alarmArgs.Result, "application/json");
        }

        private void OnLiveStreamStart(HttpListenerResponse rp, JLiveStream liveStream)
        {
            var liveArgs = new LiveStreamEventArgs(liveStream);
            LiveStreamStartEvent?.Invoke(this, liveArgs);
            // Without a subscriber, a valid request gets 200 with the "is missing" state and an
            // invalid one gets 400, both set by the LiveStreamEventArgs constructor.
            rp.WithCode(liveArgs.HttpStatusCode).AsText(liveArgs.Result, "application/json");
        }

        private void OnLiveStreamStop(HttpListenerResponse rp, JLiveStream liveStream)
        {
            var liveArgs = new LiveStreamEventArgs(liveStream);
            LiveStreamStopEvent?.Invoke(this, liveArgs);
            rp.WithCode(liveArgs.HttpStatusCode).AsText(liveArgs.Result, "application/json");
        }

        private void OnLiveStreamStatus(HttpListenerResponse rp, JLiveStream liveStream)
        {
            var liveArgs = new LiveStreamEventArgs(liveStream);
            LiveStreamStatusEvent?.Invoke(this, liveArgs);
            rp.WithCode(liveArgs.HttpStatusCode).AsText(liveArgs.Result, "application/json");
        }

        /// <summary>
        /// HTTP-request reload playlist
        /// </summary>
        public event EventHandler<ReloadPlaylistEventArgs> ReloadPlaylistEvent;

        /// <summary>
        /// HTTP-request statistics
        /// </summary>
        public event EventHandler<StatPeriodEventArgs> StatPeriodEvent;

        /// <summary>
        /// HTTP-request reload advertisment file
        /// </summary>
        public event EventHandler<ReloadAdFileEventArgs> ReloadAdFileEvent;

        /// <summary>
        /// HTTP-request report
        /// </summary>
        public event EventHandler<GetReportEventArgs> GetReportEvent;

        /// <summary>
        /// GOiCH set alarm
        /// </summary>
        public event EventHandler<AlarmEventArgs> GOiCHSSetAlarmEvent;

        /// <summary>
        /// GOiCH clear alarm
        /// </summary>
        public event EventHandler<AlarmEventArgs> GOiCHSAlarmClearEvent;
        
        /// <summary>
        /// GOiCH periodical sending event
        /// </summary>
        public event EventHandler<AlarmEventArgs> GOiCHSAliveEvent;

        /// <summary>
        /// Live Stream Start event
        /// </summary>
        public event EventHandler<LiveStreamEventArgs> LiveStreamStartEvent;

        /// <summary>
        /// Live Stream Stop event
        /// </summary>
        public event EventHandler<LiveStreamEventArgs> LiveStreamStopEvent;

        /// <summary>
        /// Live Stream Status event
        /// </summary>
        public event EventHandler<LiveStreamEventArgs> LiveStreamStatusEvent;

        /// <summary>
        /// Port for HTTP-requests.
        /// </summary>
        public int Port
        {
            // Read from settings on every access, so a changed port applies only at the next Start
            // or StartAsync.
            get { return Properties.Settings.Default.localPort; }
        }

        /// <summary>
        /// HTTP-server run async.
        /// </summary>
        public async Task StartAsync()
        {
            Properties.Logger.Info($"Running HTTP server async on: {Port}");
            // Any listener from an earlier start is cancelled first, so only the newest token
            // source stays live.
            cancelTasks();
            cts = new CancellationTokenSource();

            try
            {
                // Completes only when the listener ends, for example after Stop cancels cts.
                // Errors are logged instead of rethrown to the awaiting caller.
                await HttpServer.ListenAsync(Port, cts.Token, Route.OnHttpRequestAsync);
            }
            catch (Exception ex)
            {
                writeError(ex);
            }

            Properties.Logger.Debug("httpServer complete...");
        }

        /// <summary>
        /// HTTP-server run.
        /// </summary>
        public void Start()
        {
            Properties.Logger.Info($"Running HTTP server on: {Port}");
            cancelTasks();
            cts = new CancellationTokenSource();
            // The token is copied first, because cancelTasks() later sets cts to null while the
            // task is still running.
            var token = cts.Token;
            ts = Task.Run(() =>
            {
                try
                {
                    // Blocks a thread-pool thread until the listener ends; StopWait waits on this
                    // task through ts.
                    HttpServer.ListenAsync(Port, token, Route.OnHttpRequestAsync).Wait();
                }
                catch (Exception ex)
                {
                    writeError(ex);
                }
                Properties.Logger.Info("httpServer complete...");
            });
        }

        /// <summary>
        /// Stopping HTTP-server.
        /// </summary>
        public void Stop()
        {
            cancelTasks();
        }

        /// <summary>
        /// Waiting for completion of tasks.
        /// </summary>
        public void StopWait()
        { 
            // After Stop, cts is already cancelled and cleared, so only the listener task is
            // waited for. StartAsync never sets ts, so StopWait waits for nothing in that case.
            if (ts != null && cts == null)
                waitTasks(ts);
            else if (ts != null) 
                WaitFor(cts, ts);
            // Both fields are cleared even on the WaitFor path, where cts was cancelled but still
            // set.
            ts = null;
            cts = null;
        }

        /// <summary>
        /// Waiting for completion of tasks.
        /// </summary>
        /// <param name="cts"></param>
        /// <param name="tasks"></param>
        public static void WaitFor(CancellationTokenSource cts, params Task[] tasks)
        {
            if (cts == null) throw new ArgumentNullException("cts");
            if (tasks == null) throw new ArgumentNullException("tasks");
            
            // Cancellation runs on another task after 100 ms, while the calling thread is already
            // in waitTasks.
            Task.Run(() =>
            {
                Properties.Logger.Debug("Cancel HttpServer");
                Thread.Sleep(100);
                cancelTasks(cts);
            });
            // Each task gets at most one second, so two tasks can block for about two seconds; a
            // timeout is not reported.
            waitTasks(tasks);
        }

        private static void cancelTasks(CancellationTokenSource cts)
        {
            Properties.Logger.Debug("Cancel...");
            // Cancels only; the caller's field still holds the source.
            cts?.Cancel();
        }

        private void cancelTasks()
        {
            cts?.Cancel();
            cts = null;
        }
        
        private static void waitTasks(params Task[] tasks)
        {
            try
            {
                Properties.Logger.Debug("Wait...");
                // A task that ends faulted makes Wait throw an AggregateException. The loop then
                // stops, and any tasks after it are not waited for.
                foreach (var t in tasks) { t.Wait(1000); }
            }
            catch (Exception ex)
            {
                writeError(ex);
            }
            Properties.Logger.Debug("...Wait OK");
        }
        
        private static void writeError(Exception ex)
        {
            if (ex == null) return;
            // One level of AggregateException is unwrapped, and only its first inner exception is
            // logged.
            if (ex is AggregateException) ex = ex.InnerException;
            Properties.Logger.Error(@"MideNix error", ex);
        }

        
        public class ReloadPlaylistEventArgs : EventArgs
        {
            public ReloadPlaylistEventArgs(Dictionary<string, string> args)
            {
                // int.Parse and ParseExact throw on bad input, for example a date not in
                // yyyy-MM-dd form. ParseExact uses the current culture because the provider is
                // null, and the exception reaches the route's Error handler.
                PlatformId = int.Parse(args["mNo"]);
                Date = DateTime.ParseExact(args["date"], "yyyy-MM-dd", null);
            }

            public int PlatformId { get; private set; }
            public DateTime Date { get; private set; }
        }

        public class AlarmEventArgs : EventArgs
        {
            /// <summary>
            /// Null when the "type" key was missing; subscribers must check HttpStatusCode or Alarm
            /// before using it.
            /// </summary>
            public Alarm Alarm { get; }
            public string Result { get; set; } = "{\"state\":\"OK\"}";
            /// <summary>
            /// 204 is the default for a well-formed alarm; a subscriber that handles the line is
            /// expected to set its own status and Result.
            /// </summary>
            public HttpStatusCode HttpStatusCode { get; set; } = HttpStatusCode.NoContent;
            public AlarmEventArgs(Dictionary<string, string> args)
            {
                // Without "type" the object is left as a 400 reply, and the other keys are never
                // read.
                if (!args.ContainsKey("type")) {
                    Result = $"{{\"error\":\"BadRequest\"}}";
                    HttpStatusCode = HttpStatusCode.BadRequest;
                    return;
                }

                // LineId takes only the leading digits of "value", so "12a" gives 12; a value
                // starting with a non-digit yields an empty string and int.Parse throws.
                Alarm = new Alarm() { 
                    Type = args["type"],
                    LineId = int.Parse(new string(args["value"].TakeWhile(char.IsDigit).ToArray()))
                };

                // The message id, text, checksum and duration are read only when the message-id
                // key is present; otherwise they keep the defaults set by Alarm.
                if (args.ContainsKey(Alarm.MessageIdStr)) {
                    Alarm.MessageId = int.Parse(args[Alarm.MessageIdStr]);
                    Alarm.Text = args.ContainsKey(Alarm.TextStr) ? args[Alarm.TextStr] : "";
                    Alarm.Checksum = args.ContainsKey(Alarm.CheckSumStr) ? args[Alarm.CheckSumStr] : "";
                    Alarm.Duration = TimeSpan.FromSeconds(args.ContainsKey(Alarm.DurationStr) ? int.Parse(args[Alarm.DurationStr]) : 0);
                    // A positive duration under 10 s is raised to 10 s, so 5 becomes 10 while 0
                    // and 30 stay as they are.
                    Alarm.Duration = (Alarm.Duration > TimeSpan.Zero && Alarm.Duration < TimeSpan.FromSeconds(10)) ? TimeSpan.FromSeconds(10) : Alarm.Duration;
                }

                // The default state says the line is absent; a subscriber that finds the line
                // replaces it.
                Result = $"{{\"state\":\"Line:{Alarm.LineId} not present\"}}";
            }
        }

        public class LiveStreamEventArgs : EventArgs
        {
            public Live Live { get; }
            public string Result { get; set; } = "{\"state\":\"OK\"}";
            public HttpStatusCode HttpStatusCode { get; set; } = HttpStatusCode.OK;
            public LiveStreamEventArgs(JLiveStream liveStream)
            {
                // The selector type must equal "line" exactly, which is a case-sensitive
                // comparison, and its value must be at least 1; anything else gives 400 and leaves
                // Live null.
                if(liveStream == null || liveStream.Selector == null || liveStream.Selector.Type != "line" || liveStream.Selector.Value <= 0)
                {
                    Result = $"{{\"error\":\"Invalid request format\"}}";
                    HttpStatusCode = HttpStatusCode.BadRequest;
                    return;
                }

                Live = new Live(liveStream);
                // Same floor as alarms: a positive duration below 10 s becomes 10 s, while zero
                // stays zero.
                Live.Duration = (Live.Duration > TimeSpan.Zero && Live.Duration < TimeSpan.FromSeconds(10)) ? TimeSpan.FromSeconds(10) : Live.Duration;

                // Default state for a valid request; a subscriber that owns the line overwrites it
                // and the status.
                Result = $"{{\"state\":\"Line:{Live.LineId} is missing\"}}";
            }
        }
        
        public class StatPeriodEventArgs : EventArgs
        {
            public StatPeriodEventArgs(Dictionary<string, string> args)
            {
                PlatformId = int.Parse(args["mNo"]);
                // Parsed exactly as in ReloadPlaylistEventArgs, so the same mNo and date rules and
                // exceptions apply.
                Date = DateTime.ParseExact(args["date"], "yyyy-MM-dd", null);
            }

            public int PlatformId { get; private set; }
            public DateTime Date { get; private set; }

            /// <summary>
            /// Filled by a StatPeriodEvent subscriber; null makes OnStatPeriod send an empty
            /// &lt;stat&gt; element.
            /// </summary>
            public string StatResult { get; set; }
        }

        public class GetReportEventArgs : EventArgs
        {
            /// <summary>
            /// The route arguments are accepted but not read; report requests carry no parameters
            /// into the event.
            /// </summary>
            public GetReportEventArgs(Dictionary<string, string> args)
            {
            }

            public string ReportResult { get; set; }
        }

        public class ReloadAdFileEventArgs : EventArgs
        {
            public ReloadAdFileEventArgs(Dictionary<string, string> args)
            {
                // Percent-escapes are decoded, so "ad%201" becomes "ad 1".
                Id = System.Uri.UnescapeDataString(args["adsId"]);
            }

            public string Id { get; private set; }
        }

    }
}
