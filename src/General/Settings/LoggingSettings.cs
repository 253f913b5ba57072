/*
 * Types for request logging. LoggingArgs carries the call objects and their preformatted strings
 * to a formatter. LoggingSettings chooses which of them appear, at which log level and in which
 * layout.
 */
using System;
using Clients.General.Enums;
using RestSharp;

namespace Clients.General.Settings
{
    public class LoggingArgs
    {
        public RestClient RestClient { get; set; }
        
        public RestRequest RestRequest { get; set; }
        
        public RestResponse RestResponse { get; set; }
        
        public Exception Error { get; set; }
        
        public System.Diagnostics.Stopwatch StopWatch { get; set; }
        
        public string Resource { get; set; }
        
        public string Parameters { get; set; }
        
        public string Headers { get; set; }
        
        public string Body { get; set; }
        
        public string ResponseUri { get; set; }
        
        public string ErrorMessage { get; set; }
        
        public string Content { get; set; }
    }
    
    /// <summary>
    /// As a struct, default(LoggingSettings) is usable: every HandlingType is Include, Lining is
    /// MultyLine, NullValueLogging is SkipValue, LoggingFormat is Extended, and there is no custom
    /// formatter.
    /// </summary>
    public struct LoggingSettings
    {
        /// <summary>
        /// Optional formatter that receives the args and the settings. If it returns null, the
        /// built-in extended text is used.
        /// </summary>
        public Func<LoggingArgs, LoggingSettings, string> GetLogStringFunc { get; set; }
        
        public HandlingType ResourceHandling { get; set; }
        
        public HandlingType ParametersHandling { get; set; }
        
        public HandlingType HeadersHandling { get; set; }
        
        public HandlingType BodyHandling { get; set; }
        
        public HandlingType ResponseUriHandling { get; set; }
        
        public HandlingType ErrorMessageHandling { get; set; }
        
        public HandlingType ContentHandling { get; set; }
        
        public HandlingType ExceptionHandling { get; set; }
        
        public HandlingType SentryHandling { get; set; }
        
        public LiningType Lining { get; set; }

        public NullValueLoggingType NullValueLogging { get; set; }
        
        public LoggingType LoggingFormat { get; set; }
    }
}
