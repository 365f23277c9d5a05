// Stand-in for the SELTELOR licensing service, which is not rebuilt here. It listens on loopback and
// refuses every request (403), so no sign-in, renewal or licence check can pass through it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SELTELOR.Stubs
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requests;

        public RefusingLicenseServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseAddress = "http://127.0.0.1:" + port + "/functions/v1";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The address to give the licensing library instead of the real service.</summary>
        public string BaseAddress { get; }

        /// <summary>How many requests reached this stand-in.</summary>
        public int Requests => _requests;

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { return; }

                Interlocked.Increment(ref _requests);
                byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"refused\"}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
