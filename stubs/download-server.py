#!/usr/bin/env python3
"""Stand-in for the product's download site (https://downloads.example).

Serves FOLDER on 127.0.0.1 with Python's own http.server and prints its base
URL (set CLIPFROG_DOWNLOADS to it). The folder is laid out like the site:
  clipfrog/latest.json          {"version": "...", "notes": "...", "appImageUrl": "..."}
  ffmpeg/linux-x64/ffmpeg       the bare FFmpeg executable

Usage: download-server.py FOLDER [PORT]   (no PORT or 0: any free port)
"""
import functools
import http.server
import sys

folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 0
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
with http.server.ThreadingHTTPServer(("127.0.0.1", port), handler) as server:
    print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
