#!/usr/bin/env python3
"""STAND-IN for the Prot100 serial scale, which cannot be had here.

Opens a pty and links its program side to --link (default /tmp/wline-scale-tty; the path must
contain "tty" so that ScalesSyrifenLocal takes it as a serial port), or with --port listens on
127.0.0.1:--port for the program's ip:port connection instead. Answers the frames
ScalesSyrifenLocal sends (F8 55 CE, length, command, payload, CRC-16/0x1021 from the command on):
41 scale info, 0x00 device info, 117 metrology, 35 weight, 114 zero. The control port
(127.0.0.1:--control, default 1113) takes one command a line and answers one JSON line:
  weigh <grams>   -> the load moves for three reads, then stands still at that weight
  remove          -> the platform is empty again
  state           -> weight, stable, reads, zeros
"""
import argparse, json, os, pty, socket, threading, tty


def crc16(buf):
    cksum = 0
    for b in buf:
        dat, j = 0, (cksum >> 8) << 8
        for _ in range(8):
            if (j ^ dat) & 0x8000:
                dat = ((dat << 1) ^ 0x1021) & 0xFFFF
            else:
                dat = (dat << 1) & 0xFFFF
            j = (j << 1) & 0xFFFF
        cksum = (dat ^ (cksum << 8) ^ b) & 0xFFFF
    return cksum


def frame(cmd, payload=b""):
    body = bytes([cmd]) + bytes(payload)
    c = crc16(body)
    n = len(body)
    return bytes([0xF8, 0x55, 0xCE, n & 0xFF, n >> 8]) + body + bytes([c & 0xFF, c >> 8])


class Scale:
    def __init__(self):
        self.lock = threading.Lock()
        self.weight = 0
        self.moving = 0
        self.reads = 0
        self.zeros = 0

    def reply(self, cmd):
        if cmd == 41:
            p = bytes([0x12, 0x34, 0x56, 0x78, 0x9A]) + bytes([0x01, 0x00, 0x0F]) + bytes([0x15, 0x03, 0x24])
            p += (7).to_bytes(4, "little") + bytes([54]) + bytes(12) + "Stand-in scale\r\n".encode("cp1251")
            return frame(42, p)
        if cmd == 0x00:
            p = bytes([0, 0, 0x01, 0x00, 0x0F]) + (0x0A0B0C0D).to_bytes(4, "little") + bytes([2, 0, 0])
            p += (7).to_bytes(4, "little") + bytes([1, 1, 1])
            return frame(0x01, p)
        if cmd == 117:
            text = "Max=15 kg\nMin=100 g\ne=5 g\nT=-15 kg\nFix=0\nCode=7\nVer=1.0\nKS=0000\n"
            return frame(118, text.encode("cp1251"))
        if cmd == 35:
            with self.lock:
                self.reads += 1
                stable = 0 if self.moving > 0 else 1
                if self.moving > 0:
                    self.moving -= 1
                w = self.weight + (7 if not stable else 0)
            p = (w & 0xFFFFFFFF).to_bytes(4, "little") + bytes([1, stable, 0, 1 if w == 0 else 0]) + bytes(4)
            return frame(36, p)
        if cmd == 114:
            with self.lock:
                self.zeros += 1
                self.weight = 0
            return frame(39)
        return frame(40, bytes([8]))


def decode(buf):
    """Returns (command, rest) for a whole valid frame at the start of buf, or (None, buf)."""
    while buf and buf[0] != 0xF8:
        buf = buf[1:]
    if len(buf) < 8:
        return None, buf
    n = buf[3] | buf[4] << 8
    if len(buf) < n + 7:
        return None, buf
    body = buf[5:5 + n]
    crc = buf[5 + n] | buf[6 + n] << 8
    if buf[1] != 0x55 or buf[2] != 0xCE or crc16(body) != crc:
        return -1, buf[n + 7:]
    return body[0], buf[n + 7:]


def serve_port(scale, master):
    buf = b""
    while True:
        try:
            chunk = os.read(master, 4096)
        except OSError:
            return
        if not chunk:
            return
        buf += chunk
        while True:
            cmd, buf = decode(buf)
            if cmd is None:
                break
            os.write(master, scale.reply(cmd) if cmd >= 0 else frame(40, bytes([11])))


def control(scale, srv):
    while True:
        conn, _ = srv.accept()
        threading.Thread(target=control_client, args=(scale, conn), daemon=True).start()


def control_client(scale, conn):
    with conn, conn.makefile("rw") as f:
        for line in f:
            parts = line.split()
            with scale.lock:
                if parts[:1] == ["weigh"] and len(parts) == 2:
                    scale.weight, scale.moving = int(round(float(parts[1]))), 3
                    out = {"weight": scale.weight}
                elif parts[:1] == ["remove"]:
                    scale.weight, scale.moving = 0, 0
                    out = {"weight": 0}
                elif parts[:1] == ["state"]:
                    out = {"weight": scale.weight, "stable": scale.moving == 0, "reads": scale.reads, "zeros": scale.zeros}
                else:
                    out = {"error": "unknown command"}
            f.write(json.dumps(out) + "\n")
            f.flush()


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--link", default="/tmp/wline-scale-tty")
    ap.add_argument("--control", type=int, default=1113)
    ap.add_argument("--port", type=int, default=0)
    a = ap.parse_args()
    scale = Scale()
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", a.control))
    srv.listen(4)
    threading.Thread(target=control, args=(scale, srv), daemon=True).start()
    if a.port:
        tcp = socket.create_server(("127.0.0.1", a.port))
        print("scale stand-in on 127.0.0.1:%d" % a.port, flush=True)
        while True:
            conn, _ = tcp.accept()
            with conn:
                serve_port(scale, conn.fileno())
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(a.link):
        os.remove(a.link)
    os.symlink(os.ttyname(slave), a.link)
    print("scale stand-in on %s" % a.link, flush=True)
    serve_port(scale, master)


if __name__ == "__main__":
    main()
