// Stand-in for FTDI's FTD2XX_NET wrapper of the D2XX driver, which no package registry serves.
// It lists the FTDI devices (idVendor 0403) found in a sysfs-style folder: USB_DEVICES_PATH, or
// /sys/bus/usb/devices when that is unset. Only the members this project calls are here.
namespace FTD2XX_NET
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public class FTDI
    {
        /// <summary>
        /// Only FT_OK exists here, so every call in this stub reports success; the real wrapper's
        /// FT_STATUS also has error values that driver calls return.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        static string DevicesPath
        {
            get => Environment.GetEnvironmentVariable("USB_DEVICES_PATH") ?? "/sys/bus/usb/devices";
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Devices().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var devices = Devices();

            for (var i = 0; i < devices.Length && i < devicelist.Length; i++)
            {
                var dir = devices[i];
                devicelist[i] = new FT_DEVICE_INFO_NODE
                {
                    SerialNumber = Read(dir, "serial"),
                    Description = Read(dir, "product"),
                    ID = Hex(dir, "idVendor") << 16 | Hex(dir, "idProduct"),
                    LocId = Read(dir, "busnum") == null || Read(dir, "devnum") == null ? 0 :
                        uint.Parse(Read(dir, "busnum")) << 16 | uint.Parse(Read(dir, "devnum")),
                    Type = Hex(dir, "bcdDevice")
                };
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Does nothing in this stub; the real Close closes the device handle opened through the
        /// driver.
        /// </summary>
        public FT_STATUS Close()
        {
            return FT_STATUS.FT_OK;
        }

        static string[] Devices()
        {
            if (!Directory.Exists(DevicesPath))
            {
                return new string[0];
            }
            return Directory.GetDirectories(DevicesPath).OrderBy(d => d)
                .Where(d => Read(d, "idVendor") == "0403").ToArray();
        }

        static string Read(string dir, string name)
        {
            var path = Path.Combine(dir, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        static uint Hex(string dir, string name)
        {
            var text = Read(dir, name);
            return text == null ? 0 : uint.Parse(text, NumberStyles.HexNumber);
        }
    }
}
