/*
 * Hands each log4net event first to any AppendEventHandler subscribers and then, depending on
 * Category, to the Win32 debugger output. Append raises the event with the event rendered through
 * Layout, then writes the same rendering with OutputDebugString. That write happens only when
 * Category is unset or renders to an empty string. AppendEventArgs carries both the rendered text
 * and the original LoggingEvent to subscribers.
 */
using log4net.Core;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

namespace MetroPlayOutServer.Properties
{
    /// <summary>log4netカスタム拡張 Appenderクラス</summary>
    public class CustomAppender : log4net.Appender.AppenderSkeleton
    {
        /// <summary>
        /// デバッグ出力 (Win32 API)
        /// </summary>
        /// <param name="message"></param>
        [DllImport("Kernel32.dll", EntryPoint = "OutputDebugString", CharSet = CharSet.Unicode)]
        protected static extern void OutputDebugString(string message);

        /// <summary>
        /// ログ出力カテゴリ
        /// </summary>
        public log4net.Layout.PatternLayout Category { get; set; }

        /// <summary>ログフォーマット 必要かどうか</summary>
        protected override bool RequiresLayout
        {
            // Returning true tells log4net that this appender formats events through Layout, which
            // both constructors set.
            get { return true; }
        }

        /// <summary>コンストラクタ</summary>
        public CustomAppender()
        {
            // The default pattern gives date, thread, level padded to five characters, message and
            // newline, and configuration can replace it.
            Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level - %message%newline");
        }

        /// <summary>コンストラクタ</summary>
        [Obsolete("Instead use the default constructor and set the Layout property")]
        public CustomAppender(log4net.Layout.ILayout layout)
        {
            Layout = layout;
        }

        /// <summary>ログ出力本体</summary>
        [SecuritySafeCritical]
        protected override void Append(LoggingEvent loggingEvent)
        {
            // Subscribers are notified before the Category check, so they receive every event even
            // when debugger output is skipped.
            OnAppendEvent(loggingEvent);

            // With no Category configured, every event goes to the debugger output.
            if (Category == null)
            {
                OutputDebugString(RenderLoggingEvent(loggingEvent));
                return;
            }

            // Category is rendered against this event, and only an empty result lets the message
            // reach the debugger, so any non-empty category text suppresses it.
            if (string.IsNullOrEmpty(Category.Format(loggingEvent)))
            {
                OutputDebugString(RenderLoggingEvent(loggingEvent));
            }
        }

        /// <summary>ログが投下されるイベント</summary>
        public event EventHandler<AppendEventArgs> AppendEventHandler;

        /// <summary>
        /// ログ投下イベントハンドラ呼出 
        /// </summary>
        /// <param name="loggingEvent"></param>
        protected void OnAppendEvent(LoggingEvent loggingEvent)
        {
            // With no subscribers nothing is rendered here, and otherwise the text matches what
            // Append writes to the debugger.
            if (AppendEventHandler != null)
            {
                AppendEventHandler(this, new AppendEventArgs(RenderLoggingEvent(loggingEvent), loggingEvent));
            }
        }
        /// <summary>ログ投下イベント</summary>
        public class AppendEventArgs : EventArgs
        {
            /// <summary>
            /// コンストラクタ 
            /// </summary>
            /// <param name="message"></param>
            /// <param name="loggingEvent"></param>
            public AppendEventArgs(string message, LoggingEvent loggingEvent)
            {
                // Both values are required, so handlers can read Message and LoggingEvent without
                // null checks.
                if (message == null) { throw new ArgumentNullException("message"); }
                if (loggingEvent == null) { throw new ArgumentNullException("loggingEvent"); }
                Message = message;
                LoggingEvent = loggingEvent;
            }

            /// <summary> ログメッセージ 保存先</summary>
            public string Message { get; private set; }
            /// <summary>ログイベント保存先</summary> 
            public LoggingEvent LoggingEvent { get; private set; }

        }
    }
}
