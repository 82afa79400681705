#!/usr/bin/env python3
# Stand-in for the sensor board: a pseudo-terminal that answers each command by streaming STREAM_FILE.
# Usage: python3 stubs/board.py STREAM_FILE LINK   (LINK is the port to open, like /dev/ttyUSB0)
import os, pty, sys, tty

stream_file, link = sys.argv[1], sys.argv[2]
with open(stream_file, "rb") as f:
    stream = f.read()
master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(slave), link)
print("ready", flush=True)
while True:
    command = os.read(master, 1024)
    print(repr(command), flush=True)
    data = stream
    while data:
        data = data[os.write(master, data):]
