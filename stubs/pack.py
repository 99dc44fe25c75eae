#!/usr/bin/env python3
"""Stand-in for the maker's packing tool: writes the built stub, then a zip of the payload, then
the 16-byte footer that SetupForm reads (UInt64 little-endian offset of the zip, then LA2026OK).
The payload always carries a copy of the stub named Uninstall_LoginAuto_Pro.exe.
Usage: pack.py STUB.exe PAYLOAD_DIR OUT.exe"""
import io, os, struct, sys, zipfile


def pack(stub, out, entries):
    """entries: (name in the zip, bytes) pairs; a name ending in / is a folder entry."""
    with open(stub, "rb") as f:
        exe = f.read()
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr("Uninstall_LoginAuto_Pro.exe", exe)
        for name, data in entries:
            z.writestr(name, data)
    with open(out, "wb") as f:
        f.write(exe + buf.getvalue() + struct.pack("<Q", len(exe)) + b"LA2026OK")


if __name__ == "__main__":
    stub, folder, out = sys.argv[1:4]
    entries = []
    for root, _, names in os.walk(folder):
        for n in sorted(names):
            path = os.path.join(root, n)
            with open(path, "rb") as f:
                entries.append((os.path.relpath(path, folder).replace(os.sep, "/"), f.read()))
    pack(stub, out, entries)
