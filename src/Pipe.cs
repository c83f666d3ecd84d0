/*
 * PipeServer takes one message per client connection on a named pipe and raises an event with it,
 * and PipeClient sends one. The client connects, writes its text and closes. The server's
 * ReadToEnd returns only when the client closes, which marks the end of that message.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace GarmeMex
{
    public class PipeMessageArgs : EventArgs
    {
        public string Data { get; set; }
    }

    /// <summary>
    /// Listens on a named pipe on a background thread, so it never keeps the process alive, and
    /// raises PipeMessage with the text of each connection, until it is disposed.
    /// </summary>
    public class PipeServer : IDisposable
    {
        private static readonly Logger logger = new Logger("PIPE");
        private readonly string _name;
        private NamedPipeServerStream _pipe;
        private volatile bool _disposed;

        public event EventHandler<PipeMessageArgs> PipeMessage;

        public PipeServer(string name)
        {
            _name = name;
            // Listening starts here, before any handler can subscribe. A message that arrives
            // first finds PipeMessage null and is not delivered.
            new Thread(Listen) { IsBackground = true, Name = "PipeServer" }.Start();
        }

        private void Listen()
        {
            while (!_disposed)
            {
                try
                {
                    string data;
                    // A new server instance is made for each connection. _pipe keeps the current
                    // one so that Dispose can close it and break a blocked WaitForConnection.
                    using (var pipe = _pipe = new NamedPipeServerStream(_name, PipeDirection.In))
                    {
                        pipe.WaitForConnection();
                        data = new StreamReader(pipe).ReadToEnd();
                    }
                    // The handler runs on the listener thread after the pipe is closed, so the
                    // next client waits until the handler returns.
                    PipeMessage?.Invoke(this, new PipeMessageArgs { Data = data });
                }
                catch (Exception e)
                {
                    // Closing the pipe in Dispose makes WaitForConnection throw, and the flag
                    // turns that into a quiet exit. Any other error is logged and retried after
                    // one second.
                    if (_disposed)
                    {
                        return;
                    }
                    logger.Error("pipe error: " + e.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _pipe?.Dispose();
        }
    }

    public static class PipeClient
    {
        public static void Send(string name, string message)
        {
            using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out))
            {
                // Waits up to 5000 ms for the server and throws TimeoutException if none is
                // listening by then.
                pipe.Connect(5000);
                // Disposing the writer flushes and closes the pipe, which ends the server's
                // ReadToEnd.
                using (var writer = new StreamWriter(pipe))
                {
                    writer.Write(message);
                }
            }
        }
    }
}
