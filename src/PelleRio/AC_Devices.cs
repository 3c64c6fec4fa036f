/*
 * Finds boards on the local network by UDP broadcast and sends them short command datagrams on one
 * shared UdpClient. Each packet is a two-byte ASCII code, six bytes of auth key and an optional
 * payload, and each reply is recognised by its first two bytes. ScanDevices fills deviceList, and
 * the other public methods take an index into that list. Most of them return false or throw when
 * the stored password is not valid, and they show a warning box when a command fails. Reading or
 * writing the custom server starts a local HTTP server on port 40001 and sends its URL to the
 * board. Update and Upload run a firmware handshake over UDP, answer an MD5 challenge, then stream
 * the image over a TCP connection that the board opens back to this host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Cryptography;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PelleRio
{
	public class AC_Devices
	{
		/// <summary>
		/// Destination port for every command and scan datagram, and the port the constructor tries
		/// to bind locally.
		/// </summary>
		private const int UDPPort = 1234;

		/// <summary>
		/// Set by ScanDevices: the list of broadcast targets when the address is
		/// "&lt;broadcast&gt;", otherwise null, which means a single unicast send to the given
		/// string.
		/// </summary>
		List<IPAddress> addresses;

		/// <summary>
		/// Each code becomes bytes 0-1 of an outgoing packet. STS_SCAN_REC below has the same two
		/// bytes as CMD_SCAN.
		/// </summary>
		byte[] CMD_SCAN = System.Text.Encoding.ASCII.GetBytes("SC");
		byte[] CMD_READ_SETUP = System.Text.Encoding.ASCII.GetBytes("RD");
		byte[] CMD_WRITE_SETUP = System.Text.Encoding.ASCII.GetBytes("WR");
		byte[] CMD_ERASE_SETUP = System.Text.Encoding.ASCII.GetBytes("RS");
		byte[] CMD_RESET_CREDENTIALS = System.Text.Encoding.ASCII.GetBytes("EM");
		byte[] CMD_REBOOT = System.Text.Encoding.ASCII.GetBytes("BO");
		byte[] CMD_UPDATE = System.Text.Encoding.ASCII.GetBytes("UP");
		byte[] CMD_UPDATE_BRIDGE = System.Text.Encoding.ASCII.GetBytes("UB");
		byte[] CMD_WIFI_SCAN = System.Text.Encoding.ASCII.GetBytes("WS");
		byte[] CMD_DOWNLOAD_OP = System.Text.Encoding.ASCII.GetBytes("DC");
		/// <summary>
		/// DCO_ codes are not packet commands: they go into the first bytes of the 260-byte payload
		/// carried by CMD_DOWNLOAD_OP.
		/// </summary>
		byte[] DCO_CONFIG_M2M = System.Text.Encoding.ASCII.GetBytes("C2");
		
		byte[] DCO_ERASE_M2M = System.Text.Encoding.ASCII.GetBytes("E2");
		byte[] DCO_READ_M2M = System.Text.Encoding.ASCII.GetBytes("R2");

		byte[] GTW_READ_VER = System.Text.Encoding.ASCII.GetBytes("FG");
		byte[] GTW_READ_GROUPS = System.Text.Encoding.ASCII.GetBytes("RG");
		byte[] GTW_WRITE_GROUPS = System.Text.Encoding.ASCII.GetBytes("WG");

		/// <summary>
		/// Reply codes, matched by isReply against the first two bytes of a received datagram.
		/// </summary>
		byte[] STS_ID = System.Text.Encoding.ASCII.GetBytes("ID");
		byte[] STS_SETUP = System.Text.Encoding.ASCII.GetBytes("ST");
		byte[] STS_OK = System.Text.Encoding.ASCII.GetBytes("OK");
		byte[] STS_ERROR = System.Text.Encoding.ASCII.GetBytes("ER");
		byte[] STS_AUTH_FAIL = System.Text.Encoding.ASCII.GetBytes("AF");
		byte[] STS_SCAN_REC = System.Text.Encoding.ASCII.GetBytes("SC");
		byte[] STS_SCAN_END = System.Text.Encoding.ASCII.GetBytes("SE");
		byte[] STS_BUSY = System.Text.Encoding.ASCII.GetBytes("BU");
		byte[] STS_GR_FWVER = System.Text.Encoding.ASCII.GetBytes("GF");
		byte[] STS_GROUPS = System.Text.Encoding.ASCII.GetBytes("GR");

		byte[] CMD_BLOCK = System.Text.Encoding.ASCII.GetBytes("BL");
		byte[] CMD_UNBLOCK = System.Text.Encoding.ASCII.GetBytes("LB");
		byte[] CMD_UPDATE_STATUS = System.Text.Encoding.ASCII.GetBytes("US");
		byte[] STS_STATUS_UPDATE = System.Text.Encoding.ASCII.GetBytes("SU");

		/// <summary>
		/// Rebuilt by each ScanDevices call and sorted by serial, so an index held by a caller
		/// stays valid only until the next scan.
		/// </summary>
		public List<AC_device> deviceList = new List<AC_device>();
		/// <summary>
		/// WifiScan casts the value to a byte, so Current goes on the wire as 255.
		/// </summary>
		public enum ScanType : short { Current = -1, Normal = 0, IncludeHidden = 1 };

		/// <summary>
		/// Scans and commands share this client, and Receive takes whatever datagram arrives next,
		/// so commands must be issued one after another for replies to match.
		/// </summary>
		UdpClient udpClient = new UdpClient();

		public AC_Devices()
		{
			// If the bind throws, the error is ignored and the client stays unbound; the first
			// Send then gives it an ephemeral local port.
			try
			{
				IPEndPoint iep = new IPEndPoint(IPAddress.Broadcast, UDPPort);
				udpClient.Client.Bind(iep);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Builds the packet as command in bytes 0-1, the first six ASCII bytes of authkey in bytes
		/// 2-7, then data. An authkey shorter than six characters makes Array.Copy throw here,
		/// outside the try. For example, "RD" with "abc123" gives an 8-byte packet.
		/// </summary>
		private void Send(IPAddress address, string authkey, byte[] command, byte[] data = null)
		{
			byte[] buffer;

			if (data == null)
			{
				buffer = new byte[8];

				Array.Copy(command, buffer, 2);
				Array.Copy(System.Text.Encoding.ASCII.GetBytes(authkey), 0, buffer, 2, 6);
			}
			else
			{
				buffer = new byte[8 + data.Length];

				Array.Copy(command, buffer, 2);
				Array.Copy(System.Text.Encoding.ASCII.GetBytes(authkey), 0, buffer, 2, 6);
				Array.Copy(data, 0, buffer, 8, data.Length);
			}

			try
			{
				// Drains one datagram already queued so it is not read as the reply to this
				// command. Only a single pending datagram is removed.
				if (udpClient.Available > 0)
				{
					Receive(address,1000);
				}

				// A failed send is dropped, so the caller sees it only as a receive timeout.
				udpClient.Send(buffer, buffer.Length, address.ToString(), UDPPort);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Waits in one-second slices. The loop runs while to_ms is still at least zero before
		/// subtracting, so tout 1000 gives two attempts, the default, 250 gives one, and 20000
		/// gives 21. It returns null when every attempt times out. Receive overwrites ip, so
		/// datagrams from any sender are accepted, not only from address.
		/// </summary>
		private byte[] Receive(IPAddress address, int tout = 1000)
		{
			IPEndPoint ip = new IPEndPoint(address, 0);

			int to_ms = tout;

			byte[] buffer = null;

			while (to_ms >= 0)
			{
				try
				{
					to_ms -= 1000;
					udpClient.Client.ReceiveTimeout = 1000;
					buffer = udpClient.Receive(ref ip);
					break;
				}
				catch (Exception) { continue; }
			}

			return buffer;
		}

		/// <summary>
		/// Compares only the first two bytes; a null or shorter buffer never counts as a reply.
		/// </summary>
		private bool isReply(byte[] buf1, byte[] buf2)
		{
			if (buf1 == null || buf2 == null)
			{
				return false;
			}

			if (buf1.Length < 2 || buf2.Length < 2)
			{
				return false;
			}

			return (buf1[0] == buf2[0] && buf1[1] == buf2[1]);
		}

		private List<IPAddress> GetBroadcastAddresses()
		{
			List<IPAddress> broadcastList = new List<IPAddress>();

			NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();

			foreach (NetworkInterface ni in nis)
			{
				if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
				{
					IPInterfaceProperties ip_prop = ni.GetIPProperties();

					foreach (UnicastIPAddressInformation addr in ip_prop.UnicastAddresses)
					{
						if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							Int32 ipAddress = BitConverter.ToInt32(addr.Address.GetAddressBytes(), 0);
							Int32 ipMaskV4 = BitConverter.ToInt32(addr.IPv4Mask.GetAddressBytes(), 0);
							IPAddress broadCastIpAddress = new IPAddress(BitConverter.GetBytes(ipAddress | ~ipMaskV4));
							broadcastList.Add(broadCastIpAddress);
						}
					}
				}
			}

			// The limited broadcast is always added, so the list is never empty.
			broadcastList.Add(IPAddress.Parse("255.255.255.255"));

			return broadcastList;
		}

		private IPAddress getLocalAddr(IPAddress remoteAddr)
		{
			try
			{
				int subnetMask = BitConverter.ToInt32(new byte[] { 255, 255, 255, 0 }, 0);

				Int32 network = BitConverter.ToInt32(remoteAddr.GetAddressBytes(), 0);
				Int32 broadcast = network | ~subnetMask;

				NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();

				foreach (NetworkInterface ni in nis)
				{
					if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
					{
						if (ni.OperationalStatus == OperationalStatus.Up)
						{
							IPInterfaceProperties ip_prop = ni.GetIPProperties();

							foreach (UnicastIPAddressInformation addr in ip_prop.UnicastAddresses)
							{
								if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
								{
									Int32 ipAddress = BitConverter.ToInt32(addr.Address.GetAddressBytes(), 0);
									if (broadcast == (ipAddress | ~subnetMask))
									{
										return addr.Address;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception) {}

			return null;
		}

		/// <summary>
		/// Runs loop rounds, each sending the 8-byte scan packet (six zero bytes where the key
		/// would be) and then listening until timeout ms after the round began. New STS_ID senders
		/// are added with the reply bytes after the code, and the count is reported to worker,
		/// which must be non-null.
		/// </summary>
		public List<AC_device> ScanDevices(string address, long timeout, int loop, BackgroundWorker worker)
		{
			deviceList.Clear();

			byte[] buffer = new byte[8];

			Array.Copy(CMD_SCAN, buffer, 2);

			// Cleared so a unicast scan does not reuse the broadcast list from an earlier call.
			addresses = null;

			if (address == "<broadcast>")
			{
				addresses = GetBroadcastAddresses();
			}

			for (int l = 0; l < loop; l++)
			{
				if (worker.CancellationPending)
				{
					break;
				}

				Stopwatch stopWatch = new Stopwatch();

				stopWatch.Start();

				if (addresses != null)
				{
					// send broadcast packet addresses
					foreach (IPAddress addr in addresses)
					{
						try
						{
							udpClient.Send(buffer, buffer.Length, addr.ToString(), UDPPort);
						}
						catch (Exception) { }
					}
				}
				else
				{
					try
					{
						udpClient.Send(buffer, buffer.Length, address, UDPPort);
					}
					catch (Exception)
					{
					}
				}

				IPEndPoint ep = new IPEndPoint(0, 0);

				// Time spent sending counts against the round, so if the sends took longer than
				// timeout the round does not listen at all.
				long to_ms = timeout - stopWatch.ElapsedMilliseconds;

				while (to_ms > 0)
				{
					if (worker.CancellationPending)
					{
						break;
					}

					// Listening in slices of at most 100 ms lets CancellationPending be checked
					// about ten times a second.
					if (to_ms > 100)
					{
						to_ms = 100;
					}

					udpClient.Client.ReceiveTimeout = (int)to_ms;

					try
					{
						// A slice that times out throws, and the catch below ignores it; to_ms is
						// then recomputed from the stopwatch.
						byte[] received_buffer = udpClient.Receive(ref ep);

						// InList filters out repeats, which come from later rounds and from
						// several broadcast addresses reaching the same board.
						if (isReply(received_buffer, STS_ID) && !InList(ep.Address))
						{
							if (!(ep.Address.GetAddressBytes().All(b => b == 0)))	// Ignore 0.0.0.0 (this happens on Linux)
							{
								deviceList.Add(new AC_device(ep.Address,
									received_buffer.Skip(2).Take(received_buffer.Length - 2).ToArray(), false));

								worker.ReportProgress(deviceList.Count);
							}
						}
					}
					catch (Exception) { }

					to_ms = timeout - stopWatch.ElapsedMilliseconds;
				}

				stopWatch.Stop();
			}

			// sort device btns (by Serial ID)
			deviceList.Sort((p, q) => p.Serial().CompareTo(q.Serial()));

			return deviceList;
		}

		/// <summary>
		/// Matches by string form of the address, a linear pass over deviceList.
		/// </summary>
		private bool InList(IPAddress ipaddress)
		{
			foreach (AC_device d in deviceList)
			{
				if (d.address.ToString() == ipaddress.ToString())
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Maps the reply to a warning text: null means timeout, and any unrecognised code gives
		/// "Invalid command!". An AF reply also clears the stored password, so later commands on
		/// that device return false early until a key is accepted again.
		/// </summary>
		private void CommandFailure(byte[] recvBuffer, int index)
		{
			string sMessage = "Invalid command!";

			if (recvBuffer == null)
			{
				sMessage = "Connection timeout, board is not responding!";
			}
			else if (isReply(recvBuffer, STS_AUTH_FAIL))
			{
				deviceList[index].ResetPassword();

				sMessage = "Invalid authorization key!";
			}
			else if (isReply(recvBuffer, STS_ERROR))
			{
				sMessage = "Command failed!";
			}
			else if (isReply(recvBuffer, STS_BUSY))
			{
				sMessage = "Command failed, unit is busy!";
			}

			MessageBox.Show(sMessage, "PelleRio Board Configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		/// <summary>
		/// Probes a candidate key with the read-setup command. The key and the returned setup are
		/// not stored here. Only the upper bound of index is checked; a negative index throws.
		/// </summary>
		public bool ValidatePassword(int index, string authkey)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			Send(deviceList[index].address, authkey, CMD_READ_SETUP, null);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_SETUP))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		/// <summary>
		/// Sets the pattern the command methods share: check the index bound and HasValidPassword,
		/// returning false without network traffic; send with the stored key; wait with the default
		/// two one-second attempts; then match the expected code or call CommandFailure.
		/// </summary>
		public bool ReadSetup(int index)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_READ_SETUP);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_SETUP))
			{
				// The setup payload is everything after the two-byte status code.
				deviceList[index].Setup().Set(recv_buffer.Skip(2).Take(recv_buffer.Length - 2).ToArray());
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		public bool EraseSetup(int index)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_ERASE_SETUP);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_OK))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		public bool ResetCredentials(int index)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_RESET_CREDENTIALS);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_OK))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		public bool Reboot(int index)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_REBOOT);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_OK))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		public bool WriteSetup(int index, Setup setup)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			// The setup bytes follow the 8-byte header directly.
			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_WRITE_SETUP, setup.getBuffer());

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_OK))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		public bool EraseCustomServer(int index)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			// Payload is 260 zeroed bytes: the DCO code at offset 0, then bytes 2-3 zero, then a
			// 256-byte URL field at offset 4, which stays empty for erase.
			int bufflen = 4 + 256;
			byte[] buffer = new byte[bufflen];

			Array.Clear(buffer, 0, bufflen);
			Array.Copy(DCO_ERASE_M2M, 0, buffer, 0, DCO_ERASE_M2M.Length);

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_DOWNLOAD_OP, buffer);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_OK))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		/// <summary>
		/// Starts a CustomServer with no settings before sending, so the board can reach it when
		/// told the URL. After an OK it reads whatever settings the board delivered to that server.
		/// http_ver selects the HTTP or MQTT variant.
		/// </summary>
		public bool ReadCustomServer(int index, bool http_ver = false)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			int port = 40001;

			IPAddress remoteAddress = deviceList[index].address;
			// With no /24 match, the address comes from FormInput.ip_address. That static value
			// persists across calls, so the dialog appears only until an address has been entered
			// once.
			IPAddress address = getLocalAddr(remoteAddress);

			if (address == null)
			{
				// show dialog to get local address, unless one was entered earlier
				if (FormInput.ip_address == null)
				{
					var frmInput = new FormInput();

					frmInput.StartPosition = FormStartPosition.CenterParent;
					frmInput.ShowDialog();
				}

				address = FormInput.ip_address;
			}

			if (address == null)
			{
				throw new InvalidOperationException("Invalid Ip Address");
			}

			CustomServer customServer = new CustomServer(port, null, null);

			string urladdr = "http://" + address.ToString() + ":" + port.ToString() + "/";

			int bufflen = 4 + 256;
			byte[] buffer = new byte[bufflen];

			Array.Clear(buffer, 0, bufflen);
			Array.Copy(DCO_READ_M2M, 0, buffer, 0, DCO_READ_M2M.Length);
			Array.Copy(System.Text.Encoding.ASCII.GetBytes(urladdr), 0, buffer, 4, urladdr.Length);

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_DOWNLOAD_OP, buffer);

			// 20000 ms gives 21 one-second receive attempts.
			byte[] recv_buffer = Receive(deviceList[index].address, 20000);

			// The server is stopped before the reply is checked, so the settings read below are
			// whatever arrived during the wait.
			customServer.Stop();

			if (isReply(recv_buffer, STS_OK))
			{
				if (http_ver)
				{
					// The request payload that was sent, not the reply, is handed to the device. A
					// null settings object falls back to the no-argument SetCustomServer.
					deviceList[index].SetHttpCustomServer(buffer);

					HttpCustomServerSettings http_settings;

					http_settings = customServer.GetHttpSettings();

					if (http_settings == null)
					{
						deviceList[index].SetCustomServer();
					}
					else
					{ 
						deviceList[index].SetCustomServer(http_settings);
					}
				}
				else
				{
					deviceList[index].SetMqttCustomServer(buffer);

					MqttCustomServerSettings mqtt_settings;

					mqtt_settings = customServer.GetMqttSettings();

					if (mqtt_settings == null)
					{
						deviceList[index].SetCustomServer();
					}
					else
					{
						deviceList[index].SetCustomServer(mqtt_settings);
					}
				}

				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		/// <summary>
		/// Same flow as ReadCustomServer, but the local server is built with the given settings and
		/// the payload carries DCO_CONFIG_M2M. 10000 ms gives 11 receive attempts.
		/// </summary>
		public bool WriteCustomServer(int index, MqttCustomServerSettings mqttCustomServer, HttpCustomServerSettings httpCustomServer)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			int port = 40001;

			IPAddress remoteAddress = deviceList[index].address;
			IPAddress address = getLocalAddr(remoteAddress);

			if (address == null)
			{
				if (address == null && FormInput.ip_address == null)
				{
					// show dialog to get local address
					var frmInput = new FormInput();

					frmInput.StartPosition = FormStartPosition.CenterParent;
					frmInput.ShowDialog();
				}

				address = FormInput.ip_address;
			}

			if (address == null)
			{
				throw new InvalidOperationException("Invalid Ip Address");
			}

			CustomServer customServer = new CustomServer(port, mqttCustomServer, httpCustomServer);

			string urladdr = "http://" + address.ToString() + ":" + port.ToString() + "/";

			int bufflen = 4 + 256;
			byte[] buffer = new byte[bufflen];

			Array.Clear(buffer, 0, bufflen);
			Array.Copy(DCO_CONFIG_M2M, 0, buffer, 0, DCO_CONFIG_M2M.Length);
			Array.Copy(System.Text.Encoding.ASCII.GetBytes(urladdr), 0, buffer, 4, urladdr.Length);

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_DOWNLOAD_OP, buffer);

			byte[] recv_buffer = Receive(deviceList[index].address, 10000);

			customServer.Stop();

			if (isReply(recv_buffer, STS_OK))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		public bool ReadGroups(int index)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			Send(deviceList[index].address, deviceList[index].Authkey(), GTW_READ_GROUPS, null);

			byte[] recv_buffer = Receive(deviceList[index].address);

			// Requires exactly 264 bytes: an 8-byte header is skipped, leaving 256 group bytes.
			if (isReply(recv_buffer, STS_GROUPS) && recv_buffer.Length == 264)
			{
				deviceList[index].groups.SetGroups(recv_buffer.Skip(8).Take(recv_buffer.Length - 8).ToArray());
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		public bool WriteGroups(int index, byte[] groups)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			Send(deviceList[index].address, deviceList[index].Authkey(), GTW_WRITE_GROUPS, groups);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_OK))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		/// <summary>
		/// Meant for polling: a 250 ms timeout still means one one-second attempt. The reply must
		/// be 52 bytes, giving 44 status bytes after the 8-byte header. On failure it returns false
		/// with no message box and leaves the password untouched.
		/// </summary>
		public bool UpdateStatus(int index)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_UPDATE_STATUS, null);

			byte[] recv_buffer = Receive(deviceList[index].address, 250);

			if (isReply(recv_buffer, STS_STATUS_UPDATE) && recv_buffer.Length == 52)
			{
				deviceList[index].groups.SetStatus(recv_buffer.Skip(8).Take(recv_buffer.Length - 8).ToArray());
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns a two-element array that holds nulls when the index, the password or the reply
		/// is not good. serial_id must give at least six ASCII bytes, or the copy throws.
		/// </summary>
		public string[] ReadGroupVer(int index, string serial_id)
		{
			string[] buffer = new string[2];

			if (index >= deviceList.Count())
			{
				return buffer;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return buffer;
			}

			int bufflen = 6;
			byte[] data = new byte[bufflen];

			Array.Clear(data, 0, bufflen);
			Array.Copy(System.Text.Encoding.ASCII.GetBytes(serial_id), 0, data, 0, 6);

			Send(deviceList[index].address, deviceList[index].Authkey(), GTW_READ_VER, data);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_GR_FWVER) && recv_buffer.Length > 8)
			{
				// The version text runs from byte 8 up to the last four bytes, which hold a 32-bit
				// type value in machine byte order.
				buffer[0] = System.Text.Encoding.ASCII.GetString(recv_buffer.Skip(8).Take(recv_buffer.Length - 4 - 8).ToArray());

				Int32 type = BitConverter.ToInt32(recv_buffer, recv_buffer.Length - 4);

				byte[] versionNumber = new byte[3];

				// For example, type 533 gives 533/256 = 2, so 'A'+1 = 'B', and 533%256 = 21, so
				// digits '2' and '1', producing "B21".
				versionNumber[0] = (byte)('A' + ((type / (16 * 16)) - 1));
				versionNumber[1] = (byte)('0' + ((type % 256) / 10));
				versionNumber[2] = (byte)('0' + ((type % 256) % 10));
				buffer[1] = System.Text.Encoding.ASCII.GetString(versionNumber);

				return buffer;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return buffer;
		}

		public bool Block(int index)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_BLOCK, null);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_OK))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		public bool Unblock(int index)
		{
			if (index >= deviceList.Count())
			{
				return false;
			}

			if (!deviceList[index].HasValidPassword())
			{
				return false;
			}

			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_UNBLOCK, null);

			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_OK))
			{
				return true;
			}
			else
			{
				CommandFailure(recv_buffer, index);
			}

			return false;
		}

		/// <summary>
		/// Unlike the bool methods, failures throw InvalidOperationException. With br_serial_id
		/// set, it sends a 12-byte payload of the first six ASCII bytes each of br_serial_id and
		/// br_authkey. After an OK, Upload streams the image, and then a reboot command goes out
		/// without waiting for its reply.
		/// </summary>
		public void Update(int index, int port, Stream filestream, long filelength, BackgroundWorker worker, string br_serial_id = "", string br_authkey = "")
		{
			if (index >= deviceList.Count())
			{
				throw new InvalidOperationException("Device index out of bounds!");
			}

			if (!deviceList[index].HasValidPassword())
			{
				throw new InvalidOperationException("Device not authorized!");
			}

			// Send update command
			if (br_serial_id.Length > 0)
			{
				int bufflen = 6 + 6;
				byte[] data = new byte[bufflen];

				Array.Copy(System.Text.Encoding.ASCII.GetBytes(br_serial_id), 0, data, 0, 6);
				Array.Copy(System.Text.Encoding.ASCII.GetBytes(br_authkey), 0, data, 6, 6);

				Send(deviceList[index].address, deviceList[index].Authkey(), CMD_UPDATE_BRIDGE, data);
			}
			else
			{
				Send(deviceList[index].address, deviceList[index].Authkey(), CMD_UPDATE, null);
			}

			// Wait response
			byte[] recv_buffer = Receive(deviceList[index].address);

			if (isReply(recv_buffer, STS_OK))
			{
				Upload(deviceList[index].address, deviceList[index].Authkey(), port, filestream, filelength, worker);

				// Reboot board now
				Thread.Sleep(1000);
				Send(deviceList[index].address, deviceList[index].Authkey(), CMD_REBOOT, null);
			}
			else if (isReply(recv_buffer, STS_AUTH_FAIL))
			{
				// In the bridge case the board's stored password is left as it is.
				if (br_serial_id.Length == 0)
				{
					deviceList[index].ResetPassword();
				}

				throw new InvalidOperationException("Invalid authorization key!");
			}
			else if (isReply(recv_buffer, STS_BUSY))
			{
				throw new InvalidOperationException("Firmware update command failed!");
			}
			else if (isReply(recv_buffer, STS_ERROR))
			{
				throw new InvalidOperationException("Firmware update command failed!");
			}
			else
			{
				throw new InvalidOperationException("Unexpected reply!");
			}
		}

		/// <summary>
		/// Copies from the stream's current position to its end.
		/// </summary>
		public static byte[] ReadFully(Stream input)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				input.CopyTo(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Sends the image in 1024-byte steps. Each packet holds the 8-byte header, then the six
		/// characters of serial cast to bytes, the data area and four trailing bytes that are never
		/// written. For example, filelength 2500 takes three sends carrying 1024, 1024 and 452 new
		/// bytes. Sending stops at the first reply that is not OK. filelength 0 sends nothing and
		/// ends with "Unexpected reply!". filelength must not exceed the stream's length.
		/// </summary>
		public void UpdateBridge(int index, string serial, UInt64 filelength, Stream filestream)
		{
			if (index >= deviceList.Count())
			{
				throw new InvalidOperationException("Device index out of bounds!");
			}

			if (!deviceList[index].HasValidPassword())
			{
				throw new InvalidOperationException("Device not authorized!");
			}

			byte[] buff = new byte[6 + 1024 + 4];

			for (int i = 0; i < 6; i++)
			{
				buff[i] = ((byte)serial[i]);
			}

			byte[] data = ReadFully(filestream);

			UInt64 len = 0;
			byte[] recv_buffer = null;

			while (len < filelength)
			{
				for (int i = 0; i < 1024; i++)
				{
					if (len >= filelength)
					{
						break;
					}

					buff[6 + i] = data[len];

					++len;
				}

				Send(deviceList[index].address, deviceList[index].Authkey(), CMD_UPDATE_BRIDGE, buff);

				recv_buffer = Receive(deviceList[index].address);

				if (!isReply(recv_buffer, STS_OK))
				{
					break;
				}
			}

			if (isReply(recv_buffer, STS_OK))
			{
				return;
			}
			else if (isReply(recv_buffer, STS_AUTH_FAIL))
			{
				deviceList[index].ResetPassword();
				throw new InvalidOperationException("Invalid authorization key!");
			}
			else if (isReply(recv_buffer, STS_BUSY))
			{
				throw new InvalidOperationException("Firmware update command failed!");
			}
			else if (isReply(recv_buffer, STS_ERROR))
			{
				throw new InvalidOperationException("Firmware update command failed!");
			}
			else
			{
				throw new InvalidOperationException("Unexpected reply!");
			}
		}

		/// <summary>
		/// Sends scan type and per-channel timeout, then collects records until SE arrives, an
		/// error reply throws, or the overall deadline passes. At the deadline it returns normally
		/// with whatever was collected.
		/// </summary>
		public void WifiScan(int index, ScanType sc_type, uint ch_tout = 300)
		{
			if (index >= deviceList.Count())
			{
				throw new InvalidOperationException("Device index out of bounds!");
			}

			if (!deviceList[index].HasValidPassword())
			{
				throw new InvalidOperationException("Device not authorized!");
			}

			// according to the 'sc_type' we'll clear device list or not
			if (sc_type != ScanType.Current)
			{
				deviceList[index].wifiList.Clear();
			}
			
			byte[] args = new byte[2];

			// ScanType.Current (-1) is cast to byte and goes out as 255.
			args[0] = ((byte)sc_type);
			// Sent in units of 100 ms with truncation, so 350 becomes 3.
			args[1] = ((byte)(ch_tout / 100));

			// Send Scan command to board
			Send(deviceList[index].address, deviceList[index].Authkey(), CMD_WIFI_SCAN, args);

			// Prepare stopwatch we'll use to calculate timeout
			Stopwatch stopWatch = new Stopwatch();

			stopWatch.Start();

			// Calculate timeout value, according to the configured max per channel scan timeout
			long tout = (20000 + (ch_tout * 20));

			try
			{
				while (stopWatch.ElapsedMilliseconds < tout)
				{
					// Receive from board the scan reply
					byte[] recv_buffer = Receive(deviceList[index].address);

					if (isReply(recv_buffer, STS_SCAN_REC))
					{
						// store targeted by 'sc_type'
						WifiScanRecord scr = new WifiScanRecord(recv_buffer.Skip(8).ToArray());

						if (sc_type == ScanType.Current)
						{
							deviceList[index].wifiCurrent = scr;

							stopWatch.Stop();

							break;
						}
						else
						{
							deviceList[index].wifiList.Add(scr);
						}
					}
					else if (isReply(recv_buffer, STS_SCAN_END))
					{
						stopWatch.Stop();

						break;
					}
					else if (isReply(recv_buffer, STS_AUTH_FAIL))
					{
						deviceList[index].ResetPassword();
						throw new InvalidOperationException("Invalid authorization key!");
					}
					else if (isReply(recv_buffer, STS_ERROR))
					{
						throw new InvalidOperationException("Ethernet connected or WiFi disabled!");
					}
					else if (isReply(recv_buffer, STS_BUSY))
					{
						throw new InvalidOperationException("Unit busy!");
					}
					else if (recv_buffer == null)
					{
						// wait again for a reply
					}
					else
					{
						throw new InvalidOperationException("Unknown or unexpected reply!");
					}
				}
			}
			catch (Exception)
			{
				stopWatch.Stop();
				throw;
			}
		}

		/// <summary>
		/// Hashes the UTF-8 bytes of the string.
		/// </summary>
		private string md5_hash(string data)
		{
			return md5_hash(System.Text.Encoding.UTF8.GetBytes(data));
		}

		/// <summary>
		/// Returns 32 lowercase hex characters.
		/// </summary>
		private string md5_hash(byte[] data)
		{
			MD5 md5Hasher = new MD5CryptoServiceProvider();
			byte[] hashed = md5Hasher.ComputeHash(data);

			string s = "";
			for (int i = 0; i < hashed.Length; i++)
				s += hashed[i].ToString("x2");

			return s;
		}

		/// <summary>
		/// The announce line goes over UDP to AC_device.REMOTE_PORT, and the reply must contain
		/// AUTH. The response sent back is md5(md5(password):nonce:md5("firmware"+size+hash+remote
		/// address)), and the board must answer exactly "OK". The board then connects to the TCP
		/// listener and receives the image in 1024-byte chunks, with a read after each one. A final
		/// reply containing OK ends the upload; anything else ends in "Failed completion!".
		/// </summary>
		public void Upload(IPAddress remoteAddr, string password, int port, Stream filestream, long filelength, BackgroundWorker worker)
		{
			try
			{
				// The length is cast to int, and the caller's stream is closed once read.
				int filesize = (int)filelength;
				byte[] data = new BinaryReader(filestream).ReadBytes(filesize);
				filestream.Close();

				string firmwareHash = md5_hash(data);

				// Uses the same /24 match as the command path, with no dialog fallback.
				IPAddress localAddress = getLocalAddr(remoteAddr);

				if (localAddress == null)
				{
					throw new InvalidOperationException("Network error!");
				}

				Socket serverSocket = new Socket(localAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				IPEndPoint localEndpoint = new IPEndPoint(localAddress, port);

				try
				{
					serverSocket.Bind(localEndpoint);
					// The listener has to be up before the port is announced, because the board
					// connects back once authentication succeeds.
					serverSocket.Listen(10);
				}
				catch(Exception ex)
				{
					serverSocket.Close();

					throw new InvalidOperationException("Socket listen failed!", ex);
				}

				Socket otaUdpSocket;

				otaUdpSocket = new Socket(localAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

				IPEndPoint remoteOTA_UdpEndpoint = new IPEndPoint(remoteAddr, AC_device.REMOTE_PORT);

				try
				{
					// Unnecessary, but means we don't have to use SendTo:
					otaUdpSocket.Connect(remoteOTA_UdpEndpoint);
				}
				catch(Exception ex)
				{
					serverSocket.Close();

					throw new InvalidOperationException("Host not found!", ex);
				}

				string result = "";

				try
				{
					otaUdpSocket.ReceiveTimeout = 2000;
					// Announce line: FLASH command, TCP port the board should connect back to, image
					// size, and lowercase hex MD5, ending in a newline.
					string command = string.Format("{0} {1} {2} {3}\n", AC_device.FLASH, port, filesize,
					firmwareHash);
					otaUdpSocket.Send(System.Text.Encoding.UTF8.GetBytes(command));

					// Reads at most 37 bytes with a two-second timeout, and the whole buffer is
					// decoded, including unused zero bytes.
					byte[] buffer = new byte[37];
					otaUdpSocket.Receive(buffer);

					result = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
				}
				catch(Exception ex)
				{
					otaUdpSocket.Close();
					serverSocket.Close();

					throw new InvalidOperationException("No response from host!", ex);
				}

				if (!result.Contains("AUTH"))
				{
					otaUdpSocket.Close();
					serverSocket.Close();

					throw new InvalidOperationException("Invalid Authorization!");
				}

				try
				{
					// The nonce is the second space-separated token of the reply.
					string nonce = result.Split(' ')[1];

					string challenge = string.Format("{0}{1}{2}{3}", "firmware", filesize,
					firmwareHash, remoteAddr);

					string challengeHash = md5_hash(challenge);
					string passwordHash = md5_hash(password);

					string cnonce_string = string.Format("{0}:{1}:{2}", passwordHash, nonce,
					challengeHash);

					string cnonce = md5_hash(cnonce_string);

					// Second line sends the AUTH code with the challenge hash and response hash.
					string authenticate = string.Format("{0} {1} {2}\n", AC_device.AUTH, challengeHash, cnonce);
					
					otaUdpSocket.Send(System.Text.Encoding.UTF8.GetBytes(authenticate));

					byte[] buffer = new byte[2];
					otaUdpSocket.Receive(buffer);

					result = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);

					otaUdpSocket.Close();

					// Both bytes must read exactly "OK".
					if (result != "OK")
					{
						throw new InvalidOperationException("Invalid Authentication!");
					}
				}
				catch(Exception)
				{
					otaUdpSocket.Close();
					serverSocket.Close();
					throw;
				}

				// Accept has no timeout and blocks until the board connects.
				Socket clientSocket = serverSocket.Accept();

				clientSocket.ReceiveTimeout = 5000;
				clientSocket.SendTimeout = 2000;

				int sentData = 0;

				worker.ReportProgress(0);

				while (sentData < filesize)
				{
					try
					{
						// For example, filesize 2500 sends 1024, 1024 and 452 bytes, reporting
						// progress 40, 81 and 100.
						int batchSize = filesize - sentData > 1024 ? 1024 : filesize - sentData;

						byte[] buffer = new byte[batchSize];

						Array.Copy(data, sentData, buffer, 0, batchSize);

						clientSocket.Send(buffer);

						sentData += batchSize;

						worker.ReportProgress((int)((double)sentData / filesize * 100));

						// Cancelling skips this chunk's read and goes straight to the final
						// two-byte read.
						if (worker.CancellationPending)
						{
							break;
						}

						byte[] buffer2 = new byte[10];
						// The per-chunk reply paces the transfer; its content is not checked.
						clientSocket.Receive(buffer2);

						result = System.Text.Encoding.UTF8.GetString(buffer2, 0, buffer2.Length);
					}
					catch(Exception)
					{
						clientSocket.Close();
						serverSocket.Close();
						throw;
					}
				}

				try
				{
					byte[] buffer = new byte[2];
					clientSocket.Receive(buffer);

					result = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);

					clientSocket.Close();
					serverSocket.Close();

					// Both sockets are already closed here. A reply without OK falls through to
					// the "Failed completion!" throw.
					if (result.Contains("OK"))
					{
						return;
					}
				}
				catch(Exception)
				{
					clientSocket.Close();
					serverSocket.Close();
					throw;
				}
			}
			catch(Exception)
			{
				// Rethrows unchanged, so callers see the specific InvalidOperationException raised
				// above.
				throw;
			}

			throw new InvalidOperationException("Failed completion!");
		}
	}
}
