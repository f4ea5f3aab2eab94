namespace ZALVERO.ATE.UartConnection
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// A text connection that Connection.MessageRequest can ask and wait on.
    /// </summary>
    public interface IMessageRequest
    {
        bool IsConnected { get; }
        event EventHandler<UartMessageEventArgs> MessageReceived;
        Task<bool> Send(string message);
    }
}
