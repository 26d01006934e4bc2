#!/usr/bin/env python3
"""Stand-in for SQL Server: speaks as much TDS on a loopback port as System.Data.SqlClient uses to log
in and run a parameterized statement (RPC sp_executesql), and runs that statement unchanged in an
SQLite file made from the schema. Usage: sqlserver.py SCHEMA DBFILE DATABASE LOGIN PASSWORD; prints
its port once it listens."""
import socketserver, sqlite3, struct, sys

schema, dbfile, database, login, password = sys.argv[1:6]
with sqlite3.connect(dbfile) as db:
    db.executescript(open(schema, encoding='utf-8').read())


def text(data):
    return data.decode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def b_varchar(value):
    data = value.encode('utf-16-le')
    return bytes([len(data) // 2]) + data


def error(number, severity, message):
    data = message.encode('utf-16-le')
    return token(0xAA, struct.pack('<iBBH', number, 1, severity, len(data) // 2) + data + b'\0\0' + struct.pack('<i', 1))


def done(status, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def params(data):
    """Reads an RPC request's parameters, NVARCHAR only, into a list of (name, value)."""
    pos = struct.unpack_from('<I', data)[0]  # past ALL_HEADERS
    pos += 4 if struct.unpack_from('<H', data, pos)[0] == 0xFFFF else 2 + 2 * struct.unpack_from('<H', data, pos)[0]
    pos += 2
    found = []
    while pos < len(data):
        name = text(data[pos + 1:pos + 1 + 2 * data[pos]])
        pos += 2 + 2 * data[pos]
        if data[pos] != 0xE7:
            raise ValueError('parameter %s: only NVARCHAR is served' % name)
        maxlen = struct.unpack_from('<H', data, pos + 1)[0]
        pos += 8
        if maxlen == 0xFFFF:  # MAX: a PLP value, its chunks ending with a zero length
            null, value = struct.unpack_from('<Q', data, pos)[0] == 0xFFFFFFFFFFFFFFFF, b''
            pos += 8
            while not null:
                size = struct.unpack_from('<I', data, pos)[0]
                value, pos = value + data[pos + 4:pos + 4 + size], pos + 4 + size
                if not size:
                    break
        else:
            size = struct.unpack_from('<H', data, pos)[0]
            null, value = size == 0xFFFF, data[pos + 2:pos + 2 + size]
            pos += 2 + (0 if null else size)
        found.append((name, None if null else text(value)))
    return found


class Handler(socketserver.StreamRequestHandler):
    def read(self):
        kind, data = None, b''
        while True:
            head = self.rfile.read(8)
            if len(head) < 8:
                return None, None
            kind, status, length = struct.unpack_from('>BBH', head)
            data += self.rfile.read(length - 8)
            if status & 1:
                return kind, data

    def send(self, payload):
        self.wfile.write(struct.pack('>BBHHBB', 4, 1, len(payload) + 8, 0, 1, 0) + payload)

    def handle(self):
        self.read()
        # PRELOGIN: VERSION, then ENCRYPTION 2, encryption not supported
        self.send(struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([15, 0, 0, 0, 0, 0, 2]))
        data = self.read()[1]
        field = lambda at: data[struct.unpack_from('<H', data, at)[0]:][:2 * struct.unpack_from('<H', data, at + 2)[0]]
        user = text(field(40))
        secret = text(bytes((b ^ 0xA5) >> 4 | ((b ^ 0xA5) & 15) << 4 for b in field(44)))
        if (user, secret, text(field(68))) != (login, password, database):
            return self.send(error(18456, 14, "Login failed for user '%s'." % user) + done(2))
        collation = token(0xE3, bytes([7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0]))
        self.send(collation + token(0xAD, bytes([1, 0x74, 0, 0, 4]) + b_varchar('stand-in') + bytes([15, 0, 0, 0])) + done(0))
        while True:
            kind, data = self.read()
            if kind is None:
                return
            try:
                if kind != 3:
                    raise ValueError('only RPC requests are served')
                found = params(data)
                with sqlite3.connect(dbfile) as db:
                    count = db.execute(found[0][1], {name[1:]: value for name, value in found[2:]}).rowcount
                self.send(done(0x10, max(count, 0)))
            except Exception as e:
                self.send(error(50000, 16, str(e)) + done(2))


server = socketserver.ThreadingTCPServer(('127.0.0.1', 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
