#!/usr/bin/env python3
"""STAND-IN for the line controller (PLC), which cannot be had here.

Answers Plk_Class's Modbus-RTU-over-TCP frames on 127.0.0.1:PORT: reads of CM4 EEPROM (0x0000),
CM7 EEPROM (0x0020), group parameters (0x0080) and the status block (0x00A0), and FC16 writes
(start/stop, group, modes, timings, EEPROM, accepts). Items are weighed on request: a weight in
grams is given on the control port and reported in the status block with a new MeasureID, Flag 1
(or 4/5 below/above the gates the program sent); the item stays on the platform, and the sensors'
ADC counts and weights follow from that load (half on each of two sensors) and the CM7
calibration, as a strain-gauge controller's would. The control port (PORT+1 unless --control) takes
one command a line and answers one JSON line:
  weigh <grams>   -> {"measure_id": n, "flag": f}
  state           -> running, mode, group, timings, eeprom, accepted ids, modes, frames, clients
Usage: plc_standin.py [--port 1111] [--control 1112]
"""
import argparse, json, socket, struct, threading


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def with_crc(body):
    c = crc16(body)
    return bytes(body) + bytes([c & 0xFF, c >> 8])


def put16(buf, i, v):
    buf[i] = (v >> 8) & 0xFF
    buf[i + 1] = v & 0xFF


def put32(buf, i, v):  # word-swapped order read by Get32Int
    v &= 0xFFFFFFFF
    buf[i] = (v >> 8) & 0xFF
    buf[i + 1] = v & 0xFF
    buf[i + 2] = (v >> 24) & 0xFF
    buf[i + 3] = (v >> 16) & 0xFF


def get16(buf, i):
    return (buf[i] << 8) | buf[i + 1]


def get32(buf, i):
    return get16(buf, i) | (get16(buf, i + 2) << 16)


ADC_ZERO = (100000, 100100)   # the two sensors' counts with an empty platform
ADC_PER_KG = 60000            # counts per kg of the whole load, half of it on each sensor


TIMING = ["Position", "Velocity", "PrintLocalFirstDelay", "PrintLocalSecondDelay", "CamTriggerDelay",
          "PlkRejectDelay", "PlkRejectDuration", "SplitterDelay", "AntiBounce"]
GATES = ["TareWeight", "MinGate", "MaxGate", "FixWeight"]


class Plc:
    def __init__(self):
        self.lock = threading.Lock()
        self.cm7 = bytearray(64)
        for i, v in ((6, 15), (8, 4), (10, 1)):   # NPV 15 kg, 4 sensors, 1 range
            put16(self.cm7, i, v)
        for i, v in ((16, 100000), (20, 100100), (24, 900000), (28, 900000), (32, 7)):
            put32(self.cm7, i, v)
        self.cm4 = bytearray(64)
        put16(self.cm4, 2, 0x0104)                 # Plk_PO
        put32(self.cm4, 4, 1234)                   # Mileage
        put32(self.cm4, 8, 0x00A1B2C3)             # Dlc_SN
        for i, v in ((14, 60), (16, 40), (18, 20), (20, 700), (22, 100), (26, 30), (28, 50)):
            put16(self.cm4, i, v)
        self.groups = {g: {k: 0 for k in TIMING + GATES} for g in range(0, 257)}
        self.group = 1
        self.running = False
        self.mode = 0
        self.modes = []
        self.measure_id = 0
        self.flag = 0
        self.result = 0
        self.noise = 0
        self.accepted = []
        self.camera_accepts = []
        self.splitter_accepts = []
        self.zero = 0
        self.load = 0.0                            # grams on the platform
        self.tare = [0.0, 0.0]                     # kg per sensor, set by zero
        self.frames = []
        self.clients = 0

    def sensors(self):
        """ADC counts, base and user weights (kg, before zero) of the two sensors."""
        npv, out = get16(self.cm7, 6), []
        for i in (0, 1):
            adc = ADC_ZERO[i] + int(ADC_PER_KG * self.load / 2000)
            u0, umax = get32(self.cm7, 16 + 4 * i), get32(self.cm7, 24 + 4 * i)
            base = (adc - u0) * npv / umax if umax else 0.0
            uu0, uumax = get32(self.cm7, 36 + 4 * i), get32(self.cm7, 44 + 4 * i)
            out.append((adc, base, (adc - uu0) * npv / uumax if uumax else base))
        return out

    def status_block(self):
        d = bytearray(254)
        for i, (adc, base, user) in enumerate(self.sensors()):
            put32(d, 72 + 4 * i, adc)
            put32(d, 80 + 4 * i, round(base * 10000))
            put32(d, 88 + 4 * i, round((user - self.tare[i]) * 10000))
        put16(d, 0, 1 if self.running else 0)
        d[66], d[67] = 3, 17                       # Dlc_PO
        put32(d, 68, self.result if self.flag else 0)   # WeightCurrent, 1/10000 kg
        put16(d, 104, self.flag)
        put16(d, 106, self.noise)                  # Delta, 1/10 g
        put32(d, 108, self.result)                 # Result, 1/10 g
        put16(d, 134, self.measure_id)
        return d

    def group_block(self):
        g = self.groups[self.group]
        d = bytearray(64)
        put16(d, 0, self.group)
        for n, k in enumerate(TIMING[1:]):
            put16(d, 2 + 2 * n, g[k])
        for n, k in enumerate(GATES):
            put16(d, 26 + 2 * n, g[k])
        return d

    def read(self, addr, qty):
        if addr == 0x0000:
            return self.cm4
        if addr == 0x0020:
            return self.cm7
        if addr == 0x0080:
            return self.group_block()
        if addr == 0x00A0:
            return self.status_block()
        return None

    def write(self, addr, data):
        self.frames.append("%04X:%s" % (addr, data.hex()))
        del self.frames[:-50]
        if addr == 0x0000:
            self.cm4[14:64] = data[14:64]
        elif addr == 0x0020:
            self.cm7[6:32] = data[6:32]
        elif addr == 0x0080:
            g = self.groups[self.group]
            for n, k in enumerate(TIMING):
                g[k] = get16(data, 2 * n)
            for n, k in enumerate(GATES):
                g[k] = get16(data, 26 + 2 * n)
        elif addr == 0x0040:
            if len(data) >= 78 and data[65] in (1, 2):
                self.running = data[65] == 1
            if len(data) >= 78 and data[65] == 0 and data[69]:
                self.group = data[69]
            if data[1]:
                self.mode = data[1]
                self.modes.append(data[1])
            if len(data) > 19 and data[19] == 1 and get16(data, 16):
                self.accepted.append(get16(data, 16))
            if len(data) > 27 and data[27] == 1 and get16(data, 24):
                self.splitter_accepts.append(get16(data, 24))
            if len(data) > 23 and get16(data, 20):
                self.camera_accepts.append([get16(data, 20), data[23]])
            if len(data) > 11 and data[11] == 1:
                self.zero += 1
                self.tare = [user for _, _, user in self.sensors()]

    def weigh(self, grams):
        g = self.groups[self.group]
        self.measure_id = (self.measure_id % 65535) + 1
        self.result = int(round(grams * 10))
        self.load = grams
        self.noise = 3 + self.measure_id % 3
        if g["MinGate"] and grams < g["MinGate"]:
            self.flag = 4
        elif g["MaxGate"] and grams > g["MaxGate"]:
            self.flag = 5
        else:
            self.flag = 1
        return {"measure_id": self.measure_id, "flag": self.flag}

    def state(self):
        return {"running": self.running, "mode": self.mode, "modes": self.modes, "group": self.group,
                "timing": self.groups[self.group], "accepted": self.accepted,
                "camera_accepts": self.camera_accepts, "splitter_accepts": self.splitter_accepts,
                "zero": self.zero, "clients": self.clients, "cm4": self.cm4.hex(), "cm7": self.cm7.hex(), "frames": self.frames}


