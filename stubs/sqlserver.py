"""A stand-in for SQL Server, which does not run here. It speaks the part of TDS 7.4 that System.Data.SqlClient uses
(pre-login without encryption, Login7, SQL batches, sp_executesql calls) on 127.0.0.1 and runs each statement on a
SQLite file, with T-SQL's date functions computed as SQL Server computes them.
Usage: python3 sqlserver.py PORT FILE  (FILE gets the tables of Flexiquote.Database's Schema.sql when it has none)"""
import calendar, datetime, os, re, socketserver, sqlite3, struct, sys

SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), '../src/FlexiquoteDesktop/Flexiquote.Database/Schema.sql')
COLLATION = bytes([9, 4, 0xD0, 0, 0x34])  # Latin1 general, case-insensitive
PRELOGIN = bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2])  # version; encryption not supported


def date(value):
    return datetime.datetime.fromisoformat(str(value))


def text(d):
    return d.isoformat(' ', 'seconds')


def dateadd(part, n, value):
    d = date(value)
    if part == 'day':
        return text(d + datetime.timedelta(days=n))
    months = d.month - 1 + n * {'year': 12, 'month': 1}[part]
    year, month = d.year + months // 12, months % 12 + 1
    return text(d.replace(year=year, month=month, day=min(d.day, calendar.monthrange(year, month)[1])))


def datediff(part, start, end):
    start, end = date(start), date(end)
    if part == 'day':
        return (end.date() - start.date()).days
    return {'year': end.year - start.year, 'month': (end.year - start.year) * 12 + end.month - start.month}[part]


def datename(part, value):
    d = date(value)
    return calendar.month_name[d.month] if part == 'month' else str(getattr(d, part))


def sql_function(f):
    return lambda *args: None if None in args else f(*args)


def open_database(path):
    db = sqlite3.connect(path, isolation_level=None)
    for name, f in [('DATEADD', dateadd), ('DATEDIFF', datediff), ('DATENAME', datename), ('GETDATE', lambda: text(datetime.datetime.now())),
                    ('YEAR', lambda v: date(v).year), ('MONTH', lambda v: date(v).month), ('DAY', lambda v: date(v).day)]:
        db.create_function(name, f.__code__.co_argcount, sql_function(f))
    return db


def create_tables(path):
    db = sqlite3.connect(path, isolation_level=None)
    if not db.execute("SELECT 1 FROM sqlite_master").fetchone():
        with open(SCHEMA) as schema:
            db.executescript(schema.read())
        # SQL Server compares datetimes, not text: every date is kept in the one form that DATEADD and GETDATE give.
        for table, in db.execute("SELECT name FROM sqlite_master WHERE type = 'table'").fetchall():
            for column in db.execute("SELECT name FROM pragma_table_info(?) WHERE type = 'datetime'", (table,)).fetchall():
                db.execute("CREATE TRIGGER {0}_{1} AFTER INSERT ON {0} BEGIN UPDATE {0} SET {1} = datetime(NEW.{1}) WHERE rowid = NEW.rowid; END".format(table, column[0]))
    db.close()


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0, command=0, count=0):
    return b'\xfd' + struct.pack('<HHQ', status, command, count)


def ucs2(s, size='B'):
    data = s.encode('utf-16-le')
    return struct.pack('<' + size, len(s)) + data


def run(db, sql, params):
    sql = re.sub(r'\b(DATEADD|DATEDIFF|DATENAME)\s*\(\s*(\w+)\s*,', lambda m: "%s('%s'," % (m[1], m[2].lower()), sql, flags=re.I)
    try:
        cursor = db.execute(sql, params)
        rows = cursor.fetchall()
    except Exception as e:
        return token(0xAA, struct.pack('<iBB', 50000, 1, 16) + ucs2(str(e), 'H') + b'\0\0' + struct.pack('<i', 1)) + done(2)
    if cursor.description is None:
        return done(0x10, 0, cursor.rowcount)
    numbers = [all(row[i] is None or isinstance(row[i], int) for row in rows) for i in range(len(cursor.description))]
    result = b'\x81' + struct.pack('<H', len(numbers))
    for number, column in zip(numbers, cursor.description):
        result += struct.pack('<IH', 0, 1) + (b'\x26\x08' if number else b'\xe7\x40\x1f' + COLLATION) + ucs2(column[0])
    for row in rows:
        result += b'\xd1'
        for number, value in zip(numbers, row):
            if value is None:
                result += b'\0' if number else b'\xff\xff'
            elif number:
                result += struct.pack('<Bq', 8, value)
            else:
                result += struct.pack('<H', len(str(value)) * 2) + str(value).encode('utf-16-le')
    return result + done(0x10, 0xC1, len(rows))


def rpc(data):
    """The statement and named parameters of an sp_executesql call: NVARCHAR and INTN values."""
    i = struct.unpack_from('<I', data)[0]  # past ALL_HEADERS
    length, = struct.unpack_from('<H', data, i)
    i += 6 if length == 0xFFFF else 4 + 2 * length  # procedure id or name, option flags
    values = []
    while i < len(data):
        name = data[i + 1:i + 1 + 2 * data[i]].decode('utf-16-le')
        i += 2 + 2 * data[i]  # name, status flags
        if data[i] == 0xE7:
            i += 8
            length, = struct.unpack_from('<H', data, i)
            value = None if length == 0xFFFF else data[i + 2:i + 2 + length].decode('utf-16-le')
            i += 2 + length % 0xFFFF
        elif data[i] == 0x26:
            length = data[i + 2]
            value = int.from_bytes(data[i + 3:i + 3 + length], 'little', signed=True) if length else None
            i += 3 + length
        else:
            raise ValueError('parameter type %#x' % data[i])
        values.append((name, value))
    return values[0][1], {name[1:]: value for name, value in values[2:]}


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        db = open_database(sys.argv[2])
        while True:
            data, status = b'', 0
            while not status & 1:
                header = self.rfile.read(8)
                if len(header) < 8:
                    return
                kind, status, size = struct.unpack('>BBH', header[:4])
                data += self.rfile.read(size - 8)
            if kind == 0x12:
                self.send(PRELOGIN)
            elif kind == 0x10:
                self.send(token(0xE3, bytes([7, 5]) + COLLATION + b'\0') + token(0xAD, bytes([1, 0x74, 0, 0, 4]) + ucs2('stub') + bytes([11, 0, 0, 0])) + done())
            elif kind == 1:
                self.send(run(db, data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {}))
            elif kind == 3:
                self.send(run(db, *rpc(data)))

    def send(self, data):
        for i in range(0, len(data), 4088):
            chunk = data[i:i + 4088]
            self.wfile.write(struct.pack('>BBHHBB', 4, i + 4088 >= len(data), len(chunk) + 8, 0, 1, 0) + chunk)


create_tables(sys.argv[2])
socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Connection).serve_forever()
