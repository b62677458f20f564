"""STAND-IN for Calsavel's solver engine -- not the real engine.

The real engine (a Python runner driving a CFD solver, with its measure, report and AI makers) is
not in this tree and is not rebuilt. This module only lets the program's jobs run to their end: it
solves no flow and asks no AI. Every figure it writes is a plain hand formula applied to the job's
own inputs (speed, fluid, part size), and every file it writes says it is a stand-in.
Python 3, standard library only.
"""
import html, json, math, os, re, shutil, struct, sys, textwrap, time, traceback, zipfile
from datetime import datetime, timezone

STANDIN = "Stand-in engine: no flow was solved; every figure is a hand formula from the job's own inputs."
# Catalogue properties at 20 degC, used only when the job names no value (and then said so).
PROPS = {"air": dict(rho=1.204, mu=1.825e-5, cp=1006.0, k=0.0257, t_c=20.0),
         "water": dict(rho=998.2, mu=1.002e-3, cp=4182.0, k=0.598, t_c=20.0)}

class Fail(Exception):
    def __init__(self, error, why=None, fix=None):
        super().__init__(error); self.error, self.why, self.fix = error, why, fix

def utc():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")

def read(path, default=None):
    try:
        with open(path, encoding="utf-8-sig") as f:
            return json.load(f)
    except Exception:
        return default

def write(path, obj):
    """Whole files only: written aside, then moved over the old one."""
    os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
    with open(path + ".standin-tmp", "w", encoding="utf-8") as f:
        f.write(obj if isinstance(obj, str) else json.dumps(obj, indent=1, ensure_ascii=False))
    os.replace(path + ".standin-tmp", path)

def num(v):
    return float(v) if isinstance(v, (int, float)) and not isinstance(v, bool) and math.isfinite(v) else None

def dicts(o):
    """Every dict inside o, depth first (o itself first)."""
    if isinstance(o, dict):
        yield o
    for v in (o.values() if isinstance(o, dict) else o if isinstance(o, list) else []):
        yield from dicts(v)

def first(o, *keys, kind="num"):
    """The first value under any of keys anywhere in o: a number, or a string with kind="str"."""
    for k in keys:
        for d in dicts(o):
            v = d.get(k)
            if kind == "str" and isinstance(v, str) and v.strip():
                return v.strip()
            if kind == "num" and num(v) is not None:
                return num(v)
    return None

def fmt(x, unit=""):
    return (f"{x:,.0f}" if abs(x) >= 1000 else f"{x:.3g}") + (" " + unit if unit else "")

def axis_of(s, default):
    m = re.fullmatch(r"\s*([+-]?)([XYZxyz])\s*", s or "")
    return ("XYZ".index(m.group(2).upper()), -1 if m.group(1) == "-" else 1) if m else default

def set_status(job_dir, status, **more):
    jf = os.path.join(job_dir, "job.json")
    job = read(jf, {}) or {}
    job["status"] = status
    if status != "running":
        more.setdefault(status + "_utc", utc())
    job.update({k: v for k, v in more.items() if v is not None})
    write(jf, job)

# ---------------------------------------------------------------- the job's own inputs -------------
def geometry(job_dir, job, gi, internal):
    """(lo, hi) in metres, wetted area in m2 or None, and where they came from."""
    # the geometry reader's index (geometry/geometry.json): the fluid body inside a part, else the solids
    bodies = [b for b in gi.get("bodies") or [] if isinstance(b, dict) and isinstance(b.get("bbox"), dict)]
    bodies = [b for b in bodies if (b.get("role") == "fluid") == internal] or bodies
    if bodies:
        lo, hi = ([f([b["bbox"][k][i] for b in bodies]) / 1000 for i in range(3)] for f, k in ((min, "min_mm"), (max, "max_mm")))
        return lo, hi, sum(num(b.get("area_mm2")) or 0 for b in bodies) * 1e-6 or None, "geometry/geometry.json"
    # else boxes anywhere in job.json; around a part, the boundaries (the air box's sides) are left out
    part = job if internal else {k: v for k, v in job.items() if k != "boundaries"}
    boxes = [(d["min_mm"], d["max_mm"]) for d in dicts(part)
             if all(isinstance(d.get(k), list) and len(d[k]) == 3 and all(num(x) is not None for x in d[k]) for k in ("min_mm", "max_mm"))]
    area = sum(num(d.get("area_mm2")) for d in dicts(job.get("bodies", [])) if num(d.get("area_mm2"))) * 1e-6 or None
    if boxes:
        return ([min(b[0][i] for b in boxes) / 1000 for i in range(3)], [max(b[1][i] for b in boxes) / 1000 for i in range(3)],
                area, "the boxes in job.json")
    cells, cell_m = first(job, "cells"), first(job, "cell_m")
    if cells and cell_m:
        side = (cells * cell_m ** 3) ** (1 / 3)
        return [0.0] * 3, [side] * 3, None, "the cell estimate in job.json (no geometry found)"
    raise Fail("The stand-in engine found no size of the part in the job folder.",
               "Neither geometry/geometry.json nor job.json holds a box (min_mm/max_mm) or a cell estimate.",
               "Export the job again from the geometry reader.")

