"""STAND-IN for Calsavel's solver engine -- not the real engine.

The real engine (a Python runner driving a CFD solver, with its measure, report and AI makers) is
not in this tree and is not rebuilt. This module only lets the program's jobs run to their end: it
solves no flow and asks no AI. Every figure it writes is a plain hand formula applied to the job's
own inputs (speed, fluid, part size), and every file it writes says it is a stand-in.
Python 3, standard library only.
"""
import json, math, os, re, struct, sys, time, traceback
from datetime import datetime, timezone

STANDIN = "Stand-in engine: no flow was solved; every figure is a hand formula from the job's own inputs."
# Catalogue properties at 20 degC, used only when the job names no value (and then said so).
PROPS = {"air": dict(rho=1.204, mu=1.825e-5, cp=1006.0, k=0.0257, t_c=20.0),
         "water": dict(rho=998.2, mu=1.002e-3, cp=4182.0, k=0.598, t_c=20.0)}
AX = "XYZ"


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
    os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
    tmp = path + ".standin-tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(obj, f, indent=1, ensure_ascii=False)
    os.replace(tmp, path)


def text(path, s):
    with open(path, "w", encoding="utf-8") as f:
        f.write(s)


def num(v):
    return float(v) if isinstance(v, (int, float)) and not isinstance(v, bool) and math.isfinite(v) else None


def dicts(o):
    """Every dict inside o, depth first (o itself first)."""
    if isinstance(o, dict):
        yield o
        for v in o.values():
            yield from dicts(v)
    elif isinstance(o, list):
        for v in o:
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
    s = f"{x:,.0f}" if abs(x) >= 1000 else f"{x:.3g}"
    return s + (" " + unit if unit else "")


def set_status(job_dir, status, **more):
    jf = os.path.join(job_dir, "job.json")
    job = read(jf, {}) or {}
    job["status"] = status
    if status != "running":
        more.setdefault(status + "_utc", utc())
    job.update({k: v for k, v in more.items() if v is not None})
    write(jf, job)


# ---------------------------------------------------------------- the job's own inputs -------------
def stl_triangles(path):
    data = open(path, "rb").read()
    if data[:5].lower() == b"solid" and b"facet" in data[:2000]:
        v = [tuple(map(float, g)) for g in re.findall(rb"vertex\s+(\S+)\s+(\S+)\s+(\S+)", data)]
        return [v[i:i + 3] for i in range(0, len(v) - 2, 3)]
    n = struct.unpack_from("<I", data, 80)[0] if len(data) >= 84 else 0
    return [(f[3:6], f[6:9], f[9:12]) for f in (struct.unpack_from("<12f", data, 84 + 50 * i) for i in range(n))]


def geometry(job_dir, job):
    """(lo, hi) in metres, wetted area in m2 or None, and where they came from."""
    part = job if str(job.get("flow_type", "")).lower() == "internal" else {k: v for k, v in job.items() if k != "boundaries"}
    boxes = [(d["min_mm"], d["max_mm"]) for d in dicts(part)
             if all(isinstance(d.get(k), list) and len(d[k]) == 3 and all(num(x) is not None for x in d[k]) for k in ("min_mm", "max_mm"))]
    area = sum(num(d.get("area_mm2")) for d in dicts(job.get("bodies", [])) if num(d.get("area_mm2"))) * 1e-6 or None
    if boxes:
        lo = [min(b[0][i] for b in boxes) / 1000 for i in range(3)]
        hi = [max(b[1][i] for b in boxes) / 1000 for i in range(3)]
        return lo, hi, area, "the boxes in job.json"
    tris = []
    for root, dirs, files in os.walk(job_dir):
        dirs[:] = [d for d in dirs if d not in ("results", "reports")]
        tris += [t for f in files if f.lower().endswith(".stl") for t in stl_triangles(os.path.join(root, f))]
    if tris:
        pts = [p for t in tris for p in t]
        lo, hi = [min(p[i] for p in pts) for i in range(3)], [max(p[i] for p in pts) for i in range(3)]
        s = 1e-3 if max(hi[i] - lo[i] for i in range(3)) > 20 else 1.0      # more than 20 units: read as mm
        a = sum(0.5 * math.sqrt(sum(c * c for c in cross(sub(t[1], t[0]), sub(t[2], t[0])))) for t in tris)
        return [x * s for x in lo], [x * s for x in hi], a * s * s, "the STL surfaces in the job folder"
    cells, cell_m = first(job, "cells"), first(job, "cell_m")
    if cells and cell_m:
        side = (cells * cell_m ** 3) ** (1 / 3)
        return [0.0] * 3, [side] * 3, None, "the cell estimate in job.json (no geometry found)"
    raise Fail("The stand-in engine found no size of the part in the job folder.",
               "job.json holds no box (min_mm/max_mm), the folder no STL surface and no cell estimate.",
               "Export the job again from the geometry reader.")


def sub(a, b): return [a[i] - b[i] for i in range(3)]
def cross(a, b): return [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]]


def axis_of(s, default):
    m = re.fullmatch(r"\s*([+-]?)([XYZxyz])\s*", s or "")
    return (AX.index(m.group(2).upper()), -1 if m.group(1) == "-" else 1) if m else default


