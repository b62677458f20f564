"""Calsavel CFD geometry reader: a stand-in replacement, written for this project.

The program's own reader is not in the tree; this takes its place. GeoClient starts it as `<python> -I server.py`
and speaks one JSON object per line (requests on stdin; replies and progress lines on stdout; logs on stderr).
The geometry is done by FreeCAD's Part module (OpenCASCADE): the STEP file's bodies, faces and edges, the fill,
air box and hollow booleans, the viewer's tessellation and the job folder the engine reads. Standard library +
FreeCAD only. FreeCAD's library folder: CALSAVEL_FREECAD_LIB, else the usual Debian places.
"""
import hashlib, json, math, os, re, shutil, socket, sys, tempfile, time

_out = os.fdopen(os.dup(1), "w", encoding="utf-8", newline="\n")  # the protocol's own stdout
os.dup2(2, 1)                    # anything the kernel prints goes to stderr, not into the protocol
sys.stdout = sys.stderr
KERNEL_ERR = None
for _lib in [os.environ.get("CALSAVEL_FREECAD_LIB"), "/usr/lib/freecad-python3/lib", "/usr/lib/freecad/lib"]:
    if _lib and os.path.isdir(_lib): sys.path.append(_lib); break
try:
    import FreeCAD, Part
    V = FreeCAD.Vector
except Exception as e:  # still answers hello, and says why for everything else
    KERNEL_ERR = str(e)

class Problem(Exception):
    def __init__(self, code, text):
        super().__init__(text); self.code, self.text = code, text

def log(*a): print("[stepgeo]", *a, file=sys.stderr, flush=True)

CUR = {"id": None}

def send(obj): _out.write(json.dumps(obj, ensure_ascii=False, separators=(",", ":")) + "\n"); _out.flush()

def progress(stage, pct=None):
    if CUR["id"] is not None:
        send({"id": CUR["id"], "progress": stage, **({"pct": int(pct)} if pct is not None else {})})

def r6(x): return float("%.9g" % x) + 0.0

def vec(v): return [r6(v.x), r6(v.y), r6(v.z)]

def bbox(bb, a="min_mm", b="max_mm"):
    return {a: [r6(bb.XMin), r6(bb.YMin), r6(bb.ZMin)], b: [r6(bb.XMax), r6(bb.YMax), r6(bb.ZMax)]}

def diag(bb): return math.sqrt(bb.XLength ** 2 + bb.YLength ** 2 + bb.ZLength ** 2)

def obox(sh):
    try: return sh.optimalBoundingBox(False, False)
    except Exception: return sh.BoundBox

# ------------------------------------------------------------------ the part held in memory

class Body:
    def __init__(self, bid, name, shape, derived=None):
        self.id, self.name, self.shape, self.derived = bid, name, shape, derived
        self.colour = None; self.status = None; self.problems = []; self.hollow_of = None
        self.origins = {}            # face index (0-based) -> origin dict, for derived bodies
        self.key = None              # what made a derived body (fill openings), to re-make it in place
        self._faces = self._recs = None

    solid = property(lambda self: bool(self.shape.Solids))

    def faces(self):
        if self._faces is None: self._faces = list(self.shape.Faces)
        return self._faces

    def fid(self, i): return "%s.f%d" % (self.id, i + 1)

P = {"path": None, "bodies": [], "next": 1, "unit": None, "sha": None, "name": None}

def need_kernel():
    if KERNEL_ERR: raise Problem("no_kernel", "The geometry kernel (FreeCAD) could not be loaded: " + KERNEL_ERR)

def need_part():
    need_kernel()
    if not P["path"]: raise Problem("no_part", "No part is open in the geometry reader.")

def body(bid):
    need_part()
    for b in P["bodies"]:
        if b.id == bid: return b
    raise Problem("no_body", "There is no body %s in this part." % bid)

def face(fid):
    need_part()
    m = re.match(r"^(b\d+)\.f(\d+)$", str(fid or ""))
    if m:
        for b in P["bodies"]:
            if b.id == m.group(1) and 0 < int(m.group(2)) <= len(b.faces()):
                return b, int(m.group(2)) - 1, b.faces()[int(m.group(2)) - 1]
    raise Problem("no_face", "There is no face %s in this part." % fid)

def new_id():
    n = P["next"]; P["next"] += 1
    return "b%d" % n

KINDS = {"Plane": "plane", "Cylinder": "cylinder", "Cone": "cone", "Sphere": "sphere", "Toroid": "torus",
         "BSplineSurface": "bspline", "BezierSurface": "bspline"}

def kind(f): return KINDS.get(type(f.Surface).__name__, "other")

def mid_normal(f):
    try:
        u0, u1, v0, v1 = f.ParameterRange
        p = f.Surface.parameter(f.CenterOfMass) if kind(f) == "plane" else ((u0 + u1) / 2, (v0 + v1) / 2)
        return f.normalAt(*p)
    except Exception: return None

def radius(f):
    s = f.Surface
    for a in ("MinorRadius", "Radius"):
        if hasattr(s, a): return r6(getattr(s, a))
    return None

def axis(f):
    return {"origin": vec(f.Surface.Center), "dir": vec(f.Surface.Axis)} if kind(f) in ("cylinder", "cone", "sphere", "torus") else None

def surf_key(f):
    """Equal for faces that lie on one surface: they make one group when they meet."""
    k = kind(f)
    try:
        if k == "plane":
            n = mid_normal(f); return (k, round(n.x, 4), round(n.y, 4), round(n.z, 4), round(n.dot(f.CenterOfMass), 3))
        if k in ("cylinder", "cone", "sphere", "torus"):
            s = f.Surface; a = V(s.Axis); c = V(s.Center)
            if a.x < 0 or (a.x == 0 and (a.y < 0 or (a.y == 0 and a.z < 0))): a = a * -1
            if k == "cylinder": c = c - a * c.dot(a)       # the axis line, not a point on it
            return (k, radius(f), round(a.x, 4), round(a.y, 4), round(a.z, 4), round(c.x, 3), round(c.y, 3), round(c.z, 3))
    except Exception: pass
    return None

def edge_maps(b):
    """Edge ids of a body and, per edge, the faces it borders."""
    if getattr(b, "_edges", None) is None:
        edges = list(b.shape.Edges); idx = {e.hashCode(): i for i, e in enumerate(edges)}
        faces_of = [[] for _ in edges]; seam = [False] * len(edges)
        for fi, f in enumerate(b.faces()):
            for w in f.Wires:
                seen = {}
                for e in w.OrderedEdges:
                    i = idx.get(e.hashCode())
                    if i is None: continue
                    seen[i] = seen.get(i, 0) + 1
                    if fi not in faces_of[i]: faces_of[i].append(fi)
                for i, n in seen.items():
                    if n > 1: seam[i] = True
        b._edges = (edges, idx, faces_of, seam)
    return b._edges

