/*
 * Wraps log4net behind static Debug, Info, Warn, Error and Fatal methods, and each of them routes
 * through one lazily built Logger instance. Building that instance attaches a CustomAppender to
 * the root logger, with its threshold taken from the integer TraceLevel setting. It then points
 * the configured rolling file appender at a Logs folder under the DataDir setting. Later,
 * SetTraceLevel changes only the custom appender's threshold, and UpdateLogFile can be run again
 * to move the file after the settings change.
 */
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using System;
using System.IO;

namespace MetroPlayOutServer.Properties
{
    public class Logger
    {
        const string fileName = "MetroPlayOut", ext = ".txt";
        const string logsSubdir = "Logs";
        /// <summary>
        /// Named after the Logger type, so every message from the static methods is logged under
        /// that one logger name, whichever class called it.
        /// </summary>
        readonly ILog log4NetReal = LogManager.GetLogger(typeof(Logger));
        static Logger thisLogger;
        static readonly object thisLoggerLock = new object();

        static string FileName
        {
            // Inserts the InstanceName setting between name and extension when it is not blank:
            // "Studio2" gives "MetroPlayOut.Studio2.txt", and a blank name gives
            // "MetroPlayOut.txt".
            get { return fileName + (string.IsNullOrWhiteSpace(Settings.Default.InstanceName) ? "" : "." + Settings.Default.InstanceName) + ext; }
        }

        /// <summary>
        /// Set by UpdateLogFile to the file it assigned; stays null if the root logger has no
        /// rolling file appender.
        /// </summary>
        public static string FullLogPath {get; private set; }

        /// <summary>
        /// Values match the integer TraceLevel setting, which is cast to this enum before it is
        /// mapped to a log4net level.
        /// </summary>
        public enum TraceLevel
        {
            off = 0,
            fatal = 1,
            error = 2,
            warn = 3,
            info = 4,
            debug = 5,
            all = 6
        }

        private static log4net.Core.Level ToLog4NetLevel(TraceLevel level)
        {
            switch (level)
            {
                case TraceLevel.off:
                    return log4net.Core.Level.Off;
                case TraceLevel.fatal:
                    return log4net.Core.Level.Fatal;
                case TraceLevel.error:
                    return log4net.Core.Level.Error;
                case TraceLevel.warn:
                    return log4net.Core.Level.Warn;
                case TraceLevel.info:
                    return log4net.Core.Level.Info;
                case TraceLevel.debug:
                    return log4net.Core.Level.Debug;
                case TraceLevel.all:
                    return log4net.Core.Level.All;
                // Integers outside 0 to 6, such as 9, fall through to All, so nothing is filtered.
                default:
                    return log4net.Core.Level.All;
            }
        }

        /// <summary>
        /// First access builds the logger, so any static log call sets up both appenders. It is
        /// locked, so two threads logging first at once get the same logger.
        /// </summary>
        public static Logger Current
        {
            get
            {
                lock (thisLoggerLock)
                if (thisLogger == null)
                {
                    thisLogger = new Logger();
                    Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                    //Add custom appender
                    thisLogger.CustomAppender = new CustomAppender();
                    thisLogger.CustomAppender.Threshold = ToLog4NetLevel((TraceLevel)Properties.Settings.Default.TraceLevel);
                    // Attached to the root, so it receives events from every logger in the
                    // repository, subject to its own threshold.
                    hierarchy.Root.AddAppender(thisLogger.CustomAppender);

                    UpdateLogFile();
                }
                return thisLogger;
            }
        }

        /// <summary>
        /// Adds no appender of its own: it retargets the first RollingFileAppender already present
        /// on the root and leaves any others alone.
        /// </summary>
        public static void UpdateLogFile()
        {
            //Add log to file
            string dir = Path.Combine(Settings.Default.DataDir, logsSubdir);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            foreach (var appender in ((Hierarchy)LogManager.GetRepository()).Root.Appenders)
            {
                RollingFileAppender rollAppender = appender as RollingFileAppender;
                if (rollAppender != null)
                {
                    rollAppender.File = Path.Combine(dir, FileName);
                    // log4net applies a changed File only after ActivateOptions, which reopens the
                    // appender at the new path.
                    rollAppender.ActivateOptions();
                    FullLogPath = rollAppender.File;
                    break;
                }
            }
        }

        public void SetTraceLevel(TraceLevel level)
        {
            // Affects only the custom appender; the file appender keeps whatever level its
            // configuration gives it.
            thisLogger.CustomAppender.Threshold = ToLog4NetLevel(level);
        }

        public CustomAppender CustomAppender { get; private set; }

        public static void Debug(object message)
        {
            // Messages are passed on unchanged, so the log4net level configuration still decides
            // whether they are written.
            Current.log4NetReal.Debug(message);
        }
        public static void Debug(object message, Exception exceptionData)
        {
            Current.log4NetReal.Debug(message, exceptionData);
        }
        public static void Error(object message)
        {
            Current.log4NetReal.Error(message);
        }
        public static void Error(object message, Exception exceptionData)
        {
            Current.log4NetReal.Error(message, exceptionData);
        }
        public static void Fatal(object message)
        {
            Current.log4NetReal.Fatal(message);
        }
        public static void Fatal(object message, Exception exceptionData)
        {
            Current.log4NetReal.Fatal(message, exceptionData);
        }
        public static void Info(object message)
        {
            Current.log4NetReal.Info(message);
        }
        public static void Info(object message, Exception exceptionData)
        {
            Current.log4NetReal.Info(message, exceptionData);
        }

        public static void Warn(object message)
        {
            Current.log4NetReal.Warn(message);
        }

        public static void Warn(object message, Exception exceptionData)
        {
            Current.log4NetReal.Warn(message, exceptionData);
        }
    }
}
