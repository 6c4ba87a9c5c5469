#!/usr/bin/env python3
"""Stand-in for SQL Server, for this project's tests and examples only: not SQL Server.

A TDS 7.4 listener on 127.0.0.1 that keeps each database in an SQLite file DIR/<name>.db, made on
first use, and carries out on it the T-SQL that CybeRix and WebScreenPrint send: SQL batches and
sp_executesql calls, IF ... BEGIN ... END blocks on OBJECT_ID(...) and @@ROWCOUNT, dbo. and master.
prefixes, NVARCHAR(MAX), INT IDENTITY and master.sys.databases. No encryption, no transactions.

    python3 stubs/sqlserver.py [--port 1433] [--data DIR] [--user sa] [--password PW]
"""
import argparse
import datetime
import decimal
import os
import re
import socketserver
import sqlite3
import struct

DATA, USER, PASSWORD = "data", "sa", ""
EPOCH = datetime.datetime(1900, 1, 1)
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
TOKEN = re.compile(r"'(?:[^']|'')*'|\[[^\]]*\]|--[^\n]*|/\*.*?\*/|[\w@]+|\s+|.", re.S)
TRANSLATE = [
    (r"\bmaster\.sys\.databases\b", "sys_databases"),
    (r"\b(?:master\.)?dbo\.", ""),
    (r"\(\s*MAX\s*\)", ""),
    (r"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER"),
    (r"\b(?:DECIMAL|NUMERIC)\s*\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)", lambda m: "DECIMAL_%s_%s" % (m.group(1), m.group(2) or 0)),
    (r"\bOBJECT_ID\s*\(\s*'(\w+)'\s*(?:,\s*'\w+'\s*)?\)", r"(SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = '\1')"),
]


def register(names, kind, parse):
    """Values of columns declared with these types come back tagged with the TDS kind to send."""
    for name in names:
        sqlite3.register_converter(name, lambda b, k=kind, p=parse: (k, p(b.decode())))


register(["INT", "INTEGER", "SMALLINT", "TINYINT"], "int", int)
register(["BIGINT"], "bigint", int)
register(["NVARCHAR", "VARCHAR", "NCHAR", "CHAR", "NTEXT", "TEXT"], "str", str)
register(["DATETIME", "DATE", "SMALLDATETIME", "DATETIME2"], "datetime", datetime.datetime.fromisoformat)
register(["BIT"], "bit", lambda s: float(s) != 0)
register(["FLOAT", "REAL"], "float", float)
register(["DECIMAL", "NUMERIC"], ("decimal", 18, 0), decimal.Decimal)
for _p in range(1, 39):
    for _s in range(_p + 1):
        register(["DECIMAL_%d_%d" % (_p, _s)], ("decimal", _p, _s), decimal.Decimal)


def done(status, cmd=0, count=0):
    return [status, cmd, count]


