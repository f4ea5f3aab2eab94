/*
 * Turns a serial port into a byte stream with events: the listen loop started by the base Connect
 * reads chunks from the port and raises DataReceived for each one. Send writes through the base
 * SendRaw and raises DataSent only when the write happened. DataRequest in Connection subscribes
 * to DataReceived around a Send to pair a command with its reply.
 */
namespace ZALVERO.ATE.UartConnection
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading.Tasks;

    public abstract class SerialDataConnection : SerialUartConnection, IDataRequest
    {
        public event EventHandler<UartDataEventArgs> DataReceived;
        public event EventHandler<UartDataEventArgs> DataSent;
        byte? ResponseTerminator { get; set; }
        List<byte> ReceiveBuffer { get; set; }

        void DataAvailable(byte[] data)
        {
            DataReceived?.Invoke(this, new UartDataEventArgs(data));
        }

        public SerialDataConnection(byte? responseTerminator = null)
        {
            this.ResponseTerminator = responseTerminator;
            this.ReceiveBuffer = new List<byte>();
        }

        protected override async Task ListenAsync()
        {
            var clientStream = Port.BaseStream;
            var buffer = new byte[Port.ReadBufferSize];

            while (IsConnected && !CancellationSource.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token makes ReadAsync throw OperationCanceledException, which
                    // the general catch traces; the loop condition then sees the cancellation and
                    // the loop ends.
                    var read = await clientStream.ReadAsync(buffer, 0, buffer.Length, CancellationSource.Token);

                    if (read > 0)
                    {
                        // Handlers run on the thread pool, but the loop awaits them before the
                        // next read, so the shared buffer is not overwritten while the chunk is
                        // copied out, and a slow handler delays reading.
                        await Task.Run(() => DataAvailable(buffer.Take(read).ToArray()), CancellationSource.Token);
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
                    Trace.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// Send a byte array to the connected device
        /// </summary>
        public async Task<bool> Send(byte[] data)
        {
            // A closed port returns false without raising DataSent.
            if (await SendRaw(data))
            {
                DataSent?.Invoke(this, new UartDataEventArgs(data));
                return true;
            }
            return false;
        }
    }
}
