/*
 * Holds the serial port shared by the serial connection types. The long Connect overload
 * configures and opens the port and starts the subclass's ListenAsync loop. SendRaw writes to the
 * same port for the subclass Send methods, and Disconnect cancels the loop's token and closes the
 * port. The Connection class adds helpers that subscribe to a receive event, send a command and
 * wait for the first reply, plus helpers that create a throwaway instance to list or verify
 * devices.
 */
namespace ZALVERO.ATE.UartConnection
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract class SerialUartConnection : IVerifyableConnection, IDisposable
    {
        public abstract Task<bool> Connect(string port);
        protected abstract Task ListenAsync();
        protected abstract Task<bool> VerifyDeviceConnection();
        public CancellationTokenSource CancellationSource { get; set; }
        protected SerialPort Port { get; set; }

        /// <summary>
        /// It reads the port's own open state, so it is false before the first Connect, after
        /// Disconnect and after the port closes on a failure.
        /// </summary>
        public bool IsConnected { get => Port != null && Port.IsOpen; }

        public SerialUartConnection()
        {
            Port = new SerialPort();
            CancellationSource = new CancellationTokenSource();
        }

        public async Task<bool> Connect(string port, BaudRate baud, Parity parity, StopBits stopBits, DataBits dataBits, Handshake handshake, int timeout)
        {
            Port.PortName = port;
            Port.BaudRate = (int)baud;
            Port.Parity = parity;
            Port.StopBits = stopBits;
            Port.DataBits = (int)dataBits;
            Port.Handshake = handshake;
            Port.ReadTimeout = timeout;
            // Disconnect cancels the previous source, so each connect needs a fresh one.
            CancellationSource = new CancellationTokenSource();
            // Open throws if the port cannot be opened, and Connect does not catch it.
            Port.Open();

            await Task.Delay(100);

            // ListenAsync is started but not awaited, so the loop keeps running after Connect
            // returns; its status is Faulted here only when it failed before its first await, for
            // example while reading BaseStream.
            return (IsConnected && ListenAsync().Status != TaskStatus.Faulted);
        }

        public void Disconnect()
        {
            CancellationSource.Cancel();
            if (Port.IsOpen)
            {
                Port.Close();
            }
        }
        
        protected async Task<bool> SendRaw(byte[] data)
        {
            // Returns false without writing when the port is closed; write errors and cancellation
            // are thrown to the caller.
            if (IsConnected)
            {
                await Port.BaseStream.WriteAsync(data, 0, data.Length, CancellationSource.Token);
                return true;
            }
            return false;
        }

        public async Task<ConnectionStatus> CheckConnection(string serial)
        {
            var status = ConnectionStatus.Unknown;

            // A null, empty or whitespace serial leaves the status Unknown without touching the
            // device; otherwise the result depends only on the open port and the subclass's check.
            if (!string.IsNullOrWhiteSpace(serial))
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

        public string[] ListPorts()
        {
            return SerialPort.GetPortNames();
        }

        public void Dispose()
        {
            Port.Dispose();
        }
    }

    public static class Connection
    {

        /// <summary>
        /// Send a message and wait for a response over a serial connection. Removes itself from the event once a message has been received
        /// </summary>
        public async static Task<string> MessageRequest(this IMessageRequest connection, string command, int timeout = 5000)
        {
            if (connection.IsConnected)
            {
                var tcs = new TaskCompletionSource<string>(false);
                // Blank and whitespace-only chunks are ignored, and TrySetResult keeps only the
                // first non-blank one.
                EventHandler<UartMessageEventArgs> handler = (s, e) =>
                {
                    if (e.Message.Trim().Length > 0)
                    {
                        System.Diagnostics.Trace.WriteLine(e.Message);
                        tcs.TrySetResult(e.Message);
                    }

                };

                // Subscribing before sending means a reply that arrives during the write is not
                // missed.
                connection.MessageReceived += handler;
                try
                {
                    if (await connection.Send(command))
                    {
                        // With the default 5000, no reply within 5 s throws TimeoutException,
                        // while a Send that returns false yields null instead.
                        await Task.WhenAny(Task.Delay(timeout), tcs.Task);
                        if (tcs.Task.IsCompleted)
                        {
                            return tcs.Task.Result;
                        }
                        else
                        {
                            throw new TimeoutException("Device Command Timed Out");
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                finally
                {
                    // Removing the handler on every path, including timeouts and send errors,
                    // keeps an old request from catching replies meant for later ones.
                    connection.MessageReceived -= handler;
                }
            }
            else
            {
                throw new InvalidOperationException("Device Disconnected");
            }
        }

        /// <summary>
        /// Send data and wait for a response over a serial connection. Removes itself from the event once data has been received
        /// </summary>
        public async static Task<byte[]> DataRequest(this IDataRequest connection, byte[] command, int timeout = 5000)
        {
            if (connection.IsConnected)
            {
                var tcs = new TaskCompletionSource<byte[]>(false);
                // Any non-empty chunk completes the request, and only the first one counts.
                EventHandler<UartDataEventArgs> handler = (s, e) =>
                {
                    if (e.Data.Length > 0)
                    {
                        tcs.TrySetResult(e.Data);
                    }
                };

                connection.DataReceived += handler;
                try
                {
                    if (await connection.Send(command))
                    {
                        await Task.WhenAny(Task.Delay(timeout), tcs.Task);
                        if (tcs.Task.IsCompleted)
                        {
                            return tcs.Task.Result;
                        }
                        else
                        {
                            throw new TimeoutException("Device Command Timed Out");
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                finally
                {
                    connection.DataReceived -= handler;
                }
            }
            else
            {
                throw new InvalidOperationException("Device Disconnected");
            }
        }

        /// <summary>
        /// Get a list of all connected USB devices using a connection of type TConnection
        /// </summary>
        public async static Task<IEnumerable<UsbDevice>> ListUsbDevices<TConnection>() where TConnection : UsbUartConnection, new()
        {
            // The instance exists only to call ListDevices and is disposed once the list has been
            // awaited.
            using (var device = new TConnection())
            {
                return await device.ListDevices();
            }
        }

        /// <summary>
        /// Get a list of all Connected Serial Ports of type TConnection
        /// </summary>
        public static IEnumerable<string> ListSerialDevices<TConnection>() where TConnection : SerialUartConnection, new()
        {
            // GetPortNames is static, so the instance only satisfies the type constraint and is
            // disposed right away.
            using (var device = new TConnection())
            {
                return device.ListPorts();
            }
        }

        /// <summary>
        /// Attempt to connect to an interface of type TDevice at the specified port and query for the device id
        /// </summary>
        public async static Task<ConnectionStatus> Verify<TDevice>(string serial) where TDevice : IVerifyableConnection, new()
        {
            using (var device = new TDevice())
            {
                // The result of Connect is not checked: CheckConnection reports Disconnected when
                // the link is not open, and exceptions from Connect propagate after the instance
                // is disposed.
                await device.Connect(serial);

                var status = await device.CheckConnection(serial);

                device.Disconnect();

                return status;
            }
        }

        /// <summary>
        /// Attempt to connect to an interface of type TDevice at the specified address and port and query for the device id
        /// </summary>
        public async static Task<ConnectionStatus> Verify<TDevice>(string address, int port) where TDevice : TcpUartConnection, new()
        {
            using (var device = new TDevice())
            {
                // As with the serial overload, the status comes from CheckConnection; socket
                // errors make Connect return false after three attempts rather than throw.
                await device.Connect(address, port);

                var status = await device.CheckConnection(address, port);

                device.Disconnect();

                return status;
            }
        }
    }
}