def face_recs(b):
    if b._recs is not None: return b._recs
    edges, idx, faces_of, seam = edge_maps(b)
    fs = b.faces(); keys = [surf_key(f) for f in fs]; parent = list(range(len(fs)))

    def root(i):
        while parent[i] != i: parent[i] = parent[parent[i]]; i = parent[i]
        return i
    for fl in faces_of:
        for a in fl:
            for c in fl:
                if a < c and keys[a] is not None and keys[a] == keys[c]: parent[root(c)] = root(a)
    recs = []
    for i, f in enumerate(fs):
        n = mid_normal(f); outer = f.OuterWire
        wires = [{"id": "%s.w%d" % (b.fid(i), k + 1), "outer": w.isSame(outer),
                  "edges": ["%s.e%d" % (b.id, idx[e.hashCode()] + 1) for e in w.Edges if e.hashCode() in idx]}
                 for k, w in enumerate(f.Wires)]
        rec = {"id": b.fid(i), "body": b.id, "kind": kind(f), "area_mm2": r6(f.Area), "radius_mm": radius(f),
               "bbox_mm": bbox(f.BoundBox, "min", "max"), "normal": vec(n) if n else None,
               "centroid_mm": vec(f.CenterOfMass), "group": b.fid(root(i)), "wires": wires,
               "axis_mm": axis(f), "origin": b.origins.get(i)}
        # + 0.0 turns a rounded -0.0 into 0.0: noise either side of zero must not change the signature
        sig = "%s|%.5g|%s|%s|%s|%d" % (rec["kind"], f.Area, [round(x, 3) + 0.0 for x in rec["centroid_mm"]],
                                       [round(x, 4) + 0.0 for x in rec["normal"]] if n else None, rec["radius_mm"], len(wires))
        rec["signature"] = hashlib.sha1(sig.encode()).hexdigest()[:16]
        recs.append(rec)
    b._recs = recs
    return recs

def body_rec(b):
    sh = b.shape
    return {"id": b.id, "name": b.name, "colour": b.colour, "status": b.status, "solid": b.solid,
            "closed": bool(sh.Shells) and all(s.isClosed() for s in sh.Shells), "face_count": len(b.faces()),
            "volume_mm3": r6(abs(sh.Volume)) if b.solid else 0.0, "area_mm2": r6(sh.Area),
            "bbox": bbox(sh.BoundBox) if b.faces() else None, "derived": b.derived,
            "solids": len(sh.Solids), "voids": sum(max(0, len(s.Shells) - 1) for s in sh.Solids),
            "hollow_of": b.hollow_of, "problems": b.problems}

# ------------------------------------------------------------------ the STEP file's own words

def step_text_info(raw):
    """Unit, solid names and colours from the file text (the kernel's reader drops them)."""
    info = {"unit": "unknown", "solids": [], "products": []}
    try: data = raw.decode("utf-8")
    except UnicodeDecodeError: data = raw.decode("latin-1")
    data = data.split("DATA;", 1)[-1]
    ents = {int(m.group(1)): m.group(2) for m in re.finditer(r"#(\d+)\s*=\s*(.*?);\s*(?=#\d+\s*=|ENDSEC)", data, re.S)}
    typ = {k: (re.match(r"\(?\s*([A-Z0-9_]+)", v) or [None, ""])[1] for k, v in ents.items()}
    refs = {k: [int(x) for x in re.findall(r"#(\d+)", v)] for k, v in ents.items()}
    up = {}
    for k, rs in refs.items():
        for x in rs: up.setdefault(x, []).append(k)

    def name_of(k):
        m = re.search(r"'((?:[^']|'')*)'", ents.get(k, ""))
        if not m: return ""
        t = re.sub(r"\\X2\\((?:[0-9A-F]{4})+)\\X0\\", lambda x: "".join(chr(int(x.group(1)[i:i + 4], 16))
                   for i in range(0, len(x.group(1)), 4)), m.group(1))          # the STEP file's own escapes
        return re.sub(r"\\X\\([0-9A-F]{2})", lambda x: chr(int(x.group(1), 16)), t).replace("''", "'").strip()
    for v in ents.values():
        if "LENGTH_UNIT" in v:
            m = re.search(r"SI_UNIT\s*\(\s*(\$|\.\w+\.)\s*,\s*\.METRE\.", v)
            c = re.search(r"CONVERSION_BASED_UNIT\s*\(\s*'([^']*)'", v)
            if m: info["unit"] = {".MILLI.": "mm", ".CENTI.": "cm", ".MICRO.": "um", ".KILO.": "km", ".DECI.": "dm"}.get(m.group(1), "m")
            elif c: info["unit"] = {"INCH": "in", "FOOT": "ft", "YARD": "yd", "MILE": "mi"}.get(c.group(1).upper(), c.group(1).lower())
            break

    def product(k, depth=0, seen=None):
        seen = seen if seen is not None else set()
        if k in seen or depth > 8: return None
        seen.add(k)
        t = typ.get(k, "")
        if t == "PRODUCT": return name_of(k)
        if t == "SHAPE_DEFINITION_REPRESENTATION" or t.startswith("PRODUCT_DEFINITION"):
            for x in refs.get(k, []):
                if typ.get(x, "").startswith("PRODUCT"):
                    n = product(x, depth + 1, seen)
                    if n: return n
        if t.endswith("SHAPE_REPRESENTATION") or "REPRESENTATION_RELATIONSHIP" in t or t in (
                "MANIFOLD_SOLID_BREP", "BREP_WITH_VOIDS"):
            for x in up.get(k, []):
                if typ.get(x, "").endswith(("SHAPE_REPRESENTATION", "SHAPE_DEFINITION_REPRESENTATION")) or \
                        "REPRESENTATION_RELATIONSHIP" in ents.get(x, ""):
                    n = product(x, depth + 1, seen)
                    if n: return n
        return None

    def colour(k, depth=0):
        t = typ.get(k, "")
        if t == "COLOUR_RGB":
            nums = re.findall(r"[-+]?\d*\.?\d+(?:[eE][-+]?\d+)?", ents[k].split(",", 1)[-1])
            return [r6(float(x)) for x in nums[:3]] if len(nums) >= 3 else None
        if t == "DRAUGHTING_PRE_DEFINED_COLOUR":    # red green blue yellow magenta cyan black white
            rgb = {"red": 4, "green": 2, "blue": 1, "yellow": 6, "magenta": 5, "cyan": 3, "black": 0, "white": 7}.get(name_of(k).lower())
            return None if rgb is None else [float(rgb >> 2 & 1), float(rgb >> 1 & 1), float(rgb & 1)]
        for x in refs.get(k, []) if depth < 8 else []:
            c = colour(x, depth + 1)
            if c: return c
        return None
    styled = {}
    for k, t in typ.items():
        if t in ("STYLED_ITEM", "OVER_RIDING_STYLED_ITEM") and refs[k]: styled.setdefault(refs[k][-1], k)
    for k in sorted(ents):
        if typ[k] in ("MANIFOLD_SOLID_BREP", "BREP_WITH_VOIDS"):
            info["solids"].append({"name": name_of(k) or product(k) or "", "colour": colour(styled[k]) if k in styled else None})
        elif typ[k] == "PRODUCT": info["products"].append(name_of(k))
    return info

