// Stand-in for the maker's RONOS library: the service's named pipe server. Under Mono the pipe is the
// Unix socket /tmp/CoreFxPipe_RensavelLicMngr. A request is one line of UTF-8 and so is the reply.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RONOS
{
    public class PipeServer
    {
        protected NamedPipeServerStream Pipe;
        protected Task Connecting;

        public void CreatePipeServerEx()
        {
            this.Pipe = new NamedPipeServerStream("RensavelLicMngr", PipeDirection.InOut, 1,
                                                  PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        // Waits in slices of timeoutMs until a client connects (its request) or shutdown is set (null).
        public string ConnectPipeServerEx(WaitHandle shutdown, int timeoutMs)
        {
            if (this.Connecting == null) this.Connecting = this.Pipe.WaitForConnectionAsync();
            while (!this.Connecting.Wait(timeoutMs))
            {
                if (shutdown.WaitOne(0)) return null;
            }
            this.Connecting = null;
            try
            {
                return new StreamReader(this.Pipe, new UTF8Encoding(false)).ReadLine();
            }
            catch (IOException)
            {
                return null;
            }
        }

        // Writes the reply and disconnects; a client that has already gone does not stop the server.
        public void SendReplyEx(string reply)
        {
            try
            {
                byte[] line = new UTF8Encoding(false).GetBytes(reply + "\n");
                this.Pipe.Write(line, 0, line.Length);
                this.Pipe.Flush();
            }
            catch (IOException)
            {
            }
            this.Pipe.Disconnect();
        }

        public void CleanupPipeServerEx()
        {
            this.Pipe.Dispose();
        }
    }
}
