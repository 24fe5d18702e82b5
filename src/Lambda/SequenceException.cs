/*
 * Lambda evaluation error carrying a URL, kept in the URL field and appended to the message.
 */
using System;
using TreeLanguage.Core.Runtime;

namespace CefSharpScraper.Lambda
{
    public class SequenceException : LambdaEvaluationException
    {
        public readonly string URL;

        public SequenceException(string message, string url, Exception innerException) : base(MakeMessage(message, url), innerException)
        {
            this.URL = url;
        }

        public SequenceException(string message, string url) : base(MakeMessage(message, url))
        {
            this.URL = url;
        }

        private static string MakeMessage(string message, string url)
        {
            // Example: message "Timeout" with url "u" gives "Timeout", a newline, then a tab and
            // "at u".
            return message + Environment.NewLine + "\tat " + url;
        }
    }
}
