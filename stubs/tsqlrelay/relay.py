# Stands in for SQL Server: the program's SQL is written in SQL Server's dialect (T-SQL), and no SQL
# Server runs here. This loopback TCP relay sits between the program's MySQL client and MariaDB
# (listens on 127.0.0.1:3307, forwards to 127.0.0.1:3306, one thread per connection). It rewrites
# the text of query packets (COM_QUERY, and COM_STMT_PREPARE) from the T-SQL forms the jobs' SQL
# uses into MariaDB's and passes every other byte through unchanged. MariaDB does all the work;
# the relay computes nothing itself.
# Covered: SELECT TOP n / TOP (n) (also in sub-queries) -> LIMIT n, table hints ((nolock),
# WITH (NOLOCK)), dbo. prefixes, [names], N'...', -- comments, ISNULL, GETDATE, GETUTCDATE, NEWID,
# SCOPE_IDENTITY, @@IDENTITY, "quoted" identifiers, LEN, DATALENGTH, CHARINDEX, CONVERT(type, x[, style]), CAST(x AS type),
# DATEADD, DATEDIFF, DATEPART, '+' string concatenation with a literal, UPDATE a SET .. FROM ..,
# DELETE t WHERE, statements not separated by ';', IF [NOT] EXISTS (...) stmt [ELSE stmt].
# Also: date literals in the .NET invariant form (M/d/yyyy H:mm:ss) -> ISO, Unicode spaces -> " ".
# Also: DECLARE @v type (dropped) and SELECT @v = x [FROM ..] -> SELECT x INTO @v FROM .. / SET @v = x,
# string_split(s, sep) -> JSON_TABLE, SELECT list .. FOR XML PATH('') -> GROUP_CONCAT(CONCAT(list) SEPARATOR '').
# Also: empty statements (";;") dropped; OPENXML(@h, 'path', 0) WITH (col type 'xpath', ..) on a document prepared with EXEC
# sp_xml_preparedocument (values without spaces), EXEC sp_xml_removedocument.
# Not covered: other EXEC / OPENXML forms, BEGIN..END blocks, MERGE, OUTPUT.
# String literals follow T-SQL rules ('' escapes a quote, backslash is plain): MariaDB runs with
# sql_mode NO_BACKSLASH_ESCAPES (see stubs/mariadb/start.sh). TSQLRELAY_LOG=1 logs rewrites to stderr.
import os
import re
import socket
import sys
import threading

LISTEN_PORT = int(os.environ.get("TSQLRELAY_PORT", "3307"))
UPSTREAM_PORT = int(os.environ.get("TSQLRELAY_UPSTREAM_PORT", "3306"))
LOG = os.environ.get("TSQLRELAY_LOG", "") not in ("", "0")

TOKEN = re.compile(r"""
    (?P<ws>\s+)
  | (?P<comment>--[^\r\n]*|/\*.*?\*/)
  | (?P<str>[Nn]?'(?:[^']|'')*')
  | (?P<qid>\[(?:[^\]]|\]\])*\]|`(?:[^`]|``)*`|"(?:[^"]|"")*")
  | (?P<num>0[xX][0-9A-Fa-f]*|(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)
  | (?P<word>[^\W\d]\w*|[@#$]+\w*)
  | (?P<op><>|!=|<=|>=|\|\||.)
""", re.S | re.X)

HINTS = {"NOLOCK", "ROWLOCK", "UPDLOCK", "READPAST", "HOLDLOCK", "READUNCOMMITTED", "TABLOCK",
         "TABLOCKX", "PAGLOCK", "XLOCK", "NOWAIT", ","}
# Built-in functions MariaDB only knows with no space before "(".
NO_SPACE = {"COUNT", "SUM", "MAX", "MIN", "AVG", "CAST", "SUBSTRING", "SUBSTR", "TRIM", "EXTRACT",
            "POSITION", "DATE_ADD", "DATE_SUB", "NOW", "CURDATE", "CURTIME", "GROUP_CONCAT", "STD",
            "STDDEV", "VARIANCE", "BIT_AND", "BIT_OR", "BIT_XOR", "SYSDATE"}
