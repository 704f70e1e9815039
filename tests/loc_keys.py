#!/usr/bin/env python3
"""Ключи перевода: находит русские литералы, переданные в Loc.S/Loc.F/Loc.Tr/Loc.T/Lg.T
(и голые S/F/Tr/T в файлах с `using static Selrelia.Core.Loc`), и сверяет их
с 003_SelreliaCore/Strings.tsv.

  python3 tests/loc_keys.py           сводка + недостающие и неиспользуемые строки (код 1, если чего-то нет)
  python3 tests/loc_keys.py --list    все ключи (экранированные \\n, \\t), файл:строка
  python3 tests/loc_keys.py --json    то же в JSON: [{key, uk, at}]
  python3 tests/loc_keys.py --dynamic вызовы, чей ключ не константа (проверить вручную)
"""
import json, os, re, sys

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
TSV = os.path.join(ROOT, "003_SelreliaCore", "Strings.tsv")
ESC = {'n': '\n', 't': '\t', 'r': '\r', '0': '\0', 'a': '\a', 'b': '\b', 'f': '\f', 'v': '\v',
       'e': '\x1b', '"': '"', "'": "'", '\\': '\\'}


def esc(s):  # строка → ячейка TSV
    return s.replace('\n', '\\n').replace('\t', '\\t')


def un(s):   # ячейка TSV → строка (как Loc.Un)
    return s.replace('\\n', '\n').replace('\\t', '\t') if '\\' in s else s


def lex(src, i=0, hole=False, line=1):
    """Токены (вид, значение, строка): id, str (None для $"…{x}…"), p, other. Вызовы внутри
    дыр интерполяции тоже попадают в поток (после ';'). hole=True: до парной '}' → (токены, i, line)."""
    n, out, depth = len(src), [], 0
    while i < n:
        c = src[i]
        if c == '\n':
            line += 1; i += 1; continue
        if c.isspace():
            i += 1; continue
        if src.startswith('//', i):
            j = src.find('\n', i); i = n if j < 0 else j; continue
        if src.startswith('/*', i):
            j = src.find('*/', i + 2); j = n if j < 0 else j + 2
            line += src.count('\n', i, j); i = j; continue
        if hole and depth == 0 and c in '}:':        # конец дыры / формат {x:0.#}
            j = src.find('}', i) if c == ':' else i
            line += src.count('\n', i, j)
            return out, j + 1, line
        m = re.match(r'(\$*)(@?)(\$*)("""+|")', src[i:i + 40])
        if m and (m.group(1) or m.group(2) or m.group(3) or c == '"') and not (m.group(1) and m.group(3)):
            dollars = len(m.group(1) + m.group(3)); verb = bool(m.group(2)); q = m.group(4)
            j = i + m.end(); start = line; inner = []
            if len(q) >= 3:                      # сырая строка """..."""
                k = src.find(q, j); body = src[j:k]; line += body.count('\n'); j = k + len(q)
                if '\n' in body:                 # убрать отступ закрывающей строки
                    lines = body.split('\n'); ind = lines[-1]
                    body = '\n'.join(l[len(ind):] if l.startswith(ind) else l for l in lines[1:-1])
                val = None if dollars and re.search(r'\{' * dollars + r'[^{]', body) else body
            else:
                buf, has_hole = [], False
                while j < n:
                    ch = src[j]
                    if verb and ch == '"' and src.startswith('""', j):
                        buf.append('"'); j += 2; continue
                    if ch == '"':
                        j += 1; break
                    if not verb and ch == '\\':
                        e = src[j + 1]
                        if e == 'u':
                            buf.append(chr(int(src[j + 2:j + 6], 16))); j += 6
                        elif e == 'x':
                            h = re.match(r'[0-9a-fA-F]{1,4}', src[j + 2:]).group(0)
                            buf.append(chr(int(h, 16))); j += 2 + len(h)
                        else:
                            buf.append(ESC.get(e, e)); j += 2
                        continue
                    if dollars and ch in '{}':
                        if src.startswith(ch * 2, j):
                            buf.append(ch); j += 2; continue
                        if ch == '{':            # дыра интерполяции
                            has_hole = True
                            t, j, line = lex(src, j + 1, True, line)
                            inner += [('p', ';', line)] + t
                            continue
                    if ch == '\n':
                        line += 1
                    buf.append(ch); j += 1
                val = None if has_hole else ''.join(buf)
            out.append(("str", val, start))
            i = j
            if inner:
                lex.extra.extend(inner)
            continue
        if c == "'":
            m = re.match(r"'(\\.[^']*|[^'\\])'", src[i:i + 12])
            j = i + (m.end() if m else 1); out.append(('other', src[i:j], line)); i = j; continue
        m = re.match(r'@?[A-Za-z_][A-Za-z0-9_]*', src[i:i + 200])
        if m:
            out.append(('id', m.group(0).lstrip('@'), line)); i += m.end(); continue
        m = re.match(r'[0-9][0-9A-Za-z_.]*', src[i:i + 60])
        if m:
            out.append(('other', m.group(0), line)); i += m.end(); continue
        if c in '([{': depth += 1
        elif c in ')]}': depth -= 1
        out.append(('p', c, line)); i += 1
    return (out, i, line) if hole else out


def args(toks, k):
    """toks[k] == '(' → список аргументов (списки токенов) и индекс за ')'."""
    res, cur, depth, k = [], [], 0, k + 1
    while k < len(toks):
        t = toks[k]
        if t[0] == 'p' and t[1] in '([{':
            depth += 1
        elif t[0] == 'p' and t[1] in ')]}':
            if depth == 0:
                res.append(cur); return res, k + 1
            depth -= 1
        elif t[0] == 'p' and t[1] == ',' and depth == 0:
            res.append(cur); cur = []; k += 1; continue
        cur.append(t); k += 1
    return res, k


