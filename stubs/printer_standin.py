#!/usr/bin/env python3
"""STAND-IN for a label printer (TSC or Godex), which cannot be had here.

A TCP sink on HOST:PORT (default 127.0.0.1:9100, the port the program sends to): each connection
is one print job, stored as it came in --dir (default ./printer-jobs) as job_0001.prn, ...
Several printers run side by side on other loopback addresses (127.0.0.2, 127.0.0.3).
Usage: printer_standin.py [--host 127.0.0.1] [--port 9100] [--dir printer-jobs]
"""
import argparse, os, socket, threading


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=9100)
    ap.add_argument("--dir", default="printer-jobs")
    a = ap.parse_args()
    os.makedirs(a.dir, exist_ok=True)
    lock = threading.Lock()
    count = [0]

    def job(conn):
        data = b""
        with conn:
            while True:
                chunk = conn.recv(65536)
                if not chunk:
                    break
                data += chunk
        with lock:
            count[0] += 1
            name = os.path.join(a.dir, "job_%04d.prn" % count[0])
        with open(name + ".part", "wb") as f:
            f.write(data)
        os.replace(name + ".part", name)

    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind((a.host, a.port))
    srv.listen(16)
    print("printer stand-in on %s:%d -> %s" % (a.host, a.port, a.dir), flush=True)
    while True:
        conn, _ = srv.accept()
        threading.Thread(target=job, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    main()
