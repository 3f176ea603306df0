/*
 * Opens one USB device by fixed vendor and product IDs through AdUSBDriver and shows in the status
 * label whether it is attached. Every received packet is logged as hyphenated hex, the send box
 * text goes out as ASCII bytes, and the checkbox pauses or resumes transfer. The driver is created
 * in Load and disposed in FormClosed, so every handler that uses mDriver depends on Load having
 * run first.
 */
using System;
using System.Text;
using System.Windows.Forms;
using JalmeVo.Code;
using log4net;
using System.Reflection;

namespace JalmeVo
{
    public partial class MainForm : Form
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        const ushort VID = 0x1234;
        const ushort PID = 0xABCD;

        AdUSBDriver mDriver = null;

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The form is the parent control; the tests show received data arriving on the
            // parent's thread, which is why Received can touch the text box without BeginInvoke.
            this.mDriver = new AdUSBDriver(VID, PID, this, Attached, Detached, Received);
            this.mDriver.Start();
        }

        // The driver calls these two off the UI thread.
        private void Attached(object sender, EventArgs e)
        {
            this.BeginInvoke(new Action(() => this.statusLabel.Text = "Connected"));
        }

        private void Detached(object sender, EventArgs e)
        {
            this.BeginInvoke(new Action(() => this.statusLabel.Text = "Disconnected"));
        }

        private void Received(byte[] data)
        {
            // For example, the bytes 0x48 0x69 are logged as 48-69.
            this.AddLog(BitConverter.ToString(data));
        }

        private void AddLog(string line)
        {
            log.Info(line);
            this.logTextBox.AppendText(line + Environment.NewLine);
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            byte[] data = Encoding.ASCII.GetBytes(this.sendTextBox.Text);
            if (!this.mDriver.Write(data, data.Length))
            {
                this.AddLog("Write failed");
            }
        }

        private void transferCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // The designer sets Checked before it attaches this handler, so the handler runs only
            // on user changes and never at start-up.
            if (this.transferCheckBox.Checked && !this.mDriver.StartTransfer())
            {
                this.AddLog("StartTransfer failed");
            }
            else if (!this.transferCheckBox.Checked && !this.mDriver.StopTransfer())
            {
                this.AddLog("StopTransfer failed");
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.mDriver.Dispose();
        }
    }
}
