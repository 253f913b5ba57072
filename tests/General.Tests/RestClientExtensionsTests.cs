/*
 * Tests the RestClient extension methods against an in-process TestServer and reads what they
 * logged from a MemorySink behind a Serilog logger. Each test instance builds its own server,
 * sink, logger and client, so server hits and logged events start from zero in every test. Most
 * checks look at one logged event: its template text, its level and whether it carries an
 * exception. Retry and cache behaviour is measured by counting server hits or counting events
 * whose text starts with "Request failed.".
 */
using System;
using System.Linq;
using Clients.General.Enums;
using Clients.General.Extensions;
using Clients.General.Settings;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using RestSharp;
using Serilog;
using Serilog.Events;
using Xunit;

namespace Clients.General.Tests
{
    public class RestClientExtensionsTests : IDisposable
    {
        /// <summary>
        /// Target for the JSON from /item. The server sends a lower-case "name", yet the test
        /// expects Name to be "widget", so the match has to ignore case.
        /// </summary>
        public class Item
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// xUnit builds the class once per test, so each test gets a fresh server on its own port.
        /// </summary>
        private readonly TestServer _server = new TestServer();

        private readonly MemorySink _sink = new MemorySink();

        private readonly ILogger _logger;

        private readonly RestClient _client;

        /// <summary>
        /// The logger writes only to the in-memory sink, so every event a call logs can be
        /// inspected afterwards.
        /// </summary>
        public RestClientExtensionsTests()
        {
            _logger = new LoggerConfiguration().WriteTo.Sink(_sink).CreateLogger();
            _client = new RestClient(_server.BaseUrl);
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
        }

        /// <summary>
        /// Fails the test unless exactly one event was logged, then returns that event.
        /// </summary>
        private LogEvent Single()
        {
            return Assert.Single(_sink.Events);
        }

        /// <summary>
        /// Runs an untyped Execute with the given settings and returns the text of the one event it
        /// logged. Any extra event fails the test.
        /// </summary>
        private string LoggedLine(string resource, LoggingSettings settings)
        {
            _client.Execute(new RestRequest(resource), _logger, settings);
            return Single().MessageTemplate.Text;
        }

        [Fact]
        public void ExecuteTyped_ReturnsDataAndLogsTheRequest()
        {
            // One parameter and one header, so each of the logged Parameters and Headers sections
            // holds exactly one JSON entry.
            var request = new RestRequest("item").AddParameter("q", "1").AddHeader("X-Test", "a");

            var response = _client.Execute<Item>(request, _logger);

            Assert.Equal("widget", response.Data.Name);
            var logEvent = Single();
            Assert.Equal(LogEventLevel.Information, logEvent.Level);
            var text = logEvent.MessageTemplate.Text;
            // The first line should read: the method in brackets, the resource with a leading
            // slash, then the status name and code.
            Assert.StartsWith("[GET] /item OK (200)", text);
            Assert.Contains("\n  Parameters: [{\"Name\":\"q\",\"Value\":\"1\"}]", text);
            Assert.Contains("\n  Headers: [{\"Name\":\"X-Test\",\"Value\":\"a\"}]", text);
        }

        [Fact]
        public void Execute_MissingResource_LogsErrorWithContentAndException()
        {
            // /missing answers 404 with a JSON error body. The test expects an Error-level event
            // with an exception attached and that body logged under Content.
            var response = _client.Execute(new RestRequest("missing"), _logger);

            Assert.Equal(404, (int)response.StatusCode);
            var logEvent = Single();
            Assert.Equal(LogEventLevel.Error, logEvent.Level);
            Assert.NotNull(logEvent.Exception);
            Assert.StartsWith("[GET] /missing NotFound (404)", logEvent.MessageTemplate.Text);
            Assert.Contains("Content: {\"error\":\"not found\"}", logEvent.MessageTemplate.Text);
        }

        [Fact]
        public void Execute_ThrownException_BecomesResponseCarryingIt()
        {
            // ThrowOnAnyError makes RestSharp throw on the refused connection. The test expects
            // each call to return a response instead, whose ErrorMessage equals its exception's
            // message. The same exception object should appear on the matching event: the typed
            // call's on event 0, the untyped call's on event 1.
            var client = ClosedPortClient(true);

            var typed = client.Execute<Item>(new RestRequest("item"), _logger);
            var untyped = client.Execute(new RestRequest("item"), _logger);

            Assert.Equal(typed.ErrorException.Message, typed.ErrorMessage);
            Assert.Equal(untyped.ErrorException.Message, untyped.ErrorMessage);
            Assert.Same(typed.ErrorException, _sink.Events[0].Exception);
            Assert.Same(untyped.ErrorException, _sink.Events[1].Exception);
        }