def answer(plc, frame):
    if len(frame) < 8 or crc16(frame[:-2]) != (frame[-2] | frame[-1] << 8) or frame[0] != 1:
        return None
    addr, qty = get16(frame, 2), get16(frame, 4)
    with plc.lock:
        if frame[1] == 3:
            data = plc.read(addr, qty)
            if data is None:
                return with_crc(bytes([1, 0x83, 2]))
            return with_crc(bytes([1, 3, len(data)]) + bytes(data))
        if frame[1] == 16:
            plc.write(addr, bytes(frame[7:-2]))
            return with_crc(bytes(frame[:6]))
    return None


def listen(port):
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", port))
    srv.listen(4)
    return srv


def serve_plc(plc, srv):
    while True:
        conn, _ = srv.accept()
        with plc.lock:
            plc.clients += 1
        threading.Thread(target=plc_client, args=(plc, conn), daemon=True).start()


def frame_length(buf):
    if len(buf) < 7:
        return 0
    if buf[1] == 3:
        return 8
    if buf[1] == 16:
        return 7 + buf[6] + 2
    return len(buf)


def plc_client(plc, conn):
    buf = b""
    with conn:
        while True:
            try:
                chunk = conn.recv(4096)
            except OSError:
                return
            if not chunk:
                return
            buf += chunk
            while True:
                n = frame_length(buf)
                if n == 0 or len(buf) < n:
                    break
                frame, buf = buf[:n], buf[n:]
                reply = answer(plc, frame)
                if reply:
                    conn.sendall(reply)


def serve_control(plc, srv):
    while True:
        conn, _ = srv.accept()
        threading.Thread(target=control_client, args=(plc, conn), daemon=True).start()


def control_client(plc, conn):
    with conn, conn.makefile("rw") as f:
        for line in f:
            parts = line.split()
            if not parts:
                continue
            with plc.lock:
                if parts[0] == "weigh" and len(parts) == 2:
                    out = plc.weigh(float(parts[1]))
                elif parts[0] == "state":
                    out = plc.state()
                else:
                    out = {"error": "unknown command"}
            f.write(json.dumps(out) + "\n")
            f.flush()


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=1111)
    ap.add_argument("--control", type=int, default=0)
    a = ap.parse_args()
    plc = Plc()
    srv, control = listen(a.port), listen(a.control or a.port + 1)
    threading.Thread(target=serve_control, args=(plc, control), daemon=True).start()
    print("plc stand-in on 127.0.0.1:%d" % a.port, flush=True)
    serve_plc(plc, srv)


if __name__ == "__main__":
    main()
