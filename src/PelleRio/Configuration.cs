/*
 * Models one networked device and the settings it exchanges as raw byte buffers. Setup holds wired
 * and WiFi addressing, filled either from a received buffer or from strings and booleans, and
 * packs it back into a buffer with getBuffer. Groups decodes a 256-byte group and I/O
 * configuration block and a 44-byte status block, and re-encodes the former with GetBytes.
 * WifiScanRecord parses one fixed-size scan entry. AC_device ties an address to its serial,
 * version and password, to a Setup and a Groups created in its constructor, and to optional
 * custom-server settings parsed from JSON.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace PelleRio
{
    /// <summary>
    /// All eight address arrays are created four bytes long and are never replaced, so every Set
    /// overload fills them in place, octet by octet.
    /// </summary>
    public class Setup
    {
        /// <summary>
        /// Becomes true only after the buffer overload of Set accepts a buffer; the string
        /// overloads leave it unchanged.
        /// </summary>
        private bool updated;

        /// <summary>
        /// Bits of the flags byte that select which half of a received buffer is applied; getBuffer
        /// sets both of them.
        /// </summary>
        byte UPD_ETHERNET = 0x01;
        byte UPD_WIFI = 0x02;
        private byte dhcp;
        private byte[] ipaddr, netmask, gateway, dns;

        /// <summary>
        /// Bits packed into wifi_opt; for example, enable plus DHCP gives 0x01 | 0x02 = 0x03.
        /// </summary>
        byte OPT_ENABLE = 0x01;
        byte OPT_DHCP = 0x02;
        byte OPT_SMART_OR_AP = 0x04;
        byte OPT_KEEP_ON = 0x08;
        private byte wifi_opt;
        private byte[] wifi_ipaddr, wifi_netmask, wifi_gateway, wifi_dns;
        private string wifi_ssid, wifi_pass;

        public Setup()
        {
            this.updated = false;

            this.dhcp = 0;
            this.ipaddr = new byte[4];
            this.netmask = new byte[4];
            this.gateway = new byte[4];
            this.dns = new byte[4];

            this.wifi_ssid = "";
            this.wifi_pass = "";
            this.wifi_opt = 0;
            this.wifi_ipaddr = new byte[4];
            this.wifi_netmask = new byte[4];
            this.wifi_gateway = new byte[4];
            this.wifi_dns = new byte[4];
        }

        public bool IsUpdated()
        {
            return this.updated;
        }

        /// <summary>
        /// Reads a buffer laid out like getBuffer's output shifted by six leading bytes: flags at
        /// 6, wired fields from 7, SSID at 24, password at 56, options at 120, and the last address
        /// ending at index 136. A buffer of 136 bytes or fewer is ignored, and updated stays as it
        /// was.
        /// </summary>
        public void Set(byte[] buffer)
        {
            if (buffer.Length <= 136)
                return;

            // Each half is applied only when its flag bit is set, so a flags byte of 0x02 replaces
            // just the WiFi settings and keeps the wired ones.
            if ((buffer[6] & UPD_ETHERNET) == UPD_ETHERNET)
            {
                this.dhcp = buffer[7];
                Array.Copy(buffer, 8, this.ipaddr, 0, 4);
                Array.Copy(buffer, 12, this.netmask, 0, 4);
                Array.Copy(buffer, 16, this.gateway, 0, 4);
                Array.Copy(buffer, 20, this.dns, 0, 4);
            }

            if ((buffer[6] & UPD_WIFI) == UPD_WIFI)
            {
                // GetChars decodes the whole buffer, and character positions match byte positions
                // because ASCII maps one byte to one character.
                this.wifi_ssid = new string(Encoding.ASCII.GetChars(buffer).Skip(24).Take(32).ToArray());
                this.wifi_pass = new string(Encoding.ASCII.GetChars(buffer).Skip(56).Take(64).ToArray());
                this.wifi_opt = buffer[120];
                Array.Copy(buffer, 121, this.wifi_ipaddr, 0, 4);
                Array.Copy(buffer, 125, this.wifi_netmask, 0, 4);
                Array.Copy(buffer, 129, this.wifi_gateway, 0, 4);
                Array.Copy(buffer, 133, this.wifi_dns, 0, 4);
            }

            // Set even when neither flag bit was present.
            this.updated = true;
        }

        /// <summary>
        /// Applies wired settings given as dotted strings. The dhcp byte is stored before any
        /// parsing, so it changes even when the addresses are rejected.
        /// </summary>
        public void Set(bool _dhcp, string _ipaddr, string _netmask, string _gateway, string _dns)
        {
            // With DHCP on, the given addresses are discarded and all four are stored as zeros.
            if (_dhcp)
            {
                _ipaddr = "0.0.0.0";
                _netmask = "0.0.0.0";
                _gateway = "0.0.0.0";
                _dns = "0.0.0.0";
            }

            this.dhcp = _dhcp ? (byte)1 : (byte)0;

            string[] _ipaddr_parts = _ipaddr.Split('.');
            string[] _netmask_parts = _netmask.Split('.');
            string[] _gateway_parts = _gateway.Split('.');
            string[] _dns_parts = _dns.Split('.');
            // If any string does not split into exactly four parts, all four address arrays keep
            // their previous contents.
            if (_ipaddr_parts.Length == 4 && _netmask_parts.Length == 4 && _gateway_parts.Length == 4 && _dns_parts.Length == 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Byte.Parse throws on a non-numeric part or a value above 255, and the octets
                    // of lower index have already been written by then.
                    this.ipaddr[i] = Byte.Parse(_ipaddr_parts[i]);
                    this.netmask[i] = Byte.Parse(_netmask_parts[i]);
                    this.gateway[i] = Byte.Parse(_gateway_parts[i]);
                    this.dns[i] = Byte.Parse(_dns_parts[i]);
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the wired overload, but for WiFi. The SSID and password are
        /// stored as given, and the flag byte is rebuilt from zero, so any flag passed as false
        /// ends up cleared.
        /// </summary>
        public void Set(bool _enable, bool _smart_ap, bool _keep_on, string _ssid, string _pass, bool _dhcp, string _ipaddr, string _netmask, string _gateway, string _dns)
        {
            this.wifi_ssid = _ssid;
            this.wifi_pass = _pass;

            this.wifi_opt = 0;
            if (_enable) this.wifi_opt |= OPT_ENABLE;
            if (_smart_ap) this.wifi_opt |= OPT_SMART_OR_AP;
            if (_keep_on) this.wifi_opt |= OPT_KEEP_ON;

            if (_dhcp) this.wifi_opt |= OPT_DHCP;
            if (_dhcp)
            {
                _ipaddr = "0.0.0.0";
                _netmask = "0.0.0.0";
                _gateway = "0.0.0.0";
                _dns = "0.0.0.0";
            }

            string[] _ipaddr_parts = _ipaddr.Split('.');
            string[] _netmask_parts = _netmask.Split('.');
            string[] _gateway_parts = _gateway.Split('.');
            string[] _dns_parts = _dns.Split('.');
            if (_ipaddr_parts.Length == 4 && _netmask_parts.Length == 4 && _gateway_parts.Length == 4 && _dns_parts.Length == 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    this.wifi_ipaddr[i] = Byte.Parse(_ipaddr_parts[i]);
                    this.wifi_netmask[i] = Byte.Parse(_netmask_parts[i]);
                    this.wifi_gateway[i] = Byte.Parse(_gateway_parts[i]);
                    this.wifi_dns[i] = Byte.Parse(_dns_parts[i]);
                }
            }
        }

        /// <summary>
        /// Packs both halves into 131 bytes, with the flags byte at 0 marking both as present.
        /// Offsets: dhcp at 1; address, netmask, gateway and DNS at 2, 6, 10 and 14; SSID at 18 (32
        /// bytes); password at 50 (64 bytes); options at 114; WiFi addresses at 115, 119, 123 and
        /// 127.
        /// </summary>
        public byte[] getBuffer()
        {
            byte[] buffer = new byte[131];

            Array.Clear(buffer, 0, 131);

            buffer[0] = (byte)(UPD_ETHERNET | UPD_WIFI);

            buffer[1] = this.dhcp;

            Array.Copy(this.ipaddr, 0, buffer, 2, 4);
            Array.Copy(this.netmask, 0, buffer, 6, 4);
            Array.Copy(this.gateway, 0, buffer, 10, 4);
            Array.Copy(this.dns, 0, buffer, 14, 4);

            // Copies as many bytes as the string has characters, so a five-character SSID fills 18
            // to 22 and leaves 23 to 49 zero.
            Array.Copy(Encoding.ASCII.GetBytes(this.wifi_ssid), 0, buffer, 18, this.wifi_ssid.Length);
            Array.Copy(Encoding.ASCII.GetBytes(this.wifi_pass), 0, buffer, 50, this.wifi_pass.Length);
            buffer[114] = this.wifi_opt;
            Array.Copy(this.wifi_ipaddr, 0, buffer, 115, 4);
            Array.Copy(this.wifi_netmask, 0, buffer, 119, 4);
            Array.Copy(this.wifi_gateway, 0, buffer, 123, 4);
            Array.Copy(this.wifi_dns, 0, buffer, 127, 4);

            return buffer;
        }

        /// <summary>
        /// Lists the wired addresses only, one per line, with no newline after the last.
        /// </summary>
        public override string ToString()
        {
            StringBuilder output = new StringBuilder("");
            output.AppendLine("ipaddr: " + Utils.toString(this.ipaddr, ".", false));
            output.AppendLine("netmask: " + Utils.toString(this.netmask, ".", false));
            output.AppendLine("gateway: " + Utils.toString(this.gateway, ".", false));
            output.Append("svcaddr: " + Utils.toString(this.dns, ".", false));

            return output.ToString();
        }

        /// <summary>
        /// True only for a stored 1; any other value taken from a device buffer reads as false.
        /// </summary>
        public bool DHCP()
        {
            return (this.dhcp == 1);
        }

        public string IPAddress()
        {
            return Utils.toString(this.ipaddr, ".", false);
        }
        public string Netmask()
        {
            return Utils.toString(this.netmask, ".", false);
        }
        public string Gateway()
        {
            return Utils.toString(this.gateway, ".", false);
        }
        public string DNS()
        {
            return Utils.toString(this.dns, ".", false);
        }

        /// <summary>
        /// Each WiFi flag getter tests one bit of wifi_opt. With wifi_opt at 0x05, enable and
        /// smart/AP read true, while DHCP and keep-on read false.
        /// </summary>
        public bool WiFi_Enabled()
        {
            return (this.wifi_opt & OPT_ENABLE) == OPT_ENABLE;
        }
        public bool WiFi_KeepOn()
        {
            return (this.wifi_opt & OPT_KEEP_ON) == OPT_KEEP_ON;
        }
        public bool WiFi_SmartAP()
        {
            return (this.wifi_opt & OPT_SMART_OR_AP) == OPT_SMART_OR_AP;
        }
        public bool WiFi_DHCP()
        {
            return (this.wifi_opt & OPT_DHCP) == OPT_DHCP;
        }
        public string WiFi_SSID()
        {
            return this.wifi_ssid;
        }
        public string WiFi_Pass()
        {
            return this.wifi_pass;
        }
        public string WiFi_IPAddress()
        {
            return Utils.toString(this.wifi_ipaddr, ".", false);
        }
        public string WiFi_Netmask()
        {
            return Utils.toString(this.wifi_netmask, ".", false);
        }
        public string WiFi_Gateway()
        {
            return Utils.toString(this.wifi_gateway, ".", false);
        }
        public string WiFi_DNS()
        {
            return Utils.toString(this.wifi_dns, ".", false);
        }
    }

    /// <summary>
    /// Holds five lists of ten 32-bit identifiers, the online and status lists reported by the
    /// device, six input and six output configuration words, and a 64-bit input mode. Every array
    /// keeps its construction length except the two configuration arrays, which the setters can
    /// replace.
    /// </summary>
    public class Groups
    {
        public uint[] GroupZ = new uint[10];

        public uint[] GroupA = new uint[10];
        public uint[] GroupB = new uint[10];
        public uint[] GroupC = new uint[10];
        public uint[] GroupD = new uint[10];

        public uint[] GroupOnLine = new uint[10];
        public uint[] Status = new uint[10];
        public uint[] digitalInputConf = new uint[6];
        public uint[] digitalOutputConf = new uint[6];

        private ulong inputMode;
        private byte block;
        public byte BitsInput;
        public byte BitsOutput;
        private byte CloudStatus;

        /// <summary>
        /// Accepts exactly 256 bytes and nothing else. GroupZ, A, B, C and D sit at 0, 40, 80, 120
        /// and 160, input configuration at 200, output configuration at 224 and the mode at 248,
        /// each in BitConverter's machine byte order. GetBytes writes the same layout, so the two
        /// round-trip.
        /// </summary>
        public void SetGroups(byte[] buffer)
        {
            if (buffer.Length != 256)
                return;

            for (int i = 0; i < 10; i++)
            {
                this.GroupZ[i] = BitConverter.ToUInt32(buffer, (i + 0) * 4);
                this.GroupA[i] = BitConverter.ToUInt32(buffer, (i + 10) * 4);
                this.GroupB[i] = BitConverter.ToUInt32(buffer, (i + 20) * 4);
                this.GroupC[i] = BitConverter.ToUInt32(buffer, (i + 30) * 4);
                this.GroupD[i] = BitConverter.ToUInt32(buffer, (i + 40) * 4);
            }


            for (int i = 0; i < 6; i++)
            {
                this.digitalInputConf[i] = BitConverter.ToUInt32(buffer, 200 + i * 4);
                this.digitalOutputConf[i] = BitConverter.ToUInt32(buffer, 224 + i * 4);
            }
            this.inputMode = BitConverter.ToUInt64(buffer, 248);

        }

        /// <summary>
        /// Accepts exactly 44 bytes: ten words, then block, input bits, output bits and cloud
        /// status at 40 to 43.
        /// </summary>
        public void SetStatus(byte[] buffer)
        {
            if (buffer.Length != 44)
                return;

            for (int i = 0; i < 10; i++)
            {
                // The online list keeps only the low 24 bits of each word, while Status keeps all
                // 32; for example, 0x81123456 gives 0x00123456 and 0x81123456.
                this.GroupOnLine[i] = BitConverter.ToUInt32(buffer, (i + 0) * 4) & 0x00FFFFFF;
                this.Status[i] = BitConverter.ToUInt32(buffer, (i + 0) * 4);
            }

            this.block = buffer[40];
            this.BitsInput = buffer[41];
            this.BitsOutput = buffer[42];
            this.CloudStatus = buffer[43];
        }

        /// <summary>
        /// Writes each word's four bytes at the offsets SetGroups reads. The configuration loop
        /// reads six entries from each array, so an array shorter than six, set through a setter,
        /// makes this throw.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] buffer = new byte[256];
            for (int i = 0; i < 10; i++)
            {
                byte[] groupz = BitConverter.GetBytes(this.GroupZ[i]);
                byte[] groupa = BitConverter.GetBytes(this.GroupA[i]);
                byte[] groupb = BitConverter.GetBytes(this.GroupB[i]);
                byte[] groupc = BitConverter.GetBytes(this.GroupC[i]);
                byte[] groupd = BitConverter.GetBytes(this.GroupD[i]);

                for (int j = 0; j < 4; j++)
                {
                    buffer[(i + 0) * 4 + j] = groupz[j];
                    buffer[(i + 10) * 4 + j] = groupa[j];
                    buffer[(i + 20) * 4 + j] = groupb[j];
                    buffer[(i + 30) * 4 + j] = groupc[j];
                    buffer[(i + 40) * 4 + j] = groupd[j];
                }
            }

            for (int i = 0; i < 6; i++)
            {
                byte[] _digitalInputConf = BitConverter.GetBytes(this.digitalInputConf[i]);
                byte[] _digitalOutputConf = BitConverter.GetBytes(this.digitalOutputConf[i]);
                for (int j = 0; j < 4; j++)
                {
                    buffer[200 + i * 4 + j] = _digitalInputConf[j];
                    buffer[224 + i * 4 + j] = _digitalOutputConf[j];
                }
            }

            byte[] _mode = BitConverter.GetBytes(inputMode);
            for (int j = 0; j < 8; j++)
                buffer[248 + j] = _mode[j];

            return buffer;
        }

        /// <summary>
        /// Stores the caller's array itself, so later changes the caller makes to it show up here
        /// and in GetBytes.
        /// </summary>
        public void SetDigitalInputConf(uint[] conf)
        {
            this.digitalInputConf = conf;
        }
        public uint[] GetDigitalInputConf()
        {
            return this.digitalInputConf;
        }
        public void SetDigitalOutputConf(uint[] conf)
        {
            this.digitalOutputConf = conf;
        }
        public uint[] GetDigitalOutputConf()
        {
            return this.digitalOutputConf;
        }
        public void SetMode(ulong mode)
        {
            this.inputMode = mode;
        }

        public ulong GetMode()
        {
            return this.inputMode;
        }

        /// <summary>
        /// Cloud status bit 0 means connected and bit 1 means installed; both come from the last
        /// SetStatus.
        /// </summary>
        public bool CloudConnected()
        {
            return (this.CloudStatus & 0x01) == 0x01;
        }

        public bool CloudInstalled()
        {
            return (this.CloudStatus & 0x02) == 0x02;
        }

        public bool Blocked()
        {
            return this.block > 0;
        }

        /// <summary>
        /// Compares against the masked 24-bit values, so an id with any of its top eight bits set
        /// never matches. All slots hold 0 before SetStatus runs, so an id of 0 matches until then.
        /// </summary>
        public bool IsOnLine(uint serial_id)
        {
            for (int i = 0; i < 10; i++)
                if (this.GroupOnLine[i] == serial_id)
                    return true;

            return false;
        }

        /// <summary>
        /// Matches on the full 32-bit value, unlike IsOnLine.
        /// </summary>
        public bool inGroupZ(uint serial_id)
        {
            for (int i = 0; i < 10; i++)
                if (this.GroupZ[i] == serial_id)
                    return true;

            return false;
        }
    }

    public class WifiScanRecord
    {
        public short index;
        public string bssid;
        public string ssid;
        public ushort channel;
        public short rssi;
        public ushort authmode;
        public ushort pairwise_cipher;
        public ushort group_cipher;
        public ushort ant;
        public ushort flags;
        public string country;

        public WifiScanRecord()
        {

        }

        /// <summary>
        /// Parses an entry of at least 48 bytes: signed index at 0, BSSID at 1 to 6, 32-byte SSID
        /// at 7, channel at 39, signed RSSI at 40, single-byte fields at 41 to 45 and a
        /// two-character country at 46. NUL padding is trimmed from SSID and country, and a byte of
        /// 0xC4 at 40 gives an RSSI of -60.
        /// </summary>
        public WifiScanRecord(byte[] record)
        {
            this.index = (sbyte)record[0];
            // The BSSID becomes lowercase hex pairs joined by colons, such as aa:0b:12:34:56:78.
            this.bssid = Utils.toString(record.Skip(1).Take(6).ToArray(), ":", true);
            this.ssid = Encoding.ASCII.GetString(record, 7, 32).TrimEnd('\0');
            this.channel = record[39];
            this.rssi = (sbyte)record[40];
            this.authmode = record[41];
            this.pairwise_cipher = record[42];
            this.group_cipher = record[43];
            this.ant = record[44];
            this.flags = record[45];
            this.country = Encoding.ASCII.GetString(record, 46, 2).TrimEnd('\0');
        }

        public void print()
        {
            Console.WriteLine("Index: {0:D}", this.index);
            Console.WriteLine("BSSID: " + this.bssid);
            Console.WriteLine("SSID: " + this.ssid);
            Console.WriteLine("Channel: {0:D}", this.channel);
            Console.WriteLine("RSSI: {0:D}", this.rssi);
        }

        /// <summary>
        /// Returns just the SSID, so a record shows as its network name wherever it is converted to
        /// text.
        /// </summary>
        public override string ToString()
        {
            return this.ssid;
        }
    }

    /// <summary>
    /// One device at an IP address. Its Setup and Groups start empty and are filled later through
    /// their own methods, while both custom-server settings stay null until set.
    /// </summary>
    public class AC_device
    {
        public System.Net.IPAddress address;
        private string serial;
        private string version;
        private string authkey;
        private bool encrypted;
        private Setup setup;
        private MqttCustomServerSettings mqtt_custom_server;
        private HttpCustomServerSettings http_custom_server;
        public Groups groups;
        public WifiScanRecord wifiCurrent;
        public List<WifiScanRecord> wifiList = new List<WifiScanRecord>();
        public const int FLASH = 0;
        public const int SPIFFS = 100;
        public const int AUTH = 200;
        public const int REMOTE_PORT = 3232;
        public ushort fw_update_progress;

        /// <summary>
        /// Takes the serial from the first six ASCII bytes and the version from the next 32, with
        /// NUL padding trimmed from the version only. A shorter buffer yields shorter strings
        /// rather than an exception, because Take and Skip stop at the end.
        /// </summary>
        public AC_device(System.Net.IPAddress _address, byte[] buffer, bool _encrypted = false)
        {
            this.address = _address;
            this.authkey = "";

            this.serial = new string(Encoding.ASCII.GetChars(buffer.Take(6).ToArray()));
            this.version = new string(Encoding.ASCII.GetChars(buffer.Skip(6).Take(32).ToArray())).TrimEnd('\0');
            this.encrypted = _encrypted;

            this.setup = new Setup();
            this.groups = new Groups();
        }

        public override string ToString()
        {
            StringBuilder output = new StringBuilder("");
            output.AppendLine("address: " + this.address.ToString());
            output.Append(this.serial);

            return output.ToString();
        }

        public string IPAddress()
        {
            return this.address.ToString();
        }

        public string Serial()
        {
            return this.serial;
        }

        public string Version()
        {
            return this.version;
        }

        public PelleRio.Setup Setup()
        {
            return this.setup;
        }

        public PelleRio.MqttCustomServerSettings MqttCustomServer()
        {
            return this.mqtt_custom_server;
        }

        public PelleRio.HttpCustomServerSettings HttpCustomServer()
        {
            return this.http_custom_server;
        }

        public void SetCustomServer(PelleRio.MqttCustomServerSettings cs)
        {
            this.mqtt_custom_server = cs;
        }

        public void SetCustomServer(PelleRio.HttpCustomServerSettings cs)
        {
            this.http_custom_server = cs;
        }

        /// <summary>
        /// Clears both custom-server settings at once.
        /// </summary>
        public void SetCustomServer()
        {
            this.mqtt_custom_server = null;
            this.http_custom_server = null;
        }

        /// <summary>
        /// Parses the buffer as ASCII JSON; any exception is swallowed and leaves the previous
        /// setting in place.
        /// </summary>
        public void SetMqttCustomServer(byte[] buffer)
        {
            try
            {
                this.mqtt_custom_server = JsonConvert.DeserializeObject<MqttCustomServerSettings>(new string(Encoding.ASCII.GetChars(buffer)));
            }
            catch (Exception) { }
        }
        public void SetHttpCustomServer(byte[] buffer)
        {
            try
            {
                this.http_custom_server = JsonConvert.DeserializeObject<HttpCustomServerSettings>(new string(Encoding.ASCII.GetChars(buffer)));
            }
            catch (Exception) { }
        }

        private string encrypt(string key)
        {
            return key;
        }

        /// <summary>
        /// A key counts only at exactly six characters, so the empty key set by the constructor and
        /// by ResetPassword does not.
        /// </summary>
        public bool HasValidPassword()
        {
            return this.authkey.Length == 6;
        }

        public void ResetPassword()
        {
            this.authkey = "";
        }

        /// <summary>
        /// A key of any other length is refused, and the stored key stays unchanged.
        /// </summary>
        public bool SetPassword(string _authkey)
        {
            if (_authkey.Length != 6)
                return false;

            this.authkey = _authkey;

            return true;
        }

        public string Authkey()
        {
            return this.authkey;
        }
    }
}
