#!/usr/bin/env python3
"""Stand-in for the panel PC's display controller, for running the services on a machine without one.

It makes a pseudo-terminal in raw mode, links it at PORT (the services open ./COM3 from their
working folder by default) and answers the frames that mxUcComm sends: F0, length, command and
data, checksum = byte sum of command and data. C7 is answered with the firmware version byte, CA
with the CV firmware version byte, C0 with the brightness; C1 v stores v and is acknowledged with a
C1 frame. Frames with a bad checksum are ignored. Each level (0-255) typed on standard input is a
brightness key press: it is stored and sent in an unsolicited D0 frame.
"""
import argparse
import os
import select
import signal
import sys
import tty


def frame(*data):
    return bytes([0xF0, len(data), *data, sum(data) & 0xFF])


def main():
    number = lambda text: int(text, 0)
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("port", help="path of the link to make, for example ./COM3")
    parser.add_argument("--version", type=number, default=0x12, help="firmware version byte (0x12 reads V1.2)")
    parser.add_argument("--cvversion", type=number, default=0x10, help="CV firmware version byte")
    parser.add_argument("--brightness", type=number, default=100, help="starting brightness, 0-255")
    args = parser.parse_args()
    answers = {0xC7: args.version, 0xCA: args.cvversion}
    brightness = args.brightness

    # The slave end stays open here, so the master end keeps working while no service has the port.
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.port):
        os.remove(args.port)
    os.symlink(os.ttyname(slave), args.port)
    for ending in (signal.SIGTERM, signal.SIGHUP):
        signal.signal(ending, lambda *_: sys.exit(0))
    print(f"controller on {args.port}; type a level 0-255 to press the brightness key", flush=True)

    inputs, received, typed = [master, 0], b"", b""
    try:
        while True:
            ready = select.select(inputs, [], [])[0]
            if 0 in ready:
                chunk = os.read(0, 256)
                if not chunk:
                    inputs.remove(0)
                typed += chunk
                while b"\n" in typed:
                    line, typed = typed.split(b"\n", 1)
                    level = int(line) if line.strip().isdigit() else -1
                    if 0 <= level <= 255:
                        brightness = level
                        os.write(master, frame(0xD0, level))
                    else:
                        print("a level is 0-255", flush=True)
            if master in ready:
                received += os.read(master, 256)
                while True:
                    start = received.find(0xF0)
                    received = received[start:] if start >= 0 else b""
                    if len(received) >= 2 and received[1] == 0:
                        received = received[2:]
                        continue
                    if len(received) < 2 or len(received) < received[1] + 3:
                        break
                    length = received[1]
                    data, checksum = received[2:2 + length], received[2 + length]
                    received = received[3 + length:]
                    if sum(data) & 0xFF != checksum:
                        continue
                    if data[0] in answers:
                        os.write(master, frame(data[0], answers[data[0]]))
                    elif data[0] == 0xC0:
                        os.write(master, frame(0xC0, brightness))
                    elif data[0] == 0xC1 and length >= 2:
                        brightness = data[1]
                        os.write(master, frame(0xC1, brightness))
    finally:
        os.remove(args.port)


if __name__ == "__main__":
    main()
