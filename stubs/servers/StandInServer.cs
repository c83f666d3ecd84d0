// The HTTP listener loop shared by the stand-in servers: one background thread answers the
// requests on the prefix until Stop closes the listener. Also their path splitting and replies.
using System;
using System.Net;
using System.Threading;

namespace GarmeMex.Stubs
{
    public abstract class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;

        protected StandInServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _basePath = new Uri(prefix).AbsolutePath;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        protected abstract void Handle(HttpListenerContext context);

        /// <summary>
        /// Answers a request whose handling threw.
        /// </summary>
        protected abstract void Fail(HttpListenerResponse response, Exception e);

        /// <summary>
        /// The parts of the request's path after the prefix: {prefix}Users/42 gives Users and 42.
        /// </summary>
        protected string[] Segments(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            return path.Substring(Math.Min(_basePath.Length, path.Length)).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Sends the status and, unless it is null, the body, and ends the response.
        /// </summary>
        protected static void Reply(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            if (body != null)
            {
                response.ContentType = contentType;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was closed by Stop.
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Fail(context.Response, e);
                }
            }
        }
    }
}
