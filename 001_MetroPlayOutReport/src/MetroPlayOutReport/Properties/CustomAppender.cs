/*
 * A log4net appender that raises an event with each rendered log line and writes lines to the
 * Windows debugger output through OutputDebugString. When Category is set, it limits which lines
 * reach the debugger. Logger attaches one instance to the root logger, and its Threshold filters
 * events before Append runs.
 */
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MetroPlayOutReport.Properties
{
	public class CustomAppender : AppenderSkeleton
	{
		public class AppendEventArgs : EventArgs
		{
			public AppendEventArgs(string message, LoggingEvent loggingEvent)
			{
				this.Message = message ?? throw new System.ArgumentNullException("message");
				this.LoggingEvent = loggingEvent ?? throw new System.ArgumentNullException("loggingEvent");
			}
			public string Message { get; private set; }
			public LoggingEvent LoggingEvent { get; private set; }
		}

		public event EventHandler<AppendEventArgs> AppendEventHandler;

		protected void OnAppendEvent(LoggingEvent loggingEvent)
		{
			// Handlers run on the logging thread, before the debugger output is written, and each
			// call renders the event again.
			AppendEventHandler?.Invoke(this, new AppendEventArgs(this.RenderLoggingEvent(loggingEvent), loggingEvent));
		}
		[DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
		protected static extern void OutputDebugString(string message);

		public PatternLayout Category { get; set; }

		protected override bool RequiresLayout => true;

		public CustomAppender()
		{
			// A layout is required because RequiresLayout is true; this sets the default line
			// format.
			this.Layout = new PatternLayout("%date [%thread] %-5level - %message%newline");
		}

		[Obsolete("Instead use the default constructor and set the Layout property")]
		public CustomAppender(ILayout layout)
		{
			Layout = layout;
		}

		[SecuritySafeCritical]
		protected override void Append(LoggingEvent loggingEvent)
		{
			// The event fires for every event that passes the threshold, whatever Category filters
			// out.
			OnAppendEvent(loggingEvent);
			if (Category == null)
			{
				OutputDebugString(this.RenderLoggingEvent(loggingEvent));
			}
			else
			{
				// Only events for which the Category pattern renders to an empty string go to the
				// debugger output.
				bool equalCat = string.IsNullOrEmpty(Category.Format(loggingEvent));
				if (equalCat)
				{
					OutputDebugString(this.RenderLoggingEvent(loggingEvent));
				}
			}
		}
	}
}
