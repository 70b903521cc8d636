// Stand-in for the phone OS's Windows.Storage.Streams: DataWriter over an output stream (a socket
// or a file), handing on to .NET streams. StoreAsync sends what was written since the last store
// as one write, so over UDP one store is one datagram.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    public interface IOutputStream : IDisposable
    {
        Task WriteAsync(byte[] data);
        Task FlushAsync();
    }

    public interface IRandomAccessStream : IDisposable
    {
        IOutputStream GetOutputStreamAt(ulong position);
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly IOutputStream stream;
        private readonly MemoryStream buffer = new MemoryStream();

        public DataWriter(IOutputStream outputStream)
        {
            stream = outputStream;
        }

        public uint WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            buffer.Write(bytes, 0, bytes.Length);
            return (uint)bytes.Length;
        }

        public async Task<uint> StoreAsync()
        {
            byte[] data = buffer.ToArray();
            buffer.SetLength(0);
            await stream.WriteAsync(data);
            return (uint)data.Length;
        }

        public async Task<bool> FlushAsync()
        {
            await stream.FlushAsync();
            return true;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    /// <summary>
    /// An IOutputStream over a .NET stream.
    /// </summary>
    internal sealed class DotNetOutputStream : IOutputStream
    {
        private readonly Stream stream;

        public DotNetOutputStream(Stream stream)
        {
            this.stream = stream;
        }

        public Task WriteAsync(byte[] data)
        {
            return stream.WriteAsync(data, 0, data.Length);
        }

        public Task FlushAsync()
        {
            return stream.FlushAsync();
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
