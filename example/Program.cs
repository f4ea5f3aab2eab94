/*
 * Command-line example that talks to one instrument, either over a serial port or over a TCP
 * bridge. Main checks the arguments and prints what Connection lists as serial ports and FTDI
 * devices. It then runs Connection.Verify on the chosen target and prints the status. After that
 * it opens its own meter, sends the command with CR LF appended, prints the trimmed reply and
 * disconnects. A TimeoutException ends the run with exit code 1.
 */
namespace ZALVERO.ATE.UartConnection.Example
{
    using System;
    using System.IO.Ports;
    using System.Threading.Tasks;

    /// <summary>
    /// A serial instrument at 9600 baud, 8 data bits, no parity, one stop bit, no handshake.
    /// </summary>
    public class SerialMeter : SerialMessageConnection
    {
        public override Task<bool> Connect(string port)
        {
            return Connect(port, BaudRate.Baud9600, Parity.None, StopBits.One, DataBits.Eight, Handshake.None, 1000);
        }

        /// <summary>
        /// Any reply to the identity query that is not null, empty or whitespace counts as a
        /// verified device; what the reply says is not checked.
        /// </summary>
        protected override async Task<bool> VerifyDeviceConnection()
        {
            return !string.IsNullOrWhiteSpace(await this.MessageRequest("*IDN?\r\n"));
        }
    }

    /// <summary>
    /// An instrument whose UART is bridged over TCP.
    /// </summary>
    public class TcpMeter : TcpUartConnection
    {
        protected override async Task<bool> VerifyDeviceConnection()
        {
            return !string.IsNullOrWhiteSpace(await this.MessageRequest("*IDN?\r\n"));
        }
    }

    /// <summary>
    /// An FTDI USB-UART adapter, used here only to list the attached devices.
    /// </summary>
    public class UsbMeter : UsbUartConnection
    {
    }

    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Starts at 0 so it is definitely assigned on the serial path, where the short-circuit
            // never reaches TryParse.
            var port = 0;
            // Accepts exactly "serial PORT COMMAND" or "tcp HOST PORT COMMAND" with a numeric
            // port; "tcp HOST abc VOLT?" fails the parse and prints the usage line.
            if (!(args.Length == 3 && args[0] == "serial") &&
                !(args.Length == 4 && args[0] == "tcp" && int.TryParse(args[2], out port)))
            {
                Console.WriteLine("usage: Example serial PORT COMMAND | Example tcp HOST PORT COMMAND");
                return 1;
            }

            Console.WriteLine("Serial ports: " + string.Join(", ", Connection.ListSerialDevices<SerialMeter>()));
            Console.WriteLine("FTDI devices: " + string.Join(", ", await Connection.ListUsbDevices<UsbMeter>()));
            try
            {
                if (args[0] == "serial")
                {
                    // Verify works on a meter of its own, and whatever status it prints, the code
                    // below still connects and sends the command.
                    Console.WriteLine("Verify: " + await Connection.Verify<SerialMeter>(args[1]));
                    using (var meter = new SerialMeter())
                    {
                        await meter.Connect(args[1]);
                        await Ask(meter, args[2]);
                        meter.Disconnect();
                    }
                }
                else
                {
                    Console.WriteLine("Verify: " + await Connection.Verify<TcpMeter>(args[1], port));
                    using (var meter = new TcpMeter())
                    {
                        await meter.Connect(args[1], port);
                        // For tcp the command is args[3], because args[2] held the port.
                        await Ask(meter, args[3]);
                        meter.Disconnect();
                    }
                }
            }
            catch (TimeoutException e)
            {
                // Only timeouts are caught here; any other exception leaves Main unhandled.
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }

        static async Task Ask(IMessageRequest meter, string command)
        {
            // Called through IMessageRequest, so one helper serves both meters: the command VOLT?
            // goes out as VOLT?\r\n, and a reply of 1.5\r\n prints as "Reply: 1.5".
            Console.WriteLine("Reply: " + (await meter.MessageRequest(command + "\r\n")).Trim());
        }
    }
}