RENAMED = {"ISNULL": "IFNULL", "LEN": "CHAR_LENGTH", "DATALENGTH": "LENGTH", "CHARINDEX": "LOCATE"}
NO_ARGS = {"GETDATE": "NOW()", "GETUTCDATE": "UTC_TIMESTAMP()", "SYSDATETIME": "NOW(6)",
           "NEWID": "UUID()", "SCOPE_IDENTITY": "LAST_INSERT_ID()"}
CHAR_TYPES = {"VARCHAR", "NVARCHAR", "CHAR", "NCHAR", "TEXT", "NTEXT", "SYSNAME"}
TYPES = {"INT": "SIGNED", "INTEGER": "SIGNED", "BIGINT": "SIGNED", "SMALLINT": "SIGNED",
         "TINYINT": "UNSIGNED", "BIT": "UNSIGNED", "FLOAT": "DOUBLE", "REAL": "DOUBLE",
         "MONEY": "DECIMAL(19,4)", "SMALLMONEY": "DECIMAL(10,4)", "DATETIME": "DATETIME",
         "DATETIME2": "DATETIME(6)", "SMALLDATETIME": "DATETIME", "DATE": "DATE", "TIME": "TIME",
         "UNIQUEIDENTIFIER": "CHAR(36)", "DECIMAL": "DECIMAL", "NUMERIC": "DECIMAL"}
DATE_STYLES = {"120": "%Y-%m-%d %H:%i:%s", "20": "%Y-%m-%d %H:%i:%s", "121": "%Y-%m-%d %H:%i:%s.%f",
               "23": "%Y-%m-%d", "111": "%Y/%m/%d", "11": "%y/%m/%d", "112": "%Y%m%d", "12": "%y%m%d",
               "102": "%Y.%m.%d", "108": "%H:%i:%s", "8": "%H:%i:%s", "101": "%m/%d/%Y"}
PARTS = {"YEAR": "YEAR", "YY": "YEAR", "YYYY": "YEAR", "QUARTER": "QUARTER", "QQ": "QUARTER",
         "Q": "QUARTER", "MONTH": "MONTH", "MM": "MONTH", "M": "MONTH", "DAYOFYEAR": "DAYOFYEAR",
         "DY": "DAYOFYEAR", "Y": "DAYOFYEAR", "DAY": "DAY", "DD": "DAY", "D": "DAY", "WEEK": "WEEK",
         "WK": "WEEK", "WW": "WEEK", "WEEKDAY": "WEEKDAY", "DW": "WEEKDAY", "W": "WEEKDAY",
         "HOUR": "HOUR", "HH": "HOUR", "MINUTE": "MINUTE", "MI": "MINUTE", "N": "MINUTE",
         "SECOND": "SECOND", "SS": "SECOND", "S": "SECOND", "MILLISECOND": "MILLISECOND",
         "MS": "MILLISECOND", "MICROSECOND": "MICROSECOND", "MCS": "MICROSECOND"}
# DATEDIFF counts crossed boundaries: both ends are cut down to the unit first.
TRUNC = {"HOUR": "%Y-%m-%d %H:00:00", "MINUTE": "%Y-%m-%d %H:%i:00", "SECOND": "%Y-%m-%d %H:%i:%s"}
# Words that end an operand of "+" (a word followed by "(" is a function call instead).
BOUNDARY = {"SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "AS", "ON", "THEN", "ELSE", "WHEN", "END",
            "CASE", "IS", "IN", "LIKE", "BETWEEN", "ORDER", "GROUP", "BY", "HAVING", "JOIN", "INNER",
            "LEFT", "RIGHT", "OUTER", "CROSS", "FULL", "UNION", "ALL", "DISTINCT", "SET", "VALUES",
            "INTO", "INSERT", "UPDATE", "DELETE", "TOP", "EXISTS", "IF", "ASC", "DESC", "ESCAPE",
            "LIMIT", "INTERVAL", "DECLARE", "EXEC", "EXECUTE", "MERGE"}
