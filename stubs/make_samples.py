#!/usr/bin/env python3
"""Stand-in data: writes the sample firmware of the made-up model SCX200 into stubs/ftp/.

The S-record file's S0 record ends with the 16-bit sum of all S1 data bytes, where
WritingDialogbox.AnalyzeFirmware reads it. The bin file is the data and a footer of FOOTER bytes
(FooterSize in SCX200.bcvup), read by WritingDialogbox.AnalyzeFirmwareBin: the model name and the
version XORed with 0x55 at 40 and 22 bytes from the end, the sum's low and high bytes at 4 and 3 from
the end. Run: python3 stubs/make_samples.py
"""
import os

MODEL = "SCX200"
HERE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "ftp")
FOOTER = 64
DATA = bytes((i * 37 + i // 256) & 0xFF for i in range(2048))


def srecord(kind, address, data):
    body = bytes([len(address) + len(data) + 1]) + address + data
    return kind + (body + bytes([~sum(body) & 0xFF])).hex().upper()


def write_scn(name, data):
    lines = [srecord("S0", b"\0\0", MODEL.encode() + (sum(data) & 0xFFFF).to_bytes(2, "big"))]
    for offset in range(0, len(data), 32):
        lines.append(srecord("S1", offset.to_bytes(2, "big"), data[offset:offset + 32]))
    lines.append(srecord("S9", b"\0\0", b""))
    with open(os.path.join(HERE, name), "w", newline="\r\n") as f:
        f.write("\n".join(lines) + "\n")


def write_bin(name, data, version):
    footer = bytearray(FOOTER)
    footer[-40:-40 + len(MODEL) + 1] = bytes(c ^ 0x55 for c in MODEL.encode() + b"\0")
    footer[-22:-22 + len(version) + 1] = bytes(c ^ 0x55 for c in version.encode() + b"\0")
    footer[-4:-2] = (sum(data) & 0xFFFF).to_bytes(2, "little")
    with open(os.path.join(HERE, name), "wb") as f:
        f.write(data + footer)


if __name__ == "__main__":
    write_scn(MODEL + "_V1_02_03.scn", DATA)
    write_bin(MODEL + "_V1_02_04.bin", DATA, "V1_02_04")