def model(job_dir, job=None):
    """Everything the stand-in reports, from the job's inputs by plain formulas."""
    job = job if job is not None else read(os.path.join(job_dir, "job.json"), {}) or {}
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
    m["lo"], m["hi"], wet, m["geo_from"] = geometry(job_dir, job)
    size = [max(m["hi"][i] - m["lo"][i], 1e-6) for i in range(3)]
    m["size"], m["centre"] = size, [(m["lo"][i] + m["hi"][i]) / 2 for i in range(3)]
    m["wet"] = wet or 2 * (size[0] * size[1] + size[1] * size[2] + size[0] * size[2])
    m["up"] = job.get("up_axis") if isinstance(job.get("up_axis"), str) else first(job, "up", kind="str") or "+Z"
    ft = (first(job, "flow_type", kind="str") or "").lower()
    m["internal"] = ft == "internal" or (ft == "" and first(job, "fluid_body", kind="str") not in (None, "airbox"))
    bounds = next((v for d in dicts(job) for k, v in d.items() if k == "boundaries" and isinstance(v, list)), [])
    m["bounds"] = [b for b in bounds if isinstance(b, dict)]
    inlets = [b for b in m["bounds"] if b.get("role") == "inlet"]
    outlets = [b for b in m["bounds"] if b.get("role") == "outlet"]
    m["n_in"], m["n_out"] = len(inlets), len(outlets)
    # the flow's direction: the wind, an inlet's own direction, else the part's longest level axis
    wind = job.get("wind")
    wdir = wind if isinstance(wind, str) else (wind.get("dir") if isinstance(wind, dict) else None)
    up_ax = axis_of(m["up"], (2, 1))[0]
    vec = next((v for b in inlets for v in [b.get("dir")] if isinstance(v, list) and len(v) == 3 and all(num(x) is not None for x in v)), None)
    if axis_of(wdir, None):
        fa = axis_of(wdir, None)
    elif vec:
        i = max(range(3), key=lambda q: abs(vec[q])); fa = (i, 1 if vec[i] >= 0 else -1)
    else:
        fa = (max([i for i in range(3) if m["internal"] or i != up_ax], key=lambda i: size[i]), 1)
    m["axis"], m["sign"] = fa
    cross_dims = [size[i] for i in range(3) if i != m["axis"]]
    m["section"] = cross_dims[0] * cross_dims[1]
    m["length"] = size[m["axis"]]
    a_in = sum(num(v) for v in (d.get("area_mm2") for d in dicts(inlets)) if num(v)) * 1e-6
    m["a_in"] = a_in or (math.pi / 4 * m["section"] if m["internal"] else m["section"])
    # the speed
    U = num(job.get("inlet_velocity_m_s"))
    if U is None and isinstance(wind, dict):
        U = num(wind.get("speed")) or num(wind.get("speed_m_s"))
    U = U or first(inlets, "speed_m_s") or first(job, "wind_speed", "wind_speed_m_s")
    q_set = first(inlets, "flow_m3_s")
    if U is None and q_set:
        U = q_set / m["a_in"]
    # heat
    power = sum(num(d.get("power_w")) or 0 for d in dicts(job))
    power += sum(num(d.get("value")) or 0 for d in dicts(job) if str(d.get("mode", "")).lower() in ("power", "w", "watts"))
    m["power"] = power
    m["cp"], m["k"] = prop("cp", "cp", "cp_j_kgk", note=power > 0), prop("k", "k", "k_w_mk", "conductivity", note=power > 0)
    m["t_amb"] = first(job, "t_amb_c", "ambient_c", "temp_c", "temperature_c")
    if m["t_amb"] is None:
        m["t_amb"] = cat["t_c"]; m["assumed"] += [f"ambient {cat['t_c']:g} degC (catalogue)"] * (power > 0)
    if not U and power <= 0:
        raise Fail("The stand-in engine found no inlet speed, flow rate, wind speed or heat in job.json.",
                   "With none of them there is nothing to work a result out from.",
                   "Set an inlet speed or flow rate in 2 Boundaries and send the run again.")
    m["U"] = U or 0.0
    m["still"] = not U
    m["q"] = q_set or m["U"] * m["a_in"]
    dyn = 0.5 * m["rho"] * m["U"] ** 2
    if m["internal"]:
        D = math.sqrt(4 * m["a_in"] / math.pi)
        m["Re"] = m["rho"] * m["U"] * D / m["mu"]
        f = 64 / m["Re"] if m["Re"] < 2300 else 0.316 * m["Re"] ** -0.25     # laminar, else Blasius
        m["K"] = f * m["length"] / D + 1.5                                    # friction + entry 0.5 + exit 1.0
        m["dp"] = m["K"] * dyn
        m["how"] = (f"Pressure drop = K x 1/2 rho U^2 with K = f L/D + 1.5 (f = {'64/Re' if m['Re'] < 2300 else '0.316 Re^-0.25'}, "
                    f"L = {fmt(m['length'], 'm')}, D = {fmt(D, 'm')} from the inlet area).")
        m["force"] = m["dp"] * m["a_in"]
    elif m["still"]:
        m["Re"], m["dp"], m["force"], m["how"] = 0.0, None, 0.0, "Still air: no flow speed, so no drag or pressure drop."
    else:
        m["Re"] = m["rho"] * m["U"] * m["length"] / m["mu"]
        r = m["length"] / math.sqrt(m["section"])
        table = [(0.0, 1.17), (0.5, 1.15), (1.0, 1.05), (2.0, 0.92), (4.0, 0.87), (8.0, 0.99)]   # rectangular blocks
        m["Cd"] = table[-1][1] if r >= 8 else next(c0 + (c1 - c0) * (r - r0) / (r1 - r0)
                                                   for (r0, c0), (r1, c1) in zip(table, table[1:]) if r < r1)
        m["force"] = m["drag"] = dyn * m["Cd"] * m["section"]
        m["dp"] = None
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
            Nu = 0.664 * Re ** 0.5 * Pr ** (1 / 3) if Re < 5e5 else 0.037 * Re ** 0.8 * Pr ** (1 / 3)
            h = Nu * m["k"] / Lc; dT = power / (h * m["wet"])
        m["h"], m["dT_wall"] = h, dT
        m["how"] += (f" Heat: {fmt(power, 'W')} through {fmt(m['wet'], 'm2')} of surface with h = {h:.3g} W/m2K from "
                     + ("h = 1.32 (dT/L)^0.25 (laminar natural convection)." if m["still"] else "Nu = 0.664 Re^0.5 Pr^1/3 (turbulent: 0.037 Re^0.8 Pr^1/3)."))
        m["dT_out"] = power / (m["rho"] * m["q"] * m["cp"]) if m["internal"] and m["q"] > 0 else None
    return m


