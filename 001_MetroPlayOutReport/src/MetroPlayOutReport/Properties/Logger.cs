/*
 * A static facade over log4net for the program. The first read of Current creates a single Logger
 * and adds a CustomAppender to the root logger, with its threshold taken from Settings.TraceLevel.
 * It also points any rolling file appender at a Logs folder under DataDir. Every static logging
 * method goes through Current, so the first log call performs this setup. Overloads that take an
 * exception log the full exception only when the custom appender's threshold is Debug or lower;
 * otherwise they log just the exception's message.
 */
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using System.IO;
using Level = log4net.Core.Level;

namespace MetroPlayOutReport.Properties
{
	public class Logger
	{
		private const string fileName = "MetroPlayOutReport";
		private const string ext = ".txt";
		private const string logsSubdir = "Logs";

		private static string FileName
		{
			get
			{
				return fileName + ext;
			}
		}

		public static string FullLogPath { get; private set; }

		/// <summary>
		/// The numbers match the integer Settings.TraceLevel, which Current casts straight to this
		/// enum.
		/// </summary>
		public enum TraceLevel : int
		{
			off = 0,
			fatal = 1,
			error = 2,
			warn = 3,
			info = 4,
			debug = 5,
			all = 6
		}

		private static Level ToLog4NetLevel(TraceLevel level)
		{
			switch (level)
			{
				case TraceLevel.off: return Level.Off;
				case TraceLevel.fatal: return Level.Fatal;
				case TraceLevel.error: return Level.Error;
				case TraceLevel.warn: return Level.Warn;
				case TraceLevel.info: return Level.Info;
				case TraceLevel.debug: return Level.Debug;
				case TraceLevel.all: return Level.All;
				// Values outside 0–6 map to All, so a setting of 9 logs everything.
				default: return Level.All;
			}
		}

		/// <summary>
		/// Every message uses one logger named after this class, whichever class calls it.
		/// </summary>
		private readonly ILog log4NetReal = LogManager.GetLogger(typeof(Logger));

		private static Logger thisLogger;
		private static readonly object thisLoggerLock = new object();
		/// <summary>
		/// Lazy and locked, so the first call from two threads at once adds one appender.
		/// </summary>
		public static Logger Current
		{
			get
			{
				lock (thisLoggerLock)
				if (thisLogger == null)
				{
					thisLogger = new Logger();

					// Casting to Hierarchy assumes the default log4net repository type; any other
					// type throws InvalidCastException.
					var h = (Hierarchy)LogManager.GetRepository();

					thisLogger.CustomAppender = new CustomAppender();
					thisLogger.CustomAppender.Threshold = ToLog4NetLevel((TraceLevel)MetroPlayOutReport.Properties.Settings.Default.TraceLevel);
					// Added to the root, so events from every logger in the repository reach it.
					h.Root.AddAppender(thisLogger.CustomAppender);

					UpdateLogFile();
				}
				return thisLogger;
			}
		}

		/// <summary>
		/// Creates the Logs folder even when no file appender exists. Only the first
		/// RollingFileAppender on the root is moved, and ActivateOptions reopens it at the new
		/// path. If there is none, FullLogPath stays null.
		/// </summary>
		public static void UpdateLogFile()
		{
			var logsPath = Path.Combine(Settings.Default.DataDir, logsSubdir);
			if (!Directory.Exists(logsPath))
			{
				Directory.CreateDirectory(logsPath);
			}

			foreach (IAppender appender in ((Hierarchy)LogManager.GetRepository()).Root.Appenders)
			{
				if (appender is RollingFileAppender fileAppender)
				{
					fileAppender.File = Path.Combine(logsPath, FileName);
					fileAppender.ActivateOptions();
					FullLogPath = fileAppender.File;
					break;
				}
			}
		}

		public void SetTraceLevel(TraceLevel level)
		{
			// Uses the static instance, so Current must have been read once before this is called.
			thisLogger.CustomAppender.Threshold = ToLog4NetLevel(level);
		}

		public CustomAppender CustomAppender { get; private set; }

		public static void Debug(object message) { Current.log4NetReal.Debug(message); }
		public static void Debug(object message, System.Exception exceptionData)
		{
			// Lower log4net levels are more verbose. A threshold of Debug or All keeps the stack
			// trace. A threshold of Info gives text like "msg ex=Timeout", and that shortened text
			// also goes to every other appender.
			if (Current.CustomAppender.Threshold <= Level.Debug)
			{
				Current.log4NetReal.Debug(message, exceptionData);
			}
			else
			{
				Current.log4NetReal.Debug($"{message} ex={exceptionData.Message}");
			}
		}

		public static void Error(object message) { Current.log4NetReal.Error(message); }
		public static void Error(object message, System.Exception exceptionData)
		{
			if (Current.CustomAppender.Threshold <= Level.Debug)
			{
				Current.log4NetReal.Error(message, exceptionData);
			}
			else
			{
				Current.log4NetReal.Error($"{message} ex={exceptionData.Message}");
			}
		}

		public static void Fatal(object message) { Current.log4NetReal.Fatal(message); }
		public static void Fatal(object message, System.Exception exceptionData)
		{
			if (Current.CustomAppender.Threshold <= Level.Debug)
			{
				Current.log4NetReal.Fatal(message, exceptionData);
			}
			else
			{
				Current.log4NetReal.Fatal($"{message} ex={exceptionData.Message}");
			}
		}

		public static void Info(object message) { Current.log4NetReal.Info(message); }
		public static void Info(object message, System.Exception exceptionData)
		{
			if (Current.CustomAppender.Threshold <= Level.Debug)
			{
				Current.log4NetReal.Info(message, exceptionData);
			}
			else
			{
				Current.log4NetReal.Info($"{message} ex={exceptionData.Message}");
			}
		}

		public static void Warn(object message) { Current.log4NetReal.Warn(message); }
		public static void Warn(object message, System.Exception exceptionData)
		{
			if (Current.CustomAppender.Threshold <= Level.Debug)
			{
				Current.log4NetReal.Warn(message, exceptionData);
			}
			else
			{
				Current.log4NetReal.Warn($"{message} ex={exceptionData.Message}");
			}
		}
	}


}