def error_token(number, cls, message):
    text = message.encode("utf-16-le")
    body = struct.pack("<iBBH", number, 1, cls, len(text) // 2) + text + b"\0\0" + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def column_kind(values):
    values = [v for v in values if v is not None]
    if not values:
        return "str"
    if isinstance(values[0], tuple):
        return values[0][0]
    if isinstance(values[0], int):
        return "int" if all(-2 ** 31 <= v < 2 ** 31 for v in values) else "bigint"
    return "float" if isinstance(values[0], float) else "str"


def type_info(kind):
    if isinstance(kind, tuple):
        return bytes([0x6A, 17, kind[1], kind[2]])
    return {"int": b"\x26\x04", "bigint": b"\x26\x08", "float": b"\x6d\x08", "bit": b"\x68\x01",
            "datetime": b"\x6f\x08"}.get(kind, b"\xe7\xff\xff" + COLLATION)


def encode(kind, value):
    if isinstance(value, tuple):
        value = value[1]
    if kind == "str":
        if value is None:
            return b"\xff" * 8
        data = str(value).encode("utf-16-le")
        return struct.pack("<Q", len(data)) + (struct.pack("<I", len(data)) + data if data else b"") + b"\0" * 4
    if value is None:
        return b"\0"
    if isinstance(kind, tuple):
        number = int(decimal.Decimal(value).scaleb(kind[2]).to_integral_value())
        return bytes([17, number >= 0]) + abs(number).to_bytes(16, "little")
    if kind == "datetime":
        delta = value - EPOCH
        return b"\x08" + struct.pack("<iI", delta.days, round((delta.seconds + delta.microseconds / 1e6) * 300))
    fmt = {"int": "<Bi", "bigint": "<Bq", "float": "<Bd", "bit": "<B?"}[kind]
    return struct.pack(fmt, struct.calcsize(fmt) - 1, value)


def result_set(description, rows):
    kinds = [column_kind([row[i] for row in rows]) for i in range(len(description))]
    meta = struct.pack("<BH", 0x81, len(kinds))
    for column, kind in zip(description, kinds):
        name = column[0].encode("utf-16-le")
        meta += struct.pack("<IH", 0, 1) + type_info(kind) + bytes([len(name) // 2]) + name
    return meta + b"".join(b"\xd1" + b"".join(map(encode, kinds, row)) for row in rows)


class Reader:
    def __init__(self, data, pos):
        self.data, self.pos = data, pos

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def param(self):
        """One RPC parameter: its name and its value as SQLite stores it."""
        name = self.take(self.unpack("<B") * 2).decode("utf-16-le")
        self.take(1)
        kind = self.unpack("<B")
        # NVARCHAR reads its maximum length here: 0xFFFF means a chunked (PLP) value follows.
        if kind == 0xE7 and self.unpack("<H") == 0xFFFF:
            self.take(5)
            if self.unpack("<Q") == 2 ** 64 - 1:
                return name, None
            data, size = b"", self.unpack("<I")
            while size:
                data, size = data + self.take(size), self.unpack("<I")
            return name, data.decode("utf-16-le")
        if kind in (0xE7, 0x63):
            self.take(5 if kind == 0xE7 else 9)
            size = self.unpack("<H" if kind == 0xE7 else "<i")
            return name, None if size in (0xFFFF, -1) else self.take(size).decode("utf-16-le")
        # Fixed-size types have a length byte; DECIMALN adds precision and scale, the last of these.
        scale = self.take(3 if kind in (0x6A, 0x6C) else 1)[-1]
        data = self.take(self.unpack("<B"))
        if not data:
            return name, None
        if kind == 0x26:
            return name, int.from_bytes(data, "little", signed=True)
        if kind == 0x68:
            return name, int(data[0] != 0)
        if kind == 0x6F:
            days, ticks = struct.unpack("<iI", data)
            value = EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
            return name, value.strftime("%Y-%m-%d %H:%M:%S.%f")[:-3]
        if kind in (0x6A, 0x6C):
            number = decimal.Decimal(int.from_bytes(data[1:], "little")).scaleb(-scale)
            return name, str(number if data[0] else -number)
        raise ValueError("Parameter type 0x%02X is not supported." % kind)


def parse(tokens, i=0):
    """Splits a batch into ("sql", text) statements and ("if", condition, body) blocks, up to the
    END that closes the BEGIN it was called for."""
    nodes, statement, depth = [], [], 0
    while i < len(tokens):
        token, word = tokens[i], tokens[i].upper()
        i += 1
        if not statement and (token.isspace() or token.startswith("--") or token.startswith("/*")):
            continue
        if not statement and word == "IF":
            begin = i
            while tokens[begin].upper() != "BEGIN":
                begin += 1
            body, end = parse(tokens, begin + 1)
            nodes.append(("if", "".join(tokens[i:begin]), body))
            i = end
            continue
        if word == "CASE":
            depth += 1
        elif word == "END" and depth:
            depth -= 1
        elif word == "END" or token == ";":
            if "".join(statement).strip():
                nodes.append(("sql", "".join(statement)))
            statement = []
            if word == "END":
                return nodes, i
            continue
        statement.append(token)
    if "".join(statement).strip():
        nodes.append(("sql", "".join(statement)))
    return nodes, i


class Handler(socketserver.StreamRequestHandler):
    """One client connection: PRELOGIN, LOGIN7, then SQL batches, RPCs and attentions."""

    def handle(self):
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return
            kind, status, length = struct.unpack(">BBH", header[:4])
            data = self.rfile.read(length - 8)
            while not status & 1:
                status, length = struct.unpack(">xBH", self.rfile.read(8)[:4])
                data += self.rfile.read(length - 8)
            if kind == 0x12:
                # VERSION 16.0 and ENCRYPTION NOT_SUP
                self.send([bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2])])
            elif kind == 0x10 and not self.login(data):
                return
            elif kind == 0x06:
                self.send([done(0x20)])
            elif kind in (0x01, 0x03):
                self.send(self.batch(kind, data))

    def send(self, tokens):
        """Sends a reply; every DONE but the last gets the "more" bit."""
        dones = [t for t in tokens if isinstance(t, list)]
        for token in dones[:-1]:
            token[0] |= 1
        payload = b"".join(t if isinstance(t, bytes) else struct.pack("<BHHQ", 0xFD, *t) for t in tokens)
        for number, i in enumerate(range(0, max(len(payload), 1), 4088)):
            chunk = payload[i:i + 4088]
            last = i + 4088 >= len(payload)
            self.wfile.write(struct.pack(">BBHHBB", 4, last, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)

    def login(self, data):
        def field(offset):
            start, chars = struct.unpack_from("<HH", data, offset)
            return data[start:start + 2 * chars]

        user = field(40).decode("utf-16-le")
        password = bytes((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4 for b in field(44)).decode("utf-16-le")
        if user != USER or password != PASSWORD:
            self.send([error_token(18456, 14, "Login failed for user '%s'." % user), done(2)])
            return False
        database = field(68).decode("utf-16-le") or "master"
        self.db = sqlite3.connect(os.path.join(DATA, database + ".db"), detect_types=sqlite3.PARSE_DECLTYPES,
                                  isolation_level=None)
        self.rowcount = 0
        name = "SQL Server stand-in".encode("utf-16-le")
        loginack = struct.pack("<BHB", 0xAD, 10 + len(name), 1) + bytes([0x74, 0, 0, 4, len(name) // 2]) + name
        self.send([bytes([0xE3, 8, 0, 7, 5]) + COLLATION + b"\0", loginack + bytes([16, 0, 0, 0]), done(0)])
        return True

    def batch(self, kind, data):
        reader = Reader(data, struct.unpack_from("<I", data)[0])
        params = {}
        if kind == 0x01:
            sql = data[reader.pos:].decode("utf-16-le")
        else:
            reader.take(6)  # sp_executesql by its ID, and the option flags
            sql = reader.param()[1]
            reader.param()
            while reader.pos < len(data):
                name, value = reader.param()
                params[name.lstrip("@")] = value
        tokens = []
        try:
            self.run(parse(TOKEN.findall(sql))[0], params, tokens)
        except Exception as e:
            tokens += [error_token(50000, 16, str(e)), done(2)]
        return tokens or [done(0)]

    def run(self, nodes, params, tokens):
        for node in nodes:
            if node[0] == "if":
                test = "SELECT CASE WHEN %s THEN 1 ELSE 0 END" % self.translate(node[1])
                if self.db.execute(test, params).fetchone()[0]:
                    self.run(node[2], params, tokens)
                continue
            sql = self.translate(node[1])
            if "sys_databases" in sql:
                self.db.execute("CREATE TEMP TABLE IF NOT EXISTS sys_databases (name NVARCHAR)")
                self.db.execute("DELETE FROM sys_databases")
                names = [(f[:-3],) for f in os.listdir(DATA) if f.endswith(".db")]
                self.db.executemany("INSERT INTO sys_databases VALUES (?)", names)
            cursor = self.db.execute(sql, params)
            if cursor.description:
                rows = cursor.fetchall()
                self.rowcount = len(rows)
                tokens += [result_set(cursor.description, rows), done(0x10, 0xC1, len(rows))]
                continue
            self.rowcount = max(cursor.rowcount, 0)
            command = {"INSERT": 0xC3, "DELETE": 0xC4, "UPDATE": 0xC5}.get(node[1].split(None, 1)[0].upper())
            tokens.append(done(0x10, command, self.rowcount) if command else done(0))

    def translate(self, sql):
        for pattern, replacement in TRANSLATE:
            sql = re.sub(pattern, replacement, sql, flags=re.I)
        return re.sub(r"@@ROWCOUNT\b", str(self.rowcount), sql, flags=re.I)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="SQL Server stand-in over SQLite files.")
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data"))
    parser.add_argument("--user", default="sa")
    parser.add_argument("--password", default="StandIn#1433")
    args = parser.parse_args()
    os.makedirs(args.data, exist_ok=True)
    DATA, USER, PASSWORD = args.data, args.user, args.password
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Handler) as server:
        server.serve_forever()
