using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace PelleRio
{
    public class FormGateway : Form
    {
        private AC_Devices ac_devices;
        private int index;

        private IContainer components;
        private Panel panelContent;
        private GroupBox groupBoxGroups;
        private DataGridView dataGridViewGroups;
        private GroupBox groupBoxIO;
        private DataGridView dataGridViewIO;
        private Label labelMode;
        private TextBox textBoxMode;
        private GroupBox groupBoxStatus;
        private Label labelBlocked;
        private Label labelCloud;
        private Label labelBits;
        private Label labelVersion;
        private Button buttonWrite;
        private Button buttonBlock;
        private Button buttonUnblock;
        private Button buttonVersion;
        private Button buttonUpdate;
        private Button buttonBridge;
        private Timer timerStatus;

        public FormGateway(AC_Devices ac_devices, int index)
        {
            InitializeComponent();

            this.ac_devices = ac_devices;
            this.index = index;

            Text = Application.ProductName + " - Gateway " + ac_devices.deviceList[index].Serial();
            dataGridViewGroups.Rows.Add(10);
            dataGridViewIO.Rows.Add(6);
        }

        private uint[][] groupArrays(Groups groups)
        {
            return new uint[][] { groups.GroupZ, groups.GroupA, groups.GroupB, groups.GroupC, groups.GroupD };
        }

        private void FormGateway_Shown(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            if (ac_devices.ReadGroups(index))
            {
                Groups groups = ac_devices.deviceList[index].groups;
                uint[][] members = groupArrays(groups);
                for (int g = 0; g < members.Length; g++)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        dataGridViewGroups.Rows[i].Cells[g].Value = members[g][i] == 0 ? "" : members[g][i].ToString("X6");
                    }
                }
                for (int i = 0; i < 6; i++)
                {
                    dataGridViewIO.Rows[i].Cells[0].Value = groups.GetDigitalInputConf()[i].ToString();
                    dataGridViewIO.Rows[i].Cells[1].Value = groups.GetDigitalOutputConf()[i].ToString();
                }
                textBoxMode.Text = groups.GetMode().ToString();
            }
            Cursor = Cursors.Default;

            timerStatus.Start();
        }

        private void FormGateway_FormClosed(object sender, FormClosedEventArgs e)
        {
            // the dialog is closed, not disposed: its timer would go on polling
            timerStatus.Stop();
        }

        private static bool parseSerial(object value, out uint serial)
        {
            string text = value == null ? "" : value.ToString().Trim();
            serial = 0;
            return text.Length == 0 || (text.Length == 6 && uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out serial));
        }

        private void buttonWrite_Click(object sender, EventArgs e)
        {
            uint[][] members = new uint[5][];
            for (int g = 0; g < members.Length; g++)
            {
                members[g] = new uint[10];
                for (int i = 0; i < 10; i++)
                {
                    if (!parseSerial(dataGridViewGroups.Rows[i].Cells[g].Value, out members[g][i]))
                    {
                        MessageBox.Show(this, "Invalid serial ID: " + dataGridViewGroups.Rows[i].Cells[g].Value, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                }
            }

            uint[] inputs = new uint[6];
            uint[] outputs = new uint[6];
            ulong mode;
            for (int i = 0; i < 6; i++)
            {
                if (!uint.TryParse(Convert.ToString(dataGridViewIO.Rows[i].Cells[0].Value), out inputs[i]) ||
                    !uint.TryParse(Convert.ToString(dataGridViewIO.Rows[i].Cells[1].Value), out outputs[i]))
                {
                    MessageBox.Show(this, "Invalid digital I/O settings!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
            }
            if (!ulong.TryParse(textBoxMode.Text.Trim(), out mode))
            {
                MessageBox.Show(this, "Invalid input mode!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            Groups groups = ac_devices.deviceList[index].groups;
            uint[][] arrays = groupArrays(groups);
            for (int g = 0; g < arrays.Length; g++)
            {
                Array.Copy(members[g], arrays[g], 10);
            }
            groups.SetDigitalInputConf(inputs);
            groups.SetDigitalOutputConf(outputs);
            groups.SetMode(mode);

            Cursor = Cursors.WaitCursor;
            if (ac_devices.WriteGroups(index, groups.GetBytes()))
            {
                MessageBox.Show(this, "Write groups done.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            Cursor = Cursors.Default;
        }

        private void timerStatus_Tick(object sender, EventArgs e)
        {
            if (!ac_devices.UpdateStatus(index))
            {
                return;
            }

            Groups groups = ac_devices.deviceList[index].groups;
            labelBlocked.Text = groups.Blocked() ? "Blocked" : "Not blocked";
            labelCloud.Text = "Cloud: " + (groups.CloudInstalled() ? "installed" : "not installed") + ", " + (groups.CloudConnected() ? "connected" : "not connected");
            labelBits.Text = "Inputs: " + Convert.ToString(groups.BitsInput, 2).PadLeft(8, '0') + "   Outputs: " + Convert.ToString(groups.BitsOutput, 2).PadLeft(8, '0');

            // members online are marked in the groups
            foreach (DataGridViewRow row in dataGridViewGroups.Rows)
            {
                foreach (DataGridViewCell cell in row.Cells)
                {
                    uint serial;
                    bool online = parseSerial(cell.Value, out serial) && serial != 0 && groups.IsOnLine(serial);
                    cell.Style.BackColor = online ? Color.FromArgb(200, 240, 200) : Color.White;
                }
            }
            dataGridViewGroups.Invalidate();
        }

        private void buttonBlock_Click(object sender, EventArgs e)
        {
            if (ac_devices.Block(index))
            {
                timerStatus_Tick(sender, e);
            }
        }

        private void buttonUnblock_Click(object sender, EventArgs e)
        {
            if (ac_devices.Unblock(index))
            {
                timerStatus_Tick(sender, e);
            }
        }

        /// <summary>
        /// The serial of the member in the selected cell, or null with a message.
        /// </summary>
        private string selectedMember()
        {
            uint serial;
            DataGridViewCell cell = dataGridViewGroups.CurrentCell;
            if (cell == null || !parseSerial(cell.Value, out serial) || serial == 0)
            {
                MessageBox.Show(this, "Select a member first!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }
            return serial.ToString("X6");
        }

        private void buttonVersion_Click(object sender, EventArgs e)
        {
            string serial = selectedMember();
            if (serial == null)
            {
                return;
            }

            string[] version = ac_devices.ReadGroupVer(index, serial);
            if (version[0] != null)
            {
                labelVersion.Text = serial + ": version " + version[0] + ", type " + version[1];
            }
        }

        private Stream openImage()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Firmware image (*.bin)|*.bin|All files (*.*)|*.*",
                FilterIndex = 1
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return null;
            }
            return File.Open(dialog.FileName, FileMode.Open, FileAccess.Read);
        }

        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            string serial = selectedMember();
            if (serial == null)
            {
                return;
            }

            FormPassword formPassword = new FormPassword();
            formPassword.StartPosition = FormStartPosition.CenterParent;
            formPassword.ShowDialog(this);
            if (formPassword.authkey == null)
            {
                return;
            }

            using (Stream stream = openImage())
            {
                if (stream == null)
                {
                    return;
                }

                // no status polling while the update owns the board
                timerStatus.Stop();
                FormUpdate formUpdate = new FormUpdate(ac_devices, index, stream, stream.Length, 4000, serial, formPassword.authkey);
                formUpdate.StartPosition = FormStartPosition.CenterParent;
                formUpdate.ShowDialog(this);
                timerStatus.Start();

                if (formUpdate.result)
                {
                    MessageBox.Show(this, "Firmware update of " + serial + " done.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.None);
                }
            }
        }

        private void buttonBridge_Click(object sender, EventArgs e)
        {
            string serial = selectedMember();
            if (serial == null)
            {
                return;
            }

            using (Stream stream = openImage())
            {
                if (stream == null)
                {
                    return;
                }

                Cursor = Cursors.WaitCursor;
                try
                {
                    ac_devices.UpdateBridge(index, serial, (ulong)stream.Length, stream);
                    Cursor = Cursors.Default;
                    MessageBox.Show(this, "Bridge update of " + serial + " done.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.None);
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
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
            this.groupBoxGroups = new GroupBox();
            this.dataGridViewGroups = new DataGridView();
            this.groupBoxIO = new GroupBox();
            this.dataGridViewIO = new DataGridView();
            this.labelMode = new Label();
            this.textBoxMode = new TextBox();
            this.groupBoxStatus = new GroupBox();
            this.labelBlocked = new Label();
            this.labelCloud = new Label();
            this.labelBits = new Label();
            this.labelVersion = new Label();
            this.buttonWrite = new Button();
            this.buttonBlock = new Button();
            this.buttonUnblock = new Button();
            this.buttonVersion = new Button();
            this.buttonUpdate = new Button();
            this.buttonBridge = new Button();
            this.timerStatus = new Timer(this.components);
            this.panelContent.SuspendLayout();
            this.groupBoxGroups.SuspendLayout();
            ((ISupportInitialize)(this.dataGridViewGroups)).BeginInit();
            this.groupBoxIO.SuspendLayout();
            ((ISupportInitialize)(this.dataGridViewIO)).BeginInit();
            this.groupBoxStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelContent
            // 
            this.panelContent.BackColor = Color.White;
            this.panelContent.Controls.Add(this.groupBoxGroups);
            this.panelContent.Controls.Add(this.groupBoxIO);
            this.panelContent.Controls.Add(this.groupBoxStatus);
            this.panelContent.Location = new Point(0, 12);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new Size(560, 370);
            this.panelContent.TabIndex = 0;
            // 
            // groupBoxGroups
            // 
            this.groupBoxGroups.Controls.Add(this.dataGridViewGroups);
            this.groupBoxGroups.FlatStyle = FlatStyle.Flat;
            this.groupBoxGroups.ForeColor = Color.FromArgb(27, 80, 131);
            this.groupBoxGroups.Location = new Point(12, 9);
            this.groupBoxGroups.Name = "groupBoxGroups";
            this.groupBoxGroups.Size = new Size(330, 260);
            this.groupBoxGroups.TabIndex = 0;
            this.groupBoxGroups.TabStop = false;
            this.groupBoxGroups.Text = "Groups";
            // 
            // dataGridViewGroups
            // 
            this.dataGridViewGroups.AllowUserToAddRows = false;
            this.dataGridViewGroups.AllowUserToDeleteRows = false;
            this.dataGridViewGroups.AllowUserToResizeRows = false;
            this.dataGridViewGroups.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridViewGroups.BackgroundColor = Color.White;
            this.dataGridViewGroups.ColumnCount = 5;
            this.dataGridViewGroups.Columns[0].HeaderText = "Z";
            this.dataGridViewGroups.Columns[1].HeaderText = "A";
            this.dataGridViewGroups.Columns[2].HeaderText = "B";
            this.dataGridViewGroups.Columns[3].HeaderText = "C";
            this.dataGridViewGroups.Columns[4].HeaderText = "D";
            this.dataGridViewGroups.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dataGridViewGroups.ColumnHeadersHeight = 22;
            this.dataGridViewGroups.DefaultCellStyle.ForeColor = Color.FromArgb(27, 80, 131);
            this.dataGridViewGroups.Location = new Point(9, 19);
            this.dataGridViewGroups.MultiSelect = false;
            this.dataGridViewGroups.Name = "dataGridViewGroups";
            this.dataGridViewGroups.RowHeadersVisible = false;
            this.dataGridViewGroups.RowTemplate.Height = 22;
            this.dataGridViewGroups.ScrollBars = ScrollBars.None;
            this.dataGridViewGroups.Size = new Size(312, 232);
            this.dataGridViewGroups.TabIndex = 0;
            foreach (DataGridViewColumn column in this.dataGridViewGroups.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            // 
            // groupBoxIO
            // 
            this.groupBoxIO.Controls.Add(this.dataGridViewIO);
            this.groupBoxIO.Controls.Add(this.labelMode);
            this.groupBoxIO.Controls.Add(this.textBoxMode);
            this.groupBoxIO.FlatStyle = FlatStyle.Flat;
            this.groupBoxIO.ForeColor = Color.FromArgb(27, 80, 131);
            this.groupBoxIO.Location = new Point(348, 9);
            this.groupBoxIO.Name = "groupBoxIO";
            this.groupBoxIO.Size = new Size(200, 260);
            this.groupBoxIO.TabIndex = 1;
            this.groupBoxIO.TabStop = false;
            this.groupBoxIO.Text = "Digital I/O";
            // 
            // dataGridViewIO
            // 
            this.dataGridViewIO.AllowUserToAddRows = false;
            this.dataGridViewIO.AllowUserToDeleteRows = false;
            this.dataGridViewIO.AllowUserToResizeRows = false;
            this.dataGridViewIO.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridViewIO.BackgroundColor = Color.White;
            this.dataGridViewIO.ColumnCount = 2;
            this.dataGridViewIO.Columns[0].HeaderText = "Input";
            this.dataGridViewIO.Columns[1].HeaderText = "Output";
            this.dataGridViewIO.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dataGridViewIO.ColumnHeadersHeight = 22;
            this.dataGridViewIO.DefaultCellStyle.ForeColor = Color.FromArgb(27, 80, 131);
            this.dataGridViewIO.Location = new Point(9, 19);
            this.dataGridViewIO.MultiSelect = false;
            this.dataGridViewIO.Name = "dataGridViewIO";
            this.dataGridViewIO.RowHeadersVisible = false;
            this.dataGridViewIO.RowTemplate.Height = 22;
            this.dataGridViewIO.ScrollBars = ScrollBars.None;
            this.dataGridViewIO.Size = new Size(182, 156);
            this.dataGridViewIO.TabIndex = 0;
            foreach (DataGridViewColumn column in this.dataGridViewIO.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            // 
            // labelMode
            // 
            this.labelMode.AutoSize = true;
            this.labelMode.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelMode.Location = new Point(6, 189);
            this.labelMode.Name = "labelMode";
            this.labelMode.TabIndex = 1;
            this.labelMode.Text = "Input mode";
            // 
            // textBoxMode
            // 
            this.textBoxMode.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxMode.Location = new Point(75, 186);
            this.textBoxMode.Name = "textBoxMode";
            this.textBoxMode.Size = new Size(116, 20);
            this.textBoxMode.TabIndex = 2;
            // 
            // groupBoxStatus
            // 
            this.groupBoxStatus.Controls.Add(this.labelBlocked);
            this.groupBoxStatus.Controls.Add(this.labelCloud);
            this.groupBoxStatus.Controls.Add(this.labelBits);
            this.groupBoxStatus.Controls.Add(this.labelVersion);
            this.groupBoxStatus.FlatStyle = FlatStyle.Flat;
            this.groupBoxStatus.ForeColor = Color.FromArgb(27, 80, 131);
            this.groupBoxStatus.Location = new Point(12, 275);
            this.groupBoxStatus.Name = "groupBoxStatus";
            this.groupBoxStatus.Size = new Size(536, 86);
            this.groupBoxStatus.TabIndex = 2;
            this.groupBoxStatus.TabStop = false;
            this.groupBoxStatus.Text = "Status (members online in green)";
            // 
            // labelBlocked
            // 
            this.labelBlocked.AutoSize = true;
            this.labelBlocked.Location = new Point(9, 20);
            this.labelBlocked.Name = "labelBlocked";
            this.labelBlocked.TabIndex = 0;
            // 
            // labelCloud
            // 
            this.labelCloud.AutoSize = true;
            this.labelCloud.Location = new Point(150, 20);
            this.labelCloud.Name = "labelCloud";
            this.labelCloud.TabIndex = 1;
            // 
            // labelBits
            // 
            this.labelBits.AutoSize = true;
            this.labelBits.Location = new Point(9, 42);
            this.labelBits.Name = "labelBits";
            this.labelBits.TabIndex = 2;
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Location = new Point(9, 64);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.TabIndex = 3;
            // 
            // buttonWrite
            // 
            this.buttonWrite.Cursor = Cursors.Hand;
            this.buttonWrite.FlatStyle = FlatStyle.Flat;
            this.buttonWrite.ForeColor = Color.White;
            this.buttonWrite.Location = new Point(12, 392);
            this.buttonWrite.Name = "buttonWrite";
            this.buttonWrite.Size = new Size(61, 23);
            this.buttonWrite.TabIndex = 1;
            this.buttonWrite.Text = "Write";
            this.buttonWrite.UseVisualStyleBackColor = true;
            this.buttonWrite.Click += new EventHandler(this.buttonWrite_Click);
            // 
            // buttonBlock
            // 
            this.buttonBlock.Cursor = Cursors.Hand;
            this.buttonBlock.FlatStyle = FlatStyle.Flat;
            this.buttonBlock.ForeColor = Color.White;
            this.buttonBlock.Location = new Point(152, 392);
            this.buttonBlock.Name = "buttonBlock";
            this.buttonBlock.Size = new Size(61, 23);
            this.buttonBlock.TabIndex = 2;
            this.buttonBlock.Text = "Block";
            this.buttonBlock.UseVisualStyleBackColor = true;
            this.buttonBlock.Click += new EventHandler(this.buttonBlock_Click);
            // 
            // buttonUnblock
            // 
            this.buttonUnblock.Cursor = Cursors.Hand;
            this.buttonUnblock.FlatStyle = FlatStyle.Flat;
            this.buttonUnblock.ForeColor = Color.White;
            this.buttonUnblock.Location = new Point(219, 392);
            this.buttonUnblock.Name = "buttonUnblock";
            this.buttonUnblock.Size = new Size(61, 23);
            this.buttonUnblock.TabIndex = 3;
            this.buttonUnblock.Text = "Unblock";
            this.buttonUnblock.UseVisualStyleBackColor = true;
            this.buttonUnblock.Click += new EventHandler(this.buttonUnblock_Click);
            // 
            // buttonVersion
            // 
            this.buttonVersion.Cursor = Cursors.Hand;
            this.buttonVersion.FlatStyle = FlatStyle.Flat;
            this.buttonVersion.ForeColor = Color.White;
            this.buttonVersion.Location = new Point(353, 392);
            this.buttonVersion.Name = "buttonVersion";
            this.buttonVersion.Size = new Size(61, 23);
            this.buttonVersion.TabIndex = 4;
            this.buttonVersion.Text = "Version";
            this.buttonVersion.UseVisualStyleBackColor = true;
            this.buttonVersion.Click += new EventHandler(this.buttonVersion_Click);
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Cursor = Cursors.Hand;
            this.buttonUpdate.FlatStyle = FlatStyle.Flat;
            this.buttonUpdate.ForeColor = Color.White;
            this.buttonUpdate.Location = new Point(420, 392);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new Size(61, 23);
            this.buttonUpdate.TabIndex = 5;
            this.buttonUpdate.Text = "Update";
            this.buttonUpdate.UseVisualStyleBackColor = true;
            this.buttonUpdate.Click += new EventHandler(this.buttonUpdate_Click);
            // 
            // buttonBridge
            // 
            this.buttonBridge.Cursor = Cursors.Hand;
            this.buttonBridge.FlatStyle = FlatStyle.Flat;
            this.buttonBridge.ForeColor = Color.White;
            this.buttonBridge.Location = new Point(487, 392);
            this.buttonBridge.Name = "buttonBridge";
            this.buttonBridge.Size = new Size(61, 23);
            this.buttonBridge.TabIndex = 6;
            this.buttonBridge.Text = "Bridge";
            this.buttonBridge.UseVisualStyleBackColor = true;
            this.buttonBridge.Click += new EventHandler(this.buttonBridge_Click);
            // 
            // timerStatus
            // 
            this.timerStatus.Interval = 1000;
            this.timerStatus.Tick += new EventHandler(this.timerStatus_Tick);
            // 
            // FormGateway
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(14, 90, 134);
            this.ClientSize = new Size(560, 427);
            this.Controls.Add(this.buttonBridge);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.buttonVersion);
            this.Controls.Add(this.buttonUnblock);
            this.Controls.Add(this.buttonBlock);
            this.Controls.Add(this.buttonWrite);
            this.Controls.Add(this.panelContent);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormGateway";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "PelleRio";
            this.FormClosed += new FormClosedEventHandler(this.FormGateway_FormClosed);
            this.Shown += new EventHandler(this.FormGateway_Shown);
            this.panelContent.ResumeLayout(false);
            this.groupBoxGroups.ResumeLayout(false);
            ((ISupportInitialize)(this.dataGridViewGroups)).EndInit();
            this.groupBoxIO.ResumeLayout(false);
            this.groupBoxIO.PerformLayout();
            ((ISupportInitialize)(this.dataGridViewIO)).EndInit();
            this.groupBoxStatus.ResumeLayout(false);
            this.groupBoxStatus.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
