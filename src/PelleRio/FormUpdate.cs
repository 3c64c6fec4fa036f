using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PelleRio
{
    public class FormUpdate : Form
    {
        public bool result = false;

        private AC_Devices ac_devices;
        private int index;
        private Stream firmware;
        private long size;
        private int port;
        private string br_serial_id;
        private string br_authkey;

        private IContainer components;
        private Panel panelContent;
        private Label labelStatus;
        private ProgressBar progressBarUpdate;
        private Button buttonCancel;
        private BackgroundWorker bkgndWorkerUpdate;

        public FormUpdate(AC_Devices ac_devices, int index, Stream firmware, long size, int port, string br_serial_id, string br_authkey)
        {
            InitializeComponent();

            Text = Application.ProductName;

            this.ac_devices = ac_devices;
            this.index = index;
            this.firmware = firmware;
            this.size = size;
            this.port = port;
            this.br_serial_id = br_serial_id;
            this.br_authkey = br_authkey;
        }

        private void FormUpdate_Shown(object sender, EventArgs e)
        {
            bkgndWorkerUpdate.RunWorkerAsync();
        }

        private void bkgndWorkerUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            ac_devices.Update(index, port, firmware, size, bkgndWorkerUpdate, br_serial_id, br_authkey);
        }

        private void bkgndWorkerUpdate_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBarUpdate.Value = e.ProgressPercentage;
            labelStatus.Text = "Updating firmware... " + e.ProgressPercentage + "%";
        }

        private void bkgndWorkerUpdate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(this, e.Error.Message, "PelleRio Board Configuration",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            result = e.Error == null && !bkgndWorkerUpdate.CancellationPending;
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            buttonCancel.Enabled = false;
            bkgndWorkerUpdate.CancelAsync();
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
            this.progressBarUpdate = new ProgressBar();
            this.buttonCancel = new Button();
            this.bkgndWorkerUpdate = new BackgroundWorker();
            this.panelContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelContent
            // 
            this.panelContent.BackColor = Color.White;
            this.panelContent.Controls.Add(this.labelStatus);
            this.panelContent.Controls.Add(this.progressBarUpdate);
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
            this.labelStatus.Text = "Connecting...";
            // 
            // progressBarUpdate
            // 
            this.progressBarUpdate.Location = new Point(12, 36);
            this.progressBarUpdate.Name = "progressBarUpdate";
            this.progressBarUpdate.Size = new Size(276, 20);
            this.progressBarUpdate.TabIndex = 1;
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
            // bkgndWorkerUpdate
            // 
            this.bkgndWorkerUpdate.WorkerReportsProgress = true;
            this.bkgndWorkerUpdate.WorkerSupportsCancellation = true;
            this.bkgndWorkerUpdate.DoWork += new DoWorkEventHandler(this.bkgndWorkerUpdate_DoWork);
            this.bkgndWorkerUpdate.ProgressChanged += new ProgressChangedEventHandler(this.bkgndWorkerUpdate_ProgressChanged);
            this.bkgndWorkerUpdate.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bkgndWorkerUpdate_RunWorkerCompleted);
            // 
            // FormUpdate
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(14, 90, 134);
            this.ClientSize = new Size(300, 135);
            this.ControlBox = false;
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.panelContent);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormUpdate";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "PelleRio";
            this.Shown += new EventHandler(this.FormUpdate_Shown);
            this.panelContent.ResumeLayout(false);
            this.panelContent.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
