using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace PelleRio
{
    public class FormInput : Form
    {
        public static IPAddress ip_address;

        private IContainer components;
        private Panel panelContent;
        private Label labelIPAddress;
        private TextBox textBoxIPAddress;
        private Button buttonOK;
        private Button buttonCancel;

        public FormInput()
        {
            InitializeComponent();

            Text = Application.ProductName;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            IPAddress address;
            string text = textBoxIPAddress.Text.Trim();
            if (!Utils.Validate(text) || !IPAddress.TryParse(text, out address))
            {
                MessageBox.Show("Invalid IP Address!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            ip_address = address;
            DialogResult = DialogResult.OK;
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
            this.labelIPAddress = new Label();
            this.textBoxIPAddress = new TextBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.panelContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelContent
            // 
            this.panelContent.BackColor = Color.White;
            this.panelContent.Controls.Add(this.labelIPAddress);
            this.panelContent.Controls.Add(this.textBoxIPAddress);
            this.panelContent.Location = new Point(0, 12);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new Size(260, 50);
            this.panelContent.TabIndex = 0;
            // 
            // labelIPAddress
            // 
            this.labelIPAddress.AutoSize = true;
            this.labelIPAddress.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelIPAddress.Location = new Point(12, 8);
            this.labelIPAddress.Name = "labelIPAddress";
            this.labelIPAddress.Size = new Size(110, 26);
            this.labelIPAddress.TabIndex = 0;
            this.labelIPAddress.Text = "This computer's IP\naddress for the board";
            // 
            // textBoxIPAddress
            // 
            this.textBoxIPAddress.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxIPAddress.Location = new Point(130, 15);
            this.textBoxIPAddress.MaxLength = 15;
            this.textBoxIPAddress.Name = "textBoxIPAddress";
            this.textBoxIPAddress.Size = new Size(118, 20);
            this.textBoxIPAddress.TabIndex = 1;
            // 
            // buttonOK
            // 
            this.buttonOK.Cursor = Cursors.Hand;
            this.buttonOK.FlatStyle = FlatStyle.Flat;
            this.buttonOK.ForeColor = Color.White;
            this.buttonOK.Location = new Point(120, 72);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(61, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Cursor = Cursors.Hand;
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.FlatStyle = FlatStyle.Flat;
            this.buttonCancel.ForeColor = Color.White;
            this.buttonCancel.Location = new Point(187, 72);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(61, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // FormInput
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(14, 90, 134);
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(260, 107);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.panelContent);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormInput";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "PelleRio";
            this.panelContent.ResumeLayout(false);
            this.panelContent.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
