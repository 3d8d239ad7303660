/*
 * Opens the server end of a named pipe and waits asynchronously for one client; on connection it
 * sets _IsConnected, raises Connected, then calls the supplied callback that starts BasicPipe's
 * packet reading.
 */
using System;
using System.IO.Pipes;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// Server named Pipe : waits for one client, then raises Connected and starts reading.
    /// </summary>
    public class ServerPipe : BasicPipe
    {
        protected NamedPipeServerStream serverPipeStream;

        public event EventHandler<EventArgs> Connected;

        public ServerPipe(FileLogger fl, bool isAscom, string tag, string pipeName, Action<BasicPipe> asyncReaderStart)
            : base(fl, tag)
        {
            fl.WriteLine(LogType.API, "ServerPipe:ServerPipe({0},{1},{2})", isAscom, tag, pipeName);
            this.asyncReaderStart = asyncReaderStart;

            // MaxAllowedServerInstances lets further ServerPipe objects open the same pipe name,
            // so each instance can serve one more client.
            serverPipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipeStream = serverPipeStream;

            serverPipeStream.WaitForConnectionAsync().ContinueWith(t =>
            {
                if (t.IsFaulted)    // closed before a client came
                {
                    fl.WriteLine(LogType.API, "ServerPipe:WaitForConnection() : {0}", t.Exception.InnerException.Message);
                    return;
                }
                _IsConnected = true;
                Connected?.Invoke(this, EventArgs.Empty);
                // Runs after Connected handlers return, so they finish before this pipe can raise
                // any DataReceived event.
                asyncReaderStart(this);
            });
        }
    }
}
