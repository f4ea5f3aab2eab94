namespace ZALVERO.ATE.UartConnection
{
    /// <summary>
    /// Data bits per serial frame; each value is the count itself.
    /// </summary>
    public enum DataBits
    {
        Five = 5,
        Six = 6,
        Seven = 7,
        Eight = 8
    }
}
