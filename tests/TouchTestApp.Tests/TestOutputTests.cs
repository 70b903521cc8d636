/*
 * Tests for TestOutput's record delivery: TCP to a loopback listener, UDP datagrams, an incoming
 * connection it accepts itself, a refused connection, and saving records to a dump file. Each
 * network test subscribes to NetworkSenderConnected through Start before setting SendToNetwork,
 * writes records, reads them back from its own socket, and clears SendToNetwork in a finally
 * block. The assembly attribute makes xUnit run these tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TouchTestLib;
using Windows.Foundation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TouchTestApp.Tests
{
    public class TestOutputTests
    {
        /// <summary>
        /// The order of these three records is what the TCP, UDP and dump-file assertions check.
        /// </summary>
        static readonly string[] Records = { "[(1,2,0,1,0.0,1.0,0,0,0,0,1,1,0,0,0,0),'OK','']", "second", "third" };
        /// <summary>
        /// Bounds every wait, so a stalled socket or missing event fails the test instead of
        /// hanging it.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Sets SendToNetwork as MainPage does and waits for the connection's outcome.
        /// </summary>
        static Task<Tuple<AsyncStatus, string>> Start(TestOutput output)
        {
            var outcome = new TaskCompletionSource<Tuple<AsyncStatus, string>>();
            // The handler is attached before SendToNetwork is set, so an outcome raised during
            // that set is not missed; TrySetResult keeps only the first outcome.
            output.NetworkSenderConnected += (status, error) => outcome.TrySetResult(Tuple.Create(status, error));
            output.SendToNetwork = true;
            return outcome.Task.WaitAsync(Timeout);
        }

        /// <summary>
        /// ReadLineAsync strips the line ending, so equality with Records shows each record was
        /// sent with exactly one terminator.
        /// </summary>
        static async Task<string[]> ReadLines(Stream stream, int count)
        {
            var reader = new StreamReader(stream, Encoding.UTF8);
            var lines = new string[count];
            for (int i = 0; i < count; i++)
            {
                lines[i] = await reader.ReadLineAsync().WaitAsync(Timeout);
            }
            return lines;
        }

        [Fact]
        public async Task TcpDeliversTheRecordsInOrder()
        {
            // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
            var pc = new TcpListener(IPAddress.Loopback, 0);
            pc.Start();
            var output = new TestOutput { UseTCP = true, NetworkAddress = "127.0.0.1", NetworkPort = ((IPEndPoint)pc.LocalEndpoint).Port.ToString() };
            try
            {
                // Accept is awaited only after Start, because setting SendToNetwork is what makes
                // TestOutput dial out.
                var connected = Start(output);
                using (TcpClient phone = await pc.AcceptTcpClientAsync().WaitAsync(Timeout))
                {
                    Assert.Equal(AsyncStatus.Completed, (await connected).Item1);
                    foreach (string record in Records)
                    {
                        output.WriteRecord(record);
                    }

                    Assert.Equal(Records, await ReadLines(phone.GetStream(), Records.Length));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the sender and listener are both shut
                // down.
                output.SendToNetwork = false;
                pc.Stop();
            }
        }

        [Fact]
        public async Task UdpSendsEachRecordAsADatagramInOrder()
        {
            using (var pc = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // UDP uses the same address and port properties as TCP; only UseTCP differs.
                var output = new TestOutput { UseTCP = false, NetworkAddress = "127.0.0.1", NetworkPort = ((IPEndPoint)pc.Client.LocalEndPoint).Port.ToString() };
                try
                {
                    Assert.Equal(AsyncStatus.Completed, (await Start(output)).Item1);
                    foreach (string record in Records)
                    {
                        output.WriteRecord(record);
                    }

                    foreach (string record in Records)
                    {
                        UdpReceiveResult datagram = await pc.ReceiveAsync().WaitAsync(Timeout);
                        // Each datagram must hold one whole record plus "\n", in write order.
                        Assert.Equal(record + "\n", Encoding.UTF8.GetString(datagram.Buffer));
                    }
                }
                finally
                {
                    output.SendToNetwork = false;
                }
            }
        }

        [Fact]
        public async Task ListenIncomingAcceptsTheConnectionOnPort50007AndSendsToIt()
        {
            // No address or port is set here; TestOutput waits for a peer on IncomingPort.
            var output = new TestOutput { UseTCP = true, ListenIncoming = true };
            try
            {
                var connected = Start(output);
                using (var pc = new TcpClient())
                {
                    // The listener may not be up yet, so connection is retried: attempts 0 to 49
                    // swallow the SocketException and wait 100 ms, and the 51st failure
                    // propagates, about 5 seconds in all.
                    for (int i = 0; !pc.Connected; i++)
                    {
                        try
                        {
                            await pc.ConnectAsync(IPAddress.Loopback, int.Parse(TestOutput.IncomingPort));
                        }
                        catch (SocketException) when (i < 50)
                        {
                            await Task.Delay(100);
                        }
                    }

                    Assert.Equal(AsyncStatus.Completed, (await connected).Item1);
                    output.WriteRecord(Records[0]);
                    Assert.Equal(Records.Take(1), await ReadLines(pc.GetStream(), 1));
                }
            }
            finally
            {
                output.SendToNetwork = false;
            }
        }

        [Fact]
        public async Task RefusedConnectionReportsErrorWithAReason()
        {
            // Binding port 0 and stopping at once yields a port with nothing listening, so the
            // connection is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            string port = ((IPEndPoint)closed.LocalEndpoint).Port.ToString();
            closed.Stop();
            var output = new TestOutput { UseTCP = true, NetworkAddress = "127.0.0.1", NetworkPort = port };

            Tuple<AsyncStatus, string> outcome = await Start(output);

            Assert.Equal(AsyncStatus.Error, outcome.Item1);
            Assert.False(string.IsNullOrEmpty(outcome.Item2));
            // Writing after a failed connection must not throw.
            output.WriteRecord("nowhere to go");
        }

        [Fact]
        public async Task FrameSavingWritesTheRecordsHandedOnWhileItIsOn()
        {
            var output = new TestOutput();
            // "before" and, later, "after" fall outside the saving window and must be absent from
            // the dump.
            output.WriteRecord("before");
            output.InitFrameSaving();
            string dump = output.DumpFileName;
            Assert.False(string.IsNullOrEmpty(dump));

            foreach (string record in Records)
            {
                output.WriteRecord(record);
            }
            output.FrameSavingFinished();
            output.WriteRecord("after");

            string expected = string.Concat(Records.Select(record => record + "\n"));
            // Polls up to 100 times at 50 ms, allowing the dump to be written after
            // FrameSavingFinished returns.
            for (int i = 0; i < 100 && (!File.Exists(dump) || File.ReadAllText(dump) != expected); i++)
            {
                await Task.Delay(50);
            }
            Assert.Equal(expected, File.ReadAllText(dump));
            File.Delete(dump);
        }
    }
}
