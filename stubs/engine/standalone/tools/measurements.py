#!/usr/bin/env python3
"""STAND-IN for the solver engine's measurement maker (measurements.py) -- not the real engine.

measurements.py <jobs folder> <request folder>   answers request.json with response.json
"""
import os, sys
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
sys.dont_write_bytecode = True                # nothing written beside the scripts
import standin as S

sys.exit(S.measure(sys.argv[2], sys.argv[1]) if len(sys.argv) >= 3 else __doc__)
