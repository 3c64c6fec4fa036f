using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PelleRio
{
    public class FormScanning : Form
    {
        public List<AC_device> devices = new List<AC_device>();

        private AC_Devices ac_devices;
        private string address;
        private ushort wait_time;

        private IContainer components;
        private Panel panelContent;
        private Label labelStatus;
        private ProgressBar progressBarScan;
        private Button buttonCancel;
        private BackgroundWorker bkgndWorkerScan;

        public FormScanning(AC_Devices ac_devices, string address, ushort wait_time)
        {
            InitializeComponent();

            Text = Application.ProductName;

            this.ac_devices = ac_devices;
            this.address = address;
            this.wait_time = wait_time;
        }

        private void FormScanning_Shown(object sender, EventArgs e)
        {
            bkgndWorkerScan.RunWorkerAsync();
        }

        private void bkgndWorkerScan_DoWork(object sender, DoWorkEventArgs e)
        {
            // give rebooting boards time to come back before scanning
            Stopwatch stopWatch = Stopwatch.StartNew();
            while (stopWatch.ElapsedMilliseconds < wait_time && !bkgndWorkerScan.CancellationPending)
            {
                Thread.Sleep(100);
            }

            bkgndWorkerScan.ReportProgress(0);
            e.Result = ac_devices.ScanDevices(address, 1000, 2, bkgndWorkerScan);
        }

        private void bkgndWorkerScan_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            labelStatus.Text = "Scanning... " + e.ProgressPercentage + " board(s) found";
        }

        private void bkgndWorkerScan_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                devices = (List<AC_device>)e.Result;
            }

            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            buttonCancel.Enabled = false;
            bkgndWorkerScan.CancelAsync();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.panelContent = new Panel();
            this.labelStatus = new Label();
            this.progressBarScan = new ProgressBar();
            this.buttonCancel = new Button();
            this.bkgndWorkerScan = new BackgroundWorker();
            this.panelContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelContent
            // 
            this.panelContent.BackColor = Color.White;
            this.panelContent.Controls.Add(this.labelStatus);
            this.panelContent.Controls.Add(this.progressBarScan);
            this.panelContent.Location = new Point(0, 12);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new Size(300, 70);
            this.panelContent.TabIndex = 0;
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelStatus.Location = new Point(12, 12);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(64, 13);
            this.labelStatus.TabIndex = 0;
            this.labelStatus.Text = "Waiting...";
            // 
            // progressBarScan
            // 
            this.progressBarScan.Location = new Point(12, 36);
            this.progressBarScan.Name = "progressBarScan";
            this.progressBarScan.Size = new Size(276, 20);
            this.progressBarScan.Style = ProgressBarStyle.Marquee;
            this.progressBarScan.TabIndex = 1;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Cursor = Cursors.Hand;
            this.buttonCancel.FlatStyle = FlatStyle.Flat;
            this.buttonCancel.ForeColor = Color.White;
            this.buttonCancel.Location = new Point(227, 92);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(61, 23);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // bkgndWorkerScan
            // 
            this.bkgndWorkerScan.WorkerReportsProgress = true;
            this.bkgndWorkerScan.WorkerSupportsCancellation = true;
            this.bkgndWorkerScan.DoWork += new DoWorkEventHandler(this.bkgndWorkerScan_DoWork);
            this.bkgndWorkerScan.ProgressChanged += new ProgressChangedEventHandler(this.bkgndWorkerScan_ProgressChanged);
            this.bkgndWorkerScan.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bkgndWorkerScan_RunWorkerCompleted);
            // 
            // FormScanning
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(14, 90, 134);
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(300, 135);
            this.ControlBox = false;
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.panelContent);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormScanning";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "PelleRio";
            this.Shown += new EventHandler(this.FormScanning_Shown);
            this.panelContent.ResumeLayout(false);
            this.panelContent.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
