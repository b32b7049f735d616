#!/usr/bin/env python3
"""STAND-IN for the bench power supplies that GARRENO drives; no device is attached here.

It keeps the set voltage and current, the output state, OVP/OCP state and limits, the panel lock,
the network settings and, for Riden, the current range and the input voltage, and answers as the
program's services expect. The output feeds a fixed resistive load (LOAD_OHMS), limited by the
set current.

  text protocol (KA3005PS / KA3010P, or KWR102 with --kwr) over UDP:
      supply_standin.py text --udp 18190 [--kwr]          listens on 127.0.0.1:18190
  text protocol over a serial line (one end of a socat pty pair):
      supply_standin.py text --serial /tmp/ka-dev [--kwr]
  Riden RD60xx Modbus RTU over a serial line:
      supply_standin.py modbus --serial /tmp/riden-dev [--model 60125] [--bad-crc]

--state FILE writes the whole state as JSON after every command, so a test can see what the
device holds (the panel lock has no query). --bad-crc makes every Modbus reply carry a wrong CRC.
"""
import argparse, json, os, select, socket, sys, termios, tty

LOAD_OHMS = 10.0


class Supply:
    def __init__(self, kwr, state_file):
        self.kwr = kwr
        self.state_file = state_file
        self.vset, self.iset = 0.0, 0.0
        self.output = False
        self.ovp_on, self.ocp_on = False, False
        self.ovp_limit, self.ocp_limit = 31.0, 5.1
        self.locked = False
        self.net = {"dhcp": "1", "ip": "127.0.0.1", "mask": "255.255.255.0", "gw": "127.0.0.1", "port": "18190"}

    def vout(self):
        return min(self.vset, self.iset * LOAD_OHMS) if self.output else 0.0

    def iout(self):
        return self.vout() / LOAD_OHMS

    def dump(self):
        if self.state_file:
            with open(self.state_file + ".tmp", "w") as f:
                json.dump({k: v for k, v in self.__dict__.items() if k != "state_file"}, f)
            os.replace(self.state_file + ".tmp", self.state_file)

    def status_byte(self):
        return (0x40 if self.output else 0) | (0x20 if self.ocp_on else 0) | (0x80 if self.ovp_on else 0)

    def handle(self, cmd):
        """Returns bytes to answer, or None for a command that gets no reply."""
        c = cmd.strip()
        u = c.upper()
        num = lambda s: float(s.replace(",", "."))
        if u == "*IDN?":
            return b"KWR102 STAND-IN V1.0" if self.kwr else b"KA3005PS STAND-IN V1.0"
        if self.kwr:
            reply = self.handle_kwr(c, u, num)
        else:
            reply = self.handle_ka(c, u, num)
        self.dump()
        return reply

    def handle_ka(self, c, u, num):
        if u == "STATUS?":
            return bytes([self.status_byte()])
        queries = {"VSET1?": f"{self.vset:.2f}", "ISET1?": f"{self.iset:.3f}",
                   "VOUT1?": f"{self.vout():.2f}", "IOUT1?": f"{self.iout():.3f}",
                   "OVP1?": f"{self.ovp_limit:.2f}", "OCP1?": f"{self.ocp_limit:.3f}"}
        if u in queries:
            return queries[u].encode()
        if u.startswith("VSET1:"): self.vset = num(c[6:])
        elif u.startswith("ISET1:"): self.iset = num(c[6:])
        elif u.startswith("OVP1:"): self.ovp_limit = num(c[5:])
        elif u.startswith("OCP1:"): self.ocp_limit = num(c[5:])
        elif u in ("OUT1", "OUT0"): self.output = u == "OUT1"
        elif u in ("OVP1", "OVP0"): self.ovp_on = u == "OVP1"
        elif u in ("OCP1", "OCP0"): self.ocp_on = u == "OCP1"
        elif u in ("LOCK1", "LOCK0"): self.locked = u == "LOCK1"
        return None

    def handle_kwr(self, c, u, num):
        queries = {"VSET?": f"{self.vset:.3f}", "ISET?": f"{self.iset:.3f}",
                   "VOUT?": f"{self.vout():.3f}", "IOUT?": f"{self.iout():.3f}",
                   "OVP?": f"{'ON' if self.ovp_on else 'OFF'},{self.ovp_limit:.2f}",
                   "OCP?": f"{'ON' if self.ocp_on else 'OFF'},{self.ocp_limit:.3f}",
                   ":SYST:DHCP?": self.net["dhcp"], ":SYST:IPADDRESS?": self.net["ip"],
                   ":SYST:SMASK?": self.net["mask"], ":SYST:GATEWAY?": self.net["gw"],
                   ":SYST:PORT?": self.net["port"]}
        if u in queries:
            return queries[u].encode()
        if u.startswith("VSET:"): self.vset = num(c[5:])
        elif u.startswith("ISET:"): self.iset = num(c[5:])
        elif u in ("OUT:1", "OUT:0"): self.output = u == "OUT:1"
        elif u in ("LOCK:1", "LOCK:0"): self.locked = u == "LOCK:1"
        elif u in ("OVP:ON", "OVP:OFF"): self.ovp_on = u == "OVP:ON"
        elif u in ("OCP:ON", "OCP:OFF"): self.ocp_on = u == "OCP:ON"
        elif u.startswith("OVP:"): self.ovp_limit = num(c[4:])
        elif u.startswith("OCP:"): self.ocp_limit = num(c[4:])
        elif u.startswith(":SYST:DHCP "): self.net["dhcp"] = c.split()[1]
        elif u.startswith(":SYST:IPADDRESS "): self.net["ip"] = c.split()[1]
        elif u.startswith(":SYST:SMASK "): self.net["mask"] = c.split()[1]
        elif u.startswith(":SYST:GATEWAY "): self.net["gw"] = c.split()[1]
        return None