STATEMENTS = {"INSERT", "UPDATE", "DELETE", "IF", "DECLARE", "EXEC", "EXECUTE", "MERGE"}


class Tok:
    __slots__ = ("kind", "text")

    def __init__(self, kind, text):
        self.kind, self.text = kind, text

    def up(self):
        return self.text.upper() if self.kind == "word" else None


class Group(list):
    """A parenthesised run: the items between "(" and ")"."""


# A date literal in the .NET invariant form (M/d/yyyy H:mm:ss), which SQL Server reads as
# month/day/year, -> 'yyyy-mm-dd hh:mm:ss', which MariaDB reads.
US_DATE = re.compile(r"^'(\d{1,2})/(\d{1,2})/(\d{4})(?: (\d{1,2}):(\d{2}):(\d{2})(?: ([AaPp])[Mm])?)?'$")


def us_date(m):
    mo, d, y, h, mi, se, ap = m.groups()
    if h is None:
        return "'%s-%02d-%02d'" % (y, int(mo), int(d))
    h = int(h) % 12 + (12 if ap and ap in "Pp" else 0) if ap else int(h)
    return "'%s-%02d-%02d %02d:%s:%s'" % (y, int(mo), int(d), h, mi, se)


def tokenize(sql):
    items, stack = [], []
    for m in TOKEN.finditer(sql):
        kind, text = m.lastgroup, m.group()
        if kind == "str" and text[0] in "Nn":
            text = text[1:]
        if kind == "str":
            text = US_DATE.sub(us_date, text)
        elif kind == "ws" and not text.isascii():
            # SQL Server takes any Unicode space (e.g. U+3000) between words; MariaDB only ASCII
            text = re.sub(r"[^\x00-\x7f]", " ", text)
        elif kind == "qid" and text[0] == "[":
            text = "`" + text[1:-1].replace("]]", "]").replace("`", "``") + "`"
        elif kind == "qid" and text[0] == '"':
            # T-SQL reads "name" as an identifier (QUOTED_IDENTIFIER ON); MariaDB as a string
            text = "`" + text[1:-1].replace('""', '"').replace("`", "``") + "`"
        elif kind == "comment" and text.startswith("--"):
            # a block comment cannot swallow what is added after it on the same line
            text = "/* " + text[2:].replace("*/", "* /") + " */"
        if text == "(":
            stack.append(items)
            items = Group()
        elif text == ")":
            if not stack:
                raise ValueError("unbalanced")
            group, items = items, stack.pop()
            items.append(group)
        else:
            items.append(Tok(kind, text))
    if stack:
        raise ValueError("unbalanced")
    return items


def render(items):
    return "".join("(" + render(it) + ")" if isinstance(it, Group) else it.text for it in items)


def sig(items, i, step=1):
    """Index of the next item from i (inclusive) that is no whitespace or comment, or -1."""
    while 0 <= i < len(items):
        it = items[i]
        if isinstance(it, Group) or it.kind not in ("ws", "comment"):
            return i
        i += step
    return -1


def up(items, i):
    return items[i].up() if 0 <= i < len(items) and isinstance(items[i], Tok) else None


def strip(items):
    a, b = sig(items, 0), sig(items, len(items) - 1, -1)
    return items[a:b + 1] if a >= 0 else []


def src(items):
    return render(strip(items))


def split(items, word=None):
    """Splits a run at its own commas (or at the given word)."""
    parts, cur = [], []
    for it in items:
        if isinstance(it, Tok) and (it.up() or it.text) == (word or ","):
            parts.append(cur)
            cur = []
        else:
            cur.append(it)
    parts.append(cur)
    return parts


def raw(text):
    return Tok("raw", text)


def is_call(items, i):
    j = sig(items, i + 1)
    return isinstance(items[i], Tok) and items[i].kind == "word" and j > 0 and isinstance(items[j], Group)


