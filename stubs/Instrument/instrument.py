#!/usr/bin/env python3
"""Instrument stand-in (not the instrument's firmware): plays the NIR analyzer that the LanneTia
driver (MSI) talks to, on one end of a pseudo-terminal pair made with socat. It answers the
driver's framed commands 0, 1, 2, 3, 10, 13, 14, 16 and 17, keeps an EERAM image with k/phi and a
serial number, and computes the counts of a scan from an optical model of the view asked for:
lamp x reflectance of the ceramic, of a sample of the given absorbance, or of the polystyrene or
didymium filter on the paddle, plus a dark that drifts between the two dark readings.

  socat pty,raw,echo=0,link=/tmp/lt/host pty,raw,echo=0,link=/tmp/lt/dev &
  python3 stubs/Instrument/instrument.py /tmp/lt/dev --absorbance 0.4 --band 1940:0.3:25 &
  (driver: MSI.InitializeSerialPort("/tmp/lt/host"), under Mono with LD_PRELOAD=ptyshim.so)
"""
import argparse
import math
import os
import select
import struct
import sys
import tty

EOT, ACK, NAK, SOH, STX = 4, 6, 0x15, 1, 2
SCALE = 6.0e-4  # MSI.SCALE: wavelength of raw point i = k * sin(SCALE * (i + 1) + phi)
POLYSTYRENE = (1143.6, 1680.3, 2166.1, 2305.4)  # MSI.nirPolystyrenePeaks
DIDYMIUM = (573.0, 741.0, 879.0)  # MSI.visDidymiumPeaks
DIAGNOSTIC_SCALES = [1, 1, 1, 1, 1, 1, 1, 50, 1, 1, 1, 1, 1, 1, 1, 50, 1, 3, 1, 3, 1, 1, 3, 3, 1]
TYPES = {15: 2, 19: 2, 24: 2, 28: 2, 16: 1, 20: 1, 25: 1, 29: 1, 17: 0, 21: 0, 26: 0, 30: 0, 18: 3, 22: 3, 27: 3, 31: 3}
DARK_BEFORE, DARK_AFTER, DARK_VIS = 1000, 1040, 900  # dark counts per revolution
T_START, T_END, T_SECOND_DARK = 100, 900, 1000  # from the first dark (ms)


def parse():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    p.add_argument("port", help="the stand-in's end of the pty pair")
    p.add_argument("--id", type=int, default=17, help="instrument identifier (17: NIR)")
    p.add_argument("--firmware", type=int, default=4)
    p.add_argument("--serial", default="LT000042")
    p.add_argument("--k", type=float, default=3000.0, help="true NIR k of the optics")
    p.add_argument("--phi", type=float, default=0.37, help="true NIR phi of the optics")
    p.add_argument("--eeram-k", type=float, help="NIR k stored in EERAM (default: the true one)")
    p.add_argument("--eeram-phi", type=float, help="NIR phi stored in EERAM (default: the true one)")
    p.add_argument("--vis-k", type=float, default=3000.0)
    p.add_argument("--vis-phi", type=float, default=0.13)
    p.add_argument("--absorbance", type=float, default=0.5, help="sample absorbance baseline")
    p.add_argument("--band", action="append", default=[], help="sample band center:height:width (nm)")
    p.add_argument("--drawer-type", type=int, default=6, help="0 spinning cup, 5 auto-cup, 6 transport cell")
    p.add_argument("--drawer-status", type=int, help="fixed drawer status (default: follows the scans)")
    p.add_argument("--paddle-miss", type=int, default=0, help="paddle commands ignored first")
    p.add_argument("--mute", type=int, action="append", default=[], help="command left unanswered")
    p.add_argument("--acq-error", type=int, default=0, help="acquisition error code (1-11)")
    p.add_argument("--instrument-error", type=int, default=0, help="instrument error bits of a scan")
    p.add_argument("--nak-once", action="store_true", help="NAK the first good frame")
    p.add_argument("--refuse-eot-once", action="store_true", help="answer the first EOT with NAK")
    p.add_argument("--bad-checksum-once", action="store_true", help="send the first reply with a bad checksum")
    p.add_argument("--stray-once", action="store_true", help="send a stray byte before the first reply")
    p.add_argument("--log", help="file that records each command received")
    return p.parse_args()


