#!/usr/bin/env python3
"""Stand-in for the device on its USB serial port (python3, standard library).

Usage: device.py [FIRMWARE_FILE]   (run in the helper's working folder)
Plugs in: opens a pty, links COM3 in this folder to it, lists it in Mono's HKLM store
($MONO_REGISTRY_PATH, else /etc/mono/registry) as \\Device\\USBSER000 = COM3, then writes the
USB device file (idVendor 0x2504, idProduct 0x0300) into $USB_DEVICE_FOLDER (else /dev/bus/usb).
It prints each frame AA 73 LEN FUNC DATA CHK 55 it reads, decoded, and answers in hex text:
model 1 after 0x60; 0x50 switches it to boot mode, where it asks for each next 15 bytes of
firmware with an S and saves what it gets to FIRMWARE_FILE (firmware-received.S19).
A typed `unplug`, or the end of its input, unplugs in reverse and ends it; any other typed line
goes to the helper as it is (GPS text).
"""
import os
import pty
import select
import signal
import struct
import sys
import threading
import tty

COM_NUMBER = 3
VENDOR, PRODUCT = 0x2504, 0x0300
MODEL = 1
PIECE = 15
CONNECT = b"\xaa\x73\x04\x30"
WAYPOINT_TYPES = ["tee", "Rd_f", "Rd_b", "Ld_f", "Ld_b"] + [
    "%s%d_%s" % (kind, n, side) for kind in "WB" for n in range(1, 6) for side in "fb"]

registry = os.path.join(os.environ.get("MONO_REGISTRY_PATH", "/etc/mono/registry"),
                        "LocalMachine", "hardware", "devicemap", "serialcomm", "values.xml")
usb_file = os.path.join(os.environ.get("USB_DEVICE_FOLDER", "/dev/bus/usb"), "001", "002")
link = "COM%d" % COM_NUMBER


def say(text):
    print(text, flush=True)


def floats(data):
    return " ".join("%.6f" % f for f in struct.unpack("<6f", data))


def decode(function, data):
    """The frame's content as a line or more of text."""
    if function == 0x30:
        return "connect: COM%d" % data[0]
    if function == 0x31:
        index, text = struct.unpack("<H", data[:2])[0], data[2:].rstrip(b"\0").decode("latin-1")
        key = text[:len(text) - len(text.lstrip("0123456789"))]
        return "course header: index %d, key %s, name %s" % (index, key, text[len(key):])
    if function == 0x32:
        index, hole, par = struct.unpack("<HBB", data[:4])
        return "course %d hole %d: par %d, %s\ncourse %d hole %d: par %d, %s" % (
            index, hole, par, floats(data[4:28]), index, hole + 1, data[28], floats(data[29:53]))
    if function in (0x33, 0x63):
        return "%s commit: index %d" % ("course" if function == 0x33 else "waypoint",
                                        struct.unpack("<H", data[:2])[0])
    if function == 0x61:
        return "waypoint header: counts %s, %.6f %.6f" % (
            " ".join(str(n) for n in data[:18]), *struct.unpack("<2f", data[18:26]))
    if function == 0x62:
        return "\n".join("waypoint: %s %d %d" % (WAYPOINT_TYPES[data[i]], *struct.unpack("<hh", data[i + 1:i + 5]))
                         for i in range(0, len(data), 5))
    if function == 0x65:
        return "\n".join("table code: %d" % struct.unpack("<I", data[i:i + 4]) for i in range(0, len(data), 4))
    names = {0x34: "course update trigger", 0x50: "enter boot loader", 0x60: "clean data",
             0x64: "waypoint update trigger", 0x66: "table update trigger"}
    return names.get(function, "function %02x: %s" % (function, data.hex(" ")))


class Device:
    def __init__(self, firmware_file):
        self.firmware_file = firmware_file
        self.boot = False
        self.firmware = 0
        self.buffer = b""

    def plug(self):
        self.master, self.slave = pty.openpty()
        tty.setraw(self.slave)
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(self.slave), link)
        os.makedirs(os.path.dirname(registry), exist_ok=True)
        with open(registry, "w") as values:
            values.write('<values>\n<value name="\\Device\\USBSER000"\ntype="string">%s</value>\n</values>\n' % link)
        descriptor = struct.pack("<BBHBBBBHHHBBBB", 18, 1, 0x0200, 2, 0, 0, 64, VENDOR, PRODUCT, 0x0100, 1, 2, 0, 1)
        os.makedirs(os.path.dirname(usb_file), exist_ok=True)
        with open(usb_file, "wb") as usb:
            usb.write(descriptor)
        say("plugged in: %s -> %s, USB device %s" % (link, os.ttyname(self.slave), usb_file))

    def unplug(self):
        for path in (usb_file, registry, link):
            if os.path.lexists(path):
                os.remove(path)
        os.close(self.master)
        os.close(self.slave)
        say("unplugged")

    def send(self, text):
        os.write(self.master, text.encode("latin-1"))

    def receive(self, data):
        self.buffer += data
        while self.buffer:
            if self.boot and not CONNECT.startswith(self.buffer[:4]):
                self.take_firmware()
                continue
            start = self.buffer.find(b"\xaa\x73")
            if start != 0:
                say("unframed: " + self.buffer[:start if start > 0 else len(self.buffer)].hex(" "))
                self.buffer = self.buffer[start:] if start > 0 else b""
                continue
            if len(self.buffer) < 3 or len(self.buffer) < self.buffer[2] + 3:
                return
            frame, self.buffer = self.buffer[:self.buffer[2] + 3], self.buffer[self.buffer[2] + 3:]
            self.answer(frame)

    def answer(self, frame):
        length, function, data = frame[2], frame[3], frame[4:-2]
        check = "" if frame[-2:] == bytes([length, 0x55]) else " (bad check or end byte)"
        say(decode(function, data) + check)
        if function == 0x30:
            self.send("aa730430%02x0455" % data[0] + ("B" if self.boot else ""))
            return
        self.send("aa7304%02x%02x0455" % (function, MODEL if function == 0x60 else 0))
        if function == 0x50:
            self.boot = True
            open(self.firmware_file, "wb").close()
            say("boot mode: firmware goes to " + self.firmware_file)

    def take_firmware(self):
        data, self.buffer = self.buffer, b""
        with open(self.firmware_file, "ab") as saved:
            saved.write(data)
        before, self.firmware = self.firmware, self.firmware + len(data)
        say("firmware: %d bytes, %d in all" % (len(data), self.firmware))
        for _ in range(self.firmware // PIECE - before // PIECE):
            self.send("S")


def main():
    device = Device(sys.argv[1] if len(sys.argv) > 1 else "firmware-received.S19")
    device.plug()
    typed = []
    done = threading.Event()

    def read_typed():
        for line in sys.stdin:
            if line.strip() == "unplug":
                break
            typed.append(line.rstrip("\r\n"))
        done.set()

    threading.Thread(target=read_typed, daemon=True).start()
    signal.signal(signal.SIGTERM, lambda *_: done.set())
    try:
        while not done.is_set():
            while typed:
                device.send(typed.pop(0))
            if select.select([device.master], [], [], 0.1)[0]:
                device.receive(os.read(device.master, 4096))
    except KeyboardInterrupt:
        pass
    finally:
        device.unplug()


if __name__ == "__main__":
    main()
