// Stand-in for the phone OS's Windows.Networking sockets (HostName, StreamSocket, DatagramSocket,
// StreamSocketListener), handing on to .NET's own sockets. Only the members the apps call.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            CanonicalName = hostName;
        }

        public string CanonicalName { get; private set; }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient client;
        private IOutputStream outputStream;

        public StreamSocket()
        {
            client = new TcpClient();
        }

        internal StreamSocket(TcpClient connected)
        {
            client = connected;
        }

        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            // The service name must be a decimal port number here, as in
            // DatagramSocket.ConnectAsync and StreamSocketListener.BindServiceNameAsync; anything
            // else throws FormatException, whereas the phone OS also accepts a named service.
            await client.ConnectAsync(remoteHostName.CanonicalName, int.Parse(remoteServiceName));
        }

        public IOutputStream OutputStream
        {
            get
            {
                if (outputStream == null)
                {
                    outputStream = new DotNetOutputStream(client.GetStream());
                }
                return outputStream;
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }

    public sealed class DatagramSocket : IDisposable
    {
        private readonly UdpClient client = new UdpClient();

        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            client.Connect(remoteHostName.CanonicalName, int.Parse(remoteServiceName));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Each write is one datagram to the connected peer.
        /// </summary>
        public IOutputStream OutputStream
        {
            get { return new DatagramOutputStream(client); }
        }

        public void Dispose()
        {
            client.Dispose();
        }

        private sealed class DatagramOutputStream : IOutputStream
        {
            private readonly UdpClient client;

            public DatagramOutputStream(UdpClient client)
            {
                this.client = client;
            }

            public Task WriteAsync(byte[] data)
            {
                return client.SendAsync(data, data.Length);
            }

            public Task FlushAsync()
            {
                return Task.FromResult(true);
            }

            public void Dispose()
            {
                client.Dispose();
            }
        }
    }

    public sealed class StreamSocketListenerConnectionReceivedEventArgs
    {
        internal StreamSocketListenerConnectionReceivedEventArgs(StreamSocket socket)
        {
            Socket = socket;
        }

        public StreamSocket Socket { get; private set; }
    }

    /// <summary>
    /// Listens on every local address; each accepted connection raises ConnectionReceived.
    /// </summary>
    public sealed class StreamSocketListener : IDisposable
    {
        private TcpListener listener;

        public event TypedEventHandler<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs> ConnectionReceived;

        public Task BindServiceNameAsync(string localServiceName)
        {
            listener = new TcpListener(IPAddress.Any, int.Parse(localServiceName));
            listener.Start();
            Task accepting = AcceptAsync(listener);
            return Task.FromResult(true);
        }

        private async Task AcceptAsync(TcpListener listening)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listening.AcceptTcpClientAsync();
                    if (ConnectionReceived != null)
                    {
                        ConnectionReceived(this, new StreamSocketListenerConnectionReceivedEventArgs(new StreamSocket(client)));
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Stopped by Dispose.
            }
            catch (SocketException)
            {
                // Stopped by Dispose.
            }
        }

        public void Dispose()
        {
            if (listener != null)
            {
                listener.Stop();
            }
        }
    }
}
