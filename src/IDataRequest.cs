namespace ZALVERO.ATE.UartConnection
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// A byte connection that Connection.DataRequest can ask and wait on.
    /// </summary>
    public interface IDataRequest
    {
        bool IsConnected { get; }
        event EventHandler<UartDataEventArgs> DataReceived;
        Task<bool> Send(byte[] data);
    }
}
