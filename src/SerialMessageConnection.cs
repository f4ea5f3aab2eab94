/*
 * Text counterpart of the byte connection: the listen loop decodes each chunk read from the port
 * as UTF-8 and raises it as one MessageReceived. Send encodes a string as UTF-8, writes it through
 * the base class and raises MessageSent on success. MessageRequest in Connection relies on these
 * two events.
 */
namespace ZALVERO.ATE.UartConnection
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    public abstract class SerialMessageConnection : SerialUartConnection, IMessageRequest
    {
        public event EventHandler<UartMessageEventArgs> MessageReceived;
        public event EventHandler<UartMessageEventArgs> MessageSent;
        public string ResponseTerminator { get; set; }
        string ReceiveBuffer { get; set; }

        public SerialMessageConnection(string responseMessageTerminator = "\r\n")
        {
            ReceiveBuffer = "";
            this.ResponseTerminator = responseMessageTerminator;
        }

        void MessageAvailable(string message)
        {
            MessageReceived?.Invoke(this, new UartMessageEventArgs(message));
        }

        public async Task<bool> Send(string message)
        {
            // No terminator is appended, so the caller's string must already carry whatever line
            // ending the device expects.
            var buffer = Encoding.UTF8.GetBytes(message);

            if (await SendRaw(buffer))
            {
                MessageSent?.Invoke(this, new UartMessageEventArgs(message));
                return true;
            }
            return false;
        }

        protected override async Task ListenAsync()
        {
            var clientStream = Port.BaseStream;
            var buffer = new byte[Port.ReadBufferSize];

            while (IsConnected && !CancellationSource.IsCancellationRequested)
            {
                try
                {
                    var read = await clientStream.ReadAsync(buffer, 0, buffer.Length, CancellationSource.Token);

                    if (read > 0)
                    {
                        // Each read becomes one message as it arrives, with no joining or
                        // splitting, so a reply that spans two reads reaches handlers as two
                        // messages.
                        var message = Encoding.UTF8.GetString(buffer.Take(read).ToArray());

                        await Task.Run(() => MessageAvailable(message), CancellationSource.Token);
                    }
                    else
                    {
                        await Task.Delay(100, CancellationSource.Token);
                    }
                }
                catch (IOException)
                {
                    // A read error on an open port means the device is gone; closing ends the
                    // loop and shows it through IsConnected.
                    Disconnect();
                }
                catch (Exception e)
                {
                    // Cancellation arrives here as OperationCanceledException; after it is traced,
                    // the loop condition stops the loop.
                    Trace.WriteLine(e.Message);
                }
            }
        }

        void NewDataReceived(string data)
        {
            MessageReceived?.Invoke(this, new UartMessageEventArgs(data));
        }
    }
}
