using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Streams;

namespace TouchTestLib
{
    /// <summary>
    /// Reports once that the network sender has connected (Completed, "") or failed (Error, the reason).
    /// </summary>
    public delegate void NetworkSenderConnectedHandler(AsyncStatus status, string error);

    /// <summary>
    /// Hands each touch record, one line, to a PC over TCP or UDP and to a dump file in the app's
    /// local folder. Records are written in the order they come, one write at a time.
    /// </summary>
    public class TestOutput
    {
        /// <summary>
        /// The port a PC connects to when ListenIncoming is set.
        /// </summary>
        public const string IncomingPort = "50007";

        private bool sendToNetwork;
        private IDisposable connection;
        private StreamSocketListener listener;
        private DataWriter networkWriter;
        private Task networkWrites = Task.FromResult(true);

        private bool frameSaving;
        private DataWriter fileWriter;
        private Task fileWrites = Task.FromResult(true);

        public event NetworkSenderConnectedHandler NetworkSenderConnected;

        public bool UseTCP { get; set; }
        public bool ListenIncoming { get; set; }
        public string NetworkAddress { get; set; }
        public string NetworkPort { get; set; }

        /// <summary>
        /// The dump file's path, set by InitFrameSaving.
        /// </summary>
        public string DumpFileName { get; private set; }

        /// <summary>
        /// True starts the sender: a TCP connection to NetworkAddress:NetworkPort, UDP when UseTCP
        /// is false, or, with ListenIncoming, a wait for one TCP connection on IncomingPort.
        /// NetworkSenderConnected tells the outcome. False closes it.
        /// </summary>
        public bool SendToNetwork
        {
            get { return sendToNetwork; }
            set
            {
                if (value == sendToNetwork)
                {
                    return;
                }

                sendToNetwork = value;
                if (value)
                {
                    Task starting = StartNetworkAsync();
                }
                else
                {
                    CloseNetwork();
                }
            }
        }

        private async Task StartNetworkAsync()
        {
            try
            {
                if (ListenIncoming)
                {
                    listener = new StreamSocketListener();
                    listener.ConnectionReceived += Listener_ConnectionReceived;
                    await listener.BindServiceNameAsync(IncomingPort);
                    return;
                }

                if (UseTCP)
                {
                    StreamSocket socket = new StreamSocket();
                    connection = socket;
                    await socket.ConnectAsync(new HostName(NetworkAddress), NetworkPort);
                    networkWriter = new DataWriter(socket.OutputStream);
                }
                else
                {
                    DatagramSocket socket = new DatagramSocket();
                    connection = socket;
                    await socket.ConnectAsync(new HostName(NetworkAddress), NetworkPort);
                    networkWriter = new DataWriter(socket.OutputStream);
                }
                ReportConnected(AsyncStatus.Completed, "");
            }
            catch (Exception e)
            {
                CloseNetwork();
                ReportConnected(AsyncStatus.Error, e.Message);
            }
        }

        /// <summary>
        /// The first connection becomes the sender's; the listener then stops.
        /// </summary>
        private void Listener_ConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            if (listener != sender || networkWriter != null)
            {
                args.Socket.Dispose();
                return;
            }

            connection = args.Socket;
            networkWriter = new DataWriter(args.Socket.OutputStream);
            listener.Dispose();
            listener = null;
            ReportConnected(AsyncStatus.Completed, "");
        }

        private void ReportConnected(AsyncStatus status, string error)
        {
            if (NetworkSenderConnected != null)
            {
                NetworkSenderConnected(status, error);
            }
        }

        private void CloseNetwork()
        {
            if (listener != null)
            {
                listener.Dispose();
                listener = null;
            }
            networkWriter = null;
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        /// <summary>
        /// Sends the record while connected, and writes it to the dump file while frame saving is on.
        /// </summary>
        public void WriteRecord(string record)
        {
            string line = record + "\n";
            if (networkWriter != null)
            {
                networkWrites = WriteAfterAsync(networkWrites, networkWriter, line);
            }
            if (frameSaving)
            {
                fileWrites = WriteToFileAfterAsync(fileWrites, line);
            }
        }

        /// <summary>
        /// Writes once the write before it has ended.
        /// </summary>
        private static async Task WriteAfterAsync(Task previous, DataWriter writer, string line)
        {
            await previous;
            await WriteLineAsync(writer, line);
        }

        /// <summary>
        /// The dump file's writer is taken once the writes before, its opening among them, have ended.
        /// </summary>
        private async Task WriteToFileAfterAsync(Task previous, string line)
        {
            await previous;
            if (fileWriter != null)
            {
                await WriteLineAsync(fileWriter, line);
            }
        }

        /// <summary>
        /// A failed write, such as one to a closed connection, drops that record only.
        /// </summary>
        private static async Task WriteLineAsync(DataWriter writer, string line)
        {
            try
            {
                writer.WriteString(line);
                await writer.StoreAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Names a new dump file in the app's local folder and opens it; the records handed on from
        /// now until FrameSavingFinished are written to it.
        /// </summary>
        public void InitFrameSaving()
        {
            string name = "touch_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt";
            StorageFolder folder = ApplicationData.Current.LocalFolder;
            DumpFileName = System.IO.Path.Combine(folder.Path, name);
            frameSaving = true;
            fileWrites = OpenDumpFileAfterAsync(fileWrites, folder, name);
        }

        private async Task OpenDumpFileAfterAsync(Task previous, StorageFolder folder, string name)
        {
            await previous;
            try
            {
                StorageFile file = await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
                IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
                fileWriter = new DataWriter(stream.GetOutputStreamAt(0));
            }
            catch (Exception)
            {
                fileWriter = null;
            }
        }

        /// <summary>
        /// Closes the dump file once the records handed on before have been written.
        /// </summary>
        public void FrameSavingFinished()
        {
            frameSaving = false;
            fileWrites = CloseDumpFileAfterAsync(fileWrites);
        }

        private async Task CloseDumpFileAfterAsync(Task previous)
        {
            await previous;
            if (fileWriter != null)
            {
                try
                {
                    await fileWriter.FlushAsync();
                    fileWriter.Dispose();
                }
                catch (Exception)
                {
                }
                fileWriter = null;
            }
        }
    }
}
