using System;

namespace ZALVERO.ATE.UartConnection
{
    /// <summary>
    /// Represent the arguments of UartMessage event handler
    /// </summary>
    public class UartMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Settable, so any listener can overwrite the message seen by later handlers.
        /// </summary>
        public string Message { get; set; }
        public UartMessageEventArgs(string message)
        {
            Message = message;
        }
    }


    /// <summary>
    /// Represent the arguments of UartData event handler
    /// </summary>
    public class UartDataEventArgs : EventArgs
    {
        public byte[] Data { get; set; }
        public UartDataEventArgs(byte[] data)
        {
            // The array reference is stored as given, so a caller that reuses its buffer after
            // raising the event changes what listeners see.
            Data = data;
        }
    }
}
