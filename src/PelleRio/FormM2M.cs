using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PelleRio
{
    public class FormM2M : Form
    {
        private AC_Devices ac_devices;
        private int index;
        private bool http;
        private string ca_cert;

        private IContainer components;
        private Panel panelContent;
        private GroupBox groupBoxMqtt;
        private GroupBox groupBoxHttp;
        private Label labelInstallHost;
        private TextBox textBoxInstallHost;
        private Label labelInstallPort;
        private TextBox textBoxInstallPort;
        private Label labelMqttHost;
        private TextBox textBoxMqttHost;
        private Label labelMqttPort;
        private TextBox textBoxMqttPort;
        private Label labelInstallCuid;
        private TextBox textBoxInstallCuid;
        private Label labelInstallUser;
        private TextBox textBoxInstallUser;
        private Label labelInstallPass;
        private TextBox textBoxInstallPass;
        private Label labelEventUrl;
        private TextBox textBoxEventUrl;
        private Label labelEventMime;
        private TextBox textBoxEventMime;
        private Label labelEventBody;
        private TextBox textBoxEventBody;
        private Label labelEventMethod;
        private TextBox textBoxEventMethod;
        private Label labelCACert;
        private TextBox textBoxCACert;
        private Button buttonLoadCA;
        private Button buttonSave;
        private Button buttonErase;

        /// <summary>
        /// The custom server kind of a firmware version: true for HTTP ("HT"), false for MQTT.
        /// </summary>
        public static bool boardType(string version)
        {
            return version.Contains("HT");
        }

        public FormM2M(AC_Devices ac_devices, int index, bool http)
        {
            InitializeComponent();

            this.ac_devices = ac_devices;
            this.index = index;
            this.http = http;

            Text = Application.ProductName + " - " + ac_devices.deviceList[index].Serial() + (http ? " HTTP" : " MQTT") + " Custom Server";
            groupBoxMqtt.Visible = !http;
            groupBoxHttp.Visible = http;
            if (http)
            {
                Height -= groupBoxMqtt.Height - groupBoxHttp.Height;
            }
        }

        private void FormM2M_Shown(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                // read settings from device
                if (ac_devices.ReadCustomServer(index, http))
                {
                    setSettings(ac_devices.deviceList[index]);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            Cursor = Cursors.Default;
        }

        private void setSettings(AC_device device)
        {
            HttpCustomServerSettings http_cs = device.HttpCustomServer() ?? new HttpCustomServerSettings();
            MqttCustomServerSettings cs = device.MqttCustomServer() ?? new MqttCustomServerSettings();

            textBoxInstallHost.Text = cs.install_host;
            textBoxInstallPort.Text = cs.install_port;
            textBoxMqttHost.Text = cs.mqtt_host;
            textBoxMqttPort.Text = cs.mqtt_port;
            textBoxInstallCuid.Text = cs.install_cuid;
            textBoxInstallUser.Text = cs.install_user;
            textBoxInstallPass.Text = cs.install_pass;
            ca_cert = cs.ca_cert;
            textBoxCACert.Text = String.IsNullOrEmpty(ca_cert) ? "" : CA_Cert.ToString(ca_cert);

            textBoxEventUrl.Text = http_cs.http_event_url;
            textBoxEventMime.Text = http_cs.http_event_mime;
            textBoxEventBody.Text = http_cs.http_event_body;
            textBoxEventMethod.Text = http_cs.http_event_method;
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            MqttCustomServerSettings mqtt_cs = null;
            HttpCustomServerSettings http_cs = null;

            if (http)
            {
                http_cs = new HttpCustomServerSettings()
                {
                    http_event_url = textBoxEventUrl.Text,
                    http_event_mime = textBoxEventMime.Text,
                    http_event_body = textBoxEventBody.Text,
                    http_event_method = textBoxEventMethod.Text
                };
            }
            else
            {
                mqtt_cs = new MqttCustomServerSettings()
                {
                    install_host = textBoxInstallHost.Text,
                    install_port = textBoxInstallPort.Text,
                    mqtt_host = textBoxMqttHost.Text,
                    mqtt_port = textBoxMqttPort.Text,
                    install_cuid = textBoxInstallCuid.Text,
                    install_user = textBoxInstallUser.Text,
                    install_pass = textBoxInstallPass.Text,
                    ca_cert = ca_cert
                };
            }

            Cursor = Cursors.WaitCursor;
            try
            {
                // write settings to device
                if (ac_devices.WriteCustomServer(index, mqtt_cs, http_cs))
                {
                    MessageBox.Show(this, "Custom server settings saved.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.None);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            Cursor = Cursors.Default;
        }

        private void buttonErase_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Custom server settings will be erased.\nPress OK to confirm.", Application.ProductName, MessageBoxButtons.OKCancel) == DialogResult.Cancel)
            {
                return;
            }

            Cursor = Cursors.WaitCursor;
            if (ac_devices.EraseCustomServer(index))
            {
                ac_devices.deviceList[index].SetCustomServer();
                setSettings(ac_devices.deviceList[index]);
            }
            Cursor = Cursors.Default;
        }

        private void buttonLoadCA_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CA certificate (*.crt)|*.crt|All files (*.*)|*.*",
                FilterIndex = 1
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            try
            {
                ca_cert = File.ReadAllText(dialog.FileName);
                textBoxCACert.Text = CA_Cert.ToString(ca_cert);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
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
            this.groupBoxMqtt = new GroupBox();
            this.groupBoxHttp = new GroupBox();
            this.labelInstallHost = new Label();
            this.textBoxInstallHost = new TextBox();
            this.labelInstallPort = new Label();
            this.textBoxInstallPort = new TextBox();
            this.labelMqttHost = new Label();
            this.textBoxMqttHost = new TextBox();
            this.labelMqttPort = new Label();
            this.textBoxMqttPort = new TextBox();
            this.labelInstallCuid = new Label();
            this.textBoxInstallCuid = new TextBox();
            this.labelInstallUser = new Label();
            this.textBoxInstallUser = new TextBox();
            this.labelInstallPass = new Label();
            this.textBoxInstallPass = new TextBox();
            this.labelEventUrl = new Label();
            this.textBoxEventUrl = new TextBox();
            this.labelEventMime = new Label();
            this.textBoxEventMime = new TextBox();
            this.labelEventBody = new Label();
            this.textBoxEventBody = new TextBox();
            this.labelEventMethod = new Label();
            this.textBoxEventMethod = new TextBox();
            this.labelCACert = new Label();
            this.textBoxCACert = new TextBox();
            this.buttonLoadCA = new Button();
            this.buttonSave = new Button();
            this.buttonErase = new Button();
            this.panelContent.SuspendLayout();
            this.groupBoxMqtt.SuspendLayout();
            this.groupBoxHttp.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelContent
            // 
            this.panelContent.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Bottom)));
            this.panelContent.BackColor = Color.White;
            this.panelContent.Controls.Add(this.groupBoxMqtt);
            this.panelContent.Controls.Add(this.groupBoxHttp);
            this.panelContent.Location = new Point(0, 12);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new Size(336, 380);
            this.panelContent.TabIndex = 0;
            // 
            // groupBoxMqtt
            // 
            this.groupBoxMqtt.Controls.Add(this.labelInstallHost);
            this.groupBoxMqtt.Controls.Add(this.textBoxInstallHost);
            this.groupBoxMqtt.Controls.Add(this.labelInstallPort);
            this.groupBoxMqtt.Controls.Add(this.textBoxInstallPort);
            this.groupBoxMqtt.Controls.Add(this.labelMqttHost);
            this.groupBoxMqtt.Controls.Add(this.textBoxMqttHost);
            this.groupBoxMqtt.Controls.Add(this.labelMqttPort);
            this.groupBoxMqtt.Controls.Add(this.textBoxMqttPort);
            this.groupBoxMqtt.Controls.Add(this.labelInstallCuid);
            this.groupBoxMqtt.Controls.Add(this.textBoxInstallCuid);
            this.groupBoxMqtt.Controls.Add(this.labelInstallUser);
            this.groupBoxMqtt.Controls.Add(this.textBoxInstallUser);
            this.groupBoxMqtt.Controls.Add(this.labelInstallPass);
            this.groupBoxMqtt.Controls.Add(this.textBoxInstallPass);
            this.groupBoxMqtt.Controls.Add(this.labelCACert);
            this.groupBoxMqtt.Controls.Add(this.buttonLoadCA);
            this.groupBoxMqtt.Controls.Add(this.textBoxCACert);
            this.groupBoxMqtt.FlatStyle = FlatStyle.Flat;
            this.groupBoxMqtt.ForeColor = Color.FromArgb(27, 80, 131);
            this.groupBoxMqtt.Location = new Point(12, 9);
            this.groupBoxMqtt.Name = "groupBoxMqtt";
            this.groupBoxMqtt.Size = new Size(312, 362);
            this.groupBoxMqtt.TabIndex = 0;
            this.groupBoxMqtt.TabStop = false;
            this.groupBoxMqtt.Text = "MQTT";
            // 
            // labelInstallHost
            // 
            this.labelInstallHost.AutoSize = true;
            this.labelInstallHost.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelInstallHost.Location = new Point(11, 25);
            this.labelInstallHost.Name = "labelInstallHost";
            this.labelInstallHost.TabIndex = 0;
            this.labelInstallHost.Text = "Install host";
            // 
            // textBoxInstallHost
            // 
            this.textBoxInstallHost.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxInstallHost.Location = new Point(100, 22);
            this.textBoxInstallHost.Name = "textBoxInstallHost";
            this.textBoxInstallHost.Size = new Size(200, 20);
            this.textBoxInstallHost.TabIndex = 1;
            // 
            // labelInstallPort
            // 
            this.labelInstallPort.AutoSize = true;
            this.labelInstallPort.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelInstallPort.Location = new Point(11, 51);
            this.labelInstallPort.Name = "labelInstallPort";
            this.labelInstallPort.TabIndex = 2;
            this.labelInstallPort.Text = "Install port";
            // 
            // textBoxInstallPort
            // 
            this.textBoxInstallPort.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxInstallPort.Location = new Point(100, 48);
            this.textBoxInstallPort.Name = "textBoxInstallPort";
            this.textBoxInstallPort.Size = new Size(200, 20);
            this.textBoxInstallPort.TabIndex = 3;
            // 
            // labelMqttHost
            // 
            this.labelMqttHost.AutoSize = true;
            this.labelMqttHost.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelMqttHost.Location = new Point(11, 77);
            this.labelMqttHost.Name = "labelMqttHost";
            this.labelMqttHost.TabIndex = 4;
            this.labelMqttHost.Text = "MQTT host";
            // 
            // textBoxMqttHost
            // 
            this.textBoxMqttHost.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxMqttHost.Location = new Point(100, 74);
            this.textBoxMqttHost.Name = "textBoxMqttHost";
            this.textBoxMqttHost.Size = new Size(200, 20);
            this.textBoxMqttHost.TabIndex = 5;
            // 
            // labelMqttPort
            // 
            this.labelMqttPort.AutoSize = true;
            this.labelMqttPort.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelMqttPort.Location = new Point(11, 103);
            this.labelMqttPort.Name = "labelMqttPort";
            this.labelMqttPort.TabIndex = 6;
            this.labelMqttPort.Text = "MQTT port";
            // 
            // textBoxMqttPort
            // 
            this.textBoxMqttPort.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxMqttPort.Location = new Point(100, 100);
            this.textBoxMqttPort.Name = "textBoxMqttPort";
            this.textBoxMqttPort.Size = new Size(200, 20);
            this.textBoxMqttPort.TabIndex = 7;
            // 
            // labelInstallCuid
            // 
            this.labelInstallCuid.AutoSize = true;
            this.labelInstallCuid.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelInstallCuid.Location = new Point(11, 129);
            this.labelInstallCuid.Name = "labelInstallCuid";
            this.labelInstallCuid.TabIndex = 8;
            this.labelInstallCuid.Text = "Install CUID";
            // 
            // textBoxInstallCuid
            // 
            this.textBoxInstallCuid.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxInstallCuid.Location = new Point(100, 126);
            this.textBoxInstallCuid.Name = "textBoxInstallCuid";
            this.textBoxInstallCuid.Size = new Size(200, 20);
            this.textBoxInstallCuid.TabIndex = 9;
            // 
            // labelInstallUser
            // 
            this.labelInstallUser.AutoSize = true;
            this.labelInstallUser.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelInstallUser.Location = new Point(11, 155);
            this.labelInstallUser.Name = "labelInstallUser";
            this.labelInstallUser.TabIndex = 10;
            this.labelInstallUser.Text = "Install user";
            // 
            // textBoxInstallUser
            // 
            this.textBoxInstallUser.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxInstallUser.Location = new Point(100, 152);
            this.textBoxInstallUser.Name = "textBoxInstallUser";
            this.textBoxInstallUser.Size = new Size(200, 20);
            this.textBoxInstallUser.TabIndex = 11;
            // 
            // labelInstallPass
            // 
            this.labelInstallPass.AutoSize = true;
            this.labelInstallPass.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelInstallPass.Location = new Point(11, 181);
            this.labelInstallPass.Name = "labelInstallPass";
            this.labelInstallPass.TabIndex = 12;
            this.labelInstallPass.Text = "Install password";
            // 
            // textBoxInstallPass
            // 
            this.textBoxInstallPass.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxInstallPass.Location = new Point(100, 178);
            this.textBoxInstallPass.Name = "textBoxInstallPass";
            this.textBoxInstallPass.Size = new Size(200, 20);
            this.textBoxInstallPass.TabIndex = 13;
            // 
            // labelCACert
            // 
            this.labelCACert.AutoSize = true;
            this.labelCACert.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelCACert.Location = new Point(11, 209);
            this.labelCACert.Name = "labelCACert";
            this.labelCACert.TabIndex = 14;
            this.labelCACert.Text = "CA certificate";
            // 
            // buttonLoadCA
            // 
            this.buttonLoadCA.BackColor = Color.White;
            this.buttonLoadCA.Cursor = Cursors.Hand;
            this.buttonLoadCA.FlatAppearance.BorderColor = Color.FromArgb(27, 80, 131);
            this.buttonLoadCA.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 220, 245);
            this.buttonLoadCA.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 220, 245);
            this.buttonLoadCA.FlatStyle = FlatStyle.Flat;
            this.buttonLoadCA.ForeColor = Color.FromArgb(27, 80, 131);
            this.buttonLoadCA.Location = new Point(100, 204);
            this.buttonLoadCA.Name = "buttonLoadCA";
            this.buttonLoadCA.Size = new Size(60, 23);
            this.buttonLoadCA.TabIndex = 15;
            this.buttonLoadCA.Text = "Load CA";
            this.buttonLoadCA.UseVisualStyleBackColor = false;
            this.buttonLoadCA.Click += new EventHandler(this.buttonLoadCA_Click);
            // 
            // textBoxCACert
            // 
            this.textBoxCACert.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxCACert.Location = new Point(11, 233);
            this.textBoxCACert.Multiline = true;
            this.textBoxCACert.Name = "textBoxCACert";
            this.textBoxCACert.ReadOnly = true;
            this.textBoxCACert.ScrollBars = ScrollBars.Both;
            this.textBoxCACert.Size = new Size(289, 118);
            this.textBoxCACert.TabIndex = 16;
            this.textBoxCACert.WordWrap = false;
            // 
            // groupBoxHttp
            // 
            this.groupBoxHttp.Controls.Add(this.labelEventUrl);
            this.groupBoxHttp.Controls.Add(this.textBoxEventUrl);
            this.groupBoxHttp.Controls.Add(this.labelEventMime);
            this.groupBoxHttp.Controls.Add(this.textBoxEventMime);
            this.groupBoxHttp.Controls.Add(this.labelEventBody);
            this.groupBoxHttp.Controls.Add(this.textBoxEventBody);
            this.groupBoxHttp.Controls.Add(this.labelEventMethod);
            this.groupBoxHttp.Controls.Add(this.textBoxEventMethod);
            this.groupBoxHttp.FlatStyle = FlatStyle.Flat;
            this.groupBoxHttp.ForeColor = Color.FromArgb(27, 80, 131);
            this.groupBoxHttp.Location = new Point(12, 9);
            this.groupBoxHttp.Name = "groupBoxHttp";
            this.groupBoxHttp.Size = new Size(312, 128);
            this.groupBoxHttp.TabIndex = 1;
            this.groupBoxHttp.TabStop = false;
            this.groupBoxHttp.Text = "HTTP";
            // 
            // labelEventUrl
            // 
            this.labelEventUrl.AutoSize = true;
            this.labelEventUrl.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelEventUrl.Location = new Point(11, 25);
            this.labelEventUrl.Name = "labelEventUrl";
            this.labelEventUrl.TabIndex = 0;
            this.labelEventUrl.Text = "Event URL";
            // 
            // textBoxEventUrl
            // 
            this.textBoxEventUrl.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxEventUrl.Location = new Point(100, 22);
            this.textBoxEventUrl.Name = "textBoxEventUrl";
            this.textBoxEventUrl.Size = new Size(200, 20);
            this.textBoxEventUrl.TabIndex = 1;
            // 
            // labelEventMime
            // 
            this.labelEventMime.AutoSize = true;
            this.labelEventMime.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelEventMime.Location = new Point(11, 51);
            this.labelEventMime.Name = "labelEventMime";
            this.labelEventMime.TabIndex = 2;
            this.labelEventMime.Text = "Event MIME";
            // 
            // textBoxEventMime
            // 
            this.textBoxEventMime.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxEventMime.Location = new Point(100, 48);
            this.textBoxEventMime.Name = "textBoxEventMime";
            this.textBoxEventMime.Size = new Size(200, 20);
            this.textBoxEventMime.TabIndex = 3;
            // 
            // labelEventBody
            // 
            this.labelEventBody.AutoSize = true;
            this.labelEventBody.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelEventBody.Location = new Point(11, 77);
            this.labelEventBody.Name = "labelEventBody";
            this.labelEventBody.TabIndex = 4;
            this.labelEventBody.Text = "Event body";
            // 
            // textBoxEventBody
            // 
            this.textBoxEventBody.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxEventBody.Location = new Point(100, 74);
            this.textBoxEventBody.Name = "textBoxEventBody";
            this.textBoxEventBody.Size = new Size(200, 20);
            this.textBoxEventBody.TabIndex = 5;
            // 
            // labelEventMethod
            // 
            this.labelEventMethod.AutoSize = true;
            this.labelEventMethod.ForeColor = Color.FromArgb(27, 80, 131);
            this.labelEventMethod.Location = new Point(11, 103);
            this.labelEventMethod.Name = "labelEventMethod";
            this.labelEventMethod.TabIndex = 6;
            this.labelEventMethod.Text = "Event method";
            // 
            // textBoxEventMethod
            // 
            this.textBoxEventMethod.ForeColor = Color.FromArgb(27, 80, 131);
            this.textBoxEventMethod.Location = new Point(100, 100);
            this.textBoxEventMethod.Name = "textBoxEventMethod";
            this.textBoxEventMethod.Size = new Size(200, 20);
            this.textBoxEventMethod.TabIndex = 7;
            // 
            // buttonSave
            // 
            this.buttonSave.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.buttonSave.Cursor = Cursors.Hand;
            this.buttonSave.FlatStyle = FlatStyle.Flat;
            this.buttonSave.ForeColor = Color.White;
            this.buttonSave.Location = new Point(196, 402);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new Size(61, 23);
            this.buttonSave.TabIndex = 1;
            this.buttonSave.Text = "Save";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new EventHandler(this.buttonSave_Click);
            // 
            // buttonErase
            // 
            this.buttonErase.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.buttonErase.Cursor = Cursors.Hand;
            this.buttonErase.FlatStyle = FlatStyle.Flat;
            this.buttonErase.ForeColor = Color.White;
            this.buttonErase.Location = new Point(263, 402);
            this.buttonErase.Name = "buttonErase";
            this.buttonErase.Size = new Size(61, 23);
            this.buttonErase.TabIndex = 2;
            this.buttonErase.Text = "Erase";
            this.buttonErase.UseVisualStyleBackColor = true;
            this.buttonErase.Click += new EventHandler(this.buttonErase_Click);
            // 
            // FormM2M
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(14, 90, 134);
            this.ClientSize = new Size(336, 437);
            this.Controls.Add(this.buttonErase);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.panelContent);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormM2M";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "PelleRio";
            this.Shown += new EventHandler(this.FormM2M_Shown);
            this.panelContent.ResumeLayout(false);
            this.groupBoxMqtt.ResumeLayout(false);
            this.groupBoxMqtt.PerformLayout();
            this.groupBoxHttp.ResumeLayout(false);
            this.groupBoxHttp.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
