#!/usr/bin/env python3
"""Stand-in for a UX unit on its USB serial port.

usage: WMI_INSTANCES=DIR ux_device.py COMn "firmware line"

Opens a pseudo-terminal, links it as COMn in the current folder (Mono opens a port name as a
path, so the program must run in the same folder) and writes its Win32_PnPEntity instance into
DIR for the WMI stand-in. It answers INFO (ended by \\n or \\r) with the firmware line and prints
what it got. When the port is set to 1200 baud, the bootloader touch, it leaves as the unit does
when it reboots into its bootloader: it removes its port and its instance, and ends.
"""
import os
import pty
import select
import signal
import sys
import termios

port, firmware = sys.argv[1], sys.argv[2]
instance = os.path.join(os.environ["WMI_INSTANCES"], "Win32_PnPEntity", port)

master, slave = pty.openpty()  # the slave stays open here too, so the unit outlives each close
os.makedirs(os.path.dirname(instance), exist_ok=True)
os.symlink(os.ttyname(slave), port)
with open(instance, "w") as f:
    f.write("Caption=USB Serial Device (%s)\n" % port
            + "Description=USB Serial Device\n"
            + "PNPClass=Ports\n"
            + "DeviceID=USB\\VID_2E8A&PID_000A\\%s\n" % port
            + "HardwareID[]=USB\\VID_2E8A&PID_000A&REV_0100\n"
            + "HardwareID[]=USB\\VID_2E8A&PID_000A\n")
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
print("UX on %s" % port, flush=True)

try:
    received = b""
    while termios.tcgetattr(slave)[5] != termios.B1200:
        if not select.select([master], [], [], 0.05)[0]:
            continue
        data = os.read(master, 1024)
        print("got %r" % data, flush=True)
        received += data
        while b"\n" in received or b"\r" in received:
            end = min(i for i in (received.find(b"\n"), received.find(b"\r")) if i >= 0)
            line, received = received[:end], received[end + 1:]
            if line.strip() == b"INFO":
                os.write(master, firmware.encode() + b"\n")
    print("1200 baud touch: rebooting into the bootloader", flush=True)
finally:
    os.remove(port)
    os.remove(instance)
