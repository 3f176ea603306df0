// Stand-in for the libusbK .NET binding, its Windows driver and a USB loopback device: only the members JalmeVo calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace libusbK
{
    public enum KLST_FLAG { NONE }
    public enum KLST_SYNC_FLAG { ADDED, REMOVED }
    [Flags]
    public enum KSTM_FLAG : uint { USE_TIMEOUT = 0x80000000 }

    public struct KLST_PATTERN_MATCH { public string DeviceID; }
    public struct KHOT_PARAMS { public KLST_PATTERN_MATCH PatternMatch; public KHOT_PLUG_CB OnHotPlug; }
    public struct KHOT_HANDLE { }
    public struct KUSB_HANDLE { internal KLST_DEVINFO_HANDLE Device; }
    public struct KSTM_INFO { }
    public struct KSTM_XFER_CONTEXT { }
    public struct USB_INTERFACE_DESCRIPTOR { public byte bInterfaceNumber; public byte bAlternateSetting; }
    public struct WINUSB_PIPE_INFORMATION { public byte PipeId; public ushort MaximumPacketSize; }
    public struct USB_DEVICE_DESCRIPTOR { }
    public struct USB_CONFIGURATION_DESCRIPTOR { }

    public delegate void KHOT_PLUG_CB(KHOT_HANDLE hotHandle, KLST_DEVINFO_HANDLE deviceInfo, KLST_SYNC_FLAG plugType);
    public delegate int KSTM_ERROR_CB(KSTM_INFO streamInfo, KSTM_XFER_CONTEXT xferContext, int xferContextIndex, int errorCode);
    public delegate int KSTM_COMPLETE_CB(KSTM_INFO streamInfo, KSTM_XFER_CONTEXT xferContext, int xferContextIndex, int errorCode);
    public struct KSTM_CALLBACK { public KSTM_ERROR_CB Error; public KSTM_COMPLETE_CB Complete; }

    /// <summary>A device listed in the file that LIBUSBK_DEVICES names: "instance-id endpoint endpoint ..." (hex).</summary>
    public class KLST_DEVINFO_HANDLE
    {
        internal string DeviceID;
        internal byte[] Endpoints;
    }

    public class LstK
    {
        readonly Queue<KLST_DEVINFO_HANDLE> devices;

        /// <summary>
        /// Devices are listed from the file named by LIBUSBK_DEVICES rather than from installed
        /// drivers as in libusbK, and the flags are ignored.
        /// </summary>
        public LstK(KLST_FLAG flags, ref KLST_PATTERN_MATCH patternMatch)
        {
            devices = new Queue<KLST_DEVINFO_HANDLE>(Find(patternMatch.DeviceID));
        }

        public bool MoveNext(out KLST_DEVINFO_HANDLE deviceInfo)
        {
            deviceInfo = devices.Count > 0 ? devices.Dequeue() : null;
            return deviceInfo != null;
        }

        public void Free()
        {
            devices.Clear();
        }

        /// <summary>The listed devices whose id matches the pattern; * matches any rest, case aside.</summary>
        internal static List<KLST_DEVINFO_HANDLE> Find(string pattern)
        {
            var found = new List<KLST_DEVINFO_HANDLE>();
            string path = Environment.GetEnvironmentVariable("LIBUSBK_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return found;
            }
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$";
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && Regex.IsMatch(parts[0], regex, RegexOptions.IgnoreCase))
                {
                    found.Add(new KLST_DEVINFO_HANDLE { DeviceID = parts[0], Endpoints = parts.Skip(1).Select(p => Convert.ToByte(p, 16)).ToArray() });
                }
            }
            return found;
        }
    }

    /// <summary>Polls the device file and reports each matching device that appears or goes.</summary>
    public class HotK
    {
        readonly KHOT_PARAMS hotParams;
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        readonly Thread thread;

        /// <summary>
        /// Devices are found by reading the device file every 200 ms on a background thread,
        /// whereas libusbK is driven by Windows device-arrival notifications.
        /// </summary>
        public HotK(ref KHOT_PARAMS hotParams)
        {
            this.hotParams = hotParams;
            List<KLST_DEVINFO_HANDLE> known = LstK.Find(hotParams.PatternMatch.DeviceID);
            thread = new Thread(() => Watch(known)) { IsBackground = true };
            thread.Start();
        }

        void Watch(List<KLST_DEVINFO_HANDLE> known)
        {
            while (!stop.WaitOne(200))
            {
                List<KLST_DEVINFO_HANDLE> now;
                try
                {
                    now = LstK.Find(hotParams.PatternMatch.DeviceID);
                }
                catch (Exception)
                {
                    continue; // the file is being written or holds a bad line: look again next time
                }
                foreach (var device in known.Where(d => !now.Any(n => n.DeviceID == d.DeviceID)))
                {
                    hotParams.OnHotPlug(new KHOT_HANDLE(), device, KLST_SYNC_FLAG.REMOVED);
                }
                foreach (var device in now.Where(n => !known.Any(d => d.DeviceID == n.DeviceID)))
                {
                    hotParams.OnHotPlug(new KHOT_HANDLE(), device, KLST_SYNC_FLAG.ADDED);
                }
                known = now;
            }
        }

        public void Free()
        {
            stop.Set();
            thread.Join();
        }
    }

    /// <summary>All endpoints of a device belong to interface 0, alternate setting 0.</summary>
    public class UsbK
    {
        readonly KLST_DEVINFO_HANDLE device;

        public UsbK(KLST_DEVINFO_HANDLE deviceInfo)
        {
            device = deviceInfo;
        }

        public KUSB_HANDLE Handle
        {
            get { return new KUSB_HANDLE { Device = device }; }
        }

        public bool SelectInterface(byte numberOrIndex, bool isIndex)
        {
            return numberOrIndex == 0;
        }

        public bool QueryInterfaceSettings(byte altSettingIndex, out USB_INTERFACE_DESCRIPTOR usbAltInterfaceDescriptor)
        {
            usbAltInterfaceDescriptor = new USB_INTERFACE_DESCRIPTOR();
            return altSettingIndex == 0;
        }

        /// <summary>
        /// Every pipe reports a fixed MaximumPacketSize of 64, whereas libusbK takes the size from
        /// the endpoint descriptor.
        /// </summary>
        public bool QueryPipe(byte altSettingNumber, byte pipeIndex, out WINUSB_PIPE_INFORMATION pipeInformation)
        {
            pipeInformation = new WINUSB_PIPE_INFORMATION();
            if (altSettingNumber != 0 || pipeIndex >= device.Endpoints.Length)
            {
                return false;
            }
            pipeInformation.PipeId = device.Endpoints[pipeIndex];
            pipeInformation.MaximumPacketSize = 64;
            return true;
        }

        public bool SetAltInterface(byte interfaceNumber, bool isIndex, byte altSettingNumber)
        {
            return interfaceNumber == 0 && altSettingNumber == 0;
        }

        /// <summary>
        /// Releases nothing here, whereas libusbK's Free closes the device handle.
        /// </summary>
        public void Free()
        {
        }
    }

    /// <summary>
    /// A stream on one pipe. What an OUT stream writes comes back on the device's started IN
    /// streams, in transfers of at most their maxTransferSize; each calls Complete on its own thread.
    /// </summary>
    public class StmK
    {
        static readonly List<StmK> inStreams = new List<StmK>();

        readonly string deviceID;
        readonly int maxTransferSize;
        readonly KSTM_CALLBACK callback;
        readonly Queue<byte[]> transfers = new Queue<byte[]>();
        readonly ManualResetEvent idle = new ManualResetEvent(true);
        int completions;
        volatile bool started;
        bool freed;

        /// <summary>
        /// maxPendingTransfers, maxPendingIO and flags are ignored here, though libusbK uses them
        /// to set up the stream.
        /// </summary>
        public StmK(KUSB_HANDLE usbHandle, byte pipeID, int maxTransferSize, int maxPendingTransfers, int maxPendingIO, ref KSTM_CALLBACK callbacks, KSTM_FLAG flags)
        {
            deviceID = usbHandle.Device.DeviceID;
            this.maxTransferSize = maxTransferSize;
            callback = callbacks;
            if ((pipeID & 0x80) != 0)
            {
                lock (inStreams)
                {
                    inStreams.Add(this);
                }
                new Thread(Run) { IsBackground = true }.Start();
            }
        }

        void Run()
        {
            while (true)
            {
                lock (transfers)
                {
                    while (!freed && completions == 0)
                    {
                        Monitor.Wait(transfers);
                    }
                    if (freed)
                    {
                        return;
                    }
                    completions--;
                    idle.Reset();
                }
                callback.Complete(new KSTM_INFO(), new KSTM_XFER_CONTEXT(), 0, 0);
                idle.Set();
            }
        }

        public bool Start()
        {
            lock (transfers)
            {
                started = !freed;
            }
            return true;
        }

        /// <summary>Drops what is queued and waits at most timeoutCancelMS for a running Complete.</summary>
        public bool Stop(int timeoutCancelMS)
        {
            lock (transfers)
            {
                started = false;
                transfers.Clear();
                completions = 0;
            }
            idle.WaitOne(timeoutCancelMS);
            return true;
        }

        public void Free()
        {
            Stop(0);
            lock (transfers)
            {
                freed = true;
                Monitor.Pulse(transfers);
            }
            lock (inStreams)
            {
                inStreams.Remove(this);
            }
        }

        /// <summary>
        /// Written data is not sent over USB: it is copied into the started IN streams of the same
        /// device id, split into pieces of at most their maxTransferSize.
        /// </summary>
        public bool Write(IntPtr buffer, int offset, int length, out uint transferred)
        {
            transferred = 0;
            if (!started)
            {
                return false;
            }
            byte[] data = new byte[length];
            Marshal.Copy(buffer + offset, data, 0, length);
            lock (inStreams)
            {
                foreach (StmK stream in inStreams.Where(s => s.deviceID == deviceID))
                {
                    stream.Arrive(data);
                }
            }
            transferred = (uint)length;
            return true;
        }

        void Arrive(byte[] data)
        {
            lock (transfers)
            {
                for (int i = 0; started && i < data.Length; i += maxTransferSize)
                {
                    transfers.Enqueue(data.Skip(i).Take(maxTransferSize).ToArray());
                    completions++;
                }
                Monitor.Pulse(transfers);
            }
        }

        public bool Read(IntPtr buffer, int offset, int length, out uint transferred)
        {
            transferred = 0;
            byte[] data;
            lock (transfers)
            {
                if (!started || transfers.Count == 0)
                {
                    return false;
                }
                data = transfers.Dequeue();
            }
            int size = Math.Min(length, data.Length);
            Marshal.Copy(data, 0, buffer + offset, size);
            transferred = (uint)size;
            return true;
        }
    }
}
