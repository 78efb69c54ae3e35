// Stand-in for the hosting server's logging service: every call writes one line
// (level, category, text) to standard error.
using System;
using System.Text;

namespace CALBEREL.Atlas.Log
{
    /// <summary>Kind of event a LOG_* line reports.</summary>
    public enum ATLogEventType
    {
        EXCEPTION,
        EXECUTION,
        LOGIC
    }

    /// <summary>The level a WARNING/ERROR line is written with.</summary>
    public enum ATLogLevel
    {
        Warning,
        Error
    }

    public interface IATLoggingEx
    {
        bool IsDebugEnabled { get; }

        // Message factories are only evaluated when the line is written.
        void TRACE(Func<string> a_message);
        void INFO(Func<string> a_message);
        void WARNING(Func<string> a_message, ATLogLevel a_level = ATLogLevel.Warning);
        void ERROR(Func<string> a_message, ATLogLevel a_level = ATLogLevel.Error);
        void ERROR(Func<Exception> a_exception, ATLogLevel a_level = ATLogLevel.Error);
        void ERROR(Exception a_exception);

        void LOG_ERROR(ATLogEventType a_eventType, string a_where, string a_message);
        void LOG_WARNING(ATLogEventType a_eventType, string a_where, string a_message);
        void LOG_DEBUG(string a_where, string a_message);
    }

    /// <summary>
    /// Writes to standard error. TRACE and LOG_DEBUG lines are debug lines: they are written only
    /// while <see cref="DebugEnabled"/> is on.
    /// </summary>
    public class ATLoggingEx : IATLoggingEx
    {
        private static volatile bool m_debugEnabled;

        private readonly string m_module;
        private readonly string m_category;

        public ATLoggingEx(string a_module, string a_category)
        {
            m_module = a_module ?? "";
            m_category = a_category ?? "";
        }

        /// <summary>Process-wide debug switch, off by default; the host turns it on.</summary>
        public static bool DebugEnabled
        {
            get => m_debugEnabled;
            set => m_debugEnabled = value;
        }

        public bool IsDebugEnabled => m_debugEnabled;

        #region IATLoggingEx

        public void TRACE(Func<string> a_message)
        {
            if (IsDebugEnabled) Write("TRACE", Evaluate(a_message));
        }

        public void INFO(Func<string> a_message) => Write("INFO", Evaluate(a_message));

        public void WARNING(Func<string> a_message, ATLogLevel a_level = ATLogLevel.Warning) =>
            Write(Label(a_level), Evaluate(a_message));

        public void ERROR(Func<string> a_message, ATLogLevel a_level = ATLogLevel.Error) =>
            Write(Label(a_level), Evaluate(a_message));

        public void ERROR(Func<Exception> a_exception, ATLogLevel a_level = ATLogLevel.Error)
        {
            string text;
            try
            {
                text = Describe(a_exception?.Invoke());
            }
            catch (Exception ex)
            {
                text = "<exception could not be built: " + Describe(ex) + ">";
            }
            Write(Label(a_level), text);
        }

        public void ERROR(Exception a_exception) => Write("ERROR", Describe(a_exception));

        public void LOG_ERROR(ATLogEventType a_eventType, string a_where, string a_message) =>
            Write("ERROR", $"[{a_eventType}] {a_where}: {a_message}");

        public void LOG_WARNING(ATLogEventType a_eventType, string a_where, string a_message) =>
            Write("WARNING", $"[{a_eventType}] {a_where}: {a_message}");

        public void LOG_DEBUG(string a_where, string a_message)
        {
            if (IsDebugEnabled) Write("DEBUG", $"{a_where}: {a_message}");
        }

        #endregion

        #region helpers

        /// <summary>Type and message of an exception and of its inner exceptions, on one line.</summary>
        internal static string Describe(Exception a_exception)
        {
            if (a_exception == null)
            {
                return "<no exception>";
            }

            var sb = new StringBuilder();
            for (var ex = a_exception; ex != null; ex = ex.InnerException)
            {
                if (sb.Length > 0) sb.Append(" ---> ");
                sb.Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
            }
            return sb.ToString();
        }

        private static string Label(ATLogLevel a_level) => a_level == ATLogLevel.Error ? "ERROR" : "WARNING";

        // A failing message factory must not turn logging into a failure of the caller.
        private static string Evaluate(Func<string> a_message)
        {
            try
            {
                return a_message?.Invoke() ?? "";
            }
            catch (Exception ex)
            {
                return "<message could not be built: " + Describe(ex) + ">";
            }
        }

        private void Write(string a_label, string a_text)
        {
            // One call, one line: line breaks inside the text are folded.
            var text = (a_text ?? "").Replace("\r\n", " | ").Replace('\n', ' ').Replace('\r', ' ');
            Console.Error.WriteLine($"{a_label} {m_module}/{m_category}: {text}");
        }

        #endregion
    }
}
