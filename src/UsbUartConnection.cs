namespace ZALVERO.ATE.UartConnection
{
    using FTD2XX_NET;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Base for FTDI USB-UART devices. The FTDI driver object is created once in the constructor
    /// and closed on Dispose.
    /// </summary>
    public abstract class UsbUartConnection : IDisposable
    {
        protected FTDI Device { get; set; }

        public UsbUartConnection()
        {
            Device = new FTDI();
        }

        /// <summary>
        /// Lists the attached FTDI devices; an empty list when the driver reports an error.
        /// </summary>
        public Task<IEnumerable<UsbDevice>> ListDevices()
        {
            return Task.Run<IEnumerable<UsbDevice>>(() =>
            {
                uint count = 0;

                if (Device.GetNumberOfDevices(ref count) != FTDI.FT_STATUS.FT_OK || count == 0)
                {
                    return new List<UsbDevice>();
                }

                var nodes = new FTDI.FT_DEVICE_INFO_NODE[count];

                if (Device.GetDeviceList(nodes) != FTDI.FT_STATUS.FT_OK)
                {
                    return new List<UsbDevice>();
                }

                return nodes.Where(n => n != null).Select(n => new UsbDevice
                {
                    SerialNumber = n.SerialNumber,
                    Description = n.Description,
                    LocationId = n.LocId,
                    Type = (uint)n.Type,
                    Id = n.ID
                }).ToList();
            });
        }

        public void Dispose()
        {
            Device.Close();
        }
    }
}