# ---- TOP n -> LIMIT n ----

def top_to_limit(items):
    """SELECT [DISTINCT] TOP n ... -> SELECT [DISTINCT] ... LIMIT n at the end of its level."""
    for i, it in enumerate(items):
        if isinstance(it, Group):
            items[i] = Group(top_to_limit(list(it)))
    branches = split(items, "UNION")
    found = [_top(b) for b in branches]
    if not any(found):
        return items
    out = []
    for k, b in enumerate(branches):
        if k:
            out.append(Tok("word", "UNION"))
        if not found[k]:
            out.extend(b)
            continue
        start, n, rest = found[k]
        end = sig(rest, len(rest) - 1, -1)
        body = rest[start:end + 1] + [Tok("ws", " "), Tok("word", "LIMIT"), Tok("ws", " "), Tok("num", n)]
        out.extend(rest[:start] + ([Group(body)] if len(branches) > 1 else body) + rest[end + 1:])
    return out


def _top(items):
    """(index of SELECT, n, items without TOP n) for a SELECT TOP n at this level, else None."""
    start = next((i for i in range(len(items)) if up(items, i) == "SELECT"), -1)
    if start < 0:
        return None
    i = sig(items, start + 1)
    if up(items, i) in ("DISTINCT", "ALL"):
        i = sig(items, i + 1)
    j = sig(items, i + 1)
    if up(items, i) != "TOP" or j < 0:
        return None
    n = src(items[j]) if isinstance(items[j], Group) else items[j].text
    if not n.isdigit():
        return None
    return start, n, items[:i] + items[sig(items, j + 1):]


# ---- functions, names, hints, concatenation ----

def type_of(items):
    """Maps a T-SQL type (word [(size)]) to a MariaDB CAST type; (None, None) when it is none."""
    items = strip(items)
    name = up(items, 0)
    if name is None or len(items) > 2 or (len(items) == 2 and not isinstance(items[1], Group)):
        return None, None
    size = src(items[1]) if len(items) == 2 else None
    if name in CHAR_TYPES:
        return ("CHAR(%s)" % size if size and size.upper() != "MAX" else "CHAR"), size
    if name in ("DECIMAL", "NUMERIC"):
        return "DECIMAL(%s)" % (size or "18,0"), None
    return TYPES.get(name), None


def datediff(part, a, b):
    if part in ("DAY", "DAYOFYEAR", "WEEKDAY"):
        return "DATEDIFF(%s, %s)" % (b, a)
    if part == "YEAR":
        return "(YEAR(%s) - YEAR(%s))" % (b, a)
    if part in ("MONTH", "QUARTER"):
        n = 12 if part == "MONTH" else 4
        return "((YEAR(%s) - YEAR(%s)) * %d + %s(%s) - %s(%s))" % (b, a, n, part, b, part, a)
    if part == "WEEK":  # weeks start on Sunday
        return ("(DATEDIFF(DATE_SUB(%s, INTERVAL DAYOFWEEK(%s) - 1 DAY), "
                "DATE_SUB(%s, INTERVAL DAYOFWEEK(%s) - 1 DAY)) DIV 7)") % (b, b, a, a)
    if part in TRUNC:
        f = TRUNC[part]
        return "TIMESTAMPDIFF(%s, DATE_FORMAT(%s, '%s'), DATE_FORMAT(%s, '%s'))" % (part, a, f, b, f)
    if part == "MILLISECOND":
        return "(TIMESTAMPDIFF(MICROSECOND, %s, %s) DIV 1000)" % (a, b)
    return "TIMESTAMPDIFF(%s, %s, %s)" % (part, a, b)


