#!/usr/bin/env python3
"""Test helper, run inside stubs/cartridge.py's namespace: python3 tests/hung_up_port.py COMMAND [ARG...]

Adds a serial port that opens but hangs up as soon as it is set up, so that writing to it fails, and
runs COMMAND.
"""
import fcntl
import os
import subprocess
import sys
import termios
import threading

master, slave = os.openpty()
fcntl.ioctl(master, termios.TIOCPKT, b'\1\0\0\0')
pts = os.ttyname(slave)
n = pts.rsplit('/', 1)[1]
link = '/dev/ttyUSB' + n
os.symlink(pts, link)
os.makedirs('/sys/class/tty/ttyUSB%s/device/tty' % n)
# In packet mode the first read returns when the opener changes the port's settings.
threading.Thread(target=lambda: os.read(master, 64) and os.close(master), daemon=True).start()
try:
    status = subprocess.call(sys.argv[1:])
finally:
    os.remove(link)
sys.exit(status)
