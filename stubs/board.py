#!/usr/bin/env python3
"""Stand-in for one PelleRio board, used to run and test the program without real hardware.

It answers the UDP protocol that AC_Devices speaks (port 1234, replies by broadcast to
255.255.255.255:1234) and the firmware upload exchange (UDP port 3232, then TCP back to the
program). A board whose version contains "GW" is a gateway and also answers the group,
status and member commands. All state is kept in memory; every handled command is logged
on stdout.

Start it by hand (it needs a network where it can broadcast):

    python3 -u stubs/board.py --serial 0A1B2C --version "1.4.0 GW" --key PR1234 --ip 10.77.0.11

or let `stubs/testlink up` start two of them in their own network namespaces.
"""

import argparse
import hashlib
import math
import os
import re
import socket
import struct
import sys
import threading
import time
import urllib.error
import urllib.request

UDP_PORT = 1234
OTA_PORT = 3232
BROADCAST = ("255.255.255.255", UDP_PORT)

# Gateway members: serial -> (key, firmware text, firmware type)
MEMBERS = {
    "0A0001": ("AAA001", "2.1.0", 0x0112),
    "0A0002": ("AAA002", "2.1.0", 0x0112),
    "0A0003": ("AAA003", "1.3.2", 0x0203),
    "0A0004": ("AAA004", "2.0.4", 0x0112),
}
ONLINE_MEMBERS = ("0A0001", "0A0003")

# Wi-Fi networks the board "sees": ssid, bssid, channel, rssi, auth mode
NETWORKS = [
    ("PelleNet", bytes.fromhex("24a16001b2c1"), 6, -45, 3),
    ("Office", bytes.fromhex("3c7a8a10d4e2"), 1, -63, 3),
    ("Guest", bytes.fromhex("5c628b2277f3"), 11, -77, 0),
    ("Workshop", bytes.fromhex("f09fc2a0c114"), 3, -88, 4),
]
HIDDEN_NETWORK = ("", bytes.fromhex("f09fc2a0c115"), 3, -71, 3)

SETUP_LEN = 131
GROUPS_LEN = 256
REBOOT_SILENCE = 1.5

log_lock = threading.Lock()


def log(text):
    with log_lock:
        print(time.strftime("%H:%M:%S ") + text, flush=True)


def md5_hex(data):
    if isinstance(data, str):
        data = data.encode()
    return hashlib.md5(data).hexdigest()


def factory_setup(wifi_options):
    setup = bytearray(SETUP_LEN)
    setup[0] = 3
    setup[1] = 1          # DHCP
    setup[114] = wifi_options
    return setup


def initial_groups():
    groups = bytearray(GROUPS_LEN)
    places = {0: ["0A0001", "0A0002"], 1: ["0A0003"], 2: ["0A0004"]}
    for group, serials in places.items():
        for i, serial in enumerate(serials):
            struct.pack_into("<I", groups, (group * 10 + i) * 4, int(serial, 16))
    for i in range(6):
        struct.pack_into("<I", groups, 200 + i * 4, i + 1)
        struct.pack_into("<I", groups, 224 + i * 4, i + 11)
    struct.pack_into("<Q", groups, 248, 0)
    return groups


def http_exchange(url, body=None):
    """GET (body None) or POST the url, retrying a refused connection for up to 2 s.
    Returns the response body; raises on failure."""
    deadline = time.monotonic() + 2.0
    while True:
        if body is None:
            request = urllib.request.Request(url, method="GET")
        else:
            request = urllib.request.Request(url, data=body, method="POST",
                                             headers={"Content-Type": "application/json",
                                                      "Content-Length": str(len(body))})
        try:
            with urllib.request.urlopen(request, timeout=5) as response:
                return response.read()
        except urllib.error.HTTPError:
            raise
        except (urllib.error.URLError, ConnectionError) as e:
            reason = getattr(e, "reason", e)
            if isinstance(reason, ConnectionRefusedError) and time.monotonic() < deadline:
                time.sleep(0.1)
                continue
            raise


