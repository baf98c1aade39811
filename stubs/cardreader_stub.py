#!/usr/bin/env python3
"""Stand-in for the serial card issuer/recharger that src/RWCardBase.cs drives (no device here).

It opens a pseudo-terminal, links its slave at the path given on the command line, keeps the
slave open itself, prints one line when ready, and answers the frames RWCardBase sends:
    sent:     20 LEN XOR CMD DATA.. 0D         LEN = 1 + bytes of DATA, XOR = CMD ^ DATA bytes
    answered: 20 TOTAL XOR CMD STATUS DATA.. 0D TOTAL = bytes of the whole frame, STATUS 00 = done
The card is an M1 card of 16 sectors x 4 blocks x 16 bytes, with CPU card files 1-3 (43, 17, 17
bytes), kept in memory while it runs; 9B shows an amount on the display; the ATM cash box
holds the records given with --atm. With --unplug-after N it goes dead after N frames, as if
its cable were pulled: it reads and answers nothing more, and a write to the port times out.
Each command it answers is logged on standard output.
"""
import argparse
import os
import signal
import sys
import termios
import tty

OK, FAIL = 0x00, 0x01
TRAILER = bytes.fromhex("FFFFFFFFFFFF" "FF078069" "FFFFFFFFFFFF")
UID = bytes.fromhex("A1B2C3D4")
CARD_TYPE = bytes.fromhex("080400")  # 类型码 + ATQA
NO_RECORD = bytes.fromhex("2002D0D00D")


def xor(data):
    result = 0
    for b in data:
        result ^= b
    return result


def answer(cmd, status, data=b""):
    body = bytes([cmd, status]) + data
    return bytes([0x20, len(body) + 4, xor(body)]) + body + b"\x0d"


class Reader:
    def __init__(self, card, records):
        self.card = card
        self.blocks = [bytearray(TRAILER if i % 4 == 3 else 16) for i in range(64)]
        self.files = {1: bytes(43), 2: bytes(17), 3: bytes(17)}
        self.key = None
        self.sector = None
        self.records = records
        self.next_record = len(records)

    def key_a(self, sector):
        return bytes(self.blocks[sector * 4 + 3][:6])

    def handle(self, cmd, data):
        """Returns (answer frame or None, note)."""
        if cmd == 0x80:
            return answer(cmd, OK), "reset"
        if cmd == 0x8B:
            return None, "beep"
        if cmd == 0x9B and len(data) == 4:
            return None, "show %.2f (%s)" % (int.from_bytes(data, "big") / 100, data.hex().upper())
        if cmd == 0x84 and len(data) == 6:
            self.key = bytes(data)
            return answer(cmd, OK), "load key " + data.hex().upper()
        if cmd in (0x8C, 0x00):
            return self.atm(cmd)
        if not self.card:
            return answer(cmd, FAIL), "no card (failed)"
        if cmd == 0x81:
            self.sector = None
            return answer(cmd, OK), "request"
        if cmd == 0x82:
            return answer(cmd, OK, UID), "anticollision"
        if cmd == 0x83:
            return answer(cmd, OK, CARD_TYPE), "select"
        if cmd == 0x85 and len(data) == 2 and data[0] < 16 and data[1] == 0xAA:
            if self.key != self.key_a(data[0]):
                self.sector = None
                return answer(cmd, FAIL), "authenticate sector %d: wrong key (failed)" % data[0]
            self.sector = data[0]
            return answer(cmd, OK), "authenticate sector %d" % data[0]
        if cmd in (0x86, 0x87) and len(data) == (1 if cmd == 0x86 else 17) and data[0] < 64:
            block = data[0]
            if block // 4 != self.sector:
                return answer(cmd, FAIL), "block %d: sector not authenticated (failed)" % block
            if cmd == 0x86:
                return answer(cmd, OK, bytes(self.blocks[block])), "read block %d" % block
            self.blocks[block][:] = data[1:]
            return answer(cmd, OK), "write block %d: %s" % (block, data[1:].hex().upper())
        if cmd == 0x8F:
            return answer(cmd, OK), "CPU key authentication"
        if cmd in (0x90, 0x91, 0x92) and len(data) == 1:
            return answer(cmd, OK, self.files[cmd - 0x8F]), "read file %d" % (cmd - 0x8F)
        if cmd in (0x93, 0x94, 0x95):
            self.files[cmd - 0x92] = bytes(data)
            return answer(cmd, OK), "write file %d: %s" % (cmd - 0x92, data.hex().upper())
        return answer(cmd, FAIL), "unknown or malformed command %02X (failed)" % cmd

    def atm(self, cmd):
        """Cash box: its length byte is decimal and counts the frame less 3 bytes."""
        if cmd == 0x8C:
            self.next_record = 0
            if self.records:
                return bytes.fromhex("20038C8C000D"), "cash box: %d records" % len(self.records)
        elif self.next_record < len(self.records):
            uid, value1, value2, stamp = self.records[self.next_record]
            self.next_record += 1
            return (bytes.fromhex("2017" + uid + "00") + int(value1).to_bytes(2, "big") + int(value2).to_bytes(4, "big")
                    + bytes.fromhex(stamp) + b"\x0d"), "cash box record %s" % uid
        self.next_record = len(self.records)
        return NO_RECORD, "cash box: no more records"


def unplug(master, slave, reply):
    """Gives the last reply, then goes dead: the port's output is stopped first, so that any
    later write to the port times out, and nothing more is read."""
    termios.tcflow(slave, termios.TCOOFF)
    if reply is not None:
        os.write(master, reply)
    print("unplugged", flush=True)
    while True:
        signal.pause()


def serve(master, slave, reader, unplug_after):
    buffer = bytearray()
    frames = 0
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
            if frame[-1] != 0x0D or frame[2] != xor(frame[3:-1]):
                reply, note = answer(frame[3], FAIL), "bad frame %s (failed)" % frame.hex().upper()
            else:
                reply, note = reader.handle(frame[3], frame[4:-1])
            print("%02X %s" % (frame[3], note), flush=True)
            frames += 1
            if frames == unplug_after:
                unplug(master, slave, reply)
            if reply is not None:
                os.write(master, reply)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("link", help="path at which to link the serial port (str_Params' PORT)")
    parser.add_argument("--no-card", action="store_true", help="start with no card on the reader")
    parser.add_argument("--atm", nargs=4, action="append", default=[], metavar=("UID", "VALUE1", "VALUE2", "YYMMDDHHMMSS"),
                        help="a record in the ATM cash box: UID 8 hex, VALUE1 and VALUE2 in hundredths (repeatable)")
    parser.add_argument("--unplug-after", type=int, default=0, metavar="N", help="go dead after N frames")
    args = parser.parse_args()
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        print("ready on %s (%s)" % (args.link, os.ttyname(slave)), flush=True)
        serve(master, slave, Reader(not args.no_card, args.atm), args.unplug_after)
    finally:
        os.remove(args.link)


if __name__ == "__main__":
    main()