# ------------------------------------------------------------------ ops

def op_hello(a): return {"pid": os.getpid(), "kernel": None if KERNEL_ERR else "FreeCAD " + ".".join(FreeCAD.Version()[:3])}

def op_open(a):
    need_kernel()
    path, heal = a.get("path"), a.get("heal", True) is not False
    if not path or not os.path.isfile(path):
        raise Problem("no_file", "We cannot find the file \"%s\". It may have been moved or deleted." % path)
    t0 = time.time(); progress("reading", 5)
    with open(path, "rb") as fh: raw = fh.read()
    if not raw.lstrip(b"\xef\xbb\xbf \t\r\n")[:64].upper().startswith(b"ISO-10303-21"):
        raise Problem("not_step", "\"%s\" is not a STEP file: it does not start the way every STEP file does. "
                                  "Save the part from your CAD as STEP (.step or .stp) and open that." % os.path.basename(path))
    src, tmp = path, None
    if os.path.splitext(path)[1].lower() not in (".step", ".stp"):
        tmp = tempfile.mkdtemp(); src = os.path.join(tmp, "part.step"); shutil.copyfile(path, src)
    try:
        shape = Part.read(src)
    except Exception as e:
        raise Problem("unreadable", "We could not read the shapes in \"%s\" (%s). Save it again from your CAD as "
                                    "STEP AP214 or AP242 and try once more." % (os.path.basename(path), str(e).strip() or "the file is damaged"))
    finally:
        if tmp: shutil.rmtree(tmp, ignore_errors=True)
    t_read = time.time() - t0; progress("checking", 50)
    info = step_text_info(raw)
    bodies, notices, nb = [], [], [0]
    note = lambda code, text: notices.append({"code": code, "where": "", "severity": "notice", "text": text})
    warn = lambda b, code, text: b.problems.append({"code": code, "where": b.id, "severity": "warning", "text": text})

    def add(sh, name=None, colour=None):
        nb[0] += 1
        b = Body("b%d" % nb[0], name or "Body %d" % nb[0], sh); b.colour = colour; bodies.append(b)
        return b
    solids = list(shape.Solids)
    named = info["solids"] if len(info["solids"]) == len(solids) else []
    one_name = info["products"][-1] if len(info["products"]) == 1 and info["products"][0] else None
    for i, s in enumerate(solids):
        nm = (named[i]["name"] if named else None) or (one_name if len(solids) == 1 else None)
        if nm and "STEP translator" in nm: nm = None    # the writing program's label, not a body name
        b = add(s, nm, named[i]["colour"] if named else None)
        if heal and (not s.isValid() or s.Volume < 0):
            try:
                f = s.copy(); f.fix(1e-4, 1e-5, 1e-3)
                if f.Volume < 0: f.reverse()
                if f.isValid(): b.shape, b.status = f, "healed"
            except Exception as e: log("heal", b.id, e)
        if not b.shape.isValid():
            warn(b, "invalid", "%s is not a clean solid: some of its faces do not join up. The mesh may leak there." % b.name)
        if abs(b.shape.Volume) < 1e-9:
            b.status = "left_out"; warn(b, "empty", "%s has no volume, so we left it out." % b.name)
    in_solids = {f.hashCode() for s in solids for f in s.Faces}
    loose = [sh for sh in shape.Shells if not any(f.hashCode() in in_solids for f in sh.Faces)]
    for sh in loose:
        b = add(sh)
        if not sh.isClosed(): warn(b, "open_shell", "%s is a set of surfaces, not a closed solid: it has gaps." % b.name)
    in_shells = {f.hashCode() for sh in shape.Shells for f in sh.Faces} | in_solids
    free = [f for f in shape.Faces if f.hashCode() not in in_shells]
    if free:
        add(Part.makeShell(free) if len(free) > 1 else free[0], "Surfaces")
    if not bodies:
        raise Problem("empty", "\"%s\" holds no solid and no surface we can use (only curves or points, or nothing)."
                      % os.path.basename(path))
    if info["unit"] not in ("mm", "unknown"):
        note("unit", "The file is drawn in %s; Calsavel reads it in millimetres." % {"in": "inches", "ft": "feet", "m": "metres",
             "cm": "centimetres", "dm": "decimetres", "um": "micrometres", "km": "kilometres", "yd": "yards",
             "mi": "miles"}.get(info["unit"], info["unit"]))
    if info["unit"] == "unknown": note("unit_unknown", "The file does not say its length unit; we took millimetres.")
    healed = sum(b.status == "healed" for b in bodies)
    if healed: note("healed", "We mended small flaws in %d bod%s as we read %s." % (healed, "y" if healed == 1 else "ies", "it" if healed == 1 else "them"))
    P.update(path=path, bodies=bodies, next=nb[0] + 1, unit=info["unit"], sha=hashlib.sha256(raw).hexdigest(),
             name=os.path.splitext(os.path.basename(path))[0])
    progress("faces", 80)
    t1 = time.time()
    for b in bodies: face_recs(b)
    bb = shape.BoundBox
    return {"model": {"path": path, "name": P["name"], "unit": info["unit"], "sha256": P["sha"],
                      "bbox": bbox(bb), "bodies": [body_rec(b) for b in bodies], "problems": [],
                      "notices": notices, "timings": {"read": r6(t_read), "faces": r6(time.time() - t1),
                                                      "total": r6(time.time() - t0)}}}

def op_faces(a):
    need_part()
    if a.get("ids") is None: return {"faces": [r for b in P["bodies"] for r in face_recs(b)]}
    ids = set(a["ids"])
    return {"faces": [r for b in P["bodies"] for r in face_recs(b) if r["id"] in ids]}

def op_edges(a):
    b = body(a.get("body"))
    edges, idx, faces_of, seam = edge_maps(b)
    def ck(e):
        try: return {"Line": "line", "Circle": "circle", "Ellipse": "ellipse", "BSplineCurve": "bspline"}.get(type(e.Curve).__name__, "other")
        except Exception: return "other"
    return {"edges": [{"id": "%s.e%d" % (b.id, i + 1), "kind": ck(e),
                       "length_mm": r6(e.Length), "faces": [b.fid(f) for f in faces_of[i]], "seam": seam[i]}
                      for i, e in enumerate(edges)]}