def function(name, args):
    """The MariaDB text for a T-SQL function call, or None to keep the call."""
    n = len(args)
    if name in NO_ARGS and n == 1 and not strip(args[0]):
        return NO_ARGS[name]
    if name in RENAMED and (name != "ISNULL" or n == 2):
        return "%s(%s)" % (RENAMED[name], ", ".join(src(a) for a in args))
    if name == "CONVERT" and n in (2, 3):
        target, size = type_of(args[0])
        if target is None:
            return None
        style = src(args[2]) if n == 3 else None
        if target.startswith("CHAR") and style in DATE_STYLES:
            text = "DATE_FORMAT(%s, '%s')" % (src(args[1]), DATE_STYLES[style])
            return "LEFT(%s, %s)" % (text, size) if size and size.isdigit() else text
        return "CAST(%s AS %s)" % (src(args[1]), target)
    if name == "CAST" and n == 1:
        parts = split(args[0], "AS")
        target = type_of(parts[1])[0] if len(parts) == 2 else None
        return "CAST(%s AS %s)" % (src(parts[0]), target) if target else None
    if name == "STRING_SPLIT" and n == 2:  # table of one column "value"
        return ("JSON_TABLE(CONCAT('[\"', REPLACE(REPLACE(%s, '\"', '\\\"'), %s, '\",\"'), '\"]'), "
                "'$[*]' COLUMNS(value VARCHAR(4000) PATH '$'))") % (src(args[0]), src(args[1]))
    part = PARTS.get(src(args[0]).upper()) if name in ("DATEADD", "DATEDIFF", "DATEPART") else None
    if part is None:
        return None
    if name == "DATEADD" and n == 3:
        amount = src(args[1])
        if part == "MILLISECOND":
            part, amount = "MICROSECOND", "(%s) * 1000" % amount
        unit = {"DAYOFYEAR": "DAY", "WEEKDAY": "DAY"}.get(part, part)
        return "DATE_ADD(%s, INTERVAL (%s) %s)" % (src(args[2]), amount, unit)
    if name == "DATEDIFF" and n == 3:
        return datediff(part, src(args[1]), src(args[2]))
    if name == "DATEPART" and n == 2 and part not in ("WEEK", "MILLISECOND", "MICROSECOND"):
        return "%s(%s)" % ({"DAY": "DAYOFMONTH", "WEEKDAY": "DAYOFWEEK"}.get(part, part), src(args[1]))
    return None


def for_xml(items):
    """SELECT list FROM .. FOR XML PATH('') -> SELECT GROUP_CONCAT(CONCAT(list) SEPARATOR '') FROM ..
    (the list's text run together; "*" gives one empty <row/> element per row)."""
    f = next((n for n in range(len(items)) if up(items, n) == "FOR" and up(items, sig(items, n + 1)) == "XML"), -1)
    s = next((n for n in range(len(items)) if up(items, n) == "SELECT"), -1)
    m = next((n for n in range(s + 1, len(items)) if up(items, n) == "FROM"), -1) if s >= 0 else -1
    if f < 0 or m < 0 or m > f:
        return items
    cols = src(items[s + 1:m])
    text = "'<row/>'" if cols == "*" else "CONCAT(%s)" % cols
    return items[:s + 1] + [raw(" GROUP_CONCAT(%s SEPARATOR '') " % text)] + items[m:f]


def openxml(args, cols):
    """OPENXML(@doc, 'path', flags) WITH (col type ['xpath'], ..) -> a derived table with one row per
    node: each column's values are read with one ExtractValue over all nodes (MariaDB takes constant
    XPath only; it returns them space-separated) and cut out by the row number."""
    if len(args) < 2 or strip(args[1])[0].kind != "str":
        return None
    doc, path = src(args[0]), strip(args[1])[0].text[1:-1].rstrip("/")
    count = "ExtractValue(%s, 'count(%s)')" % (doc, path)
    sel = []
    for col in cols:
        col = strip(col)
        xp = next((t.text[1:-1] for t in col if isinstance(t, Tok) and t.kind == "str"), "@" + col[0].text)
        target = type_of([t for t in col[1:] if isinstance(t, Group) or t.kind != "str"])[0] or "CHAR"
        sel.append("CAST(SUBSTRING_INDEX(SUBSTRING_INDEX(ExtractValue(%s, '%s/%s'), ' ', _i), ' ', -1) AS %s) AS %s"
                   % (doc, path, xp, target, col[0].text))
    return ("(WITH RECURSIVE _n(_i) AS (SELECT 1 UNION ALL SELECT _i + 1 FROM _n WHERE _i < %s) "
            "SELECT %s FROM _n WHERE %s > 0) _openxml" % (count, ", ".join(sel), count))


