/*
 * TCP tests in which the test plays the device at the far end of the connection. Each test
 * instance starts a loopback TcpListener on a port the OS picks. Tests either accept the client
 * themselves and read or write its stream by hand, or leave it to Answer. Answer replies with one
 * fixed string to every read until the client closes. Meter verifies only when its identity query
 * gets a reply starting with ACME.
 */
namespace ZALVERO.ATE.UartConnection.Tests
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using Xunit;

    public class TcpTests : IDisposable
    {
        public class Meter : TcpUartConnection
        {
            protected override async Task<bool> VerifyDeviceConnection()
            {
                return (await this.MessageRequest("*IDN?\r\n", 1000)).StartsWith("ACME");
            }
        }

        /// <summary>
        /// Port 0 lets the OS choose a free port, which Port reads back once the listener has
        /// started.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public TcpTests()
        {
            listener.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// Accepts one client and answers each chunk it reads with the reply, until it closes.
        /// </summary>
        async Task Answer(string reply)
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[256];
            // ReadAsync returns 0 when the client closes, which ends the loop. Each read, however
            // many bytes it holds, gets one reply, so a *IDN?\r\n arriving in one read gets one
            // ACME\r\n.
            while (await stream.ReadAsync(buffer) > 0)
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            }
        }

        [Fact]
        public async Task SendsAndRaisesBothEventsPerChunk()
        {
            using var meter = new Meter();
            // The accept starts before Connect so the test gets the server-side client to read and
            // write as the device.
            var accepted = listener.AcceptTcpClientAsync();
            Assert.True(await meter.Connect("localhost", Port));
            using var client = await accepted;
            var stream = client.GetStream();
            var sent = "";
            // Both handlers append to the same string, so the expected "HI2" shows the two sends
            // together raise a message "HI" and then a 2-byte data event.
            meter.MessageSent += (s, e) => sent += e.Message;
            meter.DataSent += (s, e) => sent += e.Data.Length;

            Assert.True(await meter.Send("HI"));
            Assert.True(await meter.Send(new byte[] { 1, 2 }));
            var read = new byte[4];
            stream.ReadExactly(read);
            // "HI" in UTF-8 is 0x48 0x49; ReadExactly collects all 4 bytes however the stream
            // splits them.
            Assert.Equal(new byte[] { 0x48, 0x49, 1, 2 }, read);
            Assert.Equal("HI2", sent);

            var data = new TaskCompletionSource<byte[]>();
            var message = new TaskCompletionSource<string>();
            meter.DataReceived += (s, e) => data.TrySetResult(e.Data);
            meter.MessageReceived += (s, e) => message.TrySetResult(e.Message);
            // One incoming chunk "OK" is expected to raise both DataReceived, as 0x4F 0x4B, and
            // MessageReceived, as "OK".
            stream.Write(Encoding.UTF8.GetBytes("OK"));
            Assert.Equal(new byte[] { 0x4F, 0x4B }, await data.Task.WaitAsync(TimeSpan.FromSeconds(3)));
            Assert.Equal("OK", await message.Task.WaitAsync(TimeSpan.FromSeconds(3)));

            meter.Disconnect();
            Assert.False(meter.IsConnected);

            // The device closing its end is seen as a disconnect, after which a connect succeeds.
            accepted = listener.AcceptTcpClientAsync();
            Assert.True(await meter.Connect("localhost", Port));
            (await accepted).Close();
            // Polls up to 30 times at 100 ms, about 3 s, for the connection to notice that the far
            // end has closed.
            for (var i = 0; i < 30 && meter.IsConnected; i++)
            {
                await Task.Delay(100);
            }
            Assert.False(meter.IsConnected);
            accepted = listener.AcceptTcpClientAsync();
            // Reconnecting after the far end closed must still succeed; the client accepted here
            // is disposed right away.
            Assert.True(await meter.Connect("localhost", Port));
            (await accepted).Dispose();
        }

        [Fact]
        public async Task RequestsAndChecksOverTcp()
        {
            using var meter = new Meter();
            // Before Connect, the check is expected to give Disconnected.
            Assert.Equal(ConnectionStatus.Disconnected, await meter.CheckConnection("127.0.0.1", Port));
            // Answer starts accepting before Connect, so the meter's connection is served by it.
            var answering = Answer("ACME\r\n");
            Assert.True(await meter.Connect(new IPEndPoint(IPAddress.Loopback, Port)));

            // An empty host gives Unknown.
            Assert.Equal(ConnectionStatus.Unknown, await meter.CheckConnection("", Port));
            // Verified because Answer replies ACME\r\n to the identity query.
            Assert.Equal(ConnectionStatus.Verified, await meter.CheckConnection("127.0.0.1", Port));
            // A one-byte request gets the same fixed reply, returned as its UTF-8 bytes.
            Assert.Equal(Encoding.UTF8.GetBytes("ACME\r\n"), await meter.DataRequest(new byte[] { 5 }));
            meter.Disconnect();
            // Disconnect closes the socket, so Answer's read returns 0 and it ends; the 5 s bound
            // fails the test if it does not.
            await answering.WaitAsync(TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task VerifyGivesVerifiedOrDisconnected()
        {
            var answering = Answer("ACME\r\n");
            // Answer only finishes when the client closes, so awaiting it relies on Verify closing
            // the connection it opened.
            Assert.Equal(ConnectionStatus.Verified, await Connection.Verify<Meter>("127.0.0.1", Port));
            await answering.WaitAsync(TimeSpan.FromSeconds(5));

            using var meter = new Meter();
            // A blank host is expected to fail to connect.
            Assert.False(await meter.Connect(" ", Port));
            // The number is kept before Stop, so the connect below targets a port where nothing
            // listens any more.
            var port = Port;
            listener.Stop();
            Assert.False(await meter.Connect("127.0.0.1", port));
            Assert.Equal(ConnectionStatus.Disconnected, await Connection.Verify<Meter>("127.0.0.1", port));
        }
    }
}
