/*
 * Runs a SocketServerComponent on a loopback port against real TcpClient connections. Its
 * CompleteAccept and CompleteReceive events are turned into TaskCompletionSource results, and the
 * tests await those under a five-second limit. The tests cover delivery of received bytes, the
 * lock on listener settings while the server runs, the ListenIPAddress converter, the MaxClient
 * limit and the cap on bytes per receive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using Lorvolin.Bus.Asx.FW.SocketLib;
using Xunit;

namespace Tests
{
    public class SocketServerComponentTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused port. The probe is stopped at
        /// once so that the server under test can bind that number.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static SocketServerComponent NewServer(int port)
        {
            return new SocketServerComponent { ListenIPAddress = IPAddress.Loopback, ListenPortNo = port };
        }

        /// <summary>
        /// Races the task against the shared timeout. If the delay wins, a TimeoutException is
        /// thrown; otherwise awaiting the finished task again returns its result or rethrows its
        /// exception.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task)
        {
            if (await Task.WhenAny(task, Task.Delay(Timeout)) != task)
            {
                throw new TimeoutException();
            }
            return await task;
        }

        /// <summary>Connects, retrying while the server is (re)starting its listener.</summary>
        private static async Task<TcpClient> ConnectAsync(int port)
        {
            // Each failed attempt closes its client and waits 100 ms, and once five seconds have
            // passed the last SocketException is rethrown.
            DateTime until = DateTime.UtcNow + Timeout;
            while (true)
            {
                var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    return client;
                }
                catch (SocketException)
                {
                    client.Close();
                    if (DateTime.UtcNow > until)
                    {
                        throw;
                    }
                    await Task.Delay(100);
                }
            }
        }

        [Fact]
        public async Task AcceptedClientsBytesArriveThroughCompleteReceive()
        {
            int port = FreePort();
            using (var server = NewServer(port))
            {
                var received = new TaskCompletionSource<byte[]>();
                server.CompleteAccept += (sender, e) =>
                {
                    AsyncSocketClient client = e.SocketClient;
                    // TrySetResult keeps the data of the first receive and ignores any later
                    // receive instead of throwing.
                    client.CompleteReceive += (s, r) => received.TrySetResult(client.ReceiveData);
                };
                server.Start();

                using (TcpClient tcp = await ConnectAsync(port))
                {
                    byte[] sent = Encoding.UTF8.GetBytes("hello, server");
                    tcp.GetStream().Write(sent, 0, sent.Length);

                    // All 13 bytes are expected to arrive together in the first receive.
                    Assert.Equal(sent, await Within(received.Task));
                }
            }
        }

        [Fact]
        public void SettingsChangedAfterStartThrowUntilStop()
        {
            int port = FreePort();
            using (var server = NewServer(port))
            {
                server.Start();

                // While the server is started, ListenPortNo, ListenIPAddress and MaxClient each
                // reject a new value with SocketSettingAccessViolateException. After Stop, the
                // same MaxClient assignment is accepted.
                Assert.Throws<SocketSettingAccessViolateException>(() => server.ListenPortNo = FreePort());
                Assert.Throws<SocketSettingAccessViolateException>(() => server.ListenIPAddress = IPAddress.Any);
                Assert.Throws<SocketSettingAccessViolateException>(() => server.MaxClient = 3);

                server.Stop();
                server.MaxClient = 3;
                Assert.Equal(3, server.MaxClient);
            }
        }

        [Fact]
        public void ListenIPAddressConverterShowsAnEmptyAddressAsEmptyText()
        {
            TypeConverter converter = TypeDescriptor.GetProperties(typeof(SocketServerComponent))["ListenIPAddress"].Converter;

            // An empty string is converted to an address and back, and it must come out as empty
            // text again.
            Assert.Equal("", converter.ConvertToString(converter.ConvertFromString("")));
        }

        [Fact]
        public async Task MaxClientStopsAcceptingUntilAClientCloses()
        {
            int port = FreePort();
            using (var server = NewServer(port))
            {
                server.MaxClient = 1;
                var accepted = new List<AsyncSocketClient>();
                var first = new TaskCompletionSource<bool>();
                var second = new TaskCompletionSource<bool>();
                server.CompleteAccept += (sender, e) =>
                {
                    // The handler may run on another thread, so the list and the choice between
                    // first and second are guarded together. The first accept completes first, and
                    // any later accept completes second.
                    lock (accepted)
                    {
                        accepted.Add(e.SocketClient);
                        (accepted.Count == 1 ? first : second).TrySetResult(true);
                    }
                };
                server.Start();

                TcpClient one = await ConnectAsync(port);
                await Within(first.Task);

                // At the limit the listener is stopped: a further client is refused or never accepted.
                var extra = new TcpClient();
                try
                {
                    await extra.ConnectAsync(IPAddress.Loopback, port);
                }
                catch (SocketException)
                {
                }
                extra.Close();
                // Half a second gives the server time to raise CompleteAccept for the extra
                // client, if it accepted it.
                await Task.Delay(500);
                Assert.False(second.Task.IsCompleted);

                // Closing the accepted client frees a place and accepting resumes.
                one.Close();
                using (TcpClient two = await ConnectAsync(port))
                {
                    await Within(second.Task);
                }
                // One accept before the limit and one after the first client closed make two in
                // all.
                Assert.Equal(2, accepted.Count);
            }
        }

        [Fact]
        public async Task DefaultMaxReceiveBytesCapsOneReceive()
        {
            int port = FreePort();
            const int cap = 2048;
            // The 10000 bytes hold 0 to 255 over and over, so any loss or reordering shows up in
            // the final comparison.
            byte[] sent = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            using (var server = NewServer(port))
            {
                server.DefaultMaxReceiveBytes = cap;
                var chunks = new List<byte[]>();
                var all = new TaskCompletionSource<bool>();
                server.CompleteAccept += (sender, e) =>
                {
                    AsyncSocketClient client = e.SocketClient;
                    client.CompleteReceive += (s, r) =>
                    {
                        lock (chunks)
                        {
                            chunks.Add(client.ReceiveData);
                            // Completion waits until the chunk lengths add up to the 10000 bytes
                            // sent, however many receives that takes.
                            if (chunks.Sum(c => c.Length) >= sent.Length)
                            {
                                all.TrySetResult(true);
                            }
                        }
                    };
                };
                server.Start();

                using (TcpClient tcp = await ConnectAsync(port))
                {
                    tcp.GetStream().Write(sent, 0, sent.Length);
                    await Within(all.Task);
                }

                // With the cap at 2048, 10000 bytes need at least five receives. Every chunk must
                // hold between 1 and 2048 bytes, and joined in order the chunks must equal what
                // was sent.
                Assert.All(chunks, c => Assert.InRange(c.Length, 1, cap));
                Assert.Equal(sent, chunks.SelectMany(c => c).ToArray());
            }
        }
    }
}