def model(job_dir, job):
    """Everything the stand-in reports, from the job's inputs by plain formulas."""
    m = {"notes": [STANDIN], "assumed": []}
    fl = job.get("fluid") if isinstance(job.get("fluid"), dict) else {}
    medium = first(fl, "medium", kind="str") or first(job, "medium", kind="str") or "Air"
    water = "water" in medium.lower() or (num(fl.get("rho")) or 0) > 500
    cat = PROPS["water" if water else "air"]

    def prop(name, *keys, note=True):
        v = first(fl, *keys)
        if v is None:
            v = cat[name]; m["assumed"] += [f"{name} = {v:g} (catalogue {'water' if water else 'air'} at 20 degC)"] * note
        return v
    m["medium"], m["rho"] = medium, prop("rho", "rho", "density")
    nu = first(fl, "nu", "nu_m2_s")
    m["mu"] = nu * m["rho"] if nu else prop("mu", "mu", "mu_pa_s", "viscosity")
    g = job.get("geometry") if isinstance(job.get("geometry"), dict) else {}
    gi = read(os.path.join(job_dir, str(g.get("index") or "geometry/geometry.json")), {}) or {}
    ft = (first(job, "flow_type", kind="str") or "").lower()
    m["internal"] = ft == "internal" or (ft == "" and first(job, "fluid_body", kind="str") not in (None, "airbox"))
    m["lo"], m["hi"], wet, m["geo_from"] = geometry(job_dir, job, gi, m["internal"])
    size = m["size"] = [max(m["hi"][i] - m["lo"][i], 1e-6) for i in range(3)]
    m["centre"] = [(m["lo"][i] + m["hi"][i]) / 2 for i in range(3)]
    m["wet"] = wet or 2 * (size[0] * size[1] + size[1] * size[2] + size[0] * size[2])
    m["up"] = job.get("up_axis") if isinstance(job.get("up_axis"), str) else first(job, "up", kind="str") or "+Z"
    bounds = next((v for d in dicts(job) for k, v in d.items() if k == "boundaries" and isinstance(v, list)), [])
    m["bounds"] = [b for b in bounds if isinstance(b, dict)]
    inlets = [b for b in m["bounds"] if b.get("role") == "inlet"]
    outlets = [b for b in m["bounds"] if b.get("role") == "outlet"]
    m["n_in"], m["n_out"], m["p_out"] = len(inlets), len(outlets), first(outlets, "pressure_pa") or 0.0
    # each boundary's own area: its faces in the index (by boundary number), else face records in job.json
    faces = [f for f in gi.get("faces") or [] if isinstance(f, dict) and num(f.get("area_mm2"))]
    m["b_area"] = [sum(f["area_mm2"] for f in faces if f.get("boundary") == k) * 1e-6
                   or sum(num(d.get("area_mm2")) or 0 for d in dicts(b)) * 1e-6 for k, b in enumerate(m["bounds"])]
    m["share"] = {}                                 # each opening's share of the flow: by its area, else equal
    for r in ("inlet", "outlet"):
        ks = [k for k, b in enumerate(m["bounds"]) if b.get("role") == r]
        m["share"].update({k: m["b_area"][k] / sum(m["b_area"][q] for q in ks) if all(m["b_area"][q] for q in ks) else 1 / len(ks) for k in ks})
    big_in = max((f for f in faces if f.get("role") == "inlet" and isinstance(f.get("normal"), list)), key=lambda f: f["area_mm2"], default=None)
    # the flow's direction: the wind, an inlet's own direction, else the part's longest (level) side
    wind = job.get("wind")
    wdir = wind if isinstance(wind, str) else (wind.get("dir") if isinstance(wind, dict) else None)
    up_ax = axis_of(m["up"], (2, 1))[0]
    vec = next((v for b in inlets for v in [b.get("dir")] if isinstance(v, list) and len(v) == 3 and all(num(x) is not None for x in v)),
               [-x for x in big_in["normal"]] if big_in else None)        # into the fluid: against the inlet's outward normal
    if axis_of(wdir, None):
        m["axis"], m["sign"] = axis_of(wdir, None)
    elif vec:
        i = max(range(3), key=lambda q: abs(vec[q])); m["axis"], m["sign"] = i, 1 if vec[i] >= 0 else -1
    else:
        m["axis"], m["sign"] = max([i for i in range(3) if m["internal"] or i != up_ax], key=lambda i: size[i]), 1
    across = [size[i] for i in range(3) if i != m["axis"]]
    m["section"], m["length"] = across[0] * across[1], size[m["axis"]]
    a_in = sum(a for a, b in zip(m["b_area"], m["bounds"]) if b.get("role") == "inlet")
    m["a_in"] = a_in or (math.pi / 4 * m["section"] if m["internal"] else m["section"])
    U = num(job.get("inlet_velocity_m_s"))
    if U is None and isinstance(wind, dict):
        U = num(wind.get("speed")) or num(wind.get("speed_m_s"))
    U = U or first(inlets, "speed_m_s") or first(job, "wind_speed", "wind_speed_m_s")
    q_set = first(inlets, "flow_m3_s")
    sweep = num(job["param"].get("percent")) if isinstance(job.get("param"), dict) else None   # a sweep point: its share of the set inflow
    if sweep:
        U, q_set = U and U * sweep, q_set and q_set * sweep
        m["notes"].append(f"Sweep point: {sweep:.0%} of the set inflow.")
    if U is None and q_set:
        U = q_set / m["a_in"]
    power = sum(num(d.get("power_w")) or 0 for d in dicts(job))
    power += sum(num(d.get("value")) or 0 for d in dicts(job) if str(d.get("mode", "")).lower() in ("power", "w", "watts"))
    m["power"] = power
    m["cp"], m["k"] = prop("cp", "cp", "cp_j_kgk", note=power > 0), prop("k", "k", "k_w_mk", "conductivity", note=power > 0)
    m["t_amb"] = next((v for v in (first(job, "room_c", "t_amb_c", "ambient_c"), first(fl, "temp_c"), first(job, "temp_c")) if v is not None), None)
    if m["t_amb"] is None:
        m["t_amb"] = cat["t_c"]; m["assumed"] += [f"ambient {cat['t_c']:g} degC (catalogue)"] * (power > 0)
    if not U and power <= 0:
        raise Fail("The stand-in engine found no inlet speed, flow rate, wind speed or heat in job.json.",
                   "With none of them there is nothing to work a result out from.",
                   "Set an inlet speed or flow rate in 2 Boundaries and send the run again.")
    m["U"], m["still"] = U or 0.0, not U
    m["q"] = q_set or m["U"] * m["a_in"]
    dyn = 0.5 * m["rho"] * m["U"] ** 2
    if m["internal"]:
        D = math.sqrt(4 * m["a_in"] / math.pi)
        m["Re"] = m["rho"] * m["U"] * D / m["mu"]
        f = 64 / m["Re"] if m["Re"] < 2300 else 0.316 * m["Re"] ** -0.25     # laminar, else Blasius
        m["K"] = f * m["length"] / D + 1.5                                    # friction + entry 0.5 + exit 1.0
        m["dp"] = m["K"] * dyn
        m["force"] = m["dp"] * m["a_in"]
        m["how"] = (f"Pressure drop = K x 1/2 rho U^2 with K = f L/D + 1.5 (f = {'64/Re' if m['Re'] < 2300 else '0.316 Re^-0.25'}, "
                    f"L = {fmt(m['length'], 'm')}, D = {fmt(D, 'm')} from the inlet area).")
    elif m["still"]:
        m["Re"], m["dp"], m["force"], m["how"] = 0.0, None, 0.0, "Still air: no flow speed, so no drag or pressure drop."
    else:
        m["Re"] = m["rho"] * m["U"] * m["length"] / m["mu"]
        r = m["length"] / math.sqrt(m["section"])
        table = [(0.0, 1.17), (0.5, 1.15), (1.0, 1.05), (2.0, 0.92), (4.0, 0.87), (8.0, 0.99)]   # rectangular blocks
        m["Cd"] = table[-1][1] if r >= 8 else next(c0 + (c1 - c0) * (r - r0) / (r1 - r0)
                                                   for (r0, c0), (r1, c1) in zip(table, table[1:]) if r < r1)
        m["dp"], m["force"] = None, dyn * m["Cd"] * m["section"]
        m["aref"] = first(job, "ref_area_m2") or m["section"]            # the study's own reference area, when set
        m["how"] = (f"Drag = 1/2 rho U^2 Cd A, A = {fmt(m['section'], 'm2')} (the part's box across the flow), "
                    f"Cd {m['Cd']:.3g} for a block {r:.2g} times as long as it is wide.")
    if power > 0:
        Pr = m["mu"] * m["cp"] / m["k"]
        Lc = size[up_ax] if m["still"] else m["length"]
        if m["still"]:
            dT = 10.0
            for _ in range(40):                                                # laminar natural convection
                h = 1.32 * (max(dT, 1e-6) / Lc) ** 0.25; dT = power / (h * m["wet"])
        else:
            Re = m["rho"] * m["U"] * Lc / m["mu"]
            h = (0.664 * Re ** 0.5 if Re < 5e5 else 0.037 * Re ** 0.8) * Pr ** (1 / 3) * m["k"] / Lc
            dT = power / (h * m["wet"])
        m["h"], m["dT_wall"] = h, dT
        m["how"] += (f" Heat: {fmt(power, 'W')} through {fmt(m['wet'], 'm2')} of surface with h = {h:.3g} W/m2K from "
                     + ("h = 1.32 (dT/L)^0.25 (laminar natural convection)." if m["still"] else "Nu = 0.664 Re^0.5 Pr^1/3 (turbulent: 0.037 Re^0.8 Pr^1/3)."))
        m["dT_out"] = power / (m["rho"] * m["q"] * m["cp"]) if m["internal"] and m["q"] > 0 else None
    return m