def rewrite_level(items):
    """Rewrites one parenthesis level (inner levels first)."""
    items = [Group(rewrite_level(list(it))) if isinstance(it, Group) else it for it in items]
    items = for_xml(items)
    out, i = [], 0
    while i < len(items):
        it = items[i]
        if isinstance(it, Group):
            words = {t.up() or t.text for t in it if isinstance(t, Tok) and t.kind not in ("ws", "comment")}
            if words and words <= HINTS and words - {","} and not any(isinstance(t, Group) for t in it):
                j = sig(out, len(out) - 1, -1)
                if up(out, j) == "WITH":
                    del out[j:]
                i += 1
                continue
        elif it.text.lower() in ("dbo", "`dbo`") and i + 1 < len(items) and \
                isinstance(items[i + 1], Tok) and items[i + 1].text == ".":
            i += 2
            continue
        elif it.up() == "@@IDENTITY":
            it = raw("LAST_INSERT_ID()")
        elif it.up() == "OPENXML" and is_call(items, i):
            nxt = sig(items, i + 1)
            w = sig(items, nxt + 1)
            g = sig(items, w + 1)
            text = openxml(split(list(items[nxt])), split(list(items[g]))) \
                if up(items, w) == "WITH" and g > 0 and isinstance(items[g], Group) else None
            if text is not None:
                out.append(raw(text))
                i = g + 1
                continue
        elif is_call(items, i):
            nxt = sig(items, i + 1)
            text = function(it.up(), split(list(items[nxt])))
            if text is not None:
                out.append(raw(text))
                i = nxt + 1
                continue
            if it.up() in NO_SPACE:
                out.append(it)
                i = nxt
                continue
        out.append(it)
        i += 1
    return concat(out)


def is_string(op):
    op = strip(op)
    if len(op) == 1 and isinstance(op[0], Group):
        return any(is_string(o) for o in split(list(op[0]), "+"))
    if len(op) == 1 and op[0].kind == "str":
        return True
    if len(op) == 1 and op[0].kind == "raw":
        t = op[0].text
        return t.startswith(("CONCAT(", "DATE_FORMAT(", "LEFT(DATE_FORMAT(")) or \
            re.match(r"CAST\(.* AS CHAR(\(\w+\))?\)$", t, re.S) is not None
    return len(op) == 2 and up(op, 0) == "CONCAT" and isinstance(op[1], Group)


def concat(items):
    """a + 'b' + c -> CONCAT(a, 'b', c) where an operand is known to be a string."""
    out, seg = [], []

    def flush():
        ops = split(seg, "+") if any(isinstance(t, Tok) and t.text == "+" for t in seg) else [seg]
        if len(ops) > 1 and all(strip(o) for o in ops) and any(is_string(o) for o in ops):
            a, b = sig(seg, 0), sig(seg, len(seg) - 1, -1)
            out.extend(seg[:a] + [raw("CONCAT(" + ", ".join(src(o) for o in ops) + ")")] + seg[b + 1:])
        else:
            out.extend(seg)
        del seg[:]

    for i, it in enumerate(items):
        if isinstance(it, Tok) and (it.text in (",", ";", "=", "<", ">", "<=", ">=", "<>", "!=") or
                                    (it.up() in BOUNDARY and not (it.up() in ("LEFT", "RIGHT") and
                                                                  is_call(items, i)))):
            flush()
            out.append(it)
        else:
            seg.append(it)
    flush()
    return out


# ---- statements ----

