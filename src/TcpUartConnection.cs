/*
 * Carries UART traffic over a TCP socket. Connect resolves the host, opens a TcpClient and starts
 * a background read loop that hands each chunk to DataAvailable. The Send overloads write through
 * SendRaw to the same stream and raise their sent events after the write. Disconnect and Dispose
 * both release the client and the cancellation source, which Connect(IPEndPoint) creates anew for
 * each link.
 */
namespace ZALVERO.ATE.UartConnection
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Used for UART connections made over TCP/IP. Every received chunk raises both DataReceived
    /// and MessageReceived, so one instance serves both request helpers.
    /// </summary>
    public abstract class TcpUartConnection : IDisposable, IMessageRequest, IDataRequest
    {
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposedValue = false;

        protected abstract Task<bool> VerifyDeviceConnection();
        public event EventHandler<UartDataEventArgs> DataReceived;
        public event EventHandler<UartDataEventArgs> DataSent;
        public event EventHandler<UartMessageEventArgs> MessageReceived;
        public event EventHandler<UartMessageEventArgs> MessageSent;
        public CancellationTokenSource CancellationSource { get; set; }
        public bool IsConnected { get => Client != null && Client.Connected; }
        TcpClient Client { get; set; }

        public async Task<ConnectionStatus> CheckConnection(string address, int port)
        {
            var status = ConnectionStatus.Unknown;

            // A blank address gives Unknown; port plays no part in this check, which depends only
            // on the current client and the subclass's verification.
            if (!string.IsNullOrWhiteSpace(address))
            {
                if (IsConnected)
                {
                    status = await VerifyDeviceConnection() ?
                        ConnectionStatus.Verified :
                        ConnectionStatus.VerifyFailed;
                }
                else
                {
                    status = ConnectionStatus.Disconnected;
                }
            }

            return status;
        }

        public async Task<bool> Connect(string address, int port)
        {
            // There are up to three attempts: a SocketException from DNS or from the connect is
            // traced and retried, while other exceptions propagate. Only the first resolved
            // address is tried.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(address))
                    {
                        var addresses = Dns.GetHostAddresses(address);

                        if (addresses.Length > 0)
                        {
                            // When a client is already connected, Connect(IPEndPoint) returns
                            // false, so all three attempts fail and the method returns false while
                            // the existing link stays as it is.
                            if (await Connect(new IPEndPoint(addresses[0], port)))
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // A blank address returns false at once, with no retries.
                        return false;
                    }
                }
                catch (SocketException e)
                {
                    Trace.WriteLine("Multimeter connection failed: " + e.Message);
                }
            }
            return false;
        }

        public async Task<bool> Connect(IPEndPoint meterEndPoint)
        {
            if (Client == null || !Client.Connected)
            {
                // A client left from a failed attempt or a dropped link is released first.
                Client?.Dispose();
                Client = new TcpClient();
                // A new source is needed because Disconnect disposes the previous one and sets it
                // to null.
                CancellationSource = new CancellationTokenSource();

                await Client.ConnectAsync(meterEndPoint.Address, meterEndPoint.Port);

                // The read loop runs in the background; because its task is discarded, its
                // exceptions, including the cancellation raised by Disconnect, are not observed
                // here.
                _ = ListenAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Send a message to the connected device
        /// </summary>
        public async Task<bool> Send(string message)
        {
            // The text is sent as UTF-8, with no line ending added.
            var data = Encoding.UTF8.GetBytes(message);

            if (await SendRaw(data))
            {
                MessageSent?.Invoke(this, new UartMessageEventArgs(message));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Send a byte array to the connected device
        /// </summary>
        public async Task<bool> Send(byte[] data)
        {
            if (await SendRaw(data))
            {
                DataSent?.Invoke(this, new UartDataEventArgs(data));
                return true;
            }
            return false;
        }

        async Task<bool> SendRaw(byte[] data)
        {
            if (Client.Connected)
            {
                await Client.GetStream().WriteAsync(data, 0, data.Length, CancellationSource.Token);
                return true;
            }
            return false;
        }

        public void Disconnect()
        {
            if(Client != null && Client.Connected)
            {
                // Nothing happens when there is no client or the link has already dropped; such a
                // client is released by the next Connect or by Dispose.
                CancellationSource.Cancel();
                CancellationSource.Dispose();
                CancellationSource = null;
                Client.Close();
                Client = null;
            }
        }

        async Task ListenAsync()
        {
            NetworkStream clientStream = Client.GetStream();

            // One read can take up to the socket's receive buffer size in bytes.
            var buffer = new byte[Client.ReceiveBufferSize];

            while (IsConnected && !CancellationSource.IsCancellationRequested)
            {
                var read = await clientStream.ReadAsync(buffer, 0, buffer.Length, CancellationSource.Token);

                if (read > 0)
                {
                    // The copy gives handlers their own array while the shared buffer is reused
                    // for the next read.
                    var response = buffer.Take(read).ToArray();

                    await Task.Run(() => DataAvailable(response), CancellationSource.Token);
                }
                else
                {
                    // Zero bytes means the device closed its end; closing the client ends the
                    // loop and IsConnected turns false.
                    Client.Close();
                    await Task.Delay(100, CancellationSource.Token);
                }
            }
        }

        void DataAvailable(byte[] data)
        {
            // DataReceived is raised before MessageReceived for the same chunk, and the message
            // text is that chunk alone decoded as UTF-8.
            DataReceived?.Invoke(this, new UartDataEventArgs(data));
            MessageReceived?.Invoke(this, new UartMessageEventArgs(Encoding.UTF8.GetString(data)));
        }

        protected virtual void Dispose(bool disposing)
        {
            // Managed parts are released only when disposing is true, and only once; the client is
            // disposed without calling Disconnect, so no token is cancelled here.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (CancellationSource != null)
                    {
                        CancellationSource.Dispose();
                        CancellationSource = null;
                    }

                    if (Client != null)
                    {
                        Client.Dispose();
                        Client = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