def patches(m, job):
    """The run's boundaries as the results window lists them: {name, label, role}."""
    out, count = [], {}
    for k, b in enumerate(m["bounds"]):
        role = str(b.get("role") or "wall"); count[role] = count.get(role, 0) + 1
        out.append({"name": f"{role}{count[role]}", "label": b.get("label") or f"{role.capitalize()} {count[role]}", "index": k,
                    "role": role if role in ("inlet", "outlet") else "opening" if role == "farfield" else "walls"})
    out.append({"name": "walls", "label": "The part's walls", "role": "walls"})
    for b in job.get("bodies") if isinstance(job.get("bodies"), list) else []:
        if isinstance(b, dict) and b.get("body"):
            out.append({"name": str(b["body"]), "label": str(b.get("name") or b["body"]), "role": "body"})
    return out

def domain(m):
    """The fluid's box: the part's own inside it; around a part, room round it and a longer wake."""
    lo, hi, pad = list(m["lo"]), list(m["hi"]), max(m["size"])
    if not m["internal"]:
        lo, hi = [x - pad for x in lo], [x + pad for x in hi]
        (hi if m["sign"] > 0 else lo)[m["axis"]] += 2 * pad * m["sign"]
    return lo, hi

# ---------------------------------------------------------------- a run or mesh job -------------------
class Job:
    def __init__(self, job_dir, job):
        self.dir, self.job = os.path.abspath(job_dir), job
        self.res = os.path.join(self.dir, "results")
        os.makedirs(self.res, exist_ok=True)
        self.log = open(os.path.join(self.res, "run.log"), "a", encoding="utf-8")
        self.t0, self.stage_utc, self.last, self.cells = time.time(), {}, {}, 0
        self.speed = float(os.environ.get("CALSAVEL_STANDIN_SECONDS") or 6)      # wall seconds a job takes

    def say(self, line):
        self.log.write(f"{utc()}  {line}\n"); self.log.flush()
        try:
            print(line, flush=True)                   # the program tees it into logs/runs/<job>.log
        except OSError:
            pass                                      # nobody reads the output any more: the log has it

    def asked(self):
        return next((f for f in ("cancel", "stop", "converged") if os.path.exists(os.path.join(self.dir, f))), None)

    def wait(self, seconds):
        """Sleeps in short steps; the file's name when a cancel, stop or converged file asks to end now."""
        end = time.time() + seconds
        while time.time() < end and not self.asked():
            time.sleep(min(0.2, max(0.0, end - time.time())))
        return self.asked()

    def progress(self, phase, it=0, total=0, fraction=None, eta=None, **more):
        self.last.update(more, phase=phase, iteration=int(it), total=int(total), fraction=fraction, eta_s=eta,
                         updated_utc=utc(), standin=True, message=STANDIN)      # what was said before stays (residuals)
        write(os.path.join(self.res, "progress.json"), self.last)

    def mesh(self, m, mesh_only):
        """The stand-in's own mesh: a regular grid over the fluid's box, at most 40 000 cells."""
        names = ["reading the surfaces", "the background grid", "cutting the grid to the fluid", "checking the cells", "writing the mesh"]
        t_stage = self.speed * (0.5 if mesh_only else 0.25) / len(names)
        for s, name in enumerate(names):
            self.stage_utc[name] = utc()
            self.progress("meshing", 0, 0, s / len(names), t_stage * (len(names) - s) + (0 if mesh_only else self.speed * 0.75),
                          mesh_stage=min(s, 4), mesh_stage_name=name, mesh_stage_utc=self.stage_utc)
            self.say(f"mesh: {name}")
            if self.wait(t_stage):
                return None
        lo, hi = domain(m)
        hh = (math.prod(hi[i] - lo[i] for i in range(3)) / min(first(self.job, "cells") or 20000, 40000)) ** (1 / 3)
        n = [max(2, round((hi[i] - lo[i]) / hh)) for i in range(3)]
        h = [(hi[i] - lo[i]) / n[i] for i in range(3)]
        recs = []
        for i in range(n[0] * n[1] * n[2]):
            a = [lo[q] + (i // (n[1] * n[2]), i // n[2] % n[1], i % n[2])[q] * h[q] for q in range(3)]
            b = [a[q] + h[q] for q in range(3)]
            if m["internal"] or not all(a[q] >= m["lo"][q] and b[q] <= m["hi"][q] for q in range(3)):   # the part's box is cut out
                recs.append(struct.pack("<9f", *a, *b, max(h), 0.0, 0.0))      # box, size, non-orthogonality, skewness
        blob = b"".join(recs)
        with open(os.path.join(self.res, "mesh_cells.bin"), "wb") as f:
            f.write(blob)
        self.cells = len(recs)
        write(os.path.join(self.res, "mesh_cells.json"), {
            "files": {"mesh_cells.bin": len(blob)}, "cells": self.cells, "size_m": [min(h), max(h)], "non_orth_max": 0.0,
            "skew_max": 0.0, "fail": [], "plane": {"axis": 0 if axis_of(m["up"], (2, 1))[0] == 1 else 1, "origin_m": m["centre"]},
            "standin": STANDIN})
        segs = []                                                 # the grid's lines (the viewer's line art): 6 floats each
        for q in range(3):
            u, v = [x for x in range(3) if x != q]
            for i in range(n[u] + 1):
                for k in range(n[v] + 1):
                    a = [0.0] * 3; a[u], a[v], a[q] = lo[u] + i * h[u], lo[v] + k * h[v], lo[q]
                    b = list(a); b[q] = hi[q]
                    segs.append(struct.pack("<6f", *a, *b))
        with open(os.path.join(self.res, "mesh_lines.bin"), "wb") as f:
            f.write(b"".join(segs))
        write(os.path.join(self.res, "mesh_lines.json"), {"files": {"mesh_lines.bin": 24 * len(segs)}, "lines": len(segs),
              "cut_size_m": [min(h), max(h)], "standin": STANDIN})
        write(os.path.join(self.res, "mesh_report.json"), {
            "cells": self.cells, "cell_m": max(h), "grid": n, "domain_m": {"min": lo, "max": hi}, "layers": {},
            "kind": "a regular grid of equal boxes (stand-in)", "note": STANDIN})
        self.quality(m)
        self.say(f"mesh: {self.cells} cells of {fmt(max(h), 'm')} on a {n[0]} x {n[1]} x {n[2]} regular stand-in grid")
        return self.cells

    def solve(self, m):
        sim = self.job.get("simulate") if isinstance(self.job.get("simulate"), dict) else {}
        transient = str(sim.get("transient")).lower() == "true"
        if transient:
            end_t = num(sim.get("end_time_s")) or 20 * m["length"] / max(m["U"], 1e-3)   # else 20 flow-throughs
            h = (math.prod(m["size"]) / max(self.cells, 1)) ** (1 / 3)
            total = max(10, min(math.ceil(end_t / (0.5 * h / max(m["U"], 1e-3))), 5000))  # Courant 0.5
        else:
            total = int(num(sim.get("iterations")) or max(100, 10 * round(self.cells ** (1 / 3))))   # ten sweeps of the grid
        name, unit, goal_v = (("pressure drop", "Pa", m["dp"]) if m["internal"] else ("drag", "N", m["force"]) if not m["still"]
                              else ("hottest surface", "degC", m["t_amb"] + 1.5 * m["dT_wall"]))
        goal = {"name": name, "unit": unit, "it": [], "v": []}
        res = {"it": [], "p": [], "U": [], "k": [], "omega": []}
        tau = total / math.log(1e4)                      # the shown residuals fall four decades over the run
        t_solve, step = self.speed * 0.7, max(1, total // 60)
        it, ended = 0, None
        self.say(f"solve: {total} {'time steps' if transient else 'iterations'} (the stand-in solves nothing)")
        while it < total and not ended:
            it = min(total, it + step)
            r = math.exp(-it / tau)
            for key, scale in (("p", 1.0), ("U", 0.3), ("k", 0.5), ("omega", 0.2)):
                res[key].append(scale * r)
            res["it"].append(it); goal["it"].append(it)
            goal["v"].append(goal_v * (1 - 0.5 * r * math.cos(it / max(tau / 3, 1))))
            more = dict(transient=True, end_time=end_t, time=end_t * it / total) if transient else {}
            self.progress("solving", it, total, it / total, t_solve * (1 - it / total) + self.speed * 0.05, residuals=res, goal=goal,
                          mesh_cells=self.cells, seconds_per_iteration=t_solve / total, solver_done=it >= total, **more)
            ended = self.wait(t_solve * step / total)
        return it, total, transient, ended

    def finish(self, m, it, total, transient, ended):
        self.progress("pictures", it, total, 1.0, 0, solver_done=True, mesh_cells=self.cells)
        grade = "transient" if transient else "converged" if it >= total or ended == "converged" else "nearly" if it >= total / 2 else "not"
        s = {"headline": "", "notes": m["notes"] + [m["how"]] + [f"Assumed: {a}." for a in m["assumed"]],
             "mesh_cells": self.cells, "standin": True, "frame": {"up": m["up"]},
             "convergence": {"grade": grade, "text": f"{it} of {total} {'time steps' if transient else 'iterations'} of a stand-in solve (no residuals were computed)."},
             "inputs": {"speed_m_s": m["U"], "rho": m["rho"], "mu": m["mu"], "Re": m["Re"], "size_m": m["size"], "from": m["geo_from"]}}
        if transient:
            s["transient"] = {"end_time_s": self.last.get("end_time")}
        if m["internal"]:
            s["pressure_drop"] = {"total_Pa": m["dp"], "flow_m3_s": m["q"], "K_total": m["K"], "velocity_m_s": m["U"], "Re": m["Re"]}
            s["ports"] = [{"kind": p["role"], "label": p["label"], "flow_m3_s": (-1 if p["role"] == "inlet" else 1) * m["q"] * m["share"][p["index"]]}
                          for p in patches(m, self.job) if p["role"] in ("inlet", "outlet")]
            s["headline"] = f"Pressure drop {fmt(m['dp'], 'Pa')} at {fmt(m['q'] * 1000, 'l/s')}"
        elif not m["still"]:
            F = [0.0, 0.0, 0.0]; F[m["axis"]] = m["sign"] * m["force"]
            cd = m["force"] / (0.5 * m["rho"] * m["U"] ** 2 * m["aref"])
            s["Aref_m2"] = m["aref"]
            s["forces"] = {"part": {"drag_N": m["force"], "Cd": cd, "F_N": F, "Aref_m2": m["aref"], "cofr_m": m["centre"]}}
            s["headline"] = f"Drag {fmt(m['force'], 'N')} (Cd {cd:.3g}) at {fmt(m['U'], 'm/s')}"
        if m["power"] > 0:
            hot = m["t_amb"] + 1.5 * m["dT_wall"]      # uniform flux, laminar: the far end rises 1.5 x the mean
            s["heat"] = {"t_amb_c": m["t_amb"], "power_W": m["power"], "warming": m["dT_wall"], "h_W_m2K": m["h"],
                         "hottest": {"label": "the part's surface", "T_max_c": hot, "T_avg_c": m["t_amb"] + m["dT_wall"]}}
            if m["dT_out"] is not None:
                s["heat"]["openings"] = [{"region": "outlet", "T_c": m["t_amb"] + m["dT_out"], "mass_kg_s": m["rho"] * m["q"]}]
            s["still_air"] = m["still"] or None
            s["headline"] += (" · " if s["headline"] else "") + f"hottest surface {fmt(hot, 'degC')}"
        s["text"] = s["headline"] + ". " + STANDIN
        if isinstance(self.job.get("param"), dict):
            s["param_study"] = param_study(self.dir, self.job["param"], s)
        lo, hi = domain(m)          # the 3D export's record in its plainest form: the stand-in has no field, so it lists no files
        write(os.path.join(self.res, "view3d", "meta.json"), {"files": {}, "standin": STANDIN, "internal": m["internal"],
              "domain_m": {"min": lo, "max": hi}, "patches": patches(m, self.job)})
        write(os.path.join(self.res, "summary.json"), {k: v for k, v in s.items() if v is not None})
        self.say("summary: " + s["headline"])
        self.quality(m, [("Inputs", f"{fmt(m['U'], 'm/s')} · rho {m['rho']:g} · {m['geo_from']}", "ok")])

    def quality(self, m, more=()):
        secs = [("Mesh", [("Cells", fmt(self.cells), "ok"), ("Max non-orthogonality", "0°", "ok"),
                          ("Max skewness", "0", "ok"), ("Mesh checks", "0 failed", "ok")]),
                ("Run", [("Engine", "stand-in: no flow was solved", "warn")] + list(more))]
        write(os.path.join(self.res, "quality.json"), {"standin": STANDIN, "sections": [
            {"title": t, "items": [{"label": a, "value": b, "status": c} for a, b, c in items]} for t, items in secs]})
        st = [c for _, items in secs for _, _, c in items]
        rows = "".join(f"<h2>{t}</h2><ul>" + "".join(f"<li>{a}: {b} ({c})</li>" for a, b, c in items) + "</ul>" for t, items in secs)
        write(os.path.join(self.res, "Quality.html"), "<!DOCTYPE html><html><head><meta charset='utf-8'><title>Quality</title></head><body>"
              f"<p>{len(st)} checks on this run: {st.count('ok')} fine" + (f", {st.count('warn')} worth a look" if "warn" in st else "")
              + f".</p><p>{STANDIN}</p>{rows}</body></html>")

def param_study(job_dir, p, mine):
    """A sweep's cases side by side, as 6 Post-processing reads them: its cases are the job folders beside
    this one with the same param.id, each with its results once it has finished, otherwise its status."""
    root, found = os.path.dirname(job_dir), {}
    for d in os.listdir(root):
        j = read(os.path.join(root, d, "job.json"))
        if isinstance(j, dict) and isinstance(j.get("param"), dict) and j["param"].get("id") == p.get("id"):
            sm = mine if d == os.path.basename(job_dir) else read(os.path.join(root, d, "results", "summary.json"), {})
            found[j["param"].get("index")] = (d, j.get("status"), sm)
    cases = []
    for i, share in enumerate(p.get("percents") or []):
        d, st, sm = found.get(i, ("", "queued", {}))
        pd = (sm or {}).get("pressure_drop") or {}
        cases.append({"value": round(100 * share, 6), "job": d, "status": st or "queued",     # results: dp in Pa, flow in l/s
                      "results": {k: pd[v] * f for k, v, f in (("dp", "total_Pa", 1), ("flow", "flow_m3_s", 1000)) if num(pd.get(v)) is not None}})
    return {"name": "Flow rate", "unit": "%", "of": len(cases), "cases": cases}

def run_job(job_dir, cores=1):
    job = read(os.path.join(job_dir, "job.json"))
    if not isinstance(job, dict):
        print(f"refused: {job_dir}/job.json is missing or unreadable", file=sys.stderr)
        return 2
    if job.get("status") not in ("queued", "running"):
        print(f"nothing to do: the job says {job.get('status')!r}")
        return 0
    if os.path.exists(os.path.join(job_dir, "cancel")):
        set_status(job_dir, "cancelled")
        return 0
    set_status(job_dir, "running", running_utc=utc())
    j, mesh_only = Job(job_dir, job), job.get("mode") == "mesh"
    j.say(f"{STANDIN} Job {os.path.basename(j.dir)}, mode {job.get('mode', 'run')}, {cores} core(s).")
    try:
        m = model(job_dir, job)
        j.say(f"inputs: {m['medium']} rho {m['rho']:g} kg/m3, mu {m['mu']:.3g} Pa s, speed {fmt(m['U'], 'm/s')}, part "
              f"{' x '.join(fmt(x, 'm') for x in m['size'])} from {m['geo_from']}, {'inside' if m['internal'] else 'around'} the part")
        for a in m["assumed"]:
            j.say("assumed: " + a)
        mj = job.get("mesh_job")
        src = os.path.join(os.path.dirname(j.dir), mj, "results", "mesh_cells.json") if isinstance(mj, str) and mj else ""
        if os.path.exists(src) and not mesh_only:
            j.cells = (read(src, {}) or {}).get("cells") or 0
            j.say(f"mesh: the mesh of {mj} ({j.cells} cells)")
        elif j.mesh(m, mesh_only) is None:
            return end(j, "cancelled" if j.asked() == "cancel" else "stopped", "ended while meshing")
        if mesh_only:
            j.progress("meshing", 0, 0, 1.0, 0, mesh_stage=4, mesh_stage_name="done", mesh_cells=j.cells)
            return end(j, "done", "the mesh is made")
        it, total, transient, ended = j.solve(m)
        if ended == "cancel":
            return end(j, "cancelled", f"cancelled at {it} of {total}")
        j.finish(m, it, total, transient, ended)
        return end(j, "stopped" if ended == "stop" else "done", f"{it} of {total} {'steps' if transient else 'iterations'}")
    except Fail as e:
        j.say("failed: " + e.error)
        set_status(job_dir, "failed", error=e.error, why=e.why, fix=e.fix)
    except Exception as e:
        write(os.path.join(j.res, "crash.log"), traceback.format_exc())
        j.say("crashed: " + repr(e))
        set_status(job_dir, "failed", error=f"The stand-in engine crashed: {e}", why="See results/crash.log.")
    return 1

def end(j, status, why):
    j.say(f"{status}: {why} after {time.time() - j.t0:.1f} s")
    set_status(j.dir, status)
    return 0

# ---------------------------------------------------------------- measurements ---------------------------
def measure_one(m, roles, d):
    it = {"id": d.get("id"), "name": d.get("name"), "ok": True, "values": {}, "note": STANDIN}
    put = lambda k, v, pm=0: it["values"].__setitem__(k, {"v": v, "pm": pm})
    kind, pats = d.get("kind"), [p for p in d.get("patches") or [] if isinstance(p, str)]
    if kind == "patch" and pats and all(roles.get(p, (0,))[0] in ("inlet", "outlet") for p in pats):
        share = m["share"]
        flow = sum((-1 if roles[p][0] == "inlet" else 1) * m["q"] * share[roles[p][1]] for p in pats)   # negative: into the fluid
        area = sum(m["b_area"][roles[p][1]] or m["a_in"] * share[roles[p][1]] for p in pats)    # unknown: the inlets' (continuity)
        v, p = abs(flow) / area, m["p_out"] + ((m["dp"] or 0) if all(roles[x][0] == "inlet" for x in pats) else 0.0)
        for k, x in (("flow_m3_s", flow), ("mass_kg_s", m["rho"] * flow), ("area_m2", area), ("speed_avg_m_s", v),
                     ("p_flow_Pa", p), ("p_area_Pa", p), ("pt_flow_Pa", p + 0.5 * m["rho"] * v * v)):
            put(k, x)
        if m["power"] > 0 and m.get("dT_out") is not None:
            put("T_flow_C", m["t_amb"] + (m["dT_out"] if flow > 0 else 0))
    elif kind == "body":
        F = [0.0, 0.0, 0.0]; F[m["axis"]] = m["sign"] * m["force"]
        put("force_N", F, [0, 0, 0]); put("force_mag_N", abs(m["force"]))
        it["note"] = STANDIN + " " + ("The force is the pressure drop times the inlet area." if m["internal"] else m["how"])
    elif kind == "cut":
        nv = [num(x) or 0 for x in (d.get("n") or [])][:3] or [1, 0, 0]
        a = max(range(len(nv)), key=lambda i: abs(nv[i]))
        area = m["a_in"] if m["internal"] and a == m["axis"] else math.prod(m["size"][i] for i in range(3) if i != a)
        flow = (m["q"] if m["internal"] else m["U"] * area) if a == m["axis"] else 0.0       # uniform flow along the axis
        put("area_m2", area); put("flow_m3_s", flow); put("speed_avg_m_s", abs(flow) / area)
    else:
        it.update(ok=False, error=f"The stand-in engine does not measure this ({kind} on {', '.join(pats) or 'nothing'}).")
    return it

def measure(req_dir, jobs=None):
    t0, req_dir = time.time(), os.path.abspath(req_dir)
    req = read(os.path.join(req_dir, "request.json"), {}) or {}
    jobs = jobs or os.environ.get("CALSAVEL_JOBS") or os.path.dirname(os.path.dirname(req_dir))
    name = str(req.get("run") or req.get("job") or "")
    job_dir = name if os.path.isabs(name) else os.path.join(jobs, name)
    resp = os.path.join(req_dir, "response.json")
    try:
        job = read(os.path.join(job_dir, "job.json"))
        if not name or not isinstance(job, dict):
            raise Fail(f"The stand-in engine found no run {name!r} in {jobs}.")
        m = model(job_dir, job)
    except Fail as e:
        write(resp, {"status": "failed", "error": e.error})
        return 0
    pl = patches(m, job)
    items = [measure_one(m, {p["name"]: (p["role"], p.get("index")) for p in pl}, d) for d in req.get("measurements") or [] if isinstance(d, dict)]
    if items:                                          # kept with the run, as results/measurements.json {items: {id: item}}
        kept_f = os.path.join(job_dir, "results", "measurements.json")
        kept = read(kept_f, {}) or {}
        kept.setdefault("items", {}).update({i["id"]: i for i in items if i.get("id")})
        write(kept_f, dict(kept, cp=m["cp"], heat=m["power"] > 0, standin=STANDIN))
    write(resp, {"status": "done", "patches": pl, "cp": m["cp"], "heat": m["power"] > 0, "items": items,
                 "seconds": round(time.time() - t0, 2), "note": STANDIN})
    return 0

# ---------------------------------------------------------------- reports ---------------------------------
def pdf_bytes(title, lines):
    esc = lambda t: t.encode("latin-1", "replace").decode("latin-1").replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)")
    rows = [w for l in [title, ""] + lines for w in (textwrap.wrap(l, 95) or [""])]
    objs, kids = ["<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"], []
    for i in range(0, len(rows), 52):
        st = "BT /F1 10 Tf 50 810 Td 14 TL " + " ".join(f"({esc(r)}) '" for r in rows[i:i + 52]) + " ET"
        objs.append(f"<< /Length {len(st.encode('latin-1'))} >>\nstream\n{st}\nendstream")
        objs.append(f"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {len(objs)} 0 R >>")
        kids.append(f"{len(objs)} 0 R")
    objs[1] = f"<< /Type /Pages /Kids [{' '.join(kids)}] /Count {len(kids)} >>"
    pdf, offs = b"%PDF-1.4\n", []
    for i, o in enumerate(objs, 1):
        offs.append(len(pdf)); pdf += f"{i} 0 obj\n{o}\nendobj\n".encode("latin-1")
    return pdf + (f"xref\n0 {len(objs) + 1}\n0000000000 65535 f \n" + "".join(f"{o:010d} 00000 n \n" for o in offs)
                  + f"trailer\n<< /Size {len(objs) + 1} /Root 1 0 R >>\nstartxref\n{len(pdf)}\n%%EOF\n").encode("latin-1")

def docx(path, title, lines):
    W, X = "http://schemas.openxmlformats.org/", '<?xml version="1.0" encoding="UTF-8"?>'
    paras = "".join(f'<w:p><w:r><w:t xml:space="preserve">{html.escape(l)}</w:t></w:r></w:p>' for l in [title] + lines)
    with zipfile.ZipFile(path, "w") as z:
        z.writestr("[Content_Types].xml", f'{X}<Types xmlns="{W}package/2006/content-types"><Default Extension="rels" ContentType='
                   f'"application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/>'
                   f'<Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.'
                   f'wordprocessingml.document.main+xml"/></Types>')
        z.writestr("_rels/.rels", f'{X}<Relationships xmlns="{W}package/2006/relationships"><Relationship Id="r1" '
                   f'Type="{W}officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>')
        z.writestr("word/document.xml", f'{X}<w:document xmlns:w="{W}wordprocessingml/2006/main"><w:body>{paras}</w:body></w:document>')

def report(job_dir, rid):
    job_dir = os.path.abspath(job_dir)
    out = os.path.join(job_dir, "reports", rid)
    req = read(os.path.join(out, "request.json"), {}) or {}
    status = lambda st, step, **k: write(os.path.join(out, "status.json"), dict(
        status=st, step=step, updated_utc=utc(), **dict({"note": STANDIN}, **k)))
    status("working", "Reading the run", stage="reading", fraction=0.1)
    s = read(os.path.join(job_dir, "results", "summary.json")) or read(os.path.join(job_dir, "summary.json"))   # a project copy: beside
    job = read(os.path.join(job_dir, "job.json"), {}) or {}
    if not isinstance(s, dict):
        status("failed", "Failed", note="This run has no summary.json: a report is made from a finished run.")
        return 0
    brief = str(req.get("brief") or req.get("change") or "").strip()
    answer = (read(os.path.join(out, "answer.json"), {}) or {}).get("answer")
    if req.get("ask") and not answer:
        status("question", "Question", fraction=0.3, questions=[
            f"Who reads this report{', asked for as “' + brief + '”' if brief else ''}, and which result matters most to them?"])
        return 0
    title = str(s.get("headline") or "Results")
    lines = [f"Part: {first(job, 'part', kind='str') or '-'} · study: {first(job, 'study', kind='str') or '-'} · run: {os.path.basename(job_dir)}"]
    lines += [f"Asked for: {brief}"] * bool(brief) + [f"Answer to the question: {answer}"] * bool(answer)
    lines += [str(s.get("text") or ""), f"Cells: {s.get('mesh_cells')}", "Convergence: " + str((s.get("convergence") or {}).get("text"))]
    for key in ("forces", "pressure_drop", "heat", "inputs"):
        flat = [(k, v) for d in dicts(s.get(key)) for k, v in d.items() if num(v) is not None]
        lines += [f"{key.replace('_', ' ').capitalize()}: " + "; ".join(f"{k} {fmt(v)}" for k, v in flat)] * bool(flat)
    lines += [str(n) for n in s.get("notes") or []]
    lines.append(f"Written by the stand-in report maker in English (asked: {req.get('language') or '-'}); no AI wrote any of it.")
    status("working", "Writing the files", stage="files", fraction=0.7)
    formats = [str(f).lower() for f in req.get("formats") or ["html"]]
    pics = [f for f in sorted(os.listdir(out)) if f.lower().endswith((".png", ".jpg", ".jpeg"))]
    for f in pics:                                    # the figures the program rendered go with the HTML
        os.makedirs(os.path.join(out, "pictures"), exist_ok=True); shutil.copy(os.path.join(out, f), os.path.join(out, "pictures", f))
    made = []
    if "html" in formats:
        body = "".join(f"<p>{html.escape(l)}</p>" for l in lines) + "".join(f"<img src=\"pictures/{html.escape(f)}\" style='max-width:100%'>" for f in pics)
        write(os.path.join(out, "Report.html"), f"<!DOCTYPE html><html><head><meta charset='utf-8'><title>{html.escape(title)}</title>"
              f"</head><body><h1>{html.escape(title)}</h1>{body}</body></html>")
        made.append("Report.html")
    if "pdf" in formats:
        open(os.path.join(out, "Report.pdf"), "wb").write(pdf_bytes(title, lines)); made.append("Report.pdf")
    if "docx" in formats:
        docx(os.path.join(out, "Report.docx"), title, lines); made.append("Report.docx")
    skipped = [f for f in formats if f not in ("html", "pdf", "docx")]
    write(os.path.join(out, "report.json"), {"title": title, "lines": lines, "files": made, "standin": STANDIN})
    note = STANDIN + (f" Not made by the stand-in: {', '.join(skipped)}." if skipped else "")
    if made:
        status("done", "Done", title=title, note=note, files=made, fraction=1.0)
    else:
        status("failed", "Failed", note=note + " Tick PDF, Word or HTML.")
    return 0

# ---------------------------------------------------------------- AI requests -----------------------------
STOP = {"the", "and", "how", "what", "can", "for", "with", "this", "that", "does", "into", "from", "are", "you", "why", "which", "where", "when", "its"}

def words(t):
    return {w for w in re.findall(r"[a-z0-9]+", str(t).lower()) if len(w) > 2 and w not in STOP}

def texts(req):
    """The person's own words in a request (the AI's earlier turns left out)."""
    return " ".join(v for d in dicts(req) if d.get("role") not in ("ai", "assistant") for k, v in d.items()
                    if isinstance(v, str) and k in ("question", "text", "message", "prompt", "input", "answer", "brief"))

def tutor(req):
    q = words(req.get("question"))
    cmds = [c for c in req.get("commands") or [] if isinstance(c, dict)]
    hits = sorted(((len(q & words(f"{c.get('title')} {c.get('where')}")), i) for i, c in enumerate(cmds)), key=lambda x: (-x[0], x[1]))
    hits = [cmds[i] for sc, i in hits if sc > 0][:3]
    steps = [f"Open “{c.get('title')}”" + (f" ({c.get('where')})" if c.get("where") else "") + "." for c in hits]
    tops = [v for v in (req.get("topics") or {}).values() if isinstance(v, dict)]
    best = max(tops, key=lambda v: len(q & words(f"{v.get('title')} {v.get('text')}")), default=None)
    if best and q & words(f"{best.get('title')} {best.get('text')}"):
        steps.append(f"{best.get('title')}: " + re.split(r"(?<=[.!?])\s", str(best.get("text") or ""))[0])
    return {"status": "done", "actions": [{"id": c.get("id"), "label": c.get("title")} for c in hits if c.get("id")],
            "steps": steps or ["None of Calsavel's commands or help topics shares a word with the question: ask it with the words the software uses."],
            "note": "Stand-in answer: your words matched against Calsavel's own commands and help; no AI was asked."}

def review(req):
    res = req.get("result") if isinstance(req.get("result"), dict) else {}
    conv = res.get("convergence") if isinstance(res.get("convergence"), dict) else {}
    fnd = [{"level": "important", "title": f"The run is {conv['grade']} converged", "text": str(conv.get("text") or ""),
            "basis": "the run's own convergence"}] if conv.get("grade") in ("not", "nearly") else []
    for n in list(req.get("fixed_notes") or []) + list(res.get("notes") or []) + list(req.get("notes") or []):
        if isinstance(n, str) and n.strip():
            fnd.append({"level": "note", "title": re.split(r"(?<=[.!?])\s", n.strip())[0][:90], "text": n.strip(), "basis": "Calsavel's own check notes"})
    return {"status": "done", "findings": fnd,
            "summary": f"Stand-in review of {req.get('name') or 'this run'}: {len(fnd)} of Calsavel's own notes repeated; no AI was asked."}

def study_plan(req):
    low = texts(req).lower()
    turns = [texts(t).lower() for t in req.get("conversation") or [] if isinstance(t, dict)][::-1] + [low]   # the latest turn first
    bodies = next((v for d in dicts(req) for k, v in d.items() if k == "bodies" and isinstance(v, list)
                   and v and all(isinstance(b, dict) and "name" in b for b in v)), [])
    sp, pw = (next((m for t in turns for m in [re.search(pat, t)] if m), None) for pat in (r"(\d+(?:\.\d+)?)\s*m/s", r"(\d+(?:\.\d+)?)\s*w\b"))
    wd = re.search(r"(from\s+)?(?<![a-z])([+-])([xyz])(?![a-z])", low)     # "from -Y" blows along +Y
    typ = "wind" if "wind" in low else "still_air" if (pw and not sp) or "still air" in low else "inside"
    ck, fluid = [], None
    plan = {"type": typ, "name": "AI study", "medium": "Water" if "water" in low else "Air", "heat": bool(pw),
            "bodies": [], "boundaries": [], "checklist": ck}
    if typ == "wind":
        plan.update(wind_speed=float(sp.group(1)) if sp else 0, up=first(req, "up", kind="str"), ground="ground" in low,
                    wind_dir=("+-"[(wd.group(2) == "+") == bool(wd.group(1))] + wd.group(3).upper()) if wd else None)
        ck += [{"level": "red", "text": "Say the wind's speed in m/s."}] * (not sp)
        ck += [{"level": "red", "text": "Say which way the wind blows (+X, -X, +Y, -Y, +Z or -Z)."}] * (not wd)
    if typ == "inside" and bodies:
        fluid = next((b for b in bodies if re.search(r"fluid|air|water|gas", str(b.get("name")), re.I)), None) \
            or max(bodies, key=lambda b: num(b.get("volume_l")) or 0)
        plan["fluid_body"], fn = fluid.get("name"), fluid.get("name")
        planes = sorted((f for f in fluid.get("faces") or [] if isinstance(f, dict) and isinstance(f.get("normal"), list)),
                        key=lambda f: -(num(f.get("area")) or 0))
        apart = lambda a, b: abs(sum((y - x) * n for x, y, n in zip(a.get("place") or [0] * 3, b.get("place") or [0] * 3, a["normal"])))
        pair = max(((a, b) for a in planes for b in planes if sum(x * y for x, y in zip(a["normal"], b["normal"])) < -0.9),
                   key=lambda ab: apart(*ab), default=None)
        if pair:               # the facing flat faces farthest apart along their normal: the flow runs between them
            plan["boundaries"] = [{"body": fn, "face": pair[0].get("n"), "role": "inlet", "kind": "speed", "value": float(sp.group(1)) if sp else 0},
                                  {"body": fn, "face": pair[1].get("n"), "role": "outlet"}]
            ck.append({"level": "orange", "text": f"Inlet and outlet are the facing flat faces of “{fn}” farthest apart along their normal (faces {pair[0].get('n')} and {pair[1].get('n')}): check them."})
        else:
            ck.append({"level": "red", "text": f"Name the inlet and outlet faces of “{fn}”."})
        ck += [{"level": "red", "text": "Say the inlet's speed in m/s."}] * (not sp)
    for b in bodies:
        if b is not fluid:
            plan["bodies"].append({"name": b.get("name"), "role": "solid", "material": b.get("material"),
                                   "power_w": float(pw.group(1)) if pw and b is bodies[0] else 0})
    ck += [{"level": "red", "text": "The request carries no description of the part's bodies."}] * (not bodies)
    return {"status": "done", "plan": plan, "text": f"Stand-in plan from your words ({typ.replace('_', ' ')}); no AI was asked.",
            "note": "Stand-in: the plan is read off your words and the part's description by simple rules."}

def ai(req_dir):
    req = read(os.path.join(req_dir, "request.json"))
    if not isinstance(req, dict):
        resp = {"status": "failed", "error": "The stand-in AI could not read request.json."}
    elif req.get("op") == "ask":
        resp = tutor(req)
    elif req.get("request") in ("review_setup", "review_result") or req.get("kind") == "review_setup":
        resp = review(req)
    elif req.get("kind") == "fan_curve":
        resp = {"status": "done", "curves": [], "note": "The stand-in engine cannot read a datasheet: type the curve's points in."}
    elif req.get("task") in ("video_ideas", "video_plan"):
        s = req.get("summary") or req.get("steps") or {}
        ideas = [str(x) for x in [s.get("headline")] + list(s.get("notes") or [])[1:3] if x] if isinstance(s, dict) else []
        resp = {"status": "done", "ideas": ideas, "text": " ".join(ideas), "note": STANDIN}
    elif req.get("task") == "study_answer":         # AI study, after its run: the run's own numbers
        s = req.get("summary") if isinstance(req.get("summary"), dict) else {}
        resp = {"status": "done", "text": " ".join(str(x) for x in [(s.get("headline") or "The run left no summary") + ".",
                (s.get("convergence") or {}).get("text")] + list(s.get("notes") or [])[:2] if x)}
    elif req.get("task") == "study_plan" or texts(req) or any("bodies" in d for d in dicts(req)):
        resp = study_plan(req)
    else:
        resp = {"status": "failed", "error": "The stand-in AI does not answer this kind of request (" + ", ".join(sorted(req)) + ")."}
    write(os.path.join(req_dir, "response.json"), resp)
    return 0
