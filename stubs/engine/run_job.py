#!/usr/bin/env python3
"""STAND-IN for the solver engine's job runner (run_job.py) -- not the real engine.

run_job.py <job folder> [--procs N]   runs one queued job (mode mesh|run) to its end.
GuardRunner.BeforeRun wants this file two folders above standalone/tools.
"""
import os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "standalone", "tools"))
sys.dont_write_bytecode = True                # nothing written beside the scripts
import standin as S

if len(sys.argv) < 2:
    sys.exit(__doc__)
procs = int(sys.argv[sys.argv.index("--procs") + 1]) if "--procs" in sys.argv[:-1] else 1
sys.exit(S.run_job(sys.argv[1], max(1, procs)))
