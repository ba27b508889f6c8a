/*
 * Base of the HTTP stand-ins (StandInNode, StandInWebHost, StandInNoticeService): it listens on
 * 127.0.0.1 at a free port and hands each request, on a pool thread, to Handle.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Stubs
{
    public abstract class StandInHttpServer : IDisposable
    {
        readonly HttpListener m_listener = new HttpListener();

        /// <summary>
        /// Base URL without a trailing slash, e.g. http://127.0.0.1:40123.
        /// </summary>
        public string Url { get; }

        protected StandInHttpServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = "http://127.0.0.1:" + port;
            m_listener.Prefixes.Add(Url + "/");
            m_listener.Start();
            Task.Run(Serve);
        }

        protected abstract void Handle(HttpListenerContext context);

        /// <summary>
        /// Answers with the status and, when given, the body.
        /// </summary>
        protected static void Reply(HttpListenerResponse response, int status, byte[] body = null, string contentType = null)
        {
            response.StatusCode = status;
            if (contentType != null)
            {
                response.ContentType = contentType;
            }
            if (body != null)
            {
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;     // stopped
                }
                Task.Run(() =>
                {
                    try
                    {
                        Handle(context);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