def cells_plan(job, m):
    """The stand-in's own mesh: a regular grid over the fluid's box, at most 40 000 cells."""
    size = m["size"]
    if m["internal"]:
        lo, hi = list(m["lo"]), list(m["hi"])
    else:
        pad = max(size)
        lo = [m["lo"][i] - pad for i in range(3)]; hi = [m["hi"][i] + pad for i in range(3)]
        a = m["axis"]
        (hi if m["sign"] > 0 else lo)[a] += 2 * pad * m["sign"]                   # a longer wake
    vol = math.prod(hi[i] - lo[i] for i in range(3))
    want = min(first(job, "cells") or 20000, 40000)
    h = (vol / want) ** (1 / 3)
    n = [max(2, round((hi[i] - lo[i]) / h)) for i in range(3)]
    return lo, hi, n


# ---------------------------------------------------------------- a run or mesh job -------------------
class Job:
    def __init__(self, job_dir, cores):
        self.dir, self.cores = os.path.abspath(job_dir), cores
        self.res = os.path.join(self.dir, "results")
        os.makedirs(self.res, exist_ok=True)
        self.log = open(os.path.join(self.res, "run.log"), "a", encoding="utf-8")
        self.t0, self.stage_utc, self.last = time.time(), {}, {}
        self.speed = float(os.environ.get("CALSAVEL_STANDIN_SECONDS", "6") or 6)

    def say(self, line):
        self.log.write(f"{utc()}  {line}\n"); self.log.flush(); print(line, flush=True)

    def asked(self):
        return next((f for f in ("cancel", "stop", "converged") if os.path.exists(os.path.join(self.dir, f))), None)

    def progress(self, phase, it=0, total=0, fraction=None, eta=None, **more):
        self.last.update(more, phase=phase, iteration=int(it), total=int(total), fraction=fraction, eta_s=eta,
                         updated_utc=utc(), standin=True, message=more.get("message") or STANDIN)
        write(os.path.join(self.res, "progress.json"), self.last)

    def mesh(self, job, m, mesh_only):
        names = ["reading the surfaces", "the background grid", "cutting the grid to the fluid",
                 "checking the cells", "writing the mesh"]
        lo, hi, n = cells_plan(job, m)
        t_stage = self.speed * (0.5 if mesh_only else 0.25) / len(names)
        for s, name in enumerate(names):
            self.stage_utc[name] = utc()
            self.progress("meshing", 0, 0, s / len(names), t_stage * (len(names) - s) + (0 if mesh_only else self.speed * 0.75),
                          mesh_stage=min(s, 4), mesh_stage_name=name, mesh_stage_utc=self.stage_utc)
            self.say(f"mesh: {name}")
            if self.wait(t_stage):
                return None
        h = [(hi[i] - lo[i]) / n[i] for i in range(3)]
        recs = []
        for i in range(n[0]):
            for j in range(n[1]):
                for k in range(n[2]):
                    a = [lo[0] + i * h[0], lo[1] + j * h[1], lo[2] + k * h[2]]
                    b = [a[q] + h[q] for q in range(3)]
                    inside = all(a[q] >= m["lo"][q] and b[q] <= m["hi"][q] for q in range(3))
                    if m["internal"] or not inside:              # around a part, its own box is cut out
                        recs.append(struct.pack("<9f", *a, *b, max(h), 0.0, 0.0))
        blob = b"".join(recs)
        with open(os.path.join(self.res, "mesh_cells.bin"), "wb") as f:
            f.write(blob)
        cells = len(recs)
        up_ax = axis_of(m["up"], (2, 1))[0]
        write(os.path.join(self.res, "mesh_cells.json"), {
            "files": {"mesh_cells.bin": len(blob)}, "cells": cells, "size_m": [min(h), max(h)],
            "non_orth_max": 0.0, "skew_max": 0.0, "fail": [], "standin": STANDIN,
            "plane": {"axis": 1 if up_ax != 1 else 0, "origin_m": m["centre"]}})
        write(os.path.join(self.res, "mesh_report.json"), {
            "cells": cells, "cell_m": max(h), "grid": n, "domain_m": {"min": lo, "max": hi},
            "kind": "a regular grid of equal boxes (stand-in)", "layers": {}, "note": STANDIN})
        self.mesh_cells = cells
        self.say(f"mesh: {cells} cells of {fmt(max(h), 'm')} over {n[0]} x {n[1]} x {n[2]} (a regular stand-in grid)")
        return cells

    def wait(self, seconds):
        """Sleeps in short steps; True when a stop, cancel or converged file asks to end now."""
        end = time.time() + seconds
        while time.time() < end:
            if self.asked():
                return True
            time.sleep(min(0.2, max(0.0, end - time.time())))
        return bool(self.asked())

    def solve(self, job, m):
        sim = job.get("simulate") if isinstance(job.get("simulate"), dict) else {}
        transient = sim.get("transient") is True or str(sim.get("transient")).lower() == "true"
        cells = self.mesh_cells
        h = (math.prod(m["size"]) / max(cells, 1)) ** (1 / 3)
        if transient:
            end_t = num(sim.get("end_time_s")) or first(job, "end_time_s") or 20 * m["length"] / max(m["U"], 1e-3)
            dt = 0.5 * h / max(m["U"], 1e-3)
            total = max(10, min(int(math.ceil(end_t / dt)), 5000)); dt = end_t / total
        else:
            total = int(num(sim.get("iterations")) or first(job, "iterations") or max(100, 10 * round(cells ** (1 / 3))))   # ten sweeps across the grid
        goal_v = m["dp"] if m["internal"] else m["force"]
        goal = {"name": "pressure drop" if m["internal"] else "drag", "unit": "Pa" if m["internal"] else "N", "it": [], "v": []}
        res = {"it": [], "p": [], "U": [], "k": [], "omega": []}
        tau = total / math.log(1e4)                      # residuals fall four decades over the run
        t_solve, step = self.speed * 0.7, max(1, total // 60)
        it, ended = 0, None
        self.say(f"solve: {total} {'time steps' if transient else 'iterations'} (the stand-in solves nothing)")
        while it < total:
            it = min(total, it + step)
            r = math.exp(-it / tau)
            for key, scale in (("p", 1.0), ("U", 0.3), ("k", 0.5), ("omega", 0.2)):
                res[key].append(scale * r)
            res["it"].append(it); goal["it"].append(it)
            goal["v"].append(goal_v * (1 - 0.5 * r * math.cos(it / max(tau / 3, 1))))
            frac = it / total
            more = dict(transient=True, end_time=end_t, time=it * dt) if transient else {}
            self.progress("solving", it, total, frac, t_solve * (1 - frac) + self.speed * 0.05, residuals=res, goal=goal,
                          mesh_cells=cells, seconds_per_iteration=t_solve / total, solver_done=it >= total, **more)
            ended = self.wait(t_solve * step / total) and self.asked()
            if ended:
                break
        return it, total, transient, ended

    def finish(self, job, m, it, total, transient, ended):
        self.progress("pictures", it, total, 1.0, 0, solver_done=True, mesh_cells=self.mesh_cells)
        grade = "converged" if it >= total or ended == "converged" else ("nearly" if it >= total / 2 else "not")
        if transient:
            grade = "transient"
        s = {"headline": None, "text": None, "notes": m["notes"] + [m["how"]] + [f"Assumed: {a}." for a in m["assumed"]],
             "mesh_cells": self.mesh_cells, "standin": True, "frame": {"up": m["up"]},
             "convergence": {"grade": grade, "text": f"{it} of {total} {'time steps' if transient else 'iterations'} of a stand-in solve (no residuals were computed)."},
             "inputs": {"speed_m_s": m["U"], "rho": m["rho"], "mu": m["mu"], "Re": m["Re"], "size_m": m["size"], "from": m["geo_from"]}}
        if transient:
            s["transient"] = {"end_time_s": first(job, "end_time_s")}
        if m["internal"]:
            s["pressure_drop"] = {"total_Pa": m["dp"], "flow_m3_s": m["q"], "K_total": m["K"], "velocity_m_s": m["U"], "Re": m["Re"]}
            s["ports"] = [{"kind": p["role"], "label": p["label"], "flow_m3_s": -m["q"] / max(m["n_in"], 1) if p["role"] == "inlet"
                           else m["q"] / max(m["n_out"], 1)} for p in patches(m, job) if p["role"] in ("inlet", "outlet")]
            s["headline"] = f"Pressure drop {fmt(m['dp'], 'Pa')} at {fmt(m['q'] * 1000, 'l/s')}"
        elif not m["still"]:
            F = [0.0, 0.0, 0.0]; F[m["axis"]] = m["sign"] * m["drag"]
            s["Aref_m2"] = m["section"]
            s["forces"] = {"part": {"drag_N": m["drag"], "Cd": m["Cd"], "F_N": F, "Aref_m2": m["section"], "cofr_m": m["centre"]}}
            s["headline"] = f"Drag {fmt(m['drag'], 'N')} (Cd {m['Cd']:.3g}) at {fmt(m['U'], 'm/s')}"
        if m["power"] > 0:
            hot = m["t_amb"] + 1.5 * m["dT_wall"]      # uniform flux, laminar: the far end is 1.5 x the mean rise
            s["heat"] = {"t_amb_c": m["t_amb"], "power_W": m["power"], "warming": m["dT_wall"], "h_W_m2K": m["h"],
                         "hottest": {"label": "the part's surface", "T_max_c": hot, "T_avg_c": m["t_amb"] + m["dT_wall"]}}
            if m["dT_out"] is not None:
                s["heat"]["openings"] = [{"region": "outlet", "T_c": m["t_amb"] + m["dT_out"], "mass_kg_s": m["rho"] * m["q"]}]
            if m["still"]:
                s["still_air"] = True
            s["headline"] = (s["headline"] + " · " if s["headline"] else "") + f"hottest surface {fmt(hot, 'degC')}"
        s["text"] = s["headline"] + ". " + STANDIN
        write(os.path.join(self.res, "summary.json"), s)
        self.quality(m)
        self.say("summary: " + s["headline"])
        return s

    def quality(self, m):
        mesh = [("Cells", fmt(self.mesh_cells), "ok"), ("Max non-orthogonality", "0°", "ok"),
                ("Max skewness", "0", "ok"), ("Mesh checks", "0 failed", "ok")]
        run = [("Engine", "stand-in: no flow was solved", "warn"), ("Inputs", f"{fmt(m['U'], 'm/s')} · rho {m['rho']:g} · {m['geo_from']}", "ok")]
        secs = [("Mesh", mesh), ("Run", run)]
        write(os.path.join(self.res, "quality.json"), {"standin": STANDIN, "sections": [
            {"title": t, "items": [{"label": a, "value": b, "status": c} for a, b, c in items]} for t, items in secs]})
        all_ = [i for _, items in secs for i in items]
        ok, warn = sum(i[2] == "ok" for i in all_), sum(i[2] == "warn" for i in all_)
        rows = "".join(f"<h2>{t}</h2><ul>" + "".join(f"<li>{a}: {b} ({c})</li>" for a, b, c in items) + "</ul>" for t, items in secs)
        text(os.path.join(self.res, "Quality.html"), f"<!DOCTYPE html><html><head><meta charset='utf-8'><title>Quality</title></head><body>"
             f"<p>{len(all_)} checks on this run: {ok} fine" + (f", {warn} worth a look" if warn else "") + f".</p><p>{STANDIN}</p>{rows}</body></html>")


def run_job(job_dir, cores=1):
    jf = os.path.join(job_dir, "job.json")
    job = read(jf)
    if not isinstance(job, dict):
        print(f"refused: {jf} is missing or unreadable", file=sys.stderr)
        return 2
    if job.get("status") not in ("queued", "running"):
        print(f"nothing to do: the job says {job.get('status')!r}")
        return 0
    if os.path.exists(os.path.join(job_dir, "cancel")):
        set_status(job_dir, "cancelled")
        return 0
    set_status(job_dir, "running", running_utc=utc())
    j = Job(job_dir, cores)
    mesh_only = job.get("mode") == "mesh"
    j.say(f"{STANDIN} Job {os.path.basename(j.dir)}, mode {job.get('mode', 'run')}, {cores} core(s).")
    try:
        m = model(job_dir, job)
        j.say(f"inputs: {m['medium']} rho {m['rho']:g} kg/m3, mu {m['mu']:.3g} Pa s, speed {fmt(m['U'], 'm/s')}, "
              f"part {' x '.join(fmt(x, 'm') for x in m['size'])} from {m['geo_from']}, {'inside' if m['internal'] else 'around'} the part")
        for a in m["assumed"]:
            j.say("assumed: " + a)
        mj = job.get("mesh_job")
        src = os.path.join(os.path.dirname(j.dir), mj, "results") if isinstance(mj, str) and mj else None
        if src and os.path.exists(os.path.join(src, "mesh_cells.json")) and not mesh_only:
            j.mesh_cells = (read(os.path.join(src, "mesh_cells.json"), {}) or {}).get("cells") or 0
            j.say(f"mesh: using the mesh of {mj} ({j.mesh_cells} cells)")
            cells = j.mesh_cells
        else:
            cells = j.mesh(job, m, mesh_only)
        ask = j.asked()
        if cells is None or ask == "cancel":
            return end(j, "cancelled" if ask == "cancel" else "stopped", "ended while meshing")
        if mesh_only:
            j.progress("meshing", 0, 0, 1.0, 0, mesh_stage=4, mesh_stage_name="done", mesh_cells=cells, mesh_stage_utc=j.stage_utc)
            return end(j, "done", "the mesh is made")
        it, total, transient, ended = j.solve(job, m)
        if ended == "cancel":
            return end(j, "cancelled", f"cancelled at {it} of {total}")
        j.finish(job, m, it, total, transient, ended)
        return end(j, "stopped" if ended == "stop" else "done", f"{it} of {total} {'steps' if transient else 'iterations'}")
    except Fail as e:
        j.say("failed: " + e.error)
        set_status(job_dir, "failed", error=e.error, why=e.why, fix=e.fix)
        return 1
    except Exception as e:
        text(os.path.join(j.res, "crash.log"), traceback.format_exc())
        j.say("crashed: " + repr(e))
        set_status(job_dir, "failed", error=f"The stand-in engine crashed: {e}", why="See results/crash.log.")
        return 1


def end(j, status, why):
    j.say(f"{status}: {why} after {time.time() - j.t0:.1f} s")
    set_status(j.dir, status)
    return 0


# ---------------------------------------------------------------- measurements ---------------------------
def patches(m, job):
    out, count = [], {}
    for b in m["bounds"]:
        role = str(b.get("role") or "wall"); count[role] = count.get(role, 0) + 1
        out.append({"name": f"{role}{count[role]}", "label": b.get("label") or f"{role.capitalize()} {count[role]}",
                    "role": role if role in ("inlet", "outlet") else "opening" if role == "farfield" else "walls"})
    out.append({"name": "walls", "label": "The part's walls", "role": "walls"})
    for b in job.get("bodies") if isinstance(job.get("bodies"), list) else []:
        if isinstance(b, dict) and b.get("body"):
            out.append({"name": str(b["body"]), "label": str(b.get("name") or b["body"]), "role": "body"})
    return out


def measure_one(m, roles, d):
    it = {"id": d.get("id"), "name": d.get("name"), "ok": True, "values": {}, "note": STANDIN}
    V = it["values"]
    put = lambda k, v: V.__setitem__(k, {"v": v, "pm": 0})
    kind, pats = d.get("kind"), [p for p in d.get("patches") or [] if isinstance(p, str)]
    if kind == "patch" and pats and all(roles.get(p) in ("inlet", "outlet") for p in pats):
        n = {"inlet": max(m["n_in"], 1), "outlet": max(m["n_out"], 1)}
        flow = sum((-1 if roles[p] == "inlet" else 1) * m["q"] / n[roles[p]] for p in pats)
        area = sum(m["a_in"] / n[roles[p]] for p in pats)          # outlets: the inlets' area (continuity)
        v, p = abs(flow) / area, (m["dp"] or 0) if all(roles[x] == "inlet" for x in pats) else 0.0
        for k, x in (("flow_m3_s", flow), ("mass_kg_s", m["rho"] * flow), ("area_m2", area), ("speed_avg_m_s", v),
                     ("p_flow_Pa", p), ("p_area_Pa", p), ("pt_flow_Pa", p + 0.5 * m["rho"] * v * v)):
            put(k, x)
        if m["power"] > 0 and m.get("dT_out") is not None:
            put("T_flow_C", m["t_amb"] + (m["dT_out"] if flow > 0 else 0))
    elif kind == "body":
        F = [0.0, 0.0, 0.0]; F[m["axis"]] = m["sign"] * m["force"]
        V["force_N"] = {"v": F, "pm": [0, 0, 0]}; put("force_mag_N", abs(m["force"]))
        it["note"] = STANDIN + " " + ("The force is the pressure drop times the inlet area." if m["internal"] else m["how"])
    elif kind == "cut":
        nv = [num(x) or 0 for x in (d.get("n") or [])][:3] or [1, 0, 0]
        a = max(range(len(nv)), key=lambda i: abs(nv[i]))
        along = a == m["axis"]
        area = m["a_in"] if m["internal"] and along else math.prod(m["size"][i] for i in range(3) if i != a)
        flow = (m["q"] if m["internal"] else m["U"] * area) if along else 0.0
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
        write(resp, {"status": "failed", "error": e.error}); return 0
    pl = patches(m, job)
    roles = {p["name"]: p["role"] for p in pl}
    items = [measure_one(m, roles, d) for d in req.get("measurements") or [] if isinstance(d, dict)]
    if items:
        kept_f = os.path.join(job_dir, "results", "measurements.json")
        kept = read(kept_f, {}) or {}
        kept.setdefault("items", {}).update({i["id"]: i for i in items if i.get("id")})
        kept.update(cp=m["cp"], heat=m["power"] > 0, standin=STANDIN)
        write(kept_f, kept)
    write(resp, {"status": "done", "patches": pl, "cp": m["cp"], "heat": m["power"] > 0, "items": items,
                 "seconds": round(time.time() - t0, 2), "note": STANDIN})
    return 0


# ---------------------------------------------------------------- reports ---------------------------------
def report(job_dir, rid):
    import html, shutil, textwrap, zipfile
    job_dir = os.path.abspath(job_dir)
    out = os.path.join(job_dir, "reports", rid)
    req = read(os.path.join(out, "request.json"), {}) or {}

    def status(st, step, **k):
        write(os.path.join(out, "status.json"), dict(status=st, step=step, updated_utc=utc(), note=k.pop("note", STANDIN), **k))
    status("working", "Reading the run", stage="reading", fraction=0.1)
    s = read(os.path.join(job_dir, "results", "summary.json"))
    job = read(os.path.join(job_dir, "job.json"), {}) or {}
    if not isinstance(s, dict):
        status("failed", "Failed", note="This run has no summary.json: a report is made from a finished run.")
        return 0
    brief = str(req.get("brief") or "").strip()
    answer = (read(os.path.join(out, "answer.json"), {}) or {}).get("answer")
    if req.get("ask") and not answer:
        status("question", "Question", fraction=0.3, questions=[
            f"Who reads this report{', asked for as “' + brief + '”' if brief else ''}, and which result matters most to them?"])
        return 0
    title = str(s.get("headline") or "Results")
    lines = [f"Part: {first(job, 'part', kind='str') or '-'} · study: {first(job, 'study', kind='str') or '-'} · run: {os.path.basename(job_dir)}"]
    lines += [f"Asked for: {brief}"] * bool(brief) + [f"Answer to the question: {answer}"] * bool(answer)
    lines += [str(s.get("text") or ""), f"Cells: {s.get('mesh_cells')}",
              "Convergence: " + str((s.get("convergence") or {}).get("text") or "-")]
    for key in ("forces", "pressure_drop", "heat", "inputs"):
        if isinstance(s.get(key), dict):
            lines.append(f"{key.replace('_', ' ').capitalize()}: " + json.dumps(s[key], ensure_ascii=False))
    lines += [str(n) for n in s.get("notes") or []]
    lines.append(f"Written by the stand-in report maker in English (asked: {req.get('language') or '-'}); no AI wrote any of it.")
    status("working", "Writing the files", stage="files", fraction=0.7)
    formats = [str(f).lower() for f in req.get("formats") or ["html"]]
    pics = [f for f in sorted(os.listdir(out)) if f.lower().endswith((".png", ".jpg", ".jpeg"))]
    if pics:
        os.makedirs(os.path.join(out, "pictures"), exist_ok=True)
        for f in pics:
            shutil.copy(os.path.join(out, f), os.path.join(out, "pictures", f))
    made = []
    if "html" in formats:
        body = "".join(f"<p>{html.escape(l)}</p>" for l in lines) + "".join(f"<img src=\"pictures/{html.escape(f)}\" style='max-width:100%'>" for f in pics)
        text(os.path.join(out, "Report.html"), f"<!DOCTYPE html><html><head><meta charset='utf-8'><title>{html.escape(title)}</title></head>"
             f"<body><h1>{html.escape(title)}</h1>{body}</body></html>")
        made.append("Report.html")
    if "pdf" in formats:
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
        pdf += (f"xref\n0 {len(objs) + 1}\n0000000000 65535 f \n" + "".join(f"{o:010d} 00000 n \n" for o in offs)
                + f"trailer\n<< /Size {len(objs) + 1} /Root 1 0 R >>\nstartxref\n{len(pdf)}\n%%EOF\n").encode("latin-1")
        open(os.path.join(out, "Report.pdf"), "wb").write(pdf); made.append("Report.pdf")
    if "docx" in formats:
        W = "http://schemas.openxmlformats.org/"
        paras = "".join(f"<w:p><w:r><w:t xml:space=\"preserve\">{html.escape(l)}</w:t></w:r></w:p>" for l in [title] + lines)
        with zipfile.ZipFile(os.path.join(out, "Report.docx"), "w") as z:
            z.writestr("[Content_Types].xml", f'<?xml version="1.0" encoding="UTF-8"?><Types xmlns="{W}package/2006/content-types">'
                       f'<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>'
                       f'<Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" '
                       f'ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>')
            z.writestr("_rels/.rels", f'<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="{W}package/2006/relationships">'
                       f'<Relationship Id="r1" Type="{W}officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>')
            z.writestr("word/document.xml", f'<?xml version="1.0" encoding="UTF-8"?><w:document xmlns:w="{W}wordprocessingml/2006/main">'
                       f'<w:body>{paras}</w:body></w:document>')
        made.append("Report.docx")
    skipped = [f for f in formats if f not in ("html", "pdf", "docx")]
    write(os.path.join(out, "report.json"), {"title": title, "lines": lines, "files": made, "standin": STANDIN})
    note = STANDIN + (f" Not made by the stand-in: {', '.join(skipped)}." if skipped else "")
    if not made:
        status("failed", "Failed", note=note + " Tick PDF, Word or HTML.")
    else:
        status("done", "Done", title=title, note=note, files=made, fraction=1.0)
    return 0


# ---------------------------------------------------------------- AI requests -----------------------------
STOP = {"the", "and", "how", "what", "can", "for", "with", "this", "that", "does", "into", "from", "are", "you", "why", "which", "where", "when", "its", "there"}


def words(t):
    return {w for w in re.findall(r"[a-z0-9]+", str(t).lower()) if len(w) > 2 and w not in STOP}


def texts(req):
    return " ".join(v for d in dicts(req) for k, v in d.items() if isinstance(v, str)
                    and k in ("question", "text", "message", "prompt", "input", "answer", "brief"))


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
    return {"status": "done", "steps": steps or ["None of Calsavel's commands or help topics shares a word with the question: ask it with the words the software uses."],
            "actions": [{"id": c.get("id"), "label": c.get("title")} for c in hits if c.get("id")],
            "note": "Stand-in answer: your words matched against Calsavel's own commands and help; no AI was asked."}


def review(req):
    fnd = []
    res = req.get("result") if isinstance(req.get("result"), dict) else {}
    conv = res.get("convergence") if isinstance(res.get("convergence"), dict) else {}
    if conv.get("grade") in ("not", "nearly"):
        fnd.append({"level": "important", "title": f"The run is {conv['grade']} converged", "text": str(conv.get("text") or ""), "basis": "the run's own convergence"})
    for n in list(req.get("fixed_notes") or []) + list(res.get("notes") or []) + list(req.get("notes") or []):
        if isinstance(n, str) and n.strip():
            fnd.append({"level": "note", "title": re.split(r"(?<=[.:;])\s", n.strip())[0][:90], "text": n.strip(), "basis": "Calsavel's own check notes"})
    return {"status": "done", "findings": fnd, "summary": f"Stand-in review of {req.get('name') or 'this run'}: "
            f"{len(fnd)} of Calsavel's own notes repeated; no AI was asked."}


def study_plan(req):
    txt = texts(req); low = txt.lower()
    bodies = next((v for d in dicts(req) for k, v in d.items() if k == "bodies" and isinstance(v, list)
                   and v and all(isinstance(b, dict) and "name" in b for b in v)), [])
    sp = re.search(r"(\d+(?:\.\d+)?)\s*m/s", low); pw = re.search(r"(\d+(?:\.\d+)?)\s*w\b", low)
    wd = re.search(r"(?<![a-z])([+-][xyz])(?![a-z])", low)
    typ = "wind" if "wind" in low else "still_air" if (pw and not sp) or "still air" in low else "inside"
    ck = []
    plan = {"type": typ, "name": "AI study", "medium": "Water" if "water" in low else "Air", "bodies": [], "boundaries": [], "checklist": ck}
    if pw:
        plan["heat"] = True
    if typ == "wind":
        plan.update(wind_speed=float(sp.group(1)) if sp else 0, wind_dir=wd.group(1).upper() if wd else None,
                    up=first(req, "up", kind="str"), ground="ground" in low)
        ck += [{"level": "red", "text": "Say the wind's speed in m/s."}] * (not sp) + [{"level": "red", "text": "Say which way the wind blows (+X, -X, +Y, -Y, +Z or -Z)."}] * (not wd)
    fluid = None
    if typ == "inside" and bodies:
        fluid = next((b for b in bodies if re.search(r"fluid|air|water|gas", str(b.get("name")), re.I)), None) \
            or max(bodies, key=lambda b: num(b.get("volume_l")) or 0)
        plan["fluid_body"] = fluid.get("name")
        planes = sorted((f for f in fluid.get("faces") or [] if isinstance(f, dict) and isinstance(f.get("normal"), list)),
                        key=lambda f: -(num(f.get("area")) or 0))
        pair = next(((a, b) for a in planes for b in planes if sum(x * y for x, y in zip(a["normal"], b["normal"])) < -0.9), None)
        if pair:
            plan["boundaries"] = [{"body": fluid.get("name"), "face": pair[0].get("n"), "role": "inlet", "kind": "speed", "value": float(sp.group(1)) if sp else 0},
                                  {"body": fluid.get("name"), "face": pair[1].get("n"), "role": "outlet", "kind": "speed", "value": 0}]
            ck.append({"level": "orange", "text": f"Inlet and outlet are the two largest facing flat faces of “{fluid.get('name')}” (faces {pair[0].get('n')} and {pair[1].get('n')}): check them."})
        else:
            ck.append({"level": "red", "text": f"Name the inlet and outlet faces of “{fluid.get('name')}”."})
        if not sp:
            ck.append({"level": "red", "text": "Say the inlet's speed in m/s."})
    for b in bodies:
        if b is not fluid:
            plan["bodies"].append({"name": b.get("name"), "role": "solid", "material": b.get("material"),
                                   "power_w": float(pw.group(1)) if pw and b is bodies[0] else 0})
    if not bodies:
        ck.append({"level": "red", "text": "The request carries no description of the part's bodies."})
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
    elif texts(req) or any(k == "bodies" for d in dicts(req) for k in d):
        resp = study_plan(req)
    else:
        resp = {"status": "failed", "error": "The stand-in AI does not answer this kind of request (" + ", ".join(sorted(req)) + ")."}
    write(os.path.join(req_dir, "response.json"), resp)
    return 0
