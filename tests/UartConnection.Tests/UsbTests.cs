/*
 * Tests of FTDI listing and USB arrival detection against fake sysfs device folders. Each test
 * instance points the process-wide USB_DEVICES_PATH at a fresh temp folder, which the FTDI and
 * watcher stubs read on every call. AddDevice writes a device's idVendor, idProduct, serial,
 * product and optionally busnum and devnum files. It builds the folder under a hidden name first,
 * then renames it into place. Dispose deletes the folder but leaves the variable set.
 */
namespace ZALVERO.ATE.UartConnection.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class UsbTests : IDisposable
    {
        public class Adapter : UsbUartConnection
        {
        }

        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public UsbTests()
        {
            // Set in the constructor, so every test of this class lists only its own folder.
            Environment.SetEnvironmentVariable("USB_DEVICES_PATH", folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes a sysfs-style device folder, complete before it appears under its name.
        /// </summary>
        void AddDevice(string name, string vendor, string serial, string product, bool located = true, string busnum = "1")
        {
            // The dot-prefixed name keeps the folder out of the way while its files are written.
            var temp = Path.Combine(folder, "." + name);
            Directory.CreateDirectory(temp);
            // Trailing newlines mimic sysfs files; the stub trims them before parsing.
            File.WriteAllText(Path.Combine(temp, "idVendor"), vendor + "\n");
            File.WriteAllText(Path.Combine(temp, "idProduct"), "6001\n");
            File.WriteAllText(Path.Combine(temp, "serial"), serial + "\n");
            File.WriteAllText(Path.Combine(temp, "product"), product + "\n");
            // Without busnum and devnum the stub reports LocId 0.
            if (located)
            {
                File.WriteAllText(Path.Combine(temp, "busnum"), busnum + "\n");
                File.WriteAllText(Path.Combine(temp, "devnum"), "7\n");
            }
            // A rename in the same folder makes the finished device appear in one step.
            Directory.Move(temp, Path.Combine(folder, name));
        }

        [Fact]
        public async Task ListUsbDevicesListsFtdiDevicesOnly()
        {
            AddDevice("1-1", "0403", "FT123", "FT232R USB UART");
            AddDevice("1-2", "046d", "OTHER", "Mouse");

            // Only idVendor 0403 is listed, so the mouse drops out and Single expects the one FTDI
            // device.
            var device = Assert.Single(await Connection.ListUsbDevices<Adapter>());

            Assert.Equal("FT123", device.SerialNumber);
            Assert.Equal("FT232R USB UART", device.Description);
            // busnum 1 and devnum 7 combine as (1 << 16) | 7 = 0x00010007.
            Assert.Equal(0x00010007u, device.LocationId);
            // Hex 0403 and 6001 combine as (0x0403 << 16) | 0x6001 = 0x04036001.
            Assert.Equal(0x04036001u, device.Id);
        }

        [Fact]
        public async Task WaitForConnectionMatchesSerialOrLocatedDescription()
        {
            AddDevice("1-1", "0403", "FT123", "Meter");
            AddDevice("1-2", "0403", "FT456", "Unplaced", located: false);
            var none = CancellationToken.None;

            // The serial matches directly, polled every 50 ms within a 100 ms timeout.
            Assert.True(await UsbDeviceDetection.WaitForConnection<Adapter>("FT123", none, timeout: 100, pollInterval: 50));
            Assert.True(await UsbDeviceDetection.WaitForConnection<Adapter>("X", none, true, new[] { "Meter" }, 100, 50));
            // FT456 has no busnum or devnum, so its LocationId is 0, and the test expects a
            // description match to pass over such a device.
            Assert.False(await UsbDeviceDetection.WaitForConnection<Adapter>("X", none, true, new[] { "Unplaced" }, 100, 50));
            // No serial X and no descriptions to match, so false is expected once the timeout
            // passes.
            Assert.False(await UsbDeviceDetection.WaitForConnection<Adapter>("X", none, timeout: 100, pollInterval: 50));
            // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException from the
            // already-cancelled token.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                UsbDeviceDetection.WaitForConnection<Adapter>("FT123", new CancellationToken(true), timeout: 100, pollInterval: 50));
        }

        [Fact]
        public async Task WaitForWmiConnectionSeesArrivingDevice()
        {
            // The 300 ms delay lets the watcher take its snapshot of existing folders first, so
            // the folder added next counts as newly arrived.
            var wait = UsbDeviceDetection.WaitForWmiConnection<Adapter>("FT123", 5000);
            await Task.Delay(300);
            AddDevice("1-1", "0403", "FT123", "Meter");
            Assert.True(await wait);

            var missing = UsbDeviceDetection.WaitForWmiConnection<Adapter>("FT999", 1500);
            await Task.Delay(300);
            // A device that cannot be listed is passed over rather than ending the process.
            AddDevice("1-2", "0403", "FT456", "Meter", busnum: "usb1");
            // FT999 never appears, and uint.Parse("usb1") in the FTDI stub throws while listing
            // FT456, so false is expected after 1500 ms.
            Assert.False(await missing);
        }
    }
}
