/*
 * Connects to a USB device chosen by vendor and product ID through libusbK, keeping one stream on
 * an IN endpoint and one on an OUT endpoint. Start registers a hot-plug watch. Every arrival or
 * removal, plus one initial check, runs DeviceChange, which frees all handles, re-enumerates,
 * reopens both streams and raises the attach or remove callback. Completed IN transfers are read
 * back and handed to the receive callback on the parent control's thread. Read, Write,
 * StartTransfer and StopTransfer check isReady and then use the streams under handleLock, which
 * DeviceChange also holds while it rebuilds them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using libusbK;
using log4net;
using System.Reflection;
using System.Threading;

namespace JalmeVo.Code
{
    /// <summary>
    /// Owns the libusbK handles: call Start after construction, and Dispose to release the hot-plug
    /// watch and any open device.
    /// </summary>
    class AdUSBDriver : IDisposable
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// DeviceChange and Disconnected call these callbacks with null for both the sender and the
        /// arguments.
        /// </summary>
        public delegate void AttachRemoveEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Gets one completed IN transfer, copied into an array sized to exactly the bytes read.
        /// </summary>
        public delegate void ReceiveDataEventHandler(byte[] data);

        /// <summary>
        /// Serves both as the IN stream's transfer size and as the length of Read's scratch buffer,
        /// so one Read never returns more than 1024 bytes.
        /// </summary>
        const int IN_DATA_MAX = 1024;
        const int OUT_DATA_MAX = 1024;

        /// <summary>
        /// Kept as a field because DeviceChange reuses its DeviceID pattern on every
        /// re-enumeration.
        /// </summary>
        KHOT_PARAMS mHotParams;
        UsbK mDevice = null;//USB device handle
        StmK mInEpData = null;//stram data pipe In
        StmK mOutEpData = null;//stream data pipe Out
        HotK mHotK = null;
        /// <summary>
        /// Passed by ref into each StmK. The read stream has both error and completion handlers;
        /// the write stream has only the error handler.
        /// </summary>
        KSTM_CALLBACK callbackRead;
        KSTM_CALLBACK callbackWrite;
        AttachRemoveEventHandler attachEvent=null;
        AttachRemoveEventHandler deAttachEvent = null;
        ReceiveDataEventHandler receiveEvent = null;

        private bool disposedValue;
        /// <summary>
        /// Set by DeviceChange, and true only after a device with both an IN and an OUT stream has
        /// been opened.
        /// </summary>
        private bool isReady = false;
        // Held by DeviceChange and by each call that uses the streams, so none is freed while in use.
        private readonly object handleLock = new object();

        private ushort mVid = 0;
        private ushort mPid = 0;

        /// <summary>
        /// Needed for Invoke, so receive callbacks run on this control's thread rather than on the
        /// stream's thread.
        /// </summary>
        private Control parentControl;

        public AdUSBDriver(ushort vid, ushort pid, Control parent, AttachRemoveEventHandler attachCb, AttachRemoveEventHandler deAttachCb, ReceiveDataEventHandler receiveCb)
        {
            parentControl = parent;
            attachEvent = attachCb;
            deAttachEvent = deAttachCb;
            receiveEvent = receiveCb;
            // Assigned here so the structs already hold the handlers when DeviceChange passes them
            // to StmK.
            callbackRead.Error = new KSTM_ERROR_CB(StmK_Error);
            callbackWrite.Error = new KSTM_ERROR_CB(StmK_Error);
            callbackRead.Complete = new KSTM_COMPLETE_CB(StmK_Complete);
            this.mVid = vid;
            this.mPid = pid;
        }

        public void Start()
        {
            // Uses four uppercase hex digits for each ID: vid 0x1234 and pid 0xAB give
            // "USB\VID_1234&PID_00AB*". The trailing wildcard also matches longer device IDs with
            // that prefix.
            this.mHotParams.PatternMatch.DeviceID = string.Format(@"USB\VID_{0:X4}&PID_{1:X4}*", this.mVid, this.mPid);
            this.mHotParams.OnHotPlug = new KHOT_PLUG_CB(OnHotPlug);
            this.mHotK = new HotK(ref this.mHotParams);
            // Run once directly so that a device already plugged in at Start is opened too.
            DeviceChange();
        }

        private int StmK_Error([In] KSTM_INFO StreamInfo, [In] KSTM_XFER_CONTEXT XferContext, int XferContextIndex, int ErrorCode)
        {
            // Only logs; the error code goes back to the stream unchanged.
            log.Error("StmK: " + ErrorCode.ToString());
            return ErrorCode;
        }

        private int StmK_Complete([In] KSTM_INFO StreamInfo, [In] KSTM_XFER_CONTEXT XferContext, int XferContextIndex, int ErrorCode)
        {
            // A failed transfer is neither read nor forwarded; its error code is simply returned.
            if(ErrorCode == 0 && receiveEvent != null)
            {
                byte[] data;
                uint size;
                // If Read fails, data stays null, and that null is what reaches receiveEvent.
                this.Read(out data, out size);
                try
                {
                    // Invoke blocks this stream thread until the UI thread has run the callback.
                    // Any exception from it is dropped, such as one thrown when the control is
                    // already gone.
                    parentControl.Invoke(receiveEvent, data);
                }
                catch { }
            }
            return ErrorCode;
        }

        private void OnHotPlug(KHOT_HANDLE hotHandle, KLST_DEVINFO_HANDLE deviceInfo, KLST_SYNC_FLAG plugType)
        {
            Console.WriteLine("OnHotPlug: " + plugType.ToString());
            log.Info("OnHotPlug: " + plugType.ToString());
            // Insertions and removals take the same path: DeviceChange rebuilds from scratch and
            // decides from what it finds.
            this.DeviceChange();
        }

        void DeviceChange()
        {
            log.Info("Device change");
            // Cleared first, so Read, Write and StartTransfer refuse to run while the handles are
            // torn down and rebuilt. A call that has already passed that check finishes under
            // handleLock before anything is freed.
            this.isReady = false;
            Monitor.Enter(this.handleLock);
            try
            {
                // The OUT stream is freed first. The IN stream is then stopped with a timeout of
                // 100 before it is freed, and the device handle goes last, after the streams built
                // on it.
                if (this.mOutEpData != null)
                {
                    this.mOutEpData.Free();
                    this.mOutEpData = null;
                }

                if (this.mInEpData != null)
                {
                    this.mInEpData.Stop(100);
                    this.mInEpData.Free();
                    this.mInEpData = null;
                }
                if (this.mDevice != null)
                {
                    this.mDevice.Free();
                    this.mDevice = null;
                }

                var pattern = new KLST_PATTERN_MATCH() { DeviceID =  mHotParams.PatternMatch.DeviceID };
                var lstHandle = new LstK(KLST_FLAG.NONE, ref pattern);
                KLST_DEVINFO_HANDLE deviceInfo;
                // Each matching device is opened in turn, and its handle overwrites mDevice.
                while (lstHandle.MoveNext(out deviceInfo))
                {
                    this.mDevice = new UsbK(deviceInfo);
                    USB_INTERFACE_DESCRIPTOR inDescriptor = new USB_INTERFACE_DESCRIPTOR();
                    USB_INTERFACE_DESCRIPTOR outDescriptor = new USB_INTERFACE_DESCRIPTOR();
                    WINUSB_PIPE_INFORMATION inPipeInfo = new WINUSB_PIPE_INFORMATION();
                    WINUSB_PIPE_INFORMATION outPipeInfo = new WINUSB_PIPE_INFORMATION();
                    // 0x81 is endpoint 1 with the IN direction bit 0x80 set, and -1 accepts any
                    // alternate setting. The matching alternate setting is selected on its
                    // interface before the stream is created.
                    if (this.FindPipeAndInterface(this.mDevice, out inDescriptor, out inPipeInfo, -1, 0x80 | 0x01))
                    {
                        this.mDevice.SetAltInterface(inDescriptor.bInterfaceNumber, false, inDescriptor.bAlternateSetting);
                        this.mInEpData = new StmK(this.mDevice.Handle, inPipeInfo.PipeId, IN_DATA_MAX, 64, 4, ref callbackRead, KSTM_FLAG.USE_TIMEOUT | (KSTM_FLAG)250);
                    }
                    // 0x02 is endpoint 2 with the direction bit clear, i.e. OUT. Its low nibble is
                    // non-zero, so only a pipe with exactly that ID matches.
                    if (this.FindPipeAndInterface(this.mDevice, out outDescriptor, out outPipeInfo, -1, 0x02))
                    {
                        this.mOutEpData = new StmK(this.mDevice.Handle, outPipeInfo.PipeId, OUT_DATA_MAX, 64, 4, ref callbackWrite, KSTM_FLAG.USE_TIMEOUT | (KSTM_FLAG)250);
                    }
                }
                lstHandle.Free();

                // A device with only one of the two pipes is released entirely, so isReady is
                // never set while a stream is null.
                if (this.mDevice != null)
                {
                    if (this.mInEpData == null || this.mOutEpData == null)
                    {
                        if (this.mOutEpData != null)
                        {
                            this.mOutEpData.Free();
                            this.mOutEpData = null;
                        }

                        if (this.mInEpData != null)
                        {
                            this.mInEpData.Free();
                            this.mInEpData = null;
                        }
                        this.mDevice.Free();
                        this.mDevice = null;
                    }
                    else
                    {
                        isReady = true;
                    }
                }

                // Both streams start before attachEvent fires, so the callback can already call
                // Write.
                if (isReady)
                {
                    log.Info("Device connected");
                    this.mInEpData.Start();
                    this.mOutEpData.Start();

                    if (attachEvent != null)
                    {
                        // The attach and remove callbacks run on the calling thread while
                        // handleLock is still held.
                        attachEvent(null, null);
                    }

                }
                else
                {
                    log.Info("Device disconnected");
                    if (deAttachEvent != null)
                    {
                        deAttachEvent(null, null);
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure during the rebuild is logged and swallowed, and isReady keeps
                // whatever value it had reached.
                log.Error(ex.Message, ex);
            }
            finally
            {
                Monitor.Exit(this.handleLock);
            }
        }

        /// <summary>
        /// Stops and frees both streams and the device, then raises deAttachEvent, logging any
        /// exception instead of throwing it.
        /// </summary>
        void Disconnected()
        {
            isReady = false;
            log.Info("Device Disconnected");

            try
            {
                if (this.mOutEpData != null)
                {
                    this.mOutEpData.Stop(100);
                    this.mOutEpData.Free();
                }

                if (this.mInEpData != null)
                {
                    this.mInEpData.Stop(100);
                    this.mInEpData.Free();
                }
                if (this.mDevice != null)
                {
                    this.mDevice.Free();
                }

                if (deAttachEvent != null)
                {
                    deAttachEvent(null, null);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Walks interfaces by index, then each interface's alternate settings, then each setting's
        /// pipes, and returns on the first match. A pipe matches when pipeId is -1 and its packet
        /// size is non-zero, when its PipeId equals pipeId exactly, or, if pipeId's low four bits
        /// are zero, when it has the same direction bit, so 0x80 picks the first IN pipe.
        /// </summary>
        private bool FindPipeAndInterface(UsbK usb, out USB_INTERFACE_DESCRIPTOR interfaceDescriptor, out WINUSB_PIPE_INFORMATION pipeInfo, int altInterfaceId, int pipeId)
        {
            byte interfaceIndex = 0;
            interfaceDescriptor = new USB_INTERFACE_DESCRIPTOR();
            pipeInfo = new WINUSB_PIPE_INFORMATION();

            while (usb.SelectInterface(interfaceIndex, true))
            {
                for (byte alternateSetting = 0; usb.QueryInterfaceSettings(alternateSetting, out interfaceDescriptor); alternateSetting++)
                {
                    if (altInterfaceId != -1 && altInterfaceId != alternateSetting)
                    {
                        continue;
                    }

                    for (byte pipeIndex = 0; usb.QueryPipe(alternateSetting, pipeIndex, out pipeInfo); pipeIndex++)
                    {
                        bool match = ((pipeInfo.MaximumPacketSize > 0) && (pipeId == -1))
                                     || (pipeInfo.PipeId == pipeId)
                                     || (((pipeId & 0x0F) == 0)
                                         && ((pipeId & 0x80) == (pipeInfo.PipeId & 0x80)));

                        if (match)
                        {
                            return pipeInfo.PipeId != 0;
                        }

                        // Cleared on each miss so that, when no pipe matches, the final return
                        // yields false.
                        pipeInfo.PipeId = 0;
                    }
                }

                interfaceIndex++;
            }

            return pipeInfo.PipeId != 0;
        }

        /// <summary>
        /// Pins the array and copies a descriptor from its first bytes, so packet must be at least
        /// as long as the structure.
        /// </summary>
        private USB_DEVICE_DESCRIPTOR ByteToDeviceDescriptor(byte[] packet)
        {
            GCHandle handle = GCHandle.Alloc(packet, GCHandleType.Pinned);
            USB_DEVICE_DESCRIPTOR result = (USB_DEVICE_DESCRIPTOR)
            Marshal.PtrToStructure(handle.AddrOfPinnedObject(),
            typeof(USB_DEVICE_DESCRIPTOR));
            handle.Free();
            return result;
        }
        private USB_CONFIGURATION_DESCRIPTOR ByteToConfigDescriptor(byte[] packet)
        {
            GCHandle handle = GCHandle.Alloc(packet, GCHandleType.Pinned);
            USB_CONFIGURATION_DESCRIPTOR result = (USB_CONFIGURATION_DESCRIPTOR)
            Marshal.PtrToStructure(handle.AddrOfPinnedObject(),
            typeof(USB_CONFIGURATION_DESCRIPTOR));
            handle.Free();
            return result;
        }

        /// <summary>
        /// Sends dataSize bytes from the start of dataBuffer on the OUT stream. Returns false when
        /// no device is ready, or when the write fails or throws.
        /// </summary>
        public bool Write(byte[] dataBuffer, int dataSize)
        {
            bool ret = false;
            if(!isReady)
            {
                return false;
            }

            // Pinned so the native stream gets a fixed address; the pin is freed after the try
            // whatever the outcome.
            GCHandle handleData = GCHandle.Alloc(dataBuffer, GCHandleType.Pinned);
            IntPtr pData = handleData.AddrOfPinnedObject();

            try
            {
                uint transferred = 0;
                lock (this.handleLock)
                {
                    // isReady is checked again under the lock because DeviceChange may have
                    // cleared it after the first check.
                    ret = this.isReady && this.mOutEpData.Write(pData, 0, dataSize, out transferred);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            handleData.Free();
            return ret;
        }

        /// <summary>
        /// Needs a receive callback as well as a ready device. Because &amp;&amp; short-circuits,
        /// the OUT stream is not started if the IN start fails.
        /// </summary>
        public bool StartTransfer()
        {
            bool ret = false;
            if (!isReady || receiveEvent == null)
            {
                return false;
            }

            try
            {
                lock (this.handleLock)
                {
                    ret = this.isReady && this.mInEpData.Start() && this.mOutEpData.Start();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            return ret;
        }

        /// <summary>
        /// Returns true when there is nothing to stop, meaning no ready device or no receive
        /// callback. Otherwise both streams are stopped with a timeout of 250 each, and the OUT
        /// stop runs only if the IN stop succeeded.
        /// </summary>
        public bool StopTransfer()
        {
            bool ret = false;
            if (!isReady || receiveEvent == null)
            {
                return true;
            }

            try
            {
                lock (this.handleLock)
                {
                    ret = !this.isReady || (this.mInEpData.Stop(250) && this.mOutEpData.Stop(250));
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            return ret;
        }

        /// <summary>
        /// Reads into a local 1024-byte scratch buffer, then copies exactly the bytes received into
        /// a new array, so a 64-byte read gives a 64-byte data. On any failure data stays null.
        /// </summary>
        public bool Read(out byte[] data, out uint dataSize)
        {
            bool ret = false;
            data = null;
            dataSize = 0;

            if (!isReady)
            {
                return false;
            }

            byte[] dataBuffer = new byte[IN_DATA_MAX];

            GCHandle handleData = GCHandle.Alloc(dataBuffer, GCHandleType.Pinned);
            IntPtr pData = handleData.AddrOfPinnedObject();

            try
            {
                lock (this.handleLock)
                {
                    ret = this.isReady && this.mInEpData.Read(pData, 0, IN_DATA_MAX, out dataSize);
                }
                // The copy happens outside the lock because the scratch buffer is local to this
                // call.
                if (ret)
                {
                    data = new byte[dataSize];
                    Buffer.BlockCopy(dataBuffer, 0, data, 0, (int)dataSize);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            handleData.Free();
            return ret;
        }

        /// <summary>
        /// Frees the hot-plug watch first, then the streams and the device. Because of
        /// disposedValue a second call does nothing, and with disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        this.mHotK.Free();

                        if (this.mOutEpData != null)
                        {
                            this.mOutEpData.Free();
                        }

                        if (this.mInEpData != null)
                        {
                            this.mInEpData.Free();
                        }

                        if (this.mDevice != null)
                        {
                            this.mDevice.Free();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message, ex);
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
