/*
 * Serial-port tests that run the connection classes against a fake device. For each test instance,
 * socat links a pseudo-terminal pair into a temp folder. The connection under test opens end a,
 * and the test plays the device on end b through a SerialPort that reads CR LF lines. Meter is the
 * text device, verified by an ACME reply, and Probe is the byte device, which always verifies.
 * Answer serves replies on a background task that the tests await afterwards. Dispose tears
 * everything down in order: port, socat process, folder.
 */
namespace ZALVERO.ATE.UartConnection.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class SerialTests : IDisposable
    {
        public class Meter : SerialMessageConnection
        {
            public override Task<bool> Connect(string port)
            {
                return Connect(port, BaudRate.Baud9600, Parity.None, StopBits.One, DataBits.Eight, Handshake.None, 1000);
            }

            protected override async Task<bool> VerifyDeviceConnection()
            {
                // Only replies starting with ACME verify, which is why the OTHER reply in
                // CheckConnectionReportsEachStatus yields VerifyFailed.
                return (await this.MessageRequest("*IDN?\r\n", 1000)).StartsWith("ACME");
            }
        }

        public class Probe : SerialDataConnection
        {
            public override Task<bool> Connect(string port)
            {
                return Connect(port, BaudRate.Baud115200, Parity.Even, StopBits.Two, DataBits.Seven, Handshake.None, 1000);
            }

            protected override Task<bool> VerifyDeviceConnection()
            {
                // Always true, so no device reply is needed when a Probe is checked.
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Created at field initialisation, before the constructor body runs, so socat below can
        /// place its links in it.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        readonly Process socat;
        readonly SerialPort device;
        string Port => Path.Combine(folder, "a");

        /// <summary>
        /// A socat pty pair: the connection opens a, the test plays the device on b.
        /// </summary>
        public SerialTests()
        {
            // raw,echo=0 makes each pty pass bytes unchanged and not echo them back, so whatever
            // one end writes arrives as-is at the other.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/a pty,raw,echo=0,link={folder}/b");
            // Polls up to 50 times at 100 ms, about 5 s, for both links to exist; after that it
            // goes on regardless.
            for (var i = 0; i < 50 && !(File.Exists(Port) && File.Exists(Path.Combine(folder, "b"))); i++)
            {
                Thread.Sleep(100);
            }
            // With NewLine set to CR LF, ReadLine strips it, so VOLT?\r\n reads as "VOLT?". The 3
            // s ReadTimeout makes a missing command throw rather than block forever.
            device = new SerialPort(Path.Combine(folder, "b")) { ReadTimeout = 3000, NewLine = "\r\n" };
            device.Open();
        }

        /// <summary>
        /// The port closes before socat is killed, and WaitForExit lets the process end before its
        /// folder is deleted.
        /// </summary>
        public void Dispose()
        {
            device.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Answers each command line with the given replies, written apart so each is its own chunk.
        /// </summary>
        Task Answer(int commands, params string[] replies)
        {
            // Runs on the thread pool because ReadLine blocks until the connection's command
            // arrives, while the test is awaiting that same request.
            return Task.Run(() =>
            {
                for (var i = 0; i < commands; i++)
                {
                    device.ReadLine();
                    foreach (var reply in replies)
                    {
                        device.Write(reply);
                        Thread.Sleep(200);
                    }
                }
            });
        }

        [Fact]
        public async Task ReconnectOnTheSameObjectStillReads()
        {
            using var meter = new Meter();
            // Two commands are served, one before and one after the reconnect, because the same
            // object reopens the same pty path.
            var answering = Answer(2, "ACME 1\r\n");

            Assert.True(await meter.Connect(Port));
            // The whole reply, CR LF included, is expected back.
            Assert.Equal("ACME 1\r\n", await meter.MessageRequest("*IDN?\r\n"));
            meter.Disconnect();
            Assert.False(meter.IsConnected);
            Assert.True(await meter.Connect(Port));
            Assert.Equal("ACME 1\r\n", await meter.MessageRequest("*IDN?\r\n"));
            await answering;
        }

        [Fact]
        public async Task MessageSendAndReceiveRaiseEvents()
        {
            using var meter = new Meter();
            var sent = new TaskCompletionSource<string>();
            var received = new TaskCompletionSource<string>();
            // TrySetResult keeps the first value and ignores later events rather than throwing.
            meter.MessageSent += (s, e) => sent.TrySetResult(e.Message);
            meter.MessageReceived += (s, e) => received.TrySetResult(e.Message);
            await meter.Connect(Port);

            Assert.True(await meter.Send("VOLT?\r\n"));
            Assert.Equal("VOLT?\r\n", await sent.Task);
            Assert.Equal("VOLT?", device.ReadLine());
            // The device writes 1.5 with no line ending, yet the test expects a MessageReceived of
            // exactly "1.5". WaitAsync turns a missing event into a failure after 3 s instead of a
            // hang.
            device.Write("1.5");
            Assert.Equal("1.5", await received.Task.WaitAsync(TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public async Task DataSendAndRequestCarryBytes()
        {
            using var probe = new Probe();
            var sent = new TaskCompletionSource<byte[]>();
            probe.DataSent += (s, e) => sent.TrySetResult(e.Data);
            await probe.Connect(Port);

            // Every byte stays at or below 0x7F, the largest value seven data bits carry, matching
            // Probe's DataBits.Seven.
            Assert.True(await probe.Send(new byte[] { 1, 2, 0x7F }));
            Assert.Equal(new byte[] { 1, 2, 0x7F }, await sent.Task);
            var read = new byte[3];
            device.BaseStream.ReadExactly(read);
            Assert.Equal(new byte[] { 1, 2, 0x7F }, read);

            // The device waits for the single request byte before answering, so the reply cannot
            // arrive before DataRequest has sent.
            var reply = Task.Run(() => { device.BaseStream.ReadExactly(new byte[1]); device.Write(new byte[] { 0x41, 0x42 }, 0, 2); });
            Assert.Equal(new byte[] { 0x41, 0x42 }, await probe.DataRequest(new byte[] { 9 }));
            await reply;
        }

        [Fact]
        public async Task MessageRequestSkipsBlankChunksAndTimesOut()
        {
            using var meter = new Meter();
            // Before any Connect, a request is expected to throw InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => meter.MessageRequest("*IDN?\r\n"));
            await meter.Connect(Port);
            // A bare CR LF chunk goes out first, and the request is expected to pass over it and
            // return the next chunk, ACME 2\r\n.
            var answering = Answer(1, "\r\n", "ACME 2\r\n");

            Assert.Equal("ACME 2\r\n", await meter.MessageRequest("*IDN?\r\n"));
            await answering;
            // No Answer runs now, so nothing replies and the 300 ms request is expected to throw
            // TimeoutException.
            await Assert.ThrowsAsync<TimeoutException>(() => meter.MessageRequest("*IDN?\r\n", 300));
        }

        [Fact]
        public async Task CheckConnectionReportsEachStatus()
        {
            using var meter = new Meter();
            // Not yet connected, so Disconnected is expected even though the port path exists.
            Assert.Equal(ConnectionStatus.Disconnected, await meter.CheckConnection(Port));
            await meter.Connect(Port);
            // A blank serial gives Unknown, with no Answer running.
            Assert.Equal(ConnectionStatus.Unknown, await meter.CheckConnection(" "));

            var answering = Answer(1, "OTHER\r\n");
            Assert.Equal(ConnectionStatus.VerifyFailed, await meter.CheckConnection(Port));
            await answering;
            answering = Answer(1, "ACME 3\r\n");
            Assert.Equal(ConnectionStatus.Verified, await meter.CheckConnection(Port));
            await answering;
        }

        [Fact]
        public async Task VerifyConnectsChecksAndCloses()
        {
            var answering = Answer(1, "ACME 4\r\n");
            // Verify builds its own Meter, so the test makes none and one reply is enough.
            Assert.Equal(ConnectionStatus.Verified, await Connection.Verify<Meter>(Port));
            await answering;
        }

        [Fact]
        public void ListSerialDevicesGivesExistingPorts()
        {
            // Assert.All also passes on an empty list, so the test holds on a machine with no
            // serial ports.
            Assert.All(Connection.ListSerialDevices<Meter>(), port => Assert.True(File.Exists(port)));
        }
    }
}
