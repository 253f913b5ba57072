/*
 * Gives each test a live HTTP endpoint. The constructor takes a free port, starts an HttpListener
 * on it and answers requests on a background thread until Dispose closes the listener. Each
 * request increments the public Hits counter before it is answered, and tests read that counter to
 * count round trips. MemorySink holds the log events those tests inspect.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Serilog.Core;
using Serilog.Events;

namespace Clients.General.Tests
{
    // An HTTP server on 127.0.0.1: JSON for /item, a slow answer for /slow, 404 otherwise.
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// A public field so Interlocked.Increment can take it by ref from the serving thread.
        /// </summary>
        public int Hits;

        /// <summary>
        /// Set before the constructor body runs, so the prefix added there already carries the
        /// chosen port.
        /// </summary>
        public string BaseUrl { get; } = $"http://127.0.0.1:{FreePort()}/";

        public TestServer()
        {
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // A background thread, so a thread blocked in GetContext does not keep the process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port, which is read back and then released.
        /// Another process could take it before it is used.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Serve()
        {
            // Closing the listener makes the blocked GetContext throw HttpListenerException, which
            // ends this loop and the thread.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }

                // Counted before the delay, so a request that later times out on the client still
                // counts.
                Interlocked.Increment(ref Hits);
                var path = context.Request.Url.AbsolutePath;
                if (path == "/slow")
                    Thread.Sleep(1000);

                var found = path == "/item";
                var body = Encoding.UTF8.GetBytes(found ? "{\"id\":1,\"name\":\"widget\"}" : "{\"error\":\"not found\"}");
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.ContentType = "application/json";
                try
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // the client gave up (timeout test)
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    // A Serilog sink that keeps the events in memory.
    public sealed class MemorySink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = new List<LogEvent>();

        public void Emit(LogEvent logEvent)
        {
            // Locks the list so concurrent Emit calls from logging threads cannot corrupt it.
            lock (Events)
                Events.Add(logEvent);
        }
    }
}
