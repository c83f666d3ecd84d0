// The HTTP listener loop shared by the stand-in servers: one background thread answers the
// requests on the prefix until Stop closes the listener.
using System;
using System.Net;
using System.Threading;

namespace GarmeMex.Stubs
{
    public abstract class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected StandInServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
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