        [Fact]
        public void SafeExecuteTyped_ClosedPort_RetriesAndReturnsTheError()
        {
            // Nothing listens on the port, so every attempt fails with status 0. With 2 passed,
            // exactly two "Request failed." events are expected.
            var response = ClosedPortClient().SafeExecute<Item>(new RestRequest("item"), _logger, 2, 0);

            AssertRetriedTwice(response);
            // A null logger is accepted, and the result still reports status 0.
            Assert.Equal(0, (int)ClosedPortClient().SafeExecute<Item>(new RestRequest("item"), null, 1, 0).StatusCode);
        }

        [Fact]
        public void SafeExecute_ClosedPort_RetriesAndReturnsTheError()
        {
            var response = ClosedPortClient().SafeExecute(new RestRequest("item"), _logger, 2, 0);

            AssertRetriedTwice(response);
            Assert.Equal(0, (int)ClosedPortClient().SafeExecute(new RestRequest("item"), null, 1, 0).StatusCode);
        }

        /// <summary>
        /// The port was free when checked and then released, so no listener is expected there and
        /// connections are refused.
        /// </summary>
        private static RestClient ClosedPortClient(bool throwOnAnyError = false)
        {
            return new RestClient(new RestClientOptions($"http://127.0.0.1:{TestServer.FreePort()}/") { ThrowOnAnyError = throwOnAnyError });
        }

        private void AssertRetriedTwice(RestResponse response)
        {
            Assert.Equal(0, (int)response.StatusCode);
            Assert.NotNull(response.ErrorMessage);
            // Counts only events starting with "Request failed.", so any other events logged do
            // not change the count.
            Assert.Equal(2, _sink.Events.Count(item => item.MessageTemplate.Text.StartsWith("Request failed.")));
        }

        [Fact]
        public void SafeExecute_RetriesTypedOnAnExceptionButUntypedOnlyOnStatusZero()
        {
            // A typed 404 is expected to be retried once, giving 2 hits. The untyped call then
            // adds only 1 hit (2 to 3), because its status is 404 rather than 0.
            _client.SafeExecute<Item>(new RestRequest("missing"), _logger, 1, 0);
            Assert.Equal(2, _server.Hits);

            _client.SafeExecute(new RestRequest("missing"), _logger, 1, 0);
            Assert.Equal(3, _server.Hits);
        }

        [Theory]
        [InlineData(null)]
        [InlineData(60)]
        public void CachedExecute_KeepsASuccessAndDropsAFailure(int? expiresSeconds)
        {
            // A new cache for each theory case, so no entry from one case is seen by the other.
            var cache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
            // The null case leaves the expiry to the default; the 60 case passes 60 seconds.
            var expires = expiresSeconds.HasValue ? TimeSpan.FromSeconds(expiresSeconds.Value) : (TimeSpan?)null;

            var first = _client.CachedExecute<Item>(new RestRequest("item").AddParameter("q", "1"), _logger, cache, expires);
            var second = _client.CachedExecute<Item>(new RestRequest("item").AddParameter("q", "1"), _logger, cache, expires);

            // The identical second request is served from the cache. The server is hit once, the
            // same response object is returned, and the cache message is the last event.
            Assert.Equal(1, _server.Hits);
            Assert.Same(first, second);
            Assert.Equal("Data on request to {Resource} was taken from the cache.", _sink.Events.Last().MessageTemplate.Text);

            // Changing the value of q misses the cache, so hits go from 1 to 2.
            _client.CachedExecute<Item>(new RestRequest("item").AddParameter("q", "2"), _logger, cache, expires);
            Assert.Equal(2, _server.Hits);

            // These four differ from the cached request by parameter name, by values, or by
            // method. Each is expected to miss: 2 + 4 = 6 hits.
            foreach (var other in new[]
            {
                new RestRequest("item").AddParameter("r", "1"),
                new RestRequest("item").AddParameter("a", "1").AddParameter("b", "2"),
                new RestRequest("item").AddParameter("a", "2").AddParameter("b", "1"),
                new RestRequest("item", Method.Post).AddParameter("q", "1")
            })
                _client.CachedExecute<Item>(other, _logger, cache, expires);
            Assert.Equal(6, _server.Hits);

            // A 404 is not kept, so both calls reach the server: 6 + 2 = 8.
            _client.CachedExecute<Item>(new RestRequest("missing"), _logger, cache, expires);
            _client.CachedExecute<Item>(new RestRequest("missing"), _logger, cache, expires);
            Assert.Equal(8, _server.Hits);
        }

