#!/usr/bin/env python3
"""Heuristic scan of src/**/*.cs for values set under one name and read under another.

Usage: python3 tools/scan_names.py [src] [members|keys|all]

members  fields/properties declared in src whose name is only ever written (W-only) or only ever
         read with no initializer and no write anywhere (R-only), per declaring class; classes that
         hold both kinds are listed together, as are W-only/R-only names of the same type that look
         alike. Names are matched across all of src (not per class), so a name reused elsewhere
         hides a fault; `??=` and ref/out count as both.
keys     string names, with `const string X = "..."` resolved: node meta (SetMeta vs Get/HasMeta),
         node groups (AddToGroup vs IsInGroup/GetNodesInGroup), frame phases (Measure/Lap/Record vs
         Get/Last), settings (runtime reads vs the cvar tables and the launcher), environment
         variables (Set vs Get).
Everything printed is a candidate only: read the code before changing anything.
"""
import collections
import difflib
import os
import re
import sys

ROOT = sys.argv[1] if len(sys.argv) > 1 else 'src'
WHAT = sys.argv[2] if len(sys.argv) > 2 else 'all'

TEXTS = {}
for d, _, fs in os.walk(ROOT):
    for f in fs:
        if f.endswith('.cs'):
            p = os.path.join(d, f)
            with open(p, encoding='utf-8-sig', errors='replace') as h:
                TEXTS[p] = h.read()


def strip_comments(s):
    s = re.sub(r'/\*.*?\*/', lambda m: '\n' * m.group(0).count('\n'), s, flags=re.S)
    return re.sub(r'//[^\n]*', '', s)


def line_of(t, pos):
    return t.count('\n', 0, pos) + 1


CONSTS = {}
for _p, _t in TEXTS.items():
    for _m in re.finditer(r'\b(\w+)\s*=\s*(?:\((?:Godot\.)?StringName\)|new\s*\(\s*|new\s+(?:Godot\.)?StringName\s*\(\s*)?"([^"\n]+)"', _t):
        CONSTS.setdefault(_m.group(1), _m.group(2))
    for _m in re.finditer(r'\b(\w+)\s*=>\s*_\w+\s*\?\?=\s*"([^"\n]+)"', _t):
        CONSTS.setdefault(_m.group(1), _m.group(2))


def name_arg(literal, ident):
    if literal is not None:
        return literal
    return CONSTS.get((ident or '').split('.')[-1])


# ---------------------------------------------------------------- members
def members():
    code = {p: strip_comments(t) for p, t in TEXTS.items()}
    mods = r'(?:(?:public|private|protected|internal|static|readonly|volatile|new|override|virtual|required|unsafe|sealed|abstract|extern|partial)\s+)+'
    typ = r'[\w.<>\[\],?\s]+?'
    prop_re = re.compile(r'^\s*(?:\[[^\]]*\]\s*)*' + mods + r'(' + typ + r')\s+(\w+)\s*\{\s*(?:get|set|init|private|protected|internal)', re.M)
    field_re = re.compile(r'^\s*(?:\[[^\]]*\]\s*)*' + mods + r'(' + typ + r')\s+(\w+)\s*(=|;)', re.M)
    class_re = re.compile(r'\b(?:class|struct|record(?:\s+struct|\s+class)?|interface)\s+(\w+)')
    decls = collections.defaultdict(list)
    declpos = set()
    for f, s in code.items():
        classes = [(m.start(), m.group(1)) for m in class_re.finditer(s)]
        for rx, kind in ((prop_re, 'prop'), (field_re, 'field')):
            for m in rx.finditer(s):
                t, name = m.group(1).strip(), m.group(2)
                if t in ('return', 'using', 'namespace', 'else', 'new', 'const') or ' const ' in ' ' + m.group(0):
                    continue
                if kind == 'prop':
                    tail = s[m.end():m.end() + 400]
                    body = tail.split('}')[0]
                    if not re.fullmatch(r'[\s\w;]*', body):
                        continue  # computed property, not a stored value
                    init = tail[len(body) + 1:len(body) + 10].lstrip().startswith('=')
                else:
                    init = m.group(3) == '='
                cls = '?'
                for at, n in classes:
                    if at < m.start():
                        cls = n
                declpos.add((f, m.start(2)))
                decls[name].append((f, line_of(s, m.start()), kind, init, cls, t))
    writes, reads = collections.Counter(), collections.Counter()
    write_after = re.compile(r'\s*(?:=(?!=|>)|\+=|-=|\*=|/=|\|=|&=|\^=|<<=|>>=|\+\+|--)')
    for f, s in code.items():
        # blank plain string literals (keeping offsets); interpolated ones keep their holes
        s2 = re.sub(r'[$@]*"(?:[^"\\\n]|\\.)*"',
                    lambda m: m.group(0) if '$' in m.group(0)[:2] else '"' + ' ' * (len(m.group(0)) - 2) + '"', s)
        for m in re.finditer(r'(?<![\w"])(\w+)\b', s2):
            n = m.group(1)
            if n not in decls or (f, m.start()) in declpos:
                continue
            after = s2[m.end():m.end() + 24]
            before = s2[max(0, m.start() - 60):m.start()]
            if after.lstrip().startswith('??=') or re.search(r'\bref\s+[\w.]*$', before):
                writes[n] += 1
                reads[n] += 1
            elif write_after.match(after) or re.search(r'(\+\+|--|\bout\s+(?:var\s+)?)[\w.]*$', before):
                writes[n] += 1
            else:
                reads[n] += 1
    w_only = collections.defaultdict(list)
    r_only = collections.defaultdict(list)
    for n, ds in sorted(decls.items()):
        for f, line, kind, init, cls, t in ds:
            if writes[n] and not reads[n]:
                w_only[cls].append((n, t, f, line))
                print(f'W-only {cls}.{n} ({kind} {t}) {f}:{line} writes={writes[n]}')
            if reads[n] and not writes[n] and not any(d[3] for d in ds):
                r_only[cls].append((n, t, f, line))
                print(f'R-only {cls}.{n} ({kind} {t}) {f}:{line} reads={reads[n]}')
    print('\n# Classes holding both')
    for cls in sorted(set(w_only) & set(r_only)):
        print(f'CLASS {cls}\n   W: {[x[0] for x in w_only[cls]]}\n   R: {[x[0] for x in r_only[cls]]}')
    print('\n# Alike names of one type (write-only ~ read-only)')
    words = lambda n: set(w.lower() for w in re.findall(r'[A-Z]?[a-z]+|[A-Z]+(?![a-z])|\d+', n))
    flat_r = [(c, x) for c, xs in r_only.items() for x in xs]
    for c1, xs in w_only.items():
        for n1, t1, f1, l1 in xs:
            for c2, (n2, t2, f2, l2) in flat_r:
                a, b = words(n1), words(n2)
                ratio = difflib.SequenceMatcher(None, n1.lower().strip('_'), n2.lower().strip('_')).ratio()
                if t1 == t2 and (len(a & b) / max(1, len(a | b)) >= 0.5 or ratio >= 0.75):
                    print(f'PAIR {c1}.{n1} {f1}:{l1} <-> {c2}.{n2} {f2}:{l2}')


