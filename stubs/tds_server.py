#!/usr/bin/env python3
"""SQL Server stand-in for OpenDBTool's tests and tries: a small TDS listener on loopback.

Not SQL Server. It answers PRELOGIN without encryption, reads the user name, password and
database from LOGIN7 (MS-TDS 2.2.6.4) and answers LOGINACK and DONE when all three match the
ones it was started with, else SQL Server's login error 18456. It runs no queries.

    python3 stubs/tds_server.py PORT USER PASSWORD DATABASE
"""
import socketserver
import struct
import sys

PORT, USER, PASSWORD, DATABASE = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]


def packet(payload):
    """One tabular-result packet (type 4), the last of its message."""
    return struct.pack(">BBHHBB", 4, 1, 8 + len(payload), 0, 1, 0) + payload


def ucs2(text):
    return text.encode("utf-16-le")


class Login(socketserver.BaseRequestHandler):
    def message(self):
        """Reads the packets of one client message; returns its type and payload."""
        payload, kind, last = b"", None, False
        while not last:
            header = self.read(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            payload += self.read(length - 8)
            last = status & 1
        return kind, payload

    def read(self, count):
        data = b""
        while len(data) < count:
            part = self.request.recv(count - len(data))
            if not part:
                return None
            data += part
        return data

    def handle(self):
        while True:
            kind, payload = self.message()
            if kind == 0x12:  # PRELOGIN: VERSION, then ENCRYPTION = ENCRYPT_NOT_SUP
                self.request.sendall(packet(bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF])
                                            + bytes([16, 0, 0, 0, 0, 0]) + b"\x02"))
            elif kind == 0x10:
                self.request.sendall(packet(self.answer(payload)))
            elif kind is None:
                return

    def answer(self, login):
        def field(position):
            offset, chars = struct.unpack("<HH", login[position:position + 4])
            return login[offset:offset + 2 * chars]

        user = field(40).decode("utf-16-le")
        # Each password byte is sent with its nibbles swapped, then XORed with 0xA5.
        password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(44))
        database = field(68).decode("utf-16-le")
        if (user, password.decode("utf-16-le"), database) == (USER, PASSWORD, DATABASE):
            name = ucs2("Microsoft SQL Server")
            body = bytes([1]) + bytes([0x74, 0, 0, 4]) + bytes([len(name) // 2]) + name + bytes([16, 0, 0, 0])
            return b"\xAD" + struct.pack("<H", len(body)) + body + done(0)
        text = "Login failed for user '%s'." % user
        server = ucs2("OpenDBTool stand-in")
        body = (struct.pack("<IBBH", 18456, 1, 14, len(text)) + ucs2(text)
                + bytes([len(server) // 2]) + server + b"\x00" + struct.pack("<I", 1))
        return b"\xAA" + struct.pack("<H", len(body)) + body + done(2)


def done(status):
    """DONE token; status 2 is its error bit."""
    return b"\xFD" + struct.pack("<HHQ", status, 0, 0)


socketserver.ThreadingTCPServer.allow_reuse_address = True
server = socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Login)
server.daemon_threads = True
print("listening on 127.0.0.1,%d" % PORT, flush=True)
server.serve_forever()
