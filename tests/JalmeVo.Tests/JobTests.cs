/*
 * Tests AdUSBDriver and MainForm against the libusbK stub, which reads its device list from a
 * temporary file named by LIBUSBK_DEVICES. Rewriting that file simulates plugging and unplugging a
 * device. Each test writes lines of a device id followed by hex endpoints, starts the driver with
 * counters and a receive list as handlers, and then pumps messages with WaitFor until the
 * asynchronous callbacks arrive. The stub loops each write back to the same device's IN stream, so
 * bytes written through the driver come back as received data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using JalmeVo.Code;
using NUnit.Framework;

namespace JalmeVo.Tests
{
    /// <summary>Opening, plugging, sending, receiving, pausing and releasing, through AdUSBDriver and MainForm on the libusbK stand-in.</summary>
    [TestFixture, Apartment(ApartmentState.STA)]
    public class JobTests
    {
        const string Device = @"USB\VID_1234&PID_ABCD\0001";

        string mFile;
        Control mParent;
        AdUSBDriver mDriver;
        int mAttached, mDetached;
        List<byte[]> mReceived;
        List<int> mReceiveThreads;

        [SetUp]
        public void SetUp()
        {
            mFile = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("LIBUSBK_DEVICES", mFile);
            mParent = new Control();
            // Reading Handle creates the window handle, because BeginInvoke on a control without a
            // handle throws, and callbacks are marshalled to this control.
            IntPtr handle = mParent.Handle;
            mAttached = mDetached = 0;
            mReceived = new List<byte[]>();
            mReceiveThreads = new List<int>();
        }

        [TearDown]
        public void TearDown()
        {
            mDriver?.Dispose();
            mDriver = null;
            mParent.Dispose();
            File.Delete(mFile);
        }

        void StartDriver(string devices, bool withReceiver = true)
        {
            File.WriteAllText(mFile, devices);
            // The receiver also records its thread id, so a test can check which thread delivered
            // the data.
            mDriver = new AdUSBDriver(0x1234, 0xABCD, mParent, (s, e) => mAttached++, (s, e) => mDetached++,
                withReceiver ? data => { mReceived.Add(data); mReceiveThreads.Add(Thread.CurrentThread.ManagedThreadId); } : (AdUSBDriver.ReceiveDataEventHandler)null);
            mDriver.Start();
        }

        /// <summary>Pumps the test thread's messages until the condition holds or 5 s pass.</summary>
        static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                // DoEvents lets callbacks posted to mParent run, because this test thread owns the
                // parent's message queue.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return condition();
        }

        [Test]
        public void DeviceWithBothPipesIsOpened()
        {
            StartDriver(Device + " 81 02\n");
            // No wait is needed here because the attach is already counted when Start returns.
            Assert.AreEqual(1, mAttached);
            Assert.AreEqual(0, mDetached);
        }

        [Test]
        public void DeviceWithoutOutPipe02StaysNotReady()
        {
            // Endpoint 03 takes the place of OUT pipe 02, so the driver reports the device as
            // detached and refuses Write and StartTransfer, while StopTransfer still succeeds.
            StartDriver(Device + " 81 03\n");
            Assert.AreEqual(0, mAttached);
            Assert.AreEqual(1, mDetached);
            Assert.IsFalse(mDriver.Write(new byte[] { 1 }, 1));
            Assert.IsFalse(mDriver.StartTransfer());
            Assert.IsTrue(mDriver.StopTransfer());
        }

        [Test]
        public void PlugAndUnplugWhileRunning()
        {
            StartDriver("");
            Assert.AreEqual(1, mDetached);
            File.WriteAllText(mFile, Device + " 81 02\n");
            Assert.IsTrue(WaitFor(() => mAttached == 1));
            File.WriteAllText(mFile, "");
            // The count reaches 2: one detach is reported by Start on the empty file and one by
            // the unplug.
            Assert.IsTrue(WaitFor(() => mDetached == 2));
            Assert.IsFalse(mDriver.Write(new byte[] { 1 }, 1));
        }

        [Test]
        public void WriteReachesTheDevice()
        {
            StartDriver(Device + " 81 02\n");
            // The length argument of 3 limits the write, so only 0x61 0x62 0x63 of the four bytes
            // are sent.
            Assert.IsTrue(mDriver.Write(new byte[] { 0x61, 0x62, 0x63, 0x64 }, 3));
            Assert.IsTrue(WaitFor(() => mReceived.Count == 1));
            CollectionAssert.AreEqual(new byte[] { 0x61, 0x62, 0x63 }, mReceived[0]);
        }

        [Test]
        public void ReceivedPacketKeepsItsSizeOnTheParentThread()
        {
            StartDriver(Device + " 81 02\n");
            // The 37 bytes must arrive as a single array of exactly 37 bytes, not padded to a read
            // buffer's size, and on this thread.
            byte[] packet = Enumerable.Range(0, 37).Select(i => (byte)i).ToArray();
            mDriver.Write(packet, packet.Length);
            Assert.IsTrue(WaitFor(() => mReceived.Count == 1));
            CollectionAssert.AreEqual(packet, mReceived[0]);
            Assert.AreEqual(Thread.CurrentThread.ManagedThreadId, mReceiveThreads[0]);
        }

        [Test]
        public void TransferPausesAndResumes()
        {
            StartDriver(Device + " 81 02\n");
            Assert.IsTrue(mDriver.StopTransfer());
            // While the transfer is stopped, the OUT stream rejects writes.
            Assert.IsFalse(mDriver.Write(new byte[] { 1 }, 1));
            Assert.IsTrue(mDriver.StartTransfer());
            Assert.IsTrue(mDriver.Write(new byte[] { 2 }, 1));
            Assert.IsTrue(WaitFor(() => mReceived.Count == 1));
            CollectionAssert.AreEqual(new byte[] { 2 }, mReceived[0]);
        }

        [Test]
        public void StartTransferNeedsAReceiveHandler()
        {
            StartDriver(Device + " 81 02\n", withReceiver: false);
            Assert.AreEqual(1, mAttached);
            Assert.IsFalse(mDriver.StartTransfer());
        }

        [Test]
        public void NoPlugEventAfterDispose()
        {
            StartDriver(Device + " 81 02\n");
            mDriver.Dispose();
            File.WriteAllText(mFile, "");
            // 600 ms covers three 200 ms polls of the hot-plug thread, so any detach reported
            // after Dispose would have been counted.
            WaitFor(() => false, 600);
            Assert.AreEqual(0, mDetached);
        }

        [Test]
        public void MainFormShowsConnectedAndEchoesSend()
        {
            File.WriteAllText(mFile, Device + " 81 02\n");
            using (var form = new MainForm())
            {
                form.Show();
                Control status = form.Controls.Find("statusLabel", true)[0];
                Control log = form.Controls.Find("logTextBox", true)[0];
                Assert.IsTrue(WaitFor(() => status.Text == "Connected"));
                form.Controls.Find("sendTextBox", true)[0].Text = "Hi";
                ((Button)form.Controls.Find("sendButton", true)[0]).PerformClick();
                // In ASCII "Hi" is 0x48 0x69, which BitConverter formats as 48-69.
                Assert.IsTrue(WaitFor(() => log.Text.Contains("48-69")));
                form.Close();
            }
        }
    }
}
