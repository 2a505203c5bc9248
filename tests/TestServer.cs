/*
 * Runs a throwaway HTTP server for tests. The constructor picks a port, starts an HttpListener on
 * it and leaves Serve running on the thread pool. Serve answers one request at a time from the
 * shared files dictionary until Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Updater.Tests
{
    // Serves the given paths from 127.0.0.1 on a free port; any other path answers 404.
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// The dictionary is held by reference, so paths added after construction, like
        /// /Update.json in UpdateTests, are served too.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files;

        public TestServer(Dictionary<string, byte[]> files)
        {
            _files = files;
            // Port 0 makes the OS choose a free port; the probe is stopped so the HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Once Dispose closes the listener, the pending GetContextAsync throws, and
                    // this return ends the loop.
                    return;
                }

                if (_files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
