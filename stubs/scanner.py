#!/usr/bin/env python3
"""Stand-in for the scanner (a device that can't be had here), on a serial pseudo-terminal.

It speaks the update protocol that WritingDialogbox and usscRemote use: every line and every reply ends
in CR. It opens a pty and links PORT to it; start the program with PORT as its COM port (Mono needs
stubs/ptyshim.c preloaded to open a pty).

    python3 stubs/scanner.py PORT [--model SCX200] [--power-on] [--off]

--power-on starts it in power-on mode (it enters firmware-writing mode after the programming-mode
commands), else it starts in firmware-writing mode; --off leaves it silent, as a scanner turned off.
At the end of the data it prints what it received.
"""
import argparse
import os
import select
import time
import tty

POWER_ON = {"": "ERR", "EPG": "EPG,OK", "PRG": "PRG,OK", "MMM,2468": "MMM,OK", "FWM,Calvelin": "FWM,OK"}
ADDRESS_AND_SUM = {"S1": 3, "S2": 4, "S3": 5}
BLOCK = 256  # data bytes between two ACKs


class Scanner:
    def __init__(self, master, options):
        self.master = master
        self.options = options
        self.writing_mode = not options.power_on
        self.data_mode = self.bin_mode = False

    def reply(self, text):
        os.write(self.master, text.encode() + b"\r")

    def command(self, line):
        if not self.writing_mode:
            self.reply(POWER_ON.get(line, "ERR"))
            self.writing_mode = line == "FWM,Calvelin"  # restarts in firmware-writing mode
            return
        word = line.split(" ")[0]
        if word == "*MDL":
            self.reply(self.options.model)
        elif word == "*ULE":
            time.sleep(1)  # erasing
            self.reply("OK")
        elif word in ("*SPD", "*OFF"):
            self.reply("OK")
            if word == "*OFF":  # turned off: it starts again as it first started
                self.writing_mode = not self.options.power_on
        elif word == "*SCB":
            self.reply(line[1:])
        elif word == "*WWS":
            self.reply("WWS %d" % BLOCK)
        elif word in ("*PGL", "*BIN", "*PRG"):
            self.reply("OK")
            self.bin_mode |= word == "*BIN"
            self.data_mode = word == "*PRG"
            self.count = self.total = self.sum = 0
        else:
            self.reply("UNKNOWN COMMAND")

    def data(self, line):
        if self.bin_mode:
            self.received(bytes.fromhex(line))
        elif line[:2] in ADDRESS_AND_SUM:
            head = ADDRESS_AND_SUM[line[:2]]
            payload = max(int(line[2:4], 16) - head, 0)
            start = 4 + 2 * (head - 1)
            self.received(bytes.fromhex(line[start:start + 2 * payload]))
        elif line[:2] in ("S7", "S8", "S9"):
            self.program_end()

    def received(self, data):
        self.total += len(data)
        self.sum = (self.sum + sum(data)) & 0xFFFF
        self.count += len(data)
        if self.count >= BLOCK:
            self.reply("ACK")
            self.count -= BLOCK

    def program_end(self):
        self.data_mode = self.bin_mode = False
        self.reply("PROGRAM END")
        self.reply("CHECKSUM=%04XH" % self.sum)
        print("received %d data bytes, sum %04X" % (self.total, self.sum), flush=True)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("port")
    parser.add_argument("--model", default="SCX200")
    parser.add_argument("--power-on", action="store_true")
    parser.add_argument("--off", action="store_true")
    options = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)  # the slave stays open here, so the master reads on while the program reopens it
    if os.path.lexists(options.port):
        os.remove(options.port)
    os.symlink(os.ttyname(slave), options.port)
    print("scanner on " + options.port, flush=True)

    scanner = Scanner(master, options)
    pending = b""
    while True:
        ready, _, _ = select.select([master], [], [], 1.0)
        if not ready:
            if scanner.data_mode and scanner.bin_mode and scanner.total > 0:
                scanner.program_end()  # the bin data has stopped
            continue
        pending += os.read(master, 65536).replace(b"\x11", b"").replace(b"\x13", b"")
        *lines, pending = pending.split(b"\r")
        for line in lines:
            text = line.decode("ascii", "replace").strip("\n")
            if options.off:
                continue
            if scanner.data_mode:
                scanner.data(text)
            else:
                scanner.command(text)


if __name__ == "__main__":
    main()
