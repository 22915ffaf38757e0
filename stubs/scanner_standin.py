#!/usr/bin/env python3
"""STAND-IN for the hand barcode scanner (serial), which cannot be had here.

Opens a pty and links its program side to --link (default /tmp/wline-scanner-tty), the port named
by SCANNER= in wline.cfg. Each line sent to the control port 127.0.0.1:--control (default 1114)
is written to the pty as a scanned code, CRLF-terminated; the answer is {"ok": true}.
"""
import argparse, json, os, pty, socket, threading, tty


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--link", default="/tmp/wline-scanner-tty")
    ap.add_argument("--control", type=int, default=1114)
    a = ap.parse_args()
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(a.link):
        os.remove(a.link)
    os.symlink(os.ttyname(slave), a.link)

    def drain():
        while True:
            try:
                os.read(master, 4096)
            except OSError:
                return

    threading.Thread(target=drain, daemon=True).start()
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", a.control))
    srv.listen(4)
    print("scanner stand-in on %s" % a.link, flush=True)
    while True:
        conn, _ = srv.accept()
        with conn, conn.makefile("rw", newline="") as f:
            for line in f:
                code = line.rstrip("\r\n")
                os.write(master, (code + "\r\n").encode("utf-8"))
                f.write(json.dumps({"ok": True}) + "\n")
                f.flush()


if __name__ == "__main__":
    main()