def inner_point(f):
    """A point that lies on the face itself (not just on its surface)."""
    try:
        p = f.valueAt(*f.Surface.parameter(f.CenterOfMass))
        if f.isInside(p, 1e-6, True): return p
    except Exception: pass
    try:
        pts, tris = f.tessellate(max(0.01, math.sqrt(f.Area) / 20))
        t = max(tris, key=lambda t: (pts[t[1]] - pts[t[0]]).cross(pts[t[2]] - pts[t[0]]).Length)
        return (pts[t[0]] + pts[t[1]] + pts[t[2]]) * (1.0 / 3)
    except Exception: return None

def op_points(a):
    need_part()
    out = {}
    for i in a.get("ids") or []:
        try: p = inner_point(face(i)[2])
        except Problem: p = None
        out[i] = vec(p) if p is not None else None
    return {"points": out}

def op_viewdata(a):
    need_part()
    d = a.get("dir")
    if not d: raise Problem("bad_request", "viewdata needs a folder.")
    os.makedirs(d, exist_ok=True)
    bb = Part.makeCompound([b.shape for b in P["bodies"]]).BoundBox
    tol = max(0.01, diag(bb) / 1500)
    out = {"part": P["name"], "sha256": P["sha"], "unit": "mm", "bbox": bbox(bb), "bodies": []}
    for n, b in enumerate(P["bodies"]):
        progress("view", 100 * n // max(1, len(P["bodies"])))
        fs = []
        for i, f in enumerate(b.faces()):
            try: pts, tris = f.tessellate(tol)
            except Exception: pts, tris = [], []
            fs.append({"id": b.fid(i), "group": face_recs(b)[i]["group"], "kind": kind(f),
                       "v": [round(c, 4) for p in pts for c in (p.x, p.y, p.z)], "t": [k for t in tris for k in t]})
        out["bodies"].append({"id": b.id, "name": b.name, "colour": b.colour, "derived": b.derived,
                              "left_out": b.status == "left_out", "faces": fs})
    write_json(os.path.join(d, "part.json"), out, None)
    return {"files": ["part.json"]}

def write_json(path, obj, indent=1):
    with open(path + ".tmp", "w", encoding="utf-8") as fh:
        json.dump(obj, fh, indent=indent, ensure_ascii=False, separators=None if indent else (",", ":"))
    os.replace(path + ".tmp", path)

def _near(a, b, tol):
    return a is not None and b is not None and all(abs(x - y) <= tol for x, y in zip(a, b))

def op_match(a):
    need_part()
    d = a.get("diag_mm") or diag(Part.makeCompound([b.shape for b in P["bodies"]]).BoundBox) or 1.0
    own = [r for b in P["bodies"] if not b.derived for r in face_recs(b)]
    taken, faces = set(), {}
    for old, rec in (a.get("faces") or {}).items():
        rec = rec or {}
        best, why = None, None
        same = [r for r in own if r["signature"] == rec.get("signature") and r["id"] not in taken]
        if len(same) == 1 or (same and any(r["id"] == old for r in same)):
            best = next((r for r in same if r["id"] == old), same[0]); why = "signature"
        else:
            scored = []
            for r in own:
                if r["kind"] != rec.get("kind") or r["id"] in taken or not rec.get("centroid_mm"): continue
                dc = math.dist(r["centroid_mm"], rec["centroid_mm"]) / d
                da = abs(r["area_mm2"] - (rec.get("area_mm2") or 0)) / max(r["area_mm2"], rec.get("area_mm2") or 0, 1e-9)
                dn = math.dist(r["normal"], rec["normal"]) if r["normal"] and rec.get("normal") else 0
                scored.append((dc + da + 0.2 * dn, dc, da, r))
            scored.sort(key=lambda s: s[0])
            if scored and scored[0][1] < 0.02 and scored[0][2] < 0.1 and (len(scored) < 2 or scored[1][0] > 2 * scored[0][0] + 1e-3):
                best, why = scored[0][3], "place"
        faces[old] = {"to": best["id"] if best else None, "why": why}
        if best: taken.add(best["id"])
    bodies, btaken = {}, set()
    for old, rec in (a.get("bodies") or {}).items():
        rec = rec or {}; hit, why, changed = None, None, False
        for b in P["bodies"]:
            if b.derived or b.id in btaken: continue
            br = body_rec(b)
            if br["face_count"] == rec.get("face_count") and abs(br["volume_mm3"] - (rec.get("volume_mm3") or 0)) <= 1e-4 * max(1, br["volume_mm3"]) \
                    and abs(br["area_mm2"] - (rec.get("area_mm2") or 0)) <= 1e-4 * max(1, br["area_mm2"]) \
                    and (not br["bbox"] or _near(br["bbox"]["min_mm"], rec.get("min_mm"), 1e-3 * d)):
                hit, why = b, "shape"; break
        if hit is None:
            named = [b for b in P["bodies"] if not b.derived and b.id not in btaken and b.name == rec.get("name")]
            if len(named) == 1:
                hit, why = named[0], "name"; br = body_rec(hit)
                changed = abs(br["volume_mm3"] - (rec.get("volume_mm3") or 0)) > 0.01 * max(1, br["volume_mm3"]) or \
                    br["face_count"] != rec.get("face_count")
        bodies[old] = {"to": hit.id if hit else None, "why": why, "changed": changed}
        if hit: btaken.add(hit.id)
    return {"faces": faces, "bodies": bodies}

def on_bodies(a):
    on = a.get("on") or "part"
    if a.get("body"): return [body(a["body"])]
    if on == "airbox": return [b for b in P["bodies"] if b.derived == "airbox"]
    return list(P["bodies"])

def resolve_one(sel, bodies):
    recs = [r for b in bodies for r in face_recs(b)]
    if not isinstance(sel, dict): return None, "That is not a face selector: %s" % json.dumps(sel)

    def by_origin(key, val, wire=None):
        hits = [r for r in recs if (r["origin"] or {}).get(key) == val and (wire is None or str(r["origin"].get("wire")) == str(wire))]
        return max(hits, key=lambda r: r["area_mm2"])["id"] if hits else None
    if sel.get("cap_of"):
        src = (sel["cap_of"] or {}).get("id")
        f = by_origin("cap_of", src, sel.get("wire"))
        return (f, None) if f else (None, "No cap closes the opening %s here: fill the inside again." % src)
    if sel.get("wall_of"):
        src = (sel["wall_of"] or {}).get("id")
        f = by_origin("wall_of", src) or (src if any(r["id"] == src for r in recs) else None)
        return (f, None) if f else (None, "No face of the fluid lies on the wall %s." % src)
    if sel.get("side"):
        f = by_origin("airbox_side", sel["side"])
        return (f, None) if f else (None, "The air box has no side %s." % sel["side"])
    if sel.get("id"):
        if any(r["id"] == sel["id"] for r in recs): return sel["id"], None
        f = by_origin("wall_of", sel["id"])
        return (f, None) if f else (None, "There is no face %s here." % sel["id"])
    return None, "That face selector names nothing: %s" % json.dumps(sel)

def op_resolve(a):
    need_part(); bodies = on_bodies(a)
    return {"faces": [dict(zip(("face", "problem"), resolve_one(s, bodies))) for s in a.get("selectors") or []]}

def op_exact_box(a): return {"bbox": bbox(obox(body(a.get("body")).shape))}

def file_solids(ids=None):
    return [b for b in P["bodies"] if not b.derived and b.solid and b.status != "left_out" and (ids is None or b.id in ids)]

def fuse(shapes): return shapes[0].fuse(shapes[1:]) if len(shapes) > 1 else shapes[0]

def wall_origin(f, cands, tol):
    """The face of the part a derived face lies on, if any."""
    p = inner_point(f)
    if p is None: return None
    vx = Part.Vertex(p); k = kind(f)
    for b, i, g in cands:
        if kind(g) != k: continue
        bb = FreeCAD.BoundBox(g.BoundBox); bb.enlarge(tol)
        if not bb.isInside(p): continue
        try:
            if g.distToShape(vx)[0] <= tol: return b.fid(i)
        except Exception: pass
    return None

def walls(shape, cands, tol, origins):
    for i, f in enumerate(shape.Faces):
        w = None if i in origins else wall_origin(f, cands, tol)
        if w: origins[i] = {"wall_of": w}
    return origins

def cands_of(bodies): return [(b, i, g) for b in bodies for i, g in enumerate(b.faces())]

def adopt(bid, name, shape, derived, origins, key=None, hollow_of=None):
    """Add a derived body, or re-make the one with this id in place."""
    b = Body(bid, name, shape, derived); b.origins, b.key, b.hollow_of = origins, key, hollow_of
    for k, old in enumerate(P["bodies"]):
        if old.id == bid:
            P["bodies"][k] = b; break
    else:
        P["bodies"].append(b)
        m = re.match(r"b(\d+)$", bid)
        if m: P["next"] = max(P["next"], int(m.group(1)) + 1)
    return b

def axis_of(s):
    s = (s or "+Z").strip().upper()
    if len(s) == 1: s = "+" + s
    return "XYZ".index(s[1]) if len(s) == 2 and s[1] in "XYZ" else 2, -1 if s[0] == "-" else 1

def op_airbox_make(a):
    need_part()
    spec = a.get("spec") or {}
    solids = file_solids()
    if not solids: raise Problem("no_solid", "There is no solid in the part to put an air box around.")
    progress("air box", 10)
    bb = obox(Part.makeCompound([b.shape for b in solids]))
    lo, hi = [bb.XMin, bb.YMin, bb.ZMin], [bb.XMax, bb.YMax, bb.ZMax]
    wi, ws = axis_of(a.get("wind") or spec.get("wind") or "+X")
    ui, us = axis_of(a.get("up") or spec.get("up") or "+Z")
    if wi == ui: wi = (ui + 1) % 3
    si = 3 - wi - ui
    m = lambda k: max(0.0, float(spec.get(k) or 0)) * 1000.0      # metres in the spec, millimetres here
    below = 0.0 if spec.get("ground", True) else m("below")
    if ws > 0: lo[wi] -= m("upstream"); hi[wi] += m("downstream")
    else: hi[wi] += m("upstream"); lo[wi] -= m("downstream")
    if us > 0: lo[ui] -= below; hi[ui] += m("top")
    else: hi[ui] += below; lo[ui] -= m("top")
    lo[si] -= m("sides"); hi[si] += m("sides")
    size = [h - l for l, h in zip(lo, hi)]
    if min(size) <= 0: raise Problem("bad_request", "The air box would have no size: give it distances above 0.")
    box = Part.makeBox(size[0], size[1], size[2], V(*lo))
    progress("air box", 40)
    shape = box.cut(fuse([b.shape for b in solids]))
    if len(shape.Solids) == 1: shape = shape.Solids[0]
    tol = max(1e-4, 1e-6 * diag(box.BoundBox))
    cands = cands_of(solids); origins = {}
    names = ["xmin", "xmax", "ymin", "ymax", "zmin", "zmax"]
    for i, f in enumerate(shape.Faces):
        fb = f.BoundBox; fl, fh = [fb.XMin, fb.YMin, fb.ZMin], [fb.XMax, fb.YMax, fb.ZMax]
        side = next((names[2 * k + (abs(fl[k] - hi[k]) < tol)] for k in range(3)
                     if kind(f) == "plane" and fh[k] - fl[k] < tol and (abs(fl[k] - lo[k]) < tol or abs(fl[k] - hi[k]) < tol)), None)
        if side: origins[i] = {"airbox_side": side}
    walls(shape, cands, tol, origins); progress("air box", 90)
    b = adopt(a.get("body") if a.get("body") and not a.get("new") else new_id(), "Air box", shape, "airbox", origins)
    return {"body": body_rec(b), "faces": face_recs(b)}

def op_hollow_make(a):
    src = body(a.get("body"))
    voids = [sh for s in src.shape.Solids for sh in s.Shells if not sh.isSame(s.OuterShell)]
    if not voids: raise Problem("no_hollow", "%s has no hollow inside it." % src.name)
    old = [b.id for b in P["bodies"] if b.derived == "hollow" and b.hollow_of == src.id]
    tol = max(1e-4, 1e-6 * diag(src.shape.BoundBox)); cands = cands_of([src]); made = []
    for k, sh in enumerate(voids):
        s = Part.Solid(sh)
        if s.Volume < 0: s.reverse()
        origins = walls(s, cands, tol, {})
        name = src.name + " hollow" + ("" if len(voids) == 1 else " %d" % (k + 1))
        made.append(adopt(old[k] if k < len(old) else new_id(), name, s, "hollow", origins, hollow_of=src.id))
    return {"bodies": [body_rec(b) for b in made], "faces": [r for b in made for r in face_recs(b)]}

def passages(b, f):
    """The inner loops of a flat face that go through into the part's inside: (wire index, wire, cap)."""
    if kind(f) != "plane": return []
    n = mid_normal(f); out = []
    outer = f.OuterWire
    for k, w in enumerate(f.Wires):
        if w.isSame(outer): continue
        try: cap = Part.Face(w)
        except Exception: continue
        eps = min(0.5, 0.05 * math.sqrt(max(cap.Area, 1e-12)))
        try:   # a hole goes in when the part has no material right behind its whole disc
            if abs(cap.extrude(n * -eps).common(b.shape).Volume) < 1e-3 * cap.Area * eps: out.append((k, w, cap))
        except Exception: pass
    return out

def hole_dia(cap): return 2 * math.sqrt(cap.Area / math.pi)

def op_fill(a):
    need_part()
    openings = list(dict.fromkeys(a.get("openings") or []))
    fail = lambda text: {"fill": {"ok": False, "level": "red", "text": text, "fluid_body_id": None}}
    if not openings: return fail("Pick the flat face round each opening first.")
    caps = []
    for oid in openings:
        try:
            b, i, f = face(oid)
        except Problem as p:
            return fail(p.text)
        ps = passages(b, f)
        if not ps:
            return fail("The face %s is not a flat face with a hole into the part, so it cannot be an opening." % oid)
        caps += [(oid, "%s.w%d" % (oid, k + 1), cap) for k, w, cap in ps]
    solids = file_solids(set(a["bodies"]) if a.get("bodies") else None)
    if not solids: return fail("There is no solid to fill.")
    progress("filling", 10)
    u = fuse([b.shape for b in solids]); bb = u.BoundBox
    margin = max(1.0, 0.05 * diag(bb)); tol = max(1e-4, 1e-6 * diag(bb))
    box = Part.makeBox(bb.XLength + 2 * margin, bb.YLength + 2 * margin, bb.ZLength + 2 * margin,
                       V(bb.XMin - margin, bb.YMin - margin, bb.ZMin - margin))
    try:
        outside = box.cut(u); progress("filling", 40)
        pieces = outside.generalFuse([c for _, _, c in caps], tol)[0]
    except Exception as e:
        return fail("The kernel could not split the space round the part (%s). Model the fluid as its own body in your CAD instead." % e)
    spaces = pieces.Solids; progress("filling", 70)
    inner, near = [], FreeCAD.BoundBox(bb)
    near.enlarge(margin / 2)     # a space that reaches out to the box round the part is the outside
    for s in spaces:
        if not near.isInside(s.BoundBox): continue
        pts = [inner_point(g) for g in s.Faces if kind(g) == "plane"]
        if any(p is not None and c.distToShape(Part.Vertex(p))[0] <= tol for p in pts for _, _, c in caps): inner.append(s)
    if not inner:
        return fail("The openings you picked do not close a space inside the part: the inside is still open to the "
                    "outside somewhere. Pick every opening (the flat face round each pipe end or port), then fill again.")
    shape = inner[0] if len(inner) == 1 else Part.makeCompound(inner)
    origins = {}
    for i, f in enumerate(shape.Faces):
        p = inner_point(f) if kind(f) == "plane" else None
        cap = next((c for c in caps if c[2].distToShape(Part.Vertex(p))[0] <= tol), None) if p is not None else None
        if cap: origins[i] = {"cap_of": cap[0], "wire": cap[1]}
    walls(shape, cands_of(solids), tol, origins)
    used = {o["cap_of"] for o in origins.values() if "cap_of" in o}
    key = ",".join(sorted(openings))
    bid = next((b.id for b in P["bodies"] if b.derived == "fill" and b.key == key), None) or new_id()
    b = adopt(bid, "Fluid (inside)", shape, "fill", origins, key=key)
    vol = sum(abs(s.Volume) for s in inner) / 1000.0
    text = "Calsavel filled the inside: %s, %.4g cm³, closed by %d cap%s." % (
        "one space" if len(inner) == 1 else "%d separate spaces" % len(inner), vol, len(caps), "" if len(caps) == 1 else "s")
    unused = [o for o in openings if o not in used]
    level = "green"
    if unused:
        level = "amber"; text += " The opening%s %s close%s no part of it: check %s." % (
            "" if len(unused) == 1 else "s", ", ".join(unused), "s" if len(unused) == 1 else "", "it" if len(unused) == 1 else "them")
    progress("filling", 95)
    return {"fill": {"ok": True, "level": level, "text": text, "fluid_body_id": b.id}, "body": body_rec(b), "faces": face_recs(b)}

def op_body_gaps(a):
    ids = a.get("bodies") or []
    if len(ids) != 2: raise Problem("bad_request", "body_gaps needs two bodies.")
    x, y = body(ids[0]), body(ids[1])
    d = x.shape.distToShape(y.shape)[0]
    return {"pairs": [{"a": x.id, "b": y.id, "mm": r6(d)}]}

def op_plate_measure(a):
    try:
        b, i, f = face(a.get("face"))
    except Problem as p:
        if p.code == "no_part": raise
        return {"why": p.text}
    if kind(f) != "plane": return {"why": "That face is not flat: click the flat face that has the holes."}
    holes = [cap for k, w, cap in passages(b, f)]
    if not holes: return {"why": "That face has no holes through it: click the flat face of the perforated plate."}
    gross = Part.Face(f.OuterWire).Area; open_area = sum(c.Area for c in holes)
    n = mid_normal(f); p = inner_point(f); thick = None
    for g in b.faces():                            # the nearest flat face facing the other way
        gn = mid_normal(g)
        if g.isSame(f) or kind(g) != "plane" or gn is None or gn.dot(n) > -0.999: continue
        t = (p - g.CenterOfMass).dot(n)
        if t > 1e-9 and (thick is None or t < thick): thick = t
    if thick is None:
        bb = b.shape.BoundBox; thick = abs(n.x) * bb.XLength + abs(n.y) * bb.YLength + abs(n.z) * bb.ZLength
    return {"holes": len(holes), "open": r6(open_area / gross) if gross > 0 else 0.0,
            "hole_mm": r6(sum(hole_dia(c) for c in holes) / len(holes)), "thick_mm": r6(thick),
            "face_cm2": r6(gross / 100.0)}

def op_mesh_facts(a):
    b = body(a.get("body"))
    edges, idx, faces_of, seam = edge_maps(b)
    fs = b.faces(); sharp = 0.0
    for i, e in enumerate(edges):
        if seam[i] or len(faces_of[i]) != 2: continue
        try:
            m = e.valueAt((e.FirstParameter + e.LastParameter) / 2)
            n1, n2 = [fs[k].normalAt(*fs[k].Surface.parameter(m)) for k in faces_of[i]]
            if n1.getAngle(n2) > math.radians(30): sharp += e.Length
        except Exception: pass
    faces = []
    for i, f in enumerate(fs):
        per = sum(w.Length for w in f.Wires)
        faces.append({"id": b.fid(i), "w_m": r6(2 * f.Area / per / 1000.0) if per > 0 else 0.0,
                      "area_m2": r6(f.Area * 1e-6), "part": not b.derived or "wall_of" in (b.origins.get(i) or {})})
    return {"area_m2": r6(b.shape.Area * 1e-6), "volume_m3": r6(abs(b.shape.Volume) * 1e-9) if b.solid else 0.0,
            "sharp_edge_m": r6(sharp / 1000.0), "faces": faces}

def describe(fid):
    """One face read as an opening: a flat face with holes that go into the part."""
    try:
        b, i, f = face(fid)
    except Problem as p:
        return {"id": fid, "ok": False, "why": p.text, "dia_mm": None, "holes": 0, "opening": None, "faces": [fid]}
    if kind(f) == "plane":
        ps = passages(b, f)
        if ps:
            return {"id": fid, "ok": True, "why": None, "dia_mm": r6(max(hole_dia(c) for _, _, c in ps)),
                    "holes": len(ps), "opening": fid, "faces": [fid]}
        return {"id": fid, "ok": False, "why": "a flat face with no hole into the part", "dia_mm": None,
                "holes": 0, "opening": None, "faces": [fid]}
    # a curved face: the opening it leads to, when one of its edges rims a flat face's hole
    edges, idx, faces_of, seam = edge_maps(b)
    mine = {idx[e.hashCode()] for e in f.Edges if e.hashCode() in idx}
    for k in sorted({g for e in mine for g in faces_of[e]} - {i}):
        g = b.faces()[k]
        for _, w, cap in passages(b, g):
            if any(idx.get(e.hashCode()) in mine for e in w.Edges):
                return {"id": fid, "ok": False, "why": "the wall of a hole: its opening is the flat face %s" % b.fid(k),
                        "dia_mm": r6(hole_dia(cap)), "holes": 1, "opening": b.fid(k), "faces": [b.fid(k)]}
    return {"id": fid, "ok": False, "why": "a %s face, not a flat face round an opening" % kind(f),
            "dia_mm": None, "holes": 0, "opening": None, "faces": [fid]}

def check_first(descs):
    notes = []
    many = [d["id"] for d in descs if d["ok"] and d["holes"] > 4]
    if many: notes.append("%s %s many holes: %s may be a perforated plate rather than an opening." % (
        ", ".join(many), "has" if len(many) == 1 else "have", "it" if len(many) == 1 else "each"))
    return " ".join(notes)

def op_suggest_openings(a):
    need_part()
    descs = []
    for b in file_solids():
        for i, f in enumerate(b.faces()):
            if kind(f) == "plane" and len(f.Wires) > 1:
                d = describe(b.fid(i))
                if d["ok"]: descs.append(d)
    top = max((d["dia_mm"] for d in descs), default=0)
    descs = [d for d in descs if d["dia_mm"] >= top / 2]    # small through-holes (bolt holes) are not ports
    cf = check_first(descs)
    if not descs: cf = "We found no flat face with a hole into the part: click the flat face round each opening."
    return {"faces": [d["id"] for d in descs], "check_first": cf}

def op_describe_openings(a):
    need_part()
    descs = [describe(i) for i in a.get("ids") or []]
    bad = [d["id"] for d in descs if not d["ok"] and not d["opening"]]
    cf = check_first(descs)
    if bad: cf = (cf + " " if cf else "") + "%s %s not an opening." % (", ".join(bad), "is" if len(bad) == 1 else "are")
    return {"openings": descs, "check_first": cf}

def op_remove_derived(a):
    need_part()
    bid = a.get("body")
    for b in P["bodies"]:
        if b.id == bid and not b.derived:
            raise Problem("not_derived", "%s is a body of the STEP file: only bodies Calsavel made can be removed." % b.name)
    P["bodies"] = [b for b in P["bodies"] if b.id != bid]
    return {"bodies": [{"id": b.id} for b in P["bodies"]]}

# ------------------------------------------------------------------ the job for the engine

LEVEL_N = {"Draft": 20.0, "Standard": 34.0, "Fine": 54.0}

def level_n(fineness):
    """Background cells across the part's size for a mesh level (or a typed cell count)."""
    if fineness in LEVEL_N: return LEVEL_N[fineness]
    m = re.match(r"^\s*([\d.]+)\s*([kKmM]?)\s*$", str(fineness or ""))
    if m:
        n = float(m.group(1)) * {"k": 1e3, "m": 1e6}.get(m.group(2).lower(), 1)
        if n > 0: return LEVEL_N["Standard"] * (n / 5e5) ** (1 / 3.0)
    return LEVEL_N["Standard"]

def fluid_body(study):
    ft = study.get("flow_type")
    if study.get("fluid_body") == "fill" or study.get("fill"):
        want = ",".join(sorted(o.get("id") for o in (study.get("fill") or {}).get("openings") or [] if o.get("id")))
        fills = [b for b in P["bodies"] if b.derived == "fill"]
        return next((b for b in fills if b.key == want), fills[-1] if fills else None)
    if study.get("air_box") is not None:
        return next((b for b in reversed(P["bodies"]) if b.derived == "airbox"), None)
    if ft != "wind" and study.get("fluid_body"):
        return next((b for b in P["bodies"] if study["fluid_body"] in (b.id, b.name)), None)
    return None

def op_export_job(a):
    need_part()
    study, out = a.get("study"), a.get("out")
    if not isinstance(study, dict) or not out: raise Problem("bad_request", "export_job needs a study and a folder.")
    run = study.get("run") or {}
    progress("checking the set-up", 5)
    fl = fluid_body(study)
    if study.get("flow_type") != "wind" and fl is None:
        raise Problem("no_fluid", "The study's fluid body (%s) is not in the part: make it again, then run."
                      % ("the air box" if study.get("air_box") is not None else study.get("fluid_body") or "?"))
    solids = [b for b in file_solids({x.get("body") for x in study.get("bodies") or []
                                      if x.get("role") not in ("excluded",)} or None) if b is not fl] + \
        [b for b in P["bodies"] if fl and b.derived == "hollow" and b.hollow_of == fl.id]     # the hollow as the part
    faces_role, bnds = {}, []
    for k, bnd in enumerate(study.get("boundaries") or []):
        got = []
        for s in bnd.get("faces") or []:
            f, why = resolve_one(s, [fl] if fl else P["bodies"])
            if why: raise Problem("bad_face", "A %s boundary cannot be placed: %s" % (bnd.get("role"), why))
            got.append(f); faces_role[f] = (bnd.get("role"), k)
        bnds.append({**{x: y for x, y in bnd.items() if x != "faces"}, "faces": got})
    progress("writing the geometry", 30)
    job_dir = os.path.abspath(out); geo = os.path.join(job_dir, "geometry")
    os.makedirs(geo, exist_ok=True)
    shutil.copyfile(P["path"], os.path.join(geo, "part.step"))
    used = ([fl] if fl else []) + [b for b in solids if b is not fl]
    for b in used: b.shape.exportStep(os.path.join(geo, "%s.step" % b.id))
    recs = [body_rec(b) | {"file": "%s.step" % b.id, "role": "fluid" if b is fl else "solid"} for b in used]
    keep = ("id", "body", "kind", "area_mm2", "centroid_mm", "normal", "radius_mm", "bbox_mm", "origin")
    fluid_faces = [{x: r[x] for x in keep} | dict(zip(("role", "boundary"), faces_role.get(r["id"], ("wall", None))))
                   for r in (face_recs(fl) if fl else [x for b in solids for x in face_recs(b)])]
    progress("estimating the mesh", 70)
    sol = Part.makeCompound([b.shape for b in solids]) if solids else None
    ref = sol.BoundBox if sol else fl.shape.BoundBox
    est = run.get("estimate") or {}
    cell = float(est.get("cell_m") or 0) * 1000.0 or diag(ref) / level_n(run.get("fineness"))
    h = max(ref.XLength, ref.YLength, ref.ZLength)     # plain: level-sized cells near the solids, 4x further
    if fl is not None: vol, wall = abs(fl.shape.Volume), fl.shape.Area    # out, one finer band along the walls
    else: vol, wall = 360 * h ** 3 - abs(sol.Volume), sol.Area            # wind: the engine's box, 20x6x3 sizes
    near = min(vol, (ref.XLength + h) * (ref.YLength + h) * (ref.ZLength + h))
    cells = int(near / cell ** 3 + (vol - near) / (4 * cell) ** 3 + 7 * wall / cell ** 2) if cell > 0 else 0
    ins = [b for b in bnds if b.get("role") == "inlet"]
    speed = next((b["speed_m_s"] for b in ins if isinstance(b.get("speed_m_s"), (int, float))), None)
    up = study.get("up") or (study.get("air_box") or {}).get("up") or "+Z"
    ui, us = axis_of(up)
    fluid = study.get("fluid") or {}
    job = {
        "status": "queued", "created_utc": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()),
        "mode": run.get("mode") or "run", "cores": run.get("cores") or 1, "machine": socket.gethostname(),
        "run": run.get("run"), "part": P["name"], "study": run.get("study"), "step": P["path"], "sha256": P["sha"],
        "flow_type": {"internal": "Internal", "around": "ExternalBox", "wind": "ExternalAuto"}.get(study.get("flow_type"), study.get("flow_type")),
        "fluid": {k: fluid.get(k) for k in ("medium", "rho", "nu", "temp_c", "p_pa") if k in fluid},
        "up_axis": ("-" if us < 0 else "+") + "XYZ"[ui],
        "estimate": {"cells": cells, "cell_m": r6(cell / 1000.0), "fineness": run.get("fineness") or "Standard",
                     "quick": bool(run.get("quick")), "rounded": bool(run.get("rounded")),
                     **({"windows": est} if est else {})},
        "simulate": {"transient": bool(run.get("transient")), "iterations": run.get("iterations"),
                     "end_time_s": run.get("end_time_s"), "turbulence": run.get("turbulence"),
                     "stop_tol": run.get("stop_tol"), "layers": run.get("layers"), "y_plus": run.get("y_plus"),
                     "settle_air": bool(run.get("settle_air")), "conducting_bodies_sst": bool(run.get("conducting_bodies_sst"))},
        "results_wanted": run.get("results_wanted") or {}, "units": run.get("units") or "si",
        "ref_area_m2": run.get("ref_area_m2") or 0.0,
        "boundaries": bnds, "bodies": study.get("bodies") or [],
        "geometry": {"folder": "geometry", "index": "geometry/geometry.json", "fluid_body": fl.id if fl else None},
    }
    for k in ("restart_from", "mesh_job"):
        if run.get(k): job[k] = run[k]
    if isinstance(run.get("verify"), dict): job["verify"] = run["verify"]
    if isinstance(run.get("sweep"), dict): job["param"] = run["sweep"]
    for k in ("heat", "air_box", "force_groups", "part_openings", "terrain", "ground"):
        if study.get(k) is not None: job[k] = study[k]
    if speed is not None: job["inlet_velocity_m_s"] = speed
    if study.get("flow_type") == "wind" or study.get("wind"):
        job["wind"] = {"dir": study.get("wind"), "speed": study.get("wind_m_s") or study.get("vb0") or speed,
                       "kind": study.get("wind_kind") or "plain", "ground": study.get("ground"), "terrain": study.get("terrain")}
    temps = [b for b in ins if isinstance(b.get("temp_c"), (int, float))]
    if temps: job["temperature"] = {"inlets": [{"temp_c": b["temp_c"], "faces": b["faces"]} for b in temps]}
    bb = Part.makeCompound([b.shape for b in used]).BoundBox if used else ref
    write_json(os.path.join(geo, "geometry.json"), {"unit": "mm", "source_unit": P["unit"], "bbox": bbox(bb),
               "fluid_body": fl.id if fl else None, "bodies": recs, "faces": fluid_faces})
    write_json(os.path.join(job_dir, "study.json"), study)
    write_json(os.path.join(job_dir, "job.json"), job)      # last: its "queued" hands the job to the engine
    progress("done", 100)
    return {"job_dir": job_dir, "cells": cells}

