#!/usr/bin/env python3
"""A plain stand-in for the USB HID device's boot loader (IAP); not the real device.

python3 stubs/hid_device.py ROOT plugs in a hidraw-like device with vendor 0 / product 1:
ROOT/sys/class/hidraw/hidraw0/device/uevent names it and ROOT/dev/hidraw0 links to a raw pty.
It reads 65-byte output reports (report id + 64) and answers with 64-byte input reports, and
writes the image it received to ROOT/flash.bin when told to run it. SIGTERM or SIGINT unplugs it."""
import os, pty, shutil, signal, struct, sys, tty

root = sys.argv[1]
sysdir = os.path.join(root, "sys/class/hidraw/hidraw0")
node = os.path.join(root, "dev/hidraw0")
master, slave = pty.openpty()
tty.setraw(slave)
os.makedirs(os.path.join(sysdir, "device"), exist_ok=True)
with open(os.path.join(sysdir, "device/uevent"), "w") as f:
    f.write("HID_ID=0003:00000000:00000001\n")
os.makedirs(os.path.dirname(node), exist_ok=True)
os.symlink(os.ttyname(slave), node)


def unplug(signum, frame):
    os.remove(node)
    shutil.rmtree(sysdir)
    sys.exit(0)


signal.signal(signal.SIGTERM, unplug)
signal.signal(signal.SIGINT, unplug)

flash = bytearray(b"\xff" * 128 * 1024)
size = checksum = offset = length = pos = 0


def answer(data):
    os.write(master, bytes(data).ljust(64, b"\0"))


print("plugged in at", node, flush=True)
while True:
    report = b""
    while len(report) < 65:
        report += os.read(master, 65 - len(report))
    r = report[1:]
    print("command 0x%02X" % r[0], flush=True)
    if r[0] == 0x00:
        answer([0x00, 0x0E, 0x55, 0x55, 0x55])
    elif r[0] == 0x01:
        size, checksum = struct.unpack(">II", r[1:9])
        answer(r)
    elif r[0] == 0x02:
        offset, length = struct.unpack(">IH", r[1:7])
        pos = 0
        answer(r[:7] + b"\x01")
    elif r[0] == 0x03:
        n = max(0, min(31, length - pos))
        flash[offset + pos:offset + pos + n] = r[1:1 + n]
        pos += n
    elif r[0] == 0x04:
        answer([0x04, 1 if sum(flash[:size]) & 0xFFFFFFFF == checksum else 0])
    elif r[0] == 0x05:
        with open(os.path.join(root, "flash.bin"), "wb") as f:
            f.write(flash[:size])