class Board:
    def __init__(self, args):
        self.serial = args.serial.upper()
        self.hdr = self.serial.encode()
        self.version = args.version
        self.key = args.key.encode()
        self.ip = args.ip
        self.gateway = "GW" in args.version

        self.setup = factory_setup(0x03)
        self.cloud = 3
        self.custom_server = None          # stored JSON text
        self.silent_until = 0.0
        self.images = []                   # (target, size, md5) of uploads received
        self.ota_target = "board"

        self.members = dict(MEMBERS) if self.gateway else {}
        self.groups = initial_groups()
        self.blocked = 0
        self.bridge_images = {}            # member serial -> bytearray

        self.sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        self.sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        self.sock.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)
        self.sock.bind(("0.0.0.0", UDP_PORT))

        self.ota_sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        self.ota_sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        self.ota_sock.bind(("0.0.0.0", OTA_PORT))

    def silent(self):
        return time.monotonic() < self.silent_until

    # ---- UDP port 1234 ----

    def reply(self, status, payload=b""):
        try:
            self.sock.sendto(status + self.hdr + payload, BROADCAST)
        except OSError as e:
            log("send failed: %s" % e)
        return status.decode()

    def serve(self):
        handlers = {
            b"RD": self.cmd_read, b"WR": self.cmd_write, b"RS": self.cmd_erase,
            b"EM": self.cmd_cloud_reset, b"BO": self.cmd_reboot, b"UP": self.cmd_update,
            b"UB": self.cmd_update_bridge, b"WS": self.cmd_wifi_scan, b"DC": self.cmd_custom_server,
            b"RG": self.cmd_read_groups, b"WG": self.cmd_write_groups, b"US": self.cmd_status,
            b"BL": self.cmd_block, b"LB": self.cmd_unblock, b"FG": self.cmd_member_version,
        }
        gateway_only = (b"RG", b"WG", b"US", b"BL", b"LB", b"FG")
        while True:
            data, (src, port) = self.sock.recvfrom(4096)
            if src == self.ip or self.silent() or len(data) < 8:
                continue
            cmd, key, payload = data[:2], data[2:8], data[8:]
            if cmd == b"SC":
                if len(data) != 8:
                    continue
                self.reply(b"ID", self.version.encode()[:32].ljust(32, b"\0"))
                log("SC from %s -> ID" % src)
                continue
            handler = handlers.get(cmd)
            if handler is None:
                continue
            if key != self.key:
                status = self.reply(b"AF")
            elif cmd in gateway_only and not self.gateway:
                status = self.reply(b"ER")
            else:
                status = handler(payload)
            log("%s from %s (%d bytes) -> %s" % (cmd.decode(), src, len(data), status))

    def cmd_read(self, payload):
        setup = bytearray(self.setup)
        setup[0] = 3
        return self.reply(b"ST", bytes(setup))

    def cmd_write(self, payload):
        if len(payload) != SETUP_LEN:
            return self.reply(b"ER")
        if payload[0] & 1:
            self.setup[1:18] = payload[1:18]
        if payload[0] & 2:
            self.setup[18:131] = payload[18:131]
        return self.reply(b"OK")

    def cmd_erase(self, payload):
        self.setup = factory_setup(0x02)
        return self.reply(b"OK")

    def cmd_cloud_reset(self, payload):
        self.cloud = 0
        return self.reply(b"OK")

    def cmd_reboot(self, payload):
        status = self.reply(b"OK")
        self.silent_until = time.monotonic() + REBOOT_SILENCE
        return status + ", restarting"

    def cmd_update(self, payload):
        self.ota_target = "board"
        return self.reply(b"OK")

    def cmd_update_bridge(self, payload):
        if len(payload) == 12:
            serial = payload[:6].decode("ascii", "replace").upper()
            member = self.members.get(serial)
            if member is None:
                return self.reply(b"ER")
            if payload[6:12] != member[0].encode():
                return self.reply(b"AF")
            self.bridge_images[serial] = bytearray()
            self.ota_target = "member " + serial
            return self.reply(b"OK")
        if len(payload) == 6 + 1024 + 4:
            serial = payload[:6].decode("ascii", "replace").upper()
            if serial not in self.members:
                return self.reply(b"ER")
            image = self.bridge_images.setdefault(serial, bytearray())
            image += payload[6:1030]
            status = self.reply(b"OK")
            return "%s, member %s image now %d bytes" % (status, serial, len(image))
        return self.reply(b"ER")

    def wifi_record(self, index, network, rssi=None):
        ssid, bssid, channel, level, auth = network
        record = bytearray(48)
        struct.pack_into("<b", record, 0, index)
        record[1:7] = bssid
        record[7:39] = ssid.encode()[:32].ljust(32, b"\0")
        record[39] = channel
        struct.pack_into("<b", record, 40, level if rssi is None else rssi)
        record[41] = auth
        record[42] = 4      # pairwise cipher
        record[43] = 4      # group cipher
        record[44] = 0      # antenna
        record[45] = 0x0F   # flags
        record[46:48] = b"IT"
        return bytes(record)

    def cmd_wifi_scan(self, payload):
        if len(payload) < 2 or not (self.setup[114] & 1):
            return self.reply(b"ER")
        scan_type = payload[0]
        if scan_type == 255:
            ssid = self.setup[18:50].split(b"\0")[0].decode("ascii", "replace")
            index = next((i for i, n in enumerate(NETWORKS) if n[0] == ssid), 0)
            rssi = int(-70 + 20 * math.sin(time.time() / 4))   # -90..-50, a slow wave
            self.reply(b"SC", self.wifi_record(index, NETWORKS[index], rssi))
            return "SC %s %d dBm" % (NETWORKS[index][0], rssi)
        if scan_type not in (0, 1):
            return self.reply(b"ER")
        networks = list(NETWORKS) + ([HIDDEN_NETWORK] if scan_type == 1 else [])
        for index, network in enumerate(networks):
            self.reply(b"SC", self.wifi_record(index, network))
            time.sleep(0.005)
        self.reply(b"SE")
        return "%d x SC, SE" % len(networks)

    def cmd_custom_server(self, payload):
        if len(payload) < 4:
            return self.reply(b"ER")
        op = payload[:2]
        url = payload[4:260].split(b"\0")[0].decode("ascii", "replace")
        try:
            if op == b"C2":
                body = http_exchange(url).decode("utf-8", "replace")
                self.custom_server = body if body else None
            elif op == b"R2":
                text = self.custom_server or ""
                http_exchange(url, text.encode())
            elif op == b"E2":
                self.custom_server = None
            else:
                return self.reply(b"ER")
        except Exception as e:
            log("DC %s %s failed: %s" % (op.decode("ascii", "replace"), url, e))
            return self.reply(b"ER")
        stored = "none" if self.custom_server is None else "%d chars" % len(self.custom_server)
        return "%s (%s %s, stored: %s)" % (self.reply(b"OK"), op.decode(), url, stored)

    # ---- gateway ----

    def cmd_read_groups(self, payload):
        return self.reply(b"GR", bytes(self.groups))

    def cmd_write_groups(self, payload):
        if len(payload) != GROUPS_LEN:
            return self.reply(b"ER")
        self.groups = bytearray(payload)
        return self.reply(b"OK")

    def cmd_status(self, payload):
        status = bytearray(44)
        for i, serial in enumerate(ONLINE_MEMBERS):
            struct.pack_into("<I", status, i * 4, int(serial, 16) | (1 << 24))
        status[40] = self.blocked
        status[41] = (int(time.time()) // 2) & 0x0F
        status[42] = 0x05
        status[43] = self.cloud
        return self.reply(b"SU", bytes(status))

    def cmd_block(self, payload):
        self.blocked = 1
        return self.reply(b"OK")

    def cmd_unblock(self, payload):
        self.blocked = 0
        return self.reply(b"OK")

    def cmd_member_version(self, payload):
        serial = payload[:6].decode("ascii", "replace").upper()
        member = self.members.get(serial)
        if member is None:
            return self.reply(b"ER")
        return self.reply(b"GF", member[1].encode() + struct.pack("<I", member[2]))

    # ---- firmware upload, UDP port 3232 then TCP ----

    def serve_ota(self):
        while True:
            data, sender = self.ota_sock.recvfrom(1024)
            if self.silent():
                continue
            fields = data.decode("ascii", "replace").split()
            if len(fields) != 4 or fields[0] != "0":
                continue
            try:
                self.ota(sender, int(fields[1]), int(fields[2]), fields[3].lower())
            except Exception as e:
                log("OTA from %s failed: %s" % (sender[0], e))
            finally:
                self.ota_sock.settimeout(None)

    def ota(self, sender, tcp_port, size, image_md5):
        nonce = os.urandom(16).hex()
        self.ota_sock.sendto(("AUTH " + nonce).encode(), sender)
        log("OTA from %s: %d bytes, md5 %s -> AUTH" % (sender[0], size, image_md5))

        deadline = time.monotonic() + 5
        while True:
            self.ota_sock.settimeout(max(0.01, deadline - time.monotonic()))
            data, addr = self.ota_sock.recvfrom(1024)   # socket.timeout ends the exchange
            if addr == sender:
                break
        self.ota_sock.settimeout(None)

        fields = data.decode("ascii", "replace").split()
        challenge = md5_hex("firmware%d%s%s" % (size, image_md5, self.ip))
        response = md5_hex("%s:%s:%s" % (md5_hex(self.key), nonce, challenge))
        if fields != ["200", challenge, response]:
            self.ota_sock.sendto(b"FA", sender)
            log("OTA from %s: wrong authentication -> FA" % sender[0])
            return
        self.ota_sock.sendto(b"OK", sender)

        deadline = time.monotonic() + 2
        while True:
            try:
                conn = socket.create_connection((sender[0], tcp_port), timeout=2)
                break
            except OSError:
                if time.monotonic() >= deadline:
                    raise
                time.sleep(0.1)

        with conn:
            conn.settimeout(10)
            image = bytearray()
            while len(image) < size:
                batch = min(1024, size - len(image))
                got = 0
                while got < batch:
                    chunk = conn.recv(batch - got)
                    if not chunk:
                        raise ConnectionError("connection closed after %d bytes" % (len(image) + got))
                    image += chunk
                    got += len(chunk)
                conn.sendall(str(batch).encode())
            time.sleep(0.3)
            received_md5 = md5_hex(bytes(image))
            if received_md5 == image_md5:
                conn.sendall(b"OK")
                self.images.append((self.ota_target, size, received_md5))
                log("OTA image received for %s: %d bytes, md5 %s -> OK" % (self.ota_target, size, received_md5))
            else:
                conn.sendall(b"ER")
                log("OTA image md5 %s does not match %s -> ER" % (received_md5, image_md5))


def main():
    parser = argparse.ArgumentParser(description="Stand-in for one PelleRio board.")
    parser.add_argument("--serial", required=True, help="6 hex digits, e.g. 0A1B2C")
    parser.add_argument("--version", required=True, help='version text, e.g. "1.4.0 GW" (GW: gateway)')
    parser.add_argument("--key", required=True, help="6-character authorization key")
    parser.add_argument("--ip", required=True, help="the board's own address")
    args = parser.parse_args()
    if not re.fullmatch(r"[0-9A-Fa-f]{6}", args.serial):
        parser.error("--serial must be 6 hexadecimal digits")
    if len(args.key) != 6 or not args.key.isascii():
        parser.error("--key must be 6 ASCII characters")

    board = Board(args)
    threading.Thread(target=board.serve_ota, daemon=True).start()
    log("board %s version '%s' at %s%s listening on UDP %d and %d" % (
        board.serial, board.version, board.ip, " (gateway)" if board.gateway else "", UDP_PORT, OTA_PORT))
    try:
        board.serve()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
