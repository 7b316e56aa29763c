#!/usr/bin/env python3
"""Stand-in for an OSR serial device (a TCode stroker): opens a pseudo-terminal and links it at the
path given, which is then OSRConfiguration.COMPort. It answers the name request d1 with the device
name and CRLF, and prints every other line it gets, such as L04999I250.
Start: python3 stubs/osr-device.py PATH [DEVICE-NAME]
"""
import os, pty, signal, sys, tty

signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
path = sys.argv[1]
name = sys.argv[2] if len(sys.argv) > 2 else "OSR2 stand-in"
master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(path):
    os.remove(path)
os.symlink(os.ttyname(slave), path)
print("Listening on " + path, flush=True)
pending = b""
try:
    while True:
        pending += os.read(master, 4096)
        *lines, pending = pending.split(b"\n")
        for line in lines:
            line = line.decode().strip()
            if line == "d1":
                os.write(master, (name + "\r\n").encode())
            elif line:
                print(line, flush=True)
finally:
    os.remove(path)
