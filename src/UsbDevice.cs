/*
 * Describes one listed USB device; ToString joins description and serial, so description "Adapter"
 * with serial "A1" prints "Adapter(A1)".
 */
namespace ZALVERO.ATE.UartConnection
{
    using FTD2XX_NET;
    using System;

    public class UsbDevice
    {
        public string SerialNumber { get; set; }
        public string Description { get; set; }
        public uint LocationId { get; set; }
        public uint Type { get; internal set; }
        public uint Id { get; internal set; }

        public override string ToString()
        {
            return Description + "(" + SerialNumber + ")";
        }
    }
}