        [Theory]
        [InlineData("custom", "custom item OK")]
        [InlineData(null, "[GET] /item OK (200)")]
        public void LoggingSettings_GetLogStringFunc_GivesTheLoggedLineOrFallsBack(string prefix, string expected)
        {
            // When the func returns null, the default line is expected. Otherwise its string is
            // the message, for example "custom item OK" for the resource "item" and status OK.
            var settings = new LoggingSettings
            {
                GetLogStringFunc = (args, s) => prefix == null ? null : $"{prefix} {args.Resource} {args.RestResponse.StatusCode}"
            };

            Assert.StartsWith(expected, LoggedLine("item", settings));
        }

        [Fact]
        public void LoggingSettings_Lite_StopsAfterTheFirstLine()
        {
            // Lite logs only the first line, which is expected to end with the elapsed time
            // followed by " ms".
            var text = LoggedLine("item", new LoggingSettings { LoggingFormat = LoggingType.Lite });

            Assert.StartsWith("[GET] /item OK (200)", text);
            Assert.EndsWith(" ms", text);
        }

        [Fact]
        public void LoggingSettings_OneLine_LeavesNoNewline()
        {
            // The sections are expected on the same line, separated by single spaces.
            var text = LoggedLine("item", new LoggingSettings { Lining = LiningType.OneLine });

            Assert.DoesNotContain("\n", text);
            Assert.Contains(" Extended info: [Request] Resource: item [Response] ResponseUri:", text);
        }

        [Theory]
        [InlineData(NullValueLoggingType.SkipValue, false)]
        [InlineData(NullValueLoggingType.ShowValue, true)]
        public void LoggingSettings_NullValueLogging_ShowsOrSkipsEmptyValues(NullValueLoggingType nullValueLogging, bool shown)
        {
            // A GET on /item has no parameters, headers, body or error message. These empty
            // markers should appear only with ShowValue.
            var text = LoggedLine("item", new LoggingSettings { NullValueLogging = nullValueLogging });

            foreach (var empty in new[] { "Parameters: []", "Headers: []", "Body: null", "ErrorMessage: \n" })
                Assert.Equal(shown, text.Contains(empty));
        }

        [Fact]
        public void LoggingSettings_SectionsSetToNone_AreLeftOut()
        {
            var settings = new LoggingSettings
            {
                ResourceHandling = HandlingType.None,
                ParametersHandling = HandlingType.None,
                HeadersHandling = HandlingType.None,
                BodyHandling = HandlingType.None,
                ContentHandling = HandlingType.None
            };

            // /missing has a body, so leaving out Content is visible. ResponseUri still shows, so
            // the Response section stays when the request parts are left out.
            var text = LoggedLine("missing", settings);

            Assert.DoesNotContain("[Request]", text);
            Assert.DoesNotContain("Content:", text);
            Assert.Contains("[Response] ResponseUri: " + _server.BaseUrl + "missing", text);
        }

        [Theory]
        [InlineData(HandlingType.Include, HandlingType.None, LogEventLevel.Error, false)]
        [InlineData(HandlingType.None, HandlingType.Include, LogEventLevel.Information, true)]
        [InlineData(HandlingType.None, HandlingType.None, LogEventLevel.Information, false)]
        public void LoggingSettings_SentryAndExceptionHandling_SetTheLevelAndTheException(HandlingType sentry,
            HandlingType exception, LogEventLevel level, bool withException)
        {
            // Sentry Include alone is expected to log at Error with no exception. Exception
            // Include alone logs at Information with the exception. Both None logs at Information
            // without one.
            LoggedLine("missing", new LoggingSettings { SentryHandling = sentry, ExceptionHandling = exception });

            var logEvent = Single();
            Assert.Equal(level, logEvent.Level);
            Assert.Equal(withException, logEvent.Exception != null);
        }

        [Fact]
        public void Execute_TimedOut_LogsTheTimedOutLine()
        {
            // A 200 ms limit is shorter than the server's 1000 ms delay on /slow, so the call
            // times out and only the short timed-out line is expected.
            var client = new RestClient(new RestClientOptions(_server.BaseUrl) { MaxTimeout = 200 });

            client.Execute(new RestRequest("slow"), _logger);

            Assert.Equal("[GET] /slow failed: Response timed out.", Single().MessageTemplate.Text);
        }

        [Fact]
        public void NullClientOrRequest_Throws()
        {
            var request = new RestRequest("item");

            // Each extension should reject a null client or a null request with
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => ((RestClient)null).Execute<Item>(request, _logger));
            Assert.Throws<ArgumentNullException>(() => _client.Execute(null, _logger));
            Assert.Throws<ArgumentNullException>(() => ((RestClient)null).SafeExecute(request, _logger));
            Assert.Throws<ArgumentNullException>(() => ((RestClient)null).CachedExecute<Item>(request, _logger, null));
        }
    }
}
