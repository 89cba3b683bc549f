#!/usr/bin/env python3
"""Stand-in for the Sega Master System flash cartridge on its USB serial port.

Usage: python3 stubs/cartridge.py FLASH COMMAND [ARG...]

Opens a pseudo-terminal, links its slave as /dev/ttyUSB<n> and runs COMMAND in a mount namespace of
its own whose /sys/class/tty lists that one port. Meanwhile it answers as the cartridge does:
"+t" (the probe) with 'k'; "+o" and "+g" with one byte N with 'k' once FLASH is erased, then each
32 KB chunk (one for "+o", 2*N for "+g") is appended to FLASH and answered with 'k'.
"""
import os
import subprocess
import sys
import threading
import tty

CHUNK = 32768


def read(fd, count):
    data = b''
    while len(data) < count:
        data += os.read(fd, count - len(data))
    return data


def serve(fd, flash):
    while True:
        if read(fd, 1) != b'+':
            continue
        command = read(fd, 1)
        if command == b't':
            os.write(fd, b'k')
            continue
        if command == b'o':
            chunks = 1
        elif command == b'g':
            chunks = 2 * read(fd, 1)[0]
        else:
            continue
        open(flash, 'wb').close()
        os.write(fd, b'k')
        for _ in range(chunks):
            data = read(fd, CHUNK)
            with open(flash, 'ab') as f:
                f.write(data)
            os.write(fd, b'k')


def main():
    flash, command = sys.argv[1], sys.argv[2:]
    master, slave = os.openpty()
    tty.setraw(slave)
    pts = os.ttyname(slave)
    n = pts.rsplit('/', 1)[1]
    link = '/dev/ttyUSB' + n
    os.symlink(pts, link)
    try:
        threading.Thread(target=serve, args=(master, flash), daemon=True).start()
        script = ('mount -t tmpfs tty /sys/class/tty && mkdir -p /sys/class/tty/ttyUSB%s/device/tty'
                  ' && exec "$@"' % n)
        status = subprocess.call(['unshare', '-m', 'sh', '-c', script, 'sh'] + command)
    finally:
        os.remove(link)
    sys.exit(status)


main()
