#!/usr/bin/env python3
"""Stand-in for the serial card issuer/recharger that src/RWCardBase.cs drives (no device here).

It opens a pseudo-terminal, links its slave at the path given on the command line, keeps the
slave open itself, prints one line when ready, and answers the frames RWCardBase sends:
    sent:     20 LEN XOR CMD DATA.. 0D         LEN = 1 + bytes of DATA, XOR = CMD ^ DATA bytes
    answered: 20 TOTAL XOR CMD STATUS DATA.. 0D TOTAL = bytes of the whole frame, STATUS 00 = done
The card is an M1 card of 16 sectors x 4 blocks x 16 bytes, kept in memory while it runs.
Each command it answers is logged on standard output.
"""
import argparse
import os
import signal
import sys
import tty

OK, FAIL = 0x00, 0x01
TRAILER = bytes.fromhex("FFFFFFFFFFFF" "FF078069" "FFFFFFFFFFFF")
UID = bytes.fromhex("A1B2C3D4")
CARD_TYPE = bytes.fromhex("080400")  # 类型码 + ATQA


def xor(data):
    result = 0
    for b in data:
        result ^= b
    return result


def answer(cmd, status, data=b""):
    body = bytes([cmd, status]) + data
    return bytes([0x20, len(body) + 4, xor(body)]) + body + b"\x0d"


class Reader:
    def __init__(self, card):
        self.card = card
        self.blocks = [bytearray(TRAILER if i % 4 == 3 else 16) for i in range(64)]
        self.key = None
        self.sector = None

    def key_a(self, sector):
        return bytes(self.blocks[sector * 4 + 3][:6])

    def handle(self, cmd, data):
        """Returns (status, data, note); status None means no answer is sent."""
        if cmd == 0x80:
            return OK, b"", "reset"
        if cmd == 0x8B:
            return None, b"", "beep"
        if cmd == 0x84 and len(data) == 6:
            self.key = bytes(data)
            return OK, b"", "load key " + data.hex().upper()
        if not self.card:
            return FAIL, b"", "no card"
        if cmd == 0x81:
            self.sector = None
            return OK, b"", "request"
        if cmd == 0x82:
            return OK, UID, "anticollision"
        if cmd == 0x83:
            return OK, CARD_TYPE, "select"
        if cmd == 0x85 and len(data) == 2 and data[0] < 16 and data[1] == 0xAA:
            if self.key != self.key_a(data[0]):
                self.sector = None
                return FAIL, b"", "authenticate sector %d: wrong key" % data[0]
            self.sector = data[0]
            return OK, b"", "authenticate sector %d" % data[0]
        if cmd in (0x86, 0x87) and len(data) == (1 if cmd == 0x86 else 17) and data[0] < 64:
            block = data[0]
            if block // 4 != self.sector:
                return FAIL, b"", "block %d: sector not authenticated" % block
            if cmd == 0x86:
                return OK, bytes(self.blocks[block]), "read block %d" % block
            self.blocks[block][:] = data[1:]
            return OK, b"", "write block %d: %s" % (block, data[1:].hex().upper())
        return FAIL, b"", "unknown or malformed command %02X" % cmd


def serve(master, reader):
    buffer = bytearray()
    while True:
        chunk = os.read(master, 4096)
        buffer += chunk
        while buffer:
            if buffer[0] != 0x20:
                del buffer[0]
                continue
            if len(buffer) < 2 or len(buffer) < buffer[1] + 4:
                break
            frame = bytes(buffer[:buffer[1] + 4])
            del buffer[:len(frame)]
            cmd, data = frame[3], frame[4:-1]
            if frame[-1] != 0x0D or frame[2] != xor(frame[3:-1]):
                status, data, note = FAIL, b"", "bad frame " + frame.hex().upper()
            else:
                status, data, note = reader.handle(cmd, data)
            print("%02X %s" % (cmd, note) + ("" if status in (None, OK) else " (failed)"), flush=True)
            if status is not None:
                os.write(master, answer(cmd, status, data))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("link", help="path at which to link the serial port (str_Params' PORT)")
    parser.add_argument("--no-card", action="store_true", help="start with no card on the reader")
    args = parser.parse_args()
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        print("ready on %s (%s)" % (args.link, os.ttyname(slave)), flush=True)
        serve(master, Reader(not args.no_card))
    finally:
        os.remove(args.link)


if __name__ == "__main__":
    main()
