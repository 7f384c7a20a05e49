// Stand-in for the LibUsbDotNet library, which no package registry here serves. It holds only
// what SWAMIHelper2 calls, and notifies as on Linux: it watches the usbfs folder (/dev/bus/usb,
// or the folder named by USB_DEVICE_FOLDER), reads idVendor and idProduct from the device
// descriptor of each device file that appears, and raises an arrival, then a removal when the
// file goes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>
    /// Which devices a caller looks for; SWAMIHelper2 makes one and reads no member of it.
    /// </summary>
    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
        }
    }
}

namespace LibUsbDotNet.Main
{
    public enum EventType
    {
        DeviceArrival,
        DeviceRemoveComplete
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        internal DeviceNotifyEventArgs(UsbDeviceNotifyInfo device, EventType eventType)
        {
            Object = device;
            EventType = eventType;
        }

        public object Object { get; private set; }
        public EventType EventType { get; private set; }
    }

    /// <summary>
    /// The device a notice is about, read from its 18-byte device descriptor.
    /// </summary>
    public class UsbDeviceNotifyInfo
    {
        internal UsbDeviceNotifyInfo(string name, byte[] descriptor)
        {
            Name = name;
            IdVendor = descriptor[8] | descriptor[9] << 8;
            IdProduct = descriptor[10] | descriptor[11] << 8;
        }

        public string Name { get; private set; }
        public int IdVendor { get; private set; }
        public int IdProduct { get; private set; }

        public override string ToString()
        {
            return "Name:" + Name + "\nVid:0x" + IdVendor.ToString("x4") + "\nPid:0x" + IdProduct.ToString("x4");
        }
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new UsbfsDeviceNotifier(Environment.GetEnvironmentVariable("USB_DEVICE_FOLDER") ?? "/dev/bus/usb");
        }
    }

    /// <summary>
    /// Looks at the device folder twice a second; devices present when it opens are not announced.
    /// </summary>
    internal class UsbfsDeviceNotifier : IDeviceNotifier
    {
        private readonly string folder;
        private Dictionary<string, UsbDeviceNotifyInfo> devices;

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        public UsbfsDeviceNotifier(string folder)
        {
            this.folder = folder;
            devices = Scan(new Dictionary<string, UsbDeviceNotifyInfo>());
            Thread watcher = new Thread(Watch);
            watcher.IsBackground = true;
            watcher.Start();
        }

        private void Watch()
        {
            while (true)
            {
                Thread.Sleep(500);
                Dictionary<string, UsbDeviceNotifyInfo> now = Scan(devices);
                foreach (KeyValuePair<string, UsbDeviceNotifyInfo> gone in devices)
                {
                    if (!now.ContainsKey(gone.Key))
                    {
                        Raise(gone.Value, EventType.DeviceRemoveComplete);
                    }
                }
                foreach (KeyValuePair<string, UsbDeviceNotifyInfo> added in now)
                {
                    if (!devices.ContainsKey(added.Key))
                    {
                        Raise(added.Value, EventType.DeviceArrival);
                    }
                }
                devices = now;
            }
        }

        private void Raise(UsbDeviceNotifyInfo device, EventType eventType)
        {
            EventHandler<DeviceNotifyEventArgs> handler = OnDeviceNotify;
            if (handler != null)
            {
                handler(this, new DeviceNotifyEventArgs(device, eventType));
            }
        }

        private Dictionary<string, UsbDeviceNotifyInfo> Scan(Dictionary<string, UsbDeviceNotifyInfo> known)
        {
            Dictionary<string, UsbDeviceNotifyInfo> found = new Dictionary<string, UsbDeviceNotifyInfo>();
            if (!Directory.Exists(folder))
            {
                return found;
            }
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                UsbDeviceNotifyInfo device;
                if (known.TryGetValue(file, out device))
                {
                    found[file] = device;
                    continue;
                }
                try
                {
                    byte[] descriptor = new byte[18];
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (stream.Read(descriptor, 0, 18) == 18)
                        {
                            found[file] = new UsbDeviceNotifyInfo(file, descriptor);
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return found;
        }
    }
}