def const(ts):
    """Значения константного строкового выражения: "a" + "b", (…), c ? "x" : "y"."""
    if not ts:
        return None
    depth = 0
    for idx, t in enumerate(ts):        # тернарный оператор верхнего уровня
        if t[0] == 'p' and t[1] in '([{': depth += 1
        elif t[0] == 'p' and t[1] in ')]}': depth -= 1
        elif depth == 0 and t == ('p', '?', t[2]) and not (idx + 1 < len(ts) and ts[idx + 1][1] in '?.['):
            rest = ts[idx + 1:]; d2 = 0
            for j, u in enumerate(rest):
                if u[0] == 'p' and u[1] in '([{': d2 += 1
                elif u[0] == 'p' and u[1] in ')]}': d2 -= 1
                elif d2 == 0 and u[0] == 'p' and u[1] == ':':
                    a, b = const(rest[:j]), const(rest[j + 1:])
                    return (a or []) + (b or []) or None
            return None
    while ts and ts[0][1] == '(' and ts[-1][1] == ')':
        ts = ts[1:-1]
    parts = []
    for j, t in enumerate(ts):
        if j % 2 == 0:
            if t[0] != 'str' or t[1] is None: return None
            parts.append(t[1])
        elif t != ('p', '+', t[2]):
            return None
    return [''.join(parts)] if parts else None


def scan():
    found = {}   # ключ → {'uk': [], 'at': []}
    scan.dynamic = []  # вызовы с неконстантным ключом
    for d, dirs, files in os.walk(ROOT):
        dirs[:] = sorted(x for x in dirs if x not in ('bin', 'obj', '.git'))
        for f in sorted(files):
            if not f.endswith('.cs'):
                continue
            path = os.path.join(d, f); rel = os.path.relpath(path, ROOT)
            with open(path, encoding='utf-8-sig') as fh:
                src = fh.read()
            loc_static = re.search(r'using\s+static\s+(global::)?Selrelia\.Core\.Loc\s*;', src)
            ui_static = re.search(r'using\s+static\s+(global::)?Selrelia\.UI\.Ui\s*;', src)
            lg_static = re.search(r'using\s+static\s+(global::)?Selrelia\.Constructor\.Lg\s*;', src)
            lex.extra = []
            toks = lex(src)
            toks += [('p', ';', 0)] + lex.extra
            for k, t in enumerate(toks):
                if t[0] != 'id' or t[1] not in ('S', 'F', 'Tr', 'T') or k + 1 >= len(toks) or toks[k + 1][1] != '(':
                    continue
                prev = toks[k - 1] if k else ('p', ';', 0)
                if prev[1] == '.':
                    owner = toks[k - 2][1] if k >= 2 else ''
                    if not (owner == 'Loc' or (owner == 'Lg' and t[1] == 'T')):
                        continue
                else:
                    if prev[0] == 'id' and prev[1] not in ('return', 'await', 'in', 'case', 'throw', 'yield', 'else', 'when'):
                        continue          # объявление метода
                    if not (loc_static or (lg_static and t[1] == 'T')):
                        continue
                a, _ = args(toks, k + 1)
                if t[1] == 'T':
                    if len(a) != 2 or (a[1] and a[1][0][0] == 'other'):
                        continue          # Ui.T(текст, размер, …)
                elif prev[1] != '.' and t[1] == 'S' and ui_static:
                    v = const(a[0]) if a else None
                    if not v or not any(re.search('[А-яЁёІіЇїЄєҐґ]', x) for x in v):
                        continue          # Ui.S("ИмяСтиля")
                if not a:
                    continue
                vals = const(a[0])
                if not vals:
                    scan.dynamic.append(f'{rel}:{t[2]}: {t[1]}(' + ' '.join(str(x[1]) for x in a[0])[:80])
                    continue
                uk = const(a[1]) if t[1] == 'T' and len(a) > 1 else None
                for i, v in enumerate(vals):
                    if not v.strip():
                        continue
                    e = found.setdefault(v, {'uk': [], 'at': []})
                    e['at'].append(f'{rel}:{t[2]}')
                    if uk and len(uk) == len(vals) and uk[i] not in e['uk']:
                        e['uk'].append(uk[i])
    return found


def rows():
    keys = []
    if os.path.exists(TSV):
        with open(TSV, encoding='utf-8-sig') as fh:
            for line in fh.read().split('\n'):
                line = line.rstrip('\r')
                if not line or line.startswith('##'):
                    continue
                p = line.split('\t')
                if len(p) >= 3:
                    keys.append(un(p[0]))
    return keys


def main():
    found = scan()
    if '--json' in sys.argv:
        json.dump([{'key': k, 'uk': v['uk'], 'at': v['at']} for k, v in found.items()], sys.stdout,
                  ensure_ascii=False, indent=0)
        return 0
    if '--dynamic' in sys.argv:
        print('\n'.join(scan.dynamic))
        return 0
    if '--list' in sys.argv:
        for k, v in found.items():
            print(esc(k) + '\t' + v['at'][0])
        return 0
    have = rows(); hs = set(have)
    missing = [k for k in found if k not in hs]
    unused = [k for k in have if k not in found]
    dup = len(have) - len(hs)
    for k in missing:
        print('нет строки:', esc(k), '  @', found[k]['at'][0])
    for k in unused:
        print('не используется:', esc(k))
    print(f'literals found: {len(found)}, rows: {len(have)}, missing: {len(missing)}, unused: {len(unused)}'
          + (f', duplicate rows: {dup}' if dup else ''))
    return 1 if missing else 0


if __name__ == '__main__':
    sys.exit(main())