def statements(items):
    """Splits the top level into statements; T-SQL lets them follow each other without ';'."""
    stmts, cur = [], []
    if_state, case_depth = None, 0  # if_state: where an IF statement is: cond, body, else, done
    for i, it in enumerate(items):
        name = it.up() if isinstance(it, Tok) else None
        if isinstance(it, Tok) and it.text == ";":
            stmts.append(cur)
            cur, if_state, case_depth = [], None, 0
            continue
        if name == "CASE":
            case_depth += 1
        elif name == "END" and case_depth:
            case_depth -= 1
        elif name == "ELSE" and if_state == "body" and not case_depth:
            if_state = "else"
        elif name in STATEMENTS and not is_call(items, i) and sig(cur, 0) >= 0:
            last = sig(cur, len(cur) - 1, -1)
            if if_state == "cond" and isinstance(cur[last], Group):
                if_state = "body"
            elif if_state == "else" and up(cur, last) == "ELSE":
                if_state = "done"
            elif up(cur, last) not in ("KEY", "FOR"):
                stmts.append(cur)
                cur, if_state, case_depth = [], None, 0
        if name == "SELECT" and assigns(cur):
            stmts.append(cur)
            cur, if_state, case_depth = [], None, 0
        if name == "IF" and not is_call(items, i) and sig(cur, 0) < 0:
            if_state = "cond"
        cur.append(it)
    stmts.append(cur)
    return stmts


def assigns(items):
    """The run is SELECT @var = ... (a variable assignment)."""
    i = sig(items, 0)
    j = sig(items, i + 1)
    k = sig(items, j + 1)
    return up(items, i) == "SELECT" and j > 0 and items[j].kind == "word" and items[j].text[:1] == "@" \
        and items[j].text[:2] != "@@" and k > 0 and isinstance(items[k], Tok) and items[k].text == "="


def statement(items):
    """Statement forms: IF [NOT] EXISTS (..) a [ELSE b], UPDATE a SET .. FROM .., DELETE t WHERE,
    DECLARE @v type (dropped: MariaDB's @v needs none), SELECT @v = x [FROM ..]."""
    i = sig(items, 0)
    first = up(items, i)
    if first == "DECLARE":
        return render(items[:i]) + "DO 0"
    if first in ("EXEC", "EXECUTE"):
        j = sig(items, i + 1)
        name = items[j].text.lower() if j > 0 and isinstance(items[j], Tok) else ""
        if name == "sp_xml_preparedocument":  # the handle holds the document
            a = sig(items, j + 1)
            c = next((n for n in range(a + 1, len(items)) if isinstance(items[n], Tok) and items[n].text == ","), -1)
            d = sig(items, c + 1) if c > 0 else -1
            if d > 0:
                rest = items[d + 1:]  # a statement that follows with no ';'
                return render(items[:i]) + "SET %s = %s" % (items[a].text, items[d].text) + \
                    (";" + statement(rest) if sig(rest, 0) >= 0 else "")
        if name == "sp_xml_removedocument":
            return render(items[:i]) + "DO 0"
    if assigns(items):
        j = sig(items, i + 1)
        rest = items[sig(items, j + 1) + 1:]
        f = next((n for n in range(len(rest)) if up(rest, n) == "FROM"), -1)
        if f < 0:
            return render(items[:i]) + "SET %s = %s" % (items[j].text, src(rest))
        return render(items[:i]) + "SELECT %s INTO %s %s" % (src(rest[:f]), items[j].text, src(rest[f:]))
    if first == "IF":
        j = sig(items, i + 1)
        if up(items, j) == "NOT":
            j = sig(items, j + 1)
        k = sig(items, j + 1)
        if up(items, j) == "EXISTS" and k > 0 and isinstance(items[k], Group):
            body, depth, at = items[k + 1:], 0, None
            for n, it in enumerate(body):
                w = up(body, n)
                depth += (w == "CASE") - (w == "END" and depth > 0)
                if w == "ELSE" and not depth:
                    at = n
                    break
            text = "BEGIN NOT ATOMIC %s THEN %s;" % (src(items[i:k + 1]), statement(body[:at]).strip())
            if at is not None:
                text += " ELSE %s;" % statement(body[at + 1:]).strip()
            return render(items[:i]) + text + " END IF; END"
    if first == "UPDATE":
        parts = split(items, "SET")
        frm = split(parts[1], "FROM") if len(parts) == 2 else []
        if len(frm) == 2:
            where = split(frm[1], "WHERE")
            tail = " WHERE " + src(where[1]) if len(where) == 2 else ""
            return render(items[:i]) + "UPDATE %s SET %s%s" % (src(where[0]), src(frm[0]), tail)
    if first == "DELETE":
        j = sig(items, i + 1)
        k = sig(items, j + 1)
        if j > 0 and up(items, j) != "FROM" and (k < 0 or up(items, k) == "WHERE"):
            return render(items[:j]) + "FROM " + render(items[j:])
    return render(items)


