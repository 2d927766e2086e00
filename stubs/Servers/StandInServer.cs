// Stand-in web servers for the services the add-in calls: the common part (an HttpListener on 127.0.0.1).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace EVNERIA.StandInServers
{
    public abstract class StandInServer : IDisposable
    {
        private HttpListener _listener;

        public string BaseUrl { get; private set; }

        public StandInServer Start(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = GetType().Name }.Start();
            return this;
        }

        private void Loop()
        {
            while (_listener != null && _listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Handle(ctx); }
                    catch (Exception ex) { Reply(ctx, 500, "text/plain", ex.Message); }
                });
            }
        }

        /// <summary>Answers one request; <see cref="Reply"/> writes the answer.</summary>
        protected abstract void Handle(HttpListenerContext ctx);

        protected static byte[] ReadBody(HttpListenerContext ctx)
        {
            using (var ms = new MemoryStream())
            {
                ctx.Request.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        protected static void Reply(HttpListenerContext ctx, int status, string contentType, string body)
            => Reply(ctx, status, contentType, Encoding.UTF8.GetBytes(body ?? string.Empty));

        protected static void Reply(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = contentType;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        public void Dispose()
        {
            var l = _listener;
            _listener = null;
            try { l?.Close(); } catch { }
        }
    }
}
