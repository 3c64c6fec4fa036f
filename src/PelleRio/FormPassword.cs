using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PelleRio
{
    public class FormPassword : Form
    {
        public string authkey = null;

        private IContainer components;
        private Panel panelContent;
        private Label labelAuthKey;
        private TextBox textBoxAuthKey;
        private Button buttonOK;
        private Button buttonCancel;

        public FormPassword()
        {
            InitializeComponent();

            Text = Application.ProductName;
        }

        private void textBoxAuthKey_TextChanged(object sender, EventArgs e)
        {
            buttonOK.Enabled = textBoxAuthKey.Text.Length == 6;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            authkey = textBoxAuthKey.Text;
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
            this.labelAuthKey = new Label();
            this.textBoxAuthKey = new TextBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.panelContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelContent
            // 
            this.panelContent.BackColor = Color.White;
            this.panelContent.Controls.Add(this.labelAuthKey);
            this.panelContent.Controls.Add(this.textBoxAuthKey);
            this.panelContent.Location = new Point(0, 12);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new Size(260, 50);
            this.panelContent.TabIndex = 0;
            // 
            // labelAuthKey
            // 
            this.labelAuthKey.AutoSize = true;
            this.labelAuthKey.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelAuthKey.Location = new Point(12, 18);
            this.labelAuthKey.Name = "labelAuthKey";
            this.labelAuthKey.Size = new Size(94, 13);
            this.labelAuthKey.TabIndex = 0;
            this.labelAuthKey.Text = "Authorization key";
            // 
            // textBoxAuthKey
            // 
            this.textBoxAuthKey.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxAuthKey.Location = new Point(130, 15);
            this.textBoxAuthKey.MaxLength = 6;
            this.textBoxAuthKey.Name = "textBoxAuthKey";
            this.textBoxAuthKey.PasswordChar = '\u25CF';
            this.textBoxAuthKey.Size = new Size(118, 20);
            this.textBoxAuthKey.TabIndex = 1;
            this.textBoxAuthKey.TextChanged += new EventHandler(this.textBoxAuthKey_TextChanged);
            // 
            // buttonOK
            // 
            this.buttonOK.Cursor = Cursors.Hand;
            this.buttonOK.Enabled = false;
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
            // FormPassword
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
            this.Name = "FormPassword";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "PelleRio";
            this.panelContent.ResumeLayout(false);
            this.panelContent.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