def commands(buffer):
    """Splits complete commands off the buffer at CR or LF; returns (commands, rest)."""
    parts = buffer.replace(b"\r", b"\n").split(b"\n")
    return [p.decode("ascii", "replace") for p in parts[:-1] if p.strip()], parts[-1]


def framed(cmd, reply):
    """Text replies end with LF; the STATUS? answer is one raw byte."""
    return reply if cmd.strip().upper() == "STATUS?" else reply + b"\n"


def open_serial(path):
    fd = os.open(path, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    attrs = termios.tcgetattr(fd)
    attrs[3] &= ~termios.ECHO
    termios.tcsetattr(fd, termios.TCSANOW, attrs)
    return fd


def serve_text_udp(supply, port):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("127.0.0.1", port))
    while True:
        data, peer = sock.recvfrom(1024)
        for cmd in commands(data + b"\n")[0]:
            reply = supply.handle(cmd)
            if reply is not None:
                sock.sendto(framed(cmd, reply), peer)


def serve_text_serial(supply, path):
    fd = open_serial(path)
    buffer = b""
    while True:
        select.select([fd], [], [])
        buffer += os.read(fd, 1024)
        cmds, buffer = commands(buffer)
        for cmd in cmds:
            reply = supply.handle(cmd)
            if reply is not None:
                os.write(fd, framed(cmd, reply))


# ── Modbus RTU ──────────────────────────────────────────────────────────────

def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


class Riden:
    """Registers as ModbusService reads them. Model id = base model * 10 + unit digit; a unit
    digit of 5 marks the precision (P) variant."""

    def __init__(self, model_id, state_file):
        self.state_file = state_file
        self.regs = [0] * 0x50
        self.regs[0x00] = model_id
        self.regs[0x02] = 4242          # serial number
        self.regs[0x03] = 128           # firmware V1.28
        self.regs[0x0E] = 2400          # input voltage 24.00 V
        self.precision = model_id % 10 == 5
        self.regs[0x14] = 1             # current range: 1 = 12 A, 0 = 6 A

    def scales(self):
        if self.precision:
            return 1000, 10000 if self.regs[0x14] == 0 else 1000
        return 100, 100

    def update(self):
        vs, cs = self.scales()
        vset, iset = self.regs[0x08] / vs, self.regs[0x09] / cs
        on = self.regs[0x12] != 0
        vout = min(vset, iset * LOAD_OHMS) if on else 0.0
        iout = vout / LOAD_OHMS
        self.regs[0x0A] = int(round(vout * vs))
        self.regs[0x0B] = int(round(iout * cs))
        self.regs[0x0C] = int(round(vout * iout * 100))
        if self.state_file:
            with open(self.state_file + ".tmp", "w") as f:
                json.dump({"regs": self.regs, "vset": vset, "iset": iset, "output": on}, f)
            os.replace(self.state_file + ".tmp", self.state_file)

    def handle(self, frame):
        slave, fc = frame[0], frame[1]
        reg, value = (frame[2] << 8) | frame[3], (frame[4] << 8) | frame[5]
        if fc == 0x03:
            self.update()
            data = b"".join(self.regs[r].to_bytes(2, "big") for r in range(reg, min(reg + value, len(self.regs))))
            body = bytes([slave, 0x03, len(data)]) + data
        elif fc == 0x06 and reg < len(self.regs):
            self.regs[reg] = value
            self.update()
            body = bytes(frame[:6])
        else:
            return None
        return body + crc16(body).to_bytes(2, "little")


def serve_modbus(riden, path, bad_crc, slave_id=1):
    fd = open_serial(path)
    buffer = b""
    while True:
        select.select([fd], [], [])
        buffer += os.read(fd, 256)
        while len(buffer) >= 8:
            frame, buffer = buffer[:8], buffer[8:]
            if frame[0] != slave_id or crc16(frame[:6]) != int.from_bytes(frame[6:8], "little"):
                buffer = b""            # out of step: drop what is left, as a device would
                break
            reply = riden.handle(frame)
            if reply is not None:
                if bad_crc:
                    reply = reply[:-2] + bytes([reply[-2] ^ 0xFF, reply[-1]])
                os.write(fd, reply)


def main():
    ap = argparse.ArgumentParser(description="Stand-in power supply for GARRENO")
    ap.add_argument("protocol", choices=["text", "modbus"])
    ap.add_argument("--udp", type=int, help="UDP port on 127.0.0.1 (text protocol)")
    ap.add_argument("--serial", help="path of the pty end the stand-in opens")
    ap.add_argument("--kwr", action="store_true", help="KWR102 commands instead of KA3005PS")
    ap.add_argument("--model", type=int, default=60125, help="Riden model register value")
    ap.add_argument("--bad-crc", action="store_true")
    ap.add_argument("--state", help="file that receives the state as JSON")
    a = ap.parse_args()
    if a.protocol == "modbus":
        serve_modbus(Riden(a.model, a.state), a.serial, a.bad_crc)
    elif a.udp:
        serve_text_udp(Supply(a.kwr, a.state), a.udp)
    else:
        serve_text_serial(Supply(a.kwr, a.state), a.serial)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        sys.exit(0)
