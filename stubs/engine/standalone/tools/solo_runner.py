#!/usr/bin/env python3
"""STAND-IN for the solver engine's guarded runner (solo_runner.py) -- not the real engine.

solo_runner.py <job> --cores N --label L --log G [--engine-json E]          a run or mesh job
solo_runner.py <request> --measure --cores 1 --label L --log G              a measurement request
solo_runner.py <job> --report RID --cores 1 --label L --log G --python P    a report request
The guard record G gets {label, folder, exit, reason}; exit 2 = refused, with the reason there.
"""
import argparse, os, sys
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
sys.dont_write_bytecode = True                # nothing written beside the scripts
import standin as S

ap = argparse.ArgumentParser()
ap.add_argument("folder"); ap.add_argument("--measure", action="store_true"); ap.add_argument("--report")
ap.add_argument("--cores", type=int, default=1); [ap.add_argument(o) for o in ("--label", "--log", "--python", "--engine-json")]
a, _ = ap.parse_known_args()
rec, reason = {"label": a.label, "folder": os.path.abspath(a.folder), "started_utc": S.utc(), "standin": S.STANDIN}, None
if not os.path.isdir(a.folder):
    code, reason = 2, f"{a.folder} is not a folder"
elif a.measure or a.report:
    code = S.measure(a.folder) if a.measure else S.report(a.folder, a.report)
else:
    code = S.run_job(a.folder, max(1, a.cores))
    reason = "job.json is missing or unreadable" if code == 2 else None
if a.log:
    S.write(a.log, dict(rec, ended_utc=S.utc(), exit=code, reason=reason))
sys.exit(code)
