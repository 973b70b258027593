// Stand-in for System.Core's NamedPipeServerStream, built into LaunchingService.exe off Windows:
// Mono on Linux refuses both a PipeSecurity and Message mode. It listens on the Unix socket where
// Mono's NamedPipeClientStream connects; a message is complete when no more bytes wait on it.
using System.Net.Sockets;
using Mono.Unix;

namespace System.IO.Pipes
{
    public class NamedPipeServerStream
    {
        private readonly UnixListener listener;
        private Socket client;

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity)
        {
            var path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
            File.Delete(path);
            listener = new UnixListener(path);
            listener.Start();
            // The service's access rule lets everyone read and write
            new UnixFileInfo(path).FileAccessPermissions = FileAccessPermissions.AllPermissions;
        }

        public bool IsMessageComplete
        {
            get { return client.Available == 0; }
        }

        public void WaitForConnection()
        {
            client = listener.AcceptSocket();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return client.Receive(buffer, offset, count, SocketFlags.None);
        }

        public void Disconnect()
        {
            client.Close();
        }
    }
}