class Instrument:
    def __init__(self, a):
        self.a = a
        self.fd = os.open(a.port, os.O_RDWR | os.O_NOCTTY)
        tty.setraw(self.fd)
        self.type = TYPES.get(a.id, 0)
        self.lamp = 0
        self.paddle = 0  # 0 home, 1 polystyrene, 2 didymium
        self.drawer = 0
        flags = {"nak": a.nak_once, "refuse": a.refuse_eot_once, "checksum": a.bad_checksum_once, "stray": a.stray_once}
        self.once = {name for name, on in flags.items() if on}  # faults played once
        self.eeram = bytearray(2048)
        k, phi = a.eeram_k or a.k, a.phi if a.eeram_phi is None else a.eeram_phi
        self.eeram[2:10] = struct.pack("<ff", k, phi / SCALE)
        self.eeram[26:34] = struct.pack("<ff", a.vis_k, a.vis_phi / SCALE)
        self.eeram[91:99] = a.serial.encode("ascii")[:8].ljust(8)
        self.eeram[1820:1827] = b"ValidYY"
        self.bands = [tuple(float(x) for x in b.split(":")) for b in a.band]

    # --- link -------------------------------------------------------------------------------
    def read(self, timeout=None):
        if not select.select([self.fd], [], [], timeout)[0]:
            return None
        return os.read(self.fd, 1)[0]

    def read_n(self, n):
        out = []
        while len(out) < n:
            b = self.read(1.0)
            if b is None:
                return None
            out.append(b)
        return out

    def write(self, data):
        os.write(self.fd, bytes(data))

    def receive(self):
        """After the ACK of an EOT: SOH, header, STX, data, checksum. Returns the data or None."""
        head = self.read_n(10)
        if head is None:
            return None
        count = head[5] or 256
        rest = self.read_n(count + 1)
        if rest is None:
            return None
        data, checksum = rest[:-1], rest[-1]
        if head[0] != SOH or head[9] != STX or checksum != sum(head[1:9] + data) & 255:
            self.write([NAK])
            return None
        return data

    def send(self, data, sic_error=0, instrument_error=0):
        """Sends one frame. Returns 'ok', 'eot' (the final ACK was lost: an EOT of the next command
        came instead) or 'fail' (the host did not take the frame)."""
        header = [0, 0, 0, 0, len(data) & 255, sic_error, instrument_error, 0]
        checksum = sum(header + data) & 255
        bad = "checksum" in self.once
        self.once.discard("checksum")
        if "stray" in self.once:
            self.once.discard("stray")
            self.write([0])
            self.read(2.0)  # the host answers the stray byte with NAK
        for _ in range(5):
            self.write([EOT])
            if self.read(2.0) != ACK:
                return "fail"
            self.write([SOH] + header + [STX] + data + [checksum ^ 0xFF if bad else checksum])
            bad = False
            reply = self.read(2.0)
            if reply == ACK:
                return "ok"
            if reply == EOT:
                return "eot"
            if reply != NAK:
                return "fail"
        return "fail"

    def send_all(self, frames):
        for frame in frames:
            result = self.send(*frame) if isinstance(frame, tuple) else self.send(frame)
            if result != "ok":
                return result == "eot"
        return False

    def serve(self):
        pending = False
        while True:
            b = EOT if pending else self.read()
            pending = False
            if b != EOT:
                continue
            if "refuse" in self.once:
                self.once.discard("refuse")
                self.write([NAK])
                continue
            self.write([ACK])
            data = self.receive()
            if data is None:
                continue
            if "nak" in self.once:
                self.once.discard("nak")
                self.write([NAK])
                continue
            if self.a.log:  # recorded before the ACK, so the host finds it once the command returns
                with open(self.a.log, "a") as log:
                    log.write("cmd %d %s\n" % (data[0], " ".join(str(x) for x in data[1:])))
            self.write([ACK])
            if data[0] not in self.a.mute:
                pending = self.command(data)

    # --- commands ---------------------------------------------------------------------------
    def command(self, d):
        c = d[0]
        if c == 0:
            return self.send_all([[self.a.id, 0, self.a.firmware]])
        if c == 1:
            status = self.drawer if self.a.drawer_status is None else self.a.drawer_status
            return self.send_all([[status, self.lamp, self.a.drawer_type, 0, 0, 0, 4 if self.paddle == 0 else 0]])
        if c == 2:
            self.lamp = d[1]
        elif c == 13:
            if self.a.paddle_miss > 0:
                self.a.paddle_miss -= 1
            else:
                self.paddle = d[1]
        elif c == 3:
            return self.acquire(d[1], d[4])
        elif c == 14:
            return self.diagnostics(max(d[1], 1))
        elif c == 16:
            ok = d[1:4] == [115, 38, 116]
            if ok:
                start, n = d[4] + 256 * d[5], d[6]
                self.eeram[start:start + n] = bytes(d[7:7 + n])
            return self.send_all([[0xFF if ok else 0]])
        elif c == 17:
            start, n = d[1] + 256 * d[2], d[3] or 256
            return self.send_all([list(self.eeram[start:start + n])])
        return False  # 10 (auto-cup purge) and unknown commands: no reply

    def diagnostics(self, nrev):
        values = []
        for channel, scale in enumerate(DIAGNOSTIC_SCALES):
            raw = 0.1 * (channel + 1) * 65535 / (6.0 * scale)  # channel c reads 0.1 * (c + 1) V
            values += [round(nrev * raw), round(raw * 1.01), round(raw * 0.99)]
        return self.send_all([ints(values[:64]), ints(values[64:])])

    def absorbance(self, nm, view):
        if view == 2:
            return self.a.absorbance + sum(h * math.exp(-0.5 * ((nm - c) / w) ** 2) for c, h, w in self.bands)
        if self.paddle in (1, 2):
            peaks = POLYSTYRENE if self.paddle == 1 else DIDYMIUM
            return 0.1 + sum(0.6 * math.exp(-0.5 * ((nm - p) / 8.0) ** 2) for p in peaks)
        return 0.0

    def counts(self, n, k, phi, nrev, view, drift):
        out = []
        for i in range(n):
            nm = k * math.sin(SCALE * (i + 1) + phi)
            signal = 0.0
            if self.lamp:
                signal = 0.9 * (2000 + 20000 * math.exp(-((nm - 1600) / 1400.0) ** 2)) * 10 ** -self.absorbance(nm, view)
            if drift:
                t = T_START + (T_END - T_START) * i / (n - 1.0)
                dark = DARK_BEFORE + (DARK_AFTER - DARK_BEFORE) * t / T_SECOND_DARK
            else:
                dark = DARK_VIS
            out.append(int(round(nrev * (dark + signal))))
        return out

    def acquire(self, nrev, view):
        if self.a.acq_error or self.a.instrument_error:
            return self.send_all([([self.a.acq_error, 0], 0, self.a.instrument_error)])
        a = self.a
        nir = lambda n: blocks(self.counts(n, a.k, a.phi, nrev, view, True))
        vis = lambda drift: blocks(self.counts(700, a.vis_k, a.vis_phi, nrev, view, drift))
        before, after = ints([128 * nrev * DARK_BEFORE]), ints([128 * nrev * DARK_AFTER])
        frames = [[0, 0], ints([nrev]), ints([view]), ints([0])]
        if self.type == 0:
            frames += nir(1300) + [after, before]
        elif self.type == 1:
            frames += vis(True) + [after, before]
        elif self.type == 2:
            reversed_vis = blocks(self.counts(700, a.vis_k, a.vis_phi, nrev, view, False)[::-1])
            frames += [before] + nir(1300) + [after, ints([128 * nrev * DARK_VIS])] + reversed_vis
        else:
            frames += nir(1300 if self.paddle else 1050) + [after, before]
        frames.append(ints([T_START, T_END, T_SECOND_DARK]))
        if self.a.drawer_type in (0, 5):
            self.drawer = 1 if view == 1 else 0  # the operator swaps the drawer after each scan
        return self.send_all(frames)


def ints(values):
    return list(struct.pack("<%di" % len(values), *values))


def blocks(values):
    return [ints(values[i:i + 64]) for i in range(0, len(values), 64)]


if __name__ == "__main__":
    instrument = Instrument(parse())
    print("ready", flush=True)
    try:
        instrument.serve()
    except OSError:
        sys.exit(0)  # the other end of the pty pair went away
