using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace fenvaTia
{
    /// <summary>
    /// Shows errors to the user as a message box with a context key they can quote to support.
    /// Exception details are written to the trace only, never shown.
    /// </summary>
    public static class InstallerErrors
    {
        private const int MaxServerMessageLength = 200;

        public static void ShowUserWarning(string title, string message, string contextKey, Exception? exception)
        {
            ShowUserError(title, message, contextKey, exception, MessageBoxIcon.Warning);
        }

        public static void ShowUserError(string title, string message, string contextKey, Exception? exception, MessageBoxIcon icon)
        {
            if (exception != null)
                Trace.TraceError("{0}: {1}", contextKey, exception);

            MessageBox.Show(message + "\n\nError code: " + contextKey, title, MessageBoxButtons.OK, icon);
        }

        public static void ShowErrorFromException(string title, Exception exception, string fallbackMessage, string contextKey)
        {
            ShowUserError(title, fallbackMessage, contextKey, exception, MessageBoxIcon.Error);
        }

        /// <summary>
        /// The server's text is shown only when it is plain and short; blank text, markup such as
        /// an HTML error page, or a long body gives the fallback.
        /// </summary>
        public static string SafeServerMessageOrFallback(string? serverError, string fallback)
        {
            string text = (serverError ?? "").Trim();
            if (text.Length == 0 || text.Contains("<") || text.Length > MaxServerMessageLength)
                return fallback;
            return text;
        }
    }
}
