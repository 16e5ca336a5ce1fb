#!/usr/bin/env python3
"""Stand-in for an NFC Forum Type 2 tag laid on a vsmartcard-vpcd virtual reader.

The tag lies on the reader while this script runs; ending it (Ctrl-C, SIGTERM) takes it off.
Usage: virtual_tag.py IMAGE [--port 35963] [--atr HEX]
IMAGE holds the tag's memory from page 0 in hex (whitespace ignored), 4 bytes a page.
"""
import argparse
import socket
import struct

ULTRALIGHT_ATR = "3B8F8001804F0CA0000003060300030000000068"
GET_ATR = 4


def answer(memory, apdu):
    """Answers a READ BINARY (FF B0 00 page Le) from the image; any other APDU is not supported."""
    if len(apdu) == 5 and apdu[:3] == b"\xff\xb0\x00":
        start = apdu[3] * 4
        end = start + (apdu[4] or 256)
        if end > len(memory):
            return b"\x6a\x82"
        return memory[start:end] + b"\x90\x00"
    return b"\x6d\x00"


def receive(sock, count):
    data = b""
    while len(data) < count:
        chunk = sock.recv(count - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("image")
    parser.add_argument("--port", type=int, default=35963)
    parser.add_argument("--atr", default=ULTRALIGHT_ATR)
    args = parser.parse_args()
    with open(args.image) as f:
        memory = bytes.fromhex("".join(f.read().split()))
    atr = bytes.fromhex(args.atr)

    with socket.create_connection(("localhost", args.port)) as sock:
        try:
            while True:
                (length,) = struct.unpack(">H", receive(sock, 2))
                message = receive(sock, length)
                if len(message) > 1:
                    reply = answer(memory, message)
                elif message[0] == GET_ATR:
                    reply = atr
                else:
                    continue  # power off, power on or reset: no answer
                sock.sendall(struct.pack(">H", len(reply)) + reply)
        except (EOFError, KeyboardInterrupt):
            pass


if __name__ == "__main__":
    main()
