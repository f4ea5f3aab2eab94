namespace ZALVERO.ATE.UartConnection
{
    /// <summary>
    /// Result of CheckConnection and Connection.Verify.
    /// </summary>
    public enum ConnectionStatus
    {
        Unknown,
        Disconnected,
        Verified,
        VerifyFailed
    }
}
