namespace ZALVERO.ATE.UartConnection
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// A connection that Connection.Verify can open on a port, check and close.
    /// </summary>
    public interface IVerifyableConnection : IDisposable
    {
        Task<bool> Connect(string port);
        Task<ConnectionStatus> CheckConnection(string serial);
        void Disconnect();
    }
}