def op_close(a): return {}

OPS = {k[3:]: v for k, v in globals().items() if k.startswith("op_")}

def main():
    sys.stdin.reconfigure(encoding="utf-8")
    log("started, pid", os.getpid(), "kernel", "FreeCAD" if not KERNEL_ERR else "missing: " + KERNEL_ERR)
    for line in sys.stdin:
        line = line.strip().lstrip("\ufeff")
        if not line: continue
        try: req = json.loads(line)
        except ValueError: log("not JSON:", line[:200]); continue
        if not isinstance(req, dict): continue
        rid, op = req.get("id"), req.get("op")
        CUR["id"] = rid; t0 = time.time()
        try:
            if op not in OPS: raise Problem("unknown_op", "The geometry reader does not know the request \"%s\"." % op)
            reply = {"id": rid, "ok": True, **OPS[op](req)}
        except Problem as p:
            reply = {"id": rid, "ok": False, "problem": {"code": p.code, "text": p.text}}
        except Exception as e:
            import traceback; traceback.print_exc(file=sys.stderr)
            reply = {"id": rid, "ok": False, "problem": {"code": "internal", "text": "The geometry reader failed on %s: %s" % (op, e)}}
        CUR["id"] = None
        send(reply)
        log(op, "ok" if reply["ok"] else reply["problem"]["code"], "%.3f s" % (time.time() - t0))
        if op == "close": break
    log("ended")

if __name__ == "__main__":
    main()
