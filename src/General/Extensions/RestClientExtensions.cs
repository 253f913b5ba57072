/*
 * Extension methods on RestClient that run a request, time it and log a one-entry text summary of
 * the call. Execute is the core. It runs RestSharp's own call and turns a thrown exception into a
 * response carrying ErrorException. It logs from its finally block, so each attempt is logged
 * once. SafeExecute wraps Execute in a Polly wait-and-retry policy, and CachedExecute keeps the
 * response in an IAppCache under a key built from the request. ExecuteToLog picks the log level,
 * GetLogString flattens request parts into JSON strings, and GetExtendedLogString builds the text
 * that LoggingSettings shapes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Clients.General.Enums;
using Clients.General.Settings;
using LazyCache;
using Newtonsoft.Json;
using Polly;
using RestSharp;
using Serilog;

namespace Clients.General.Extensions
{
    public static class RestClientExtensions
    {
        /// <summary>
        /// A null client or request throws before anything is timed or logged. After that, an
        /// exception from the request itself never escapes: it becomes the returned response's
        /// ErrorException and ErrorMessage.
        /// </summary>
        public static RestResponse<T> Execute<T>(this RestClient client, RestRequest request,
            ILogger logger, LoggingSettings settings = default)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Declared outside the try so the finally block can log whichever response was
            // produced. The assignment inside each return sets it before finally runs.
            RestResponse<T> response = null;

            var stopwatch = Stopwatch.StartNew();

            try
            {
                // This two-argument call resolves to RestSharp's own Execute, because the
                // overloads in this class all require a logger argument.
                return response = client.Execute<T>(request);
            }
            catch (Exception e)
            {
                return response = new RestResponse<T>(){ErrorException = e,ErrorMessage = e.Message};
            }
            finally
            {
                // Stopped before logging, so the elapsed time covers the request and not the
                // building of the log text.
                stopwatch.Stop();

                ExecuteToLog(client, request, response, logger, stopwatch, settings);
            }
        }

        /// <summary>
        /// Same flow as the generic overload, returning an untyped response.
        /// </summary>
        public static RestResponse Execute(this RestClient client, RestRequest request,
            ILogger logger,  LoggingSettings settings = default)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            if (request == null)
                throw new ArgumentNullException(nameof(request));

            RestResponse response = null;

            var stopwatch = Stopwatch.StartNew();

            try
            {
                return response = client.Execute(request);
            }
            catch (Exception e)
            {
                return response = new RestResponse(){ErrorException = e,ErrorMessage = e.Message};
            }
            finally
            {
                stopwatch.Stop();

                ExecuteToLog(client, request, response, logger, stopwatch, settings);
            }
        }

        /// <summary>
        /// Each attempt goes through Execute, so every attempt is logged on its own. With the
        /// defaults of 5 retries and 1 second, a request that keeps failing runs up to 6 times with
        /// 5 seconds of waiting in total. After the last retry, Polly returns the final failed
        /// response rather than throwing.
        /// </summary>
        public static RestResponse<T> SafeExecute<T>(this RestClient client, RestRequest request,
            ILogger logger, int retryCount = 5, int sleepSeconds = 1, LoggingSettings settings = default)
            where T : class
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            // A result counts as failed when no status code was received (StatusCode 0) or when
            // any exception was recorded on it.
            return Policy.HandleResult<RestResponse<T>>(item => item.StatusCode == 0)
                .OrResult(item => item.ErrorException != null).WaitAndRetry(retryCount,
                    item => TimeSpan.FromSeconds(sleepSeconds),
                    (restResponse, timeSpan, retryNumber, context) =>
                    {
                        // Runs before each wait, and logger may be null. Result is the failed
                        // response that caused this retry.
                        logger?.Information(
                            "Request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. " +
                            "Attempt number {RetryNumber}. Uri={ResponseUri}; RequestResponse={Content}",
                            restResponse.Result.StatusCode, timeSpan, retryNumber, restResponse.Result.ResponseUri,
                            restResponse.Result.Content);
                    }).Execute(() => Execute<T>(client, request, logger, settings));
        }

        /// <summary>
        /// Unlike the generic overload, this policy retries only on StatusCode 0. A response with
        /// ErrorException set and a nonzero status is returned without a retry.
        /// </summary>
        public static RestResponse SafeExecute(this RestClient client, RestRequest request,
            ILogger logger, int retryCount = 5, int sleepSeconds = 1, LoggingSettings settings = default)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            return Policy.HandleResult<RestResponse>(item => item.StatusCode == 0)
                .WaitAndRetry(retryCount,
                    item => TimeSpan.FromSeconds(sleepSeconds),
                    (restResponse, timeSpan, retryNumber, context) =>
                    {
                        logger?.Information(
                            "Request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. " +
                            "Attempt number {RetryNumber}. Uri={ResponseUri}; RequestResponse={Content}",
                            restResponse.Result.StatusCode, timeSpan, retryNumber, restResponse.Result.ResponseUri,
                            restResponse.Result.Content);
                    }).Execute(() => Execute(client, request, logger, settings));
        }
        
        /// <summary>
        /// The cache holds the whole response object under cacheKey. A fresh response that is not
        /// successful is still returned, but it is removed from the cache.
        /// </summary>
        public static RestResponse<T> CachedExecute<T>(this RestClient client, RestRequest request,
            ILogger logger, IAppCache appCache, TimeSpan? expires = null, string cacheKey = null, 
            LoggingSettings settings = default)
            where T : class
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            // The default key joins the method, the resource and the parameters serialized as
            // JSON. For example, resource "users" with one parameter id=5 gives the method name,
            // then "-users-", then [{"Name":"id","Value":5}].
            cacheKey = cacheKey ?? $"{request.Method}-{request.Resource}-" +
                JsonConvert.SerializeObject(request.Parameters?.Select(item => new { item.Name, item.Value }));

            // result stays null unless this call's factory lambda runs. That is how a value served
            // from the cache is told apart from a fresh request.
            RestResponse<T> result = null;
            RestResponse<T> response;

            if (!expires.HasValue)
            {
                // Without expires, the cache's own default expiry applies. With a logger, the
                // fresh request goes through the logging Execute; without one, it calls RestSharp
                // directly, with no logging or exception capture from this class.
                response = appCache.GetOrAdd(cacheKey,
                    () => logger == null ? result = client.Execute<T>(request) : result = client.Execute<T>(request, logger, settings));
            }
            else
            {
                // expires becomes an absolute time counted from now. For example, 90 seconds makes
                // the entry end 90 seconds after this call, however often it is read.
                response = appCache.GetOrAdd(cacheKey,
                    () => logger == null ? result = client.Execute<T>(request) : result = client.Execute<T>(request, logger, settings), 
                    DateTimeOffset.Now.AddSeconds(expires.Value.TotalSeconds));
            }

            if (result == null) //Data on the request was taken from the cache
            {
                logger?.Information("Data on request to {Resource} was taken from the cache.", request.Resource);
                return response;
            }

            // Evicting a failed response means the next call with the same key makes a new request
            // instead of reusing the failure.
            if (!result.IsSuccessful)
                appCache.Remove(cacheKey);

            return result;
        }

        /// <summary>
        /// Decides the level and whether an exception object is attached, then writes one entry
        /// built by GetLogString.
        /// </summary>
        private static void ExecuteToLog(RestClient client, RestRequest request, RestResponse response, 
            ILogger logger, Stopwatch stopwatch, LoggingSettings settings)
        {
            try
            {
                // A failure is no response, a recorded exception, or a non-success status. For
                // example, a 404 with no exception still takes this branch.
                if (response == null || response.ErrorException != null || !response.IsSuccessful)
                {
                    // SentryHandling Include logs failures as Error, and None logs them as
                    // Information. ExceptionHandling decides whether the exception object goes
                    // with the entry. With default settings both are Include, so failures become
                    // Error entries that carry their exception.
                    if (settings.SentryHandling == HandlingType.Include)
                    {
                        if (settings.ExceptionHandling == HandlingType.Include)
                            logger?.Error(response.ErrorException, GetLogString(client, request, response, stopwatch, settings));
                        else
                            logger?.Error(GetLogString(client, request, response, stopwatch, settings));
                    }
                    else
                    {
                        if (settings.ExceptionHandling == HandlingType.Include)
                            logger?.Information(response.ErrorException,
                                GetLogString(client, request, response, stopwatch, settings));
                        else
                            logger?.Information(GetLogString(client, request, response, stopwatch, settings));
                    }
                }
                else
                    logger?.Information(GetLogString(client, request, response, stopwatch, settings));

            }
            catch (Exception e)
            {
                // Problems while logging are reported here and not rethrown, so they cannot change
                // what Execute returns.
                logger?.Error(e, e.Message);
            }
        }
        
        /// <summary>
        /// Precomputes every string a formatter might need, then lets a custom formatter or the
        /// extended formatter build the final text.
        /// </summary>
        private static string GetLogString(RestClient client, RestRequest request, RestResponse response, 
            Stopwatch stopwatch, LoggingSettings settings)
        {
            try
            {
                // Each group is serialized as a JSON array of name/value pairs. A request with no
                // GetOrPost parameters yields "[]", which GetExtendedLogString treats as empty
                // when empty values are skipped.
                var parameters = JsonConvert.SerializeObject(request.Parameters?.Where(p => p.Type == ParameterType.GetOrPost)
                    .Select(parameter => new
                    {
                        parameter.Name,
                        parameter.Value
                    }));

                var headers = JsonConvert.SerializeObject(request.Parameters?.Where(i => i.Type is ParameterType.HttpHeader)
                    .Select(parameter => new
                    {
                        parameter.Name,
                        parameter.Value
                    }));

                // Only the first body parameter is kept. With none, FirstOrDefault gives null and
                // SerializeObject yields the text "null", which the SkipValue mode drops.
                var body = JsonConvert.SerializeObject(request.Parameters?.Where(i => i.Type == ParameterType.RequestBody)
                    .Select(item => item.Value).FirstOrDefault());

                var args = new LoggingArgs()
                {
                    RestClient = client,
                    RestRequest = request,
                    RestResponse = response,
                    Parameters = parameters ?? "",
                    Headers = headers ?? "",
                    Body = body ?? "",
                    Error = response.ErrorException,
                    StopWatch = stopwatch,
                    ErrorMessage = response.ErrorMessage ?? "",
                    Content = response.Content?.Trim(),
                    Resource = request.Resource ?? "",
                    ResponseUri = response.ResponseUri?.ToString(),
                };

                if (settings.GetLogStringFunc != null)
                {
                    // A custom formatter takes priority, but if it returns null the extended
                    // format is used instead.
                    return settings.GetLogStringFunc.Invoke(args, settings) ?? GetExtendedLogString(args, settings);
                }

                return GetExtendedLogString(args, settings);
            }
            catch
            {
                // Any formatting exception yields an empty string, so the entry is still written
                // but with no text.
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Builds a summary line and, unless Lite is chosen, adds request and response sections,
        /// each switched on or off by its own setting.
        /// </summary>
        private static string GetExtendedLogString(LoggingArgs args, LoggingSettings settings)
        {
            var logString = new System.Text.StringBuilder();

            // With no response, only the method and path are reported.
            if (args.RestResponse == null)
            {
                logString.AppendFormat("[{0}] {1} failed.",
                    Enum.GetName(typeof(Method), args.RestRequest.Method).ToUpper(),
                    args.RestClient.BuildUri(args.RestRequest).AbsolutePath);
                return logString.ToString();
            }
            
            if (args.RestResponse.ErrorException != null || !args.RestResponse.IsSuccessful)
            {
                // The type must match exactly. A TaskCanceledException on a failed response is
                // reported as a timeout, with no status or timing; derived exception types are not
                // matched here.
                if (args.RestResponse.ErrorException?.GetType() == typeof(System.Threading.Tasks.TaskCanceledException))
                {
                    logString.AppendFormat("[{0}] {1} failed: Response timed out.",
                        Enum.GetName(typeof(Method), args.RestRequest.Method).ToUpper(),
                        args.RestClient.BuildUri(args.RestRequest).AbsolutePath);
                    return logString.ToString();
                }
            }
            #region [Lite Block]
                
            // Gives, for example, "[GET] /api/users OK (200) 153 ms". AbsolutePath drops the host
            // and the query string. A status code with no enum name, such as 0, prints an empty
            // name before "(0)".
            logString.AppendFormat("[{0}] {1} {2} ({3}) {4} ms",
                Enum.GetName(typeof(Method), args.RestRequest.Method).ToUpper(),
                args.RestClient.BuildUri(args.RestRequest).AbsolutePath,
                Enum.GetName(typeof(HttpStatusCode), args.RestResponse.StatusCode) ?? "",
                ((int)args.RestResponse.StatusCode).ToString(),
                args.StopWatch.ElapsedMilliseconds.ToString("#.###"));

            // Lite output ends after the summary line.
            if (settings.LoggingFormat == LoggingType.Lite)
            {
                return logString.ToString();
            }
            #endregion
            logString.Append(" Extended info:");
            #region [Block Request]
            
            // The header appears if at least one request field is on. Because HandlingType has
            // only two members, != None here means Include.
            if (settings.ResourceHandling != HandlingType.None || settings.ParametersHandling != HandlingType.None ||
                settings.HeadersHandling != HandlingType.None || settings.BodyHandling != HandlingType.None)
            {
                logString.Append(" \n[Request]");
            }
            
            if (settings.ResourceHandling == HandlingType.Include)
            {
                logString.AppendFormat(" Resource: {0}", args.Resource ?? "");
            }

            if (settings.ParametersHandling == HandlingType.Include)
            {
                // ShowValue prints the field even when it is empty or "[]". SkipValue omits null,
                // blank and "[]" values.
                if (settings.NullValueLogging == NullValueLoggingType.ShowValue)
                {
                    logString.AppendFormat("\n  Parameters: {0}", args.Parameters ?? "");
                }
                else if (!string.IsNullOrWhiteSpace(args.Parameters) && args.Parameters != "[]")
                {
                    logString.AppendFormat("\n  Parameters: {0}", args.Parameters);
                }
            }
            
            if (settings.HeadersHandling == HandlingType.Include)
            {
                if (settings.NullValueLogging == NullValueLoggingType.ShowValue)
                {
                    logString.AppendFormat("\n  Headers: {0}", args.Headers ?? "");
                }
                else if (!string.IsNullOrWhiteSpace(args.Headers) && args.Headers != "[]")
                {
                    logString.AppendFormat("\n  Headers: {0}", args.Headers);
                }
            }
            
            // Body is compared with "null" instead of "[]" because it is a single serialized
            // value, not an array.
            if (settings.BodyHandling == HandlingType.Include)
            {
                if (settings.NullValueLogging == NullValueLoggingType.ShowValue)
                {
                    logString.AppendFormat("\n  Body: {0}", args.Body ?? "");
                }
                else if (!string.IsNullOrWhiteSpace(args.Body) && args.Body != "null")
                {
                    logString.AppendFormat("\n  Body: {0}", args.Body);
                }
            }
            #endregion
            #region [Block Response]

            // The response header follows the same rule over its three fields.
            if (settings.ResponseUriHandling != HandlingType.None || 
                settings.ErrorMessageHandling != HandlingType.None || settings.ContentHandling != HandlingType.None)
            {
                logString.Append(" \n[Response]");
            }
            
            if (settings.ResponseUriHandling == HandlingType.Include)
            {
                logString.AppendFormat(" ResponseUri: {0}", args.ResponseUri ?? "");
            }
 
            // ErrorMessage and Content are plain text with no JSON placeholder, so SkipValue drops
            // only null or whitespace values.
            if (settings.ErrorMessageHandling == HandlingType.Include)
            {
                if (settings.NullValueLogging == NullValueLoggingType.ShowValue)
                {
                    logString.AppendFormat("\n  ErrorMessage: {0}", args.ErrorMessage ?? "");
                }
                else if (!string.IsNullOrWhiteSpace(args.ErrorMessage))
                {
                    logString.AppendFormat("\n  ErrorMessage: {0}", args.ErrorMessage);
                }
            }

            if (settings.ContentHandling == HandlingType.Include)
            {
                if (settings.NullValueLogging == NullValueLoggingType.ShowValue)
                {
                    logString.AppendFormat("\n  Content: {0}", args.Content ?? "");

                }
                else if (!string.IsNullOrWhiteSpace(args.Content))
                {
                    logString.AppendFormat("\n  Content: {0}", args.Content);
                }
            }
            #endregion
            
            // Replacing "\n  " first keeps one space as a separator. For example, " \n[Request]
            // Resource: x\n  Body: 1" becomes " [Request] Resource: x Body: 1".
            if (settings.Lining == LiningType.OneLine)
            {
                logString.Replace("\n  "," ").Replace("\n","");
            }

            return logString.ToString();

        }
    }
}
