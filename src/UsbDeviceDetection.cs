/*
 * Waits for a USB device to appear, either by polling the device list at a fixed interval or by
 * scanning the list whenever WMI reports a new USB controller device. Both waits share
 * CheckDeviceConnection, which lists devices through a throwaway TUsbConnection and looks for a
 * matching serial number.
 */
namespace ZALVERO.ATE.UartConnection
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;
    using System.Threading;
    using System.Threading.Tasks;
    public class DeviceDetectedEventArgs : EventArgs
    {
        public string DeviceName { get; set; }
    }

    public static class UsbDeviceDetection
    {
        async static Task<bool> CheckDeviceConnection<TUsbConnection>(string usbSerial, bool acceptDescriptions = false, string[] descriptions = null) where TUsbConnection : UsbUartConnection, new()
        {
            var list = await Connection.ListUsbDevices<TUsbConnection>();

            // Serial numbers must match exactly.
            var device = list.FirstOrDefault(u => u.SerialNumber == usbSerial);

            if (device == null && acceptDescriptions)
            {
                // The fallback takes the first device whose description is in the list and whose
                // LocationId is nonzero, so a matching description at location 0 is skipped.
                device = list.Where(d => descriptions.Contains(d.Description) && d.LocationId != 0).FirstOrDefault();
            }

            if (device != null)
            {
                Trace.WriteLine("Found: " + device.SerialNumber);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Wait for the connection to be detected in configuration manager
        /// </summary>
        public async static Task<bool> WaitForConnection<TUsbConnection>(string usbSerial, CancellationToken token, bool acceptDescriptions = false, string[] descriptions = null, int timeout = 6000, int pollInterval = 500) where TUsbConnection : UsbUartConnection, new()
        {
            // Integer division sets the number of checks: 6000 / 500 gives 12 and 1200 / 500 gives
            // 2. A timeout below the interval gives none and returns false without checking, and a
            // zero interval throws DivideByZeroException.
            var iterations = timeout / pollInterval;

            for (var t = 0; t < iterations; t++)
            {
                await Task.Delay(pollInterval);

                // The delay ignores the token, so cancellation is noticed up to one interval late
                // and surfaces as OperationCanceledException.
                token.ThrowIfCancellationRequested();

                if (await CheckDeviceConnection<TUsbConnection>(usbSerial, acceptDescriptions, descriptions))
                {
                    return true;
                }
            }

            Trace.WriteLine("Cannot Find: " + usbSerial);
            return false;
        }

        public async static Task<bool> WaitForWmiConnection<TUsbConnection>(string usbSerial, int timeout = 30000) where TUsbConnection : UsbUartConnection, new()
        {
            var scope = new ManagementScope(@"root\CIMV2");
            var query = new WqlEventQuery();

            var tcs = new TaskCompletionSource<bool>(false);

            scope.Options.EnablePrivileges = true;
            query.EventClassName = "__InstanceCreationEvent";
            // WMI polls for new instances every second, so detection can lag the plug-in event by
            // up to that long.
            query.WithinInterval = new TimeSpan(0, 0, 1);
            query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
            try
            {
                using (var watcher = new ManagementEventWatcher(scope, query))
                {
                    // Every USB controller event triggers a full device scan; a scan that fails
                    // is traced and the wait goes on, as the async void handler cannot throw.
                    var handler = new EventArrivedEventHandler(async (s, e) =>
                    {
                        try
                        {
                            // Only the serial is matched here, and only creation events start a
                            // scan, so a device that was already present before Start is not
                            // reported.
                            if(await CheckDeviceConnection<TUsbConnection>(usbSerial))
                            {
                                tcs.TrySetResult(true);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("WMI Error: " + ex.Message);
                        }
                    });

                    watcher.EventArrived += handler;
                    watcher.Start();
                    await Task.WhenAny(Task.Delay(timeout), tcs.Task);
                    // Event delivery is stopped before the handler is removed; the task then tells
                    // whether any scan matched before the timeout.
                    watcher.Stop();
                    watcher.EventArrived -= handler;

                    if (tcs.Task.IsCompleted)
                    {
                        return tcs.Task.Result;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("WMI Error: " + e.Message);
            }
            return false;
        }
    }
}