def translate(sql):
    """T-SQL text -> MariaDB text. Text it cannot read is returned unchanged."""
    try:
        out, parts = [], statements(tokenize(sql))
        for k, part in enumerate(parts):
            if sig(part, 0) >= 0:
                out.append(statement(rewrite_level(top_to_limit(part))))
            elif k == len(parts) - 1 and out:  # T-SQL takes empty statements (";;"), MariaDB does not
                out.append(render(part))
        return ";".join(out)
    except Exception:  # a query the translator cannot follow goes to MariaDB as it came
        return sql


# ---- the relay ----

def recv_exact(sock, n):
    buf = b""
    while len(buf) < n:
        chunk = sock.recv(n - len(buf))
        if not chunk:
            raise EOFError
        buf += chunk
    return buf


def read_packet(sock):
    head = recv_exact(sock, 4)
    return head, recv_exact(sock, int.from_bytes(head[:3], "little"))


def patch_greeting(body):
    """Clears CLIENT_SSL and CLIENT_COMPRESS in the server greeting: the relay must read the bytes."""
    if not body or body[0] != 10:
        return body
    pos = body.index(b"\0", 1) + 1 + 4 + 8 + 1
    caps = int.from_bytes(body[pos:pos + 2], "little") & ~(0x0800 | 0x0020)
    return body[:pos] + caps.to_bytes(2, "little") + body[pos + 2:]


def pipe(src_sock, dst_sock):
    try:
        while True:
            data = src_sock.recv(65536)
            if not data:
                break
            dst_sock.sendall(data)
    except OSError:
        pass
    finally:
        for s in (src_sock, dst_sock):
            try:
                s.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass


def serve(client):
    try:
        server = socket.create_connection(("127.0.0.1", UPSTREAM_PORT))
    except OSError:
        client.close()
        return
    try:
        head, body = read_packet(server)
        client.sendall(head + patch_greeting(body))
        threading.Thread(target=pipe, args=(server, client), daemon=True).start()
        while True:
            head, body = read_packet(client)
            if head[3] == 0 and len(body) < 0xFFFFFF and body[:1] in (b"\x03", b"\x16"):
                try:
                    text = body[1:].decode("utf-8")
                except UnicodeDecodeError:
                    text = None
                new = translate(text) if text is not None else None
                if new is not None and new != text:
                    if LOG:
                        sys.stderr.write("-- T-SQL:\n%s\n-- MariaDB:\n%s\n" % (text, new))
                    data = body[:1] + new.encode("utf-8")
                    if len(data) < 0xFFFFFF:
                        head, body = len(data).to_bytes(3, "little") + head[3:], data
            server.sendall(head + body)
    except (EOFError, OSError):
        pass
    finally:
        for s in (client, server):
            try:
                s.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass
            s.close()


def main():
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind(("127.0.0.1", LISTEN_PORT))
    listener.listen(128)
    while True:
        client, _ = listener.accept()
        threading.Thread(target=serve, args=(client,), daemon=True).start()


if __name__ == "__main__":
    main()