# ---------------------------------------------------------------- keys
def compare(title, write_rx, read_rx):
    written, read = collections.defaultdict(list), collections.defaultdict(list)
    for p, t in TEXTS.items():
        for rx, into in ((write_rx, written), (read_rx, read)):
            for m in re.finditer(rx, t):
                k = name_arg(m.group('lit'), m.group('id'))
                if k:
                    into[k].append(f'{p}:{line_of(t, m.start())}')
    print(f'\n# {title}: read, never written')
    for k in sorted(set(read) - set(written)):
        near = difflib.get_close_matches(k, list(written), n=2, cutoff=0.75)
        print(f'  R {k} {read[k][:2]}' + (f'  ~ {near}' if near else ''))
    print(f'# {title}: written, never read')
    for k in sorted(set(written) - set(read)):
        near = difflib.get_close_matches(k, list(read), n=2, cutoff=0.75)
        print(f'  W {k} {written[k][:2]}' + (f'  ~ {near}' if near else ''))


ARG = r'\s*\(\s*(?:"(?P<lit>[^"]+)"|(?P<id>[A-Za-z_][\w.]*))'


def settings():
    defs = {}
    for p, t in TEXTS.items():
        if 'RuntimeCVars' in p:
            for k in re.findall(r'Name:\s*"([^"]+)"', t) + re.findall(r'new\(\s*"([a-z0-9_]+)"', t):
                defs[k] = p
    ui = ('/Launcher/', 'AndroidQuickSettings', 'AndroidDiagnosticButtons', 'AndroidLauncherSettings',
          'Engine_UiControlsPage', 'Engine_UiOptionsPage')
    consts = collections.defaultdict(list)
    for p, t in TEXTS.items():
        for m in re.finditer(r'\bconst\s+string\s+(\w+)\s*=\s*"([a-z0-9_]+)"', t):
            consts[m.group(2)].append(m.group(1))
    print('\n# Settings the cvar tables define that no runtime file names (only launcher/settings UI)')
    for k, dp in sorted(defs.items()):
        if dp.endswith('RuntimeCVars.cs'):
            continue  # the native host's own cvars
        users = [p for p, t in TEXTS.items()
                 if ('"' + k + '"' in t or any(re.search(r'\b' + c + r'\b', t) for c in consts[k]))
                 and 'RuntimeCVars' not in p]
        if not [p for p in users if not any(u in p for u in ui)]:
            print(f'  {k} {sorted(os.path.basename(p) for p in users)}')
    print('# Settings runtime code reads that no cvar table or launcher file names')
    launch = ' '.join(t for p, t in TEXTS.items() if any(u in p for u in ui))
    rx = re.compile(r'(?:Engine_Switches\.(?:Flag|Int|Float|String)|Engine_PeldelixConfig\.(?:Bool|Int|Float|String))\s*\(\s*(?:[\w.()]+\s*,\s*)?(?:"(?P<lit>[^"]+)"|(?P<id>[A-Z]\w*))')
    for p, t in TEXTS.items():
        for m in rx.finditer(t):
            k = name_arg(m.group('lit'), m.group('id'))
            if k and k not in defs and '"' + k + '"' not in launch:
                near = difflib.get_close_matches(k, list(defs), n=2, cutoff=0.75)
                print(f'  {k} {p}:{line_of(t, m.start())}' + (f'  ~ {near}' if near else ''))


def keys():
    compare('Node meta', r'\bSetMeta' + ARG, r'\b(?:Get|Has|Remove)Meta' + ARG)
    compare('Node groups', r'\bAddToGroup' + ARG, r'\b(?:IsInGroup|GetNodesInGroup|GetFirstNodeInGroup|CallGroup)' + ARG)
    compare('Frame phases', r'Engine_FramePhases\.(?:Measure|Lap|Record)' + ARG,
            r'Engine_FramePhases\.(?:Get|Last)' + ARG)
    compare('Environment', r'(?:SetEnvironmentVariable|SetEnvironment)' + ARG, r'GetEnvironmentVariable' + ARG)
    settings()


if WHAT in ('all', 'members'):
    members()
if WHAT in ('all', 'keys'):
    keys()
