#!/usr/bin/env python3
"""Stand-in for the ffmpeg download site, which cannot be reached here.

Packs this machine's ffmpeg and ffprobe (found on PATH) into ffmpeg.tar.gz and serves it on
127.0.0.1. Prints the download address on its first line, then serves until it is stopped.

    python3 stubs/ffmpeg-download-server.py [port]     # port 0 or none: any free port
    LIGHTCUT_FFMPEG_URL=<printed address> lightcut install-ffmpeg
"""
import http.server
import io
import shutil
import sys
import tarfile


def archive():
    buf = io.BytesIO()
    with tarfile.open(fileobj=buf, mode="w:gz") as tar:
        for name in ("ffmpeg", "ffprobe"):
            path = shutil.which(name)
            if path is None:
                sys.exit(f"{name} is not on PATH")
            tar.add(path, arcname=f"ffmpeg-build/bin/{name}")
    return buf.getvalue()


DATA = archive()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/ffmpeg.tar.gz":
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/gzip")
        self.send_header("Content-Length", str(len(DATA)))
        self.end_headers()
        self.wfile.write(DATA)

    def log_message(self, format, *args):
        sys.stderr.write("%s\n" % (format % args))


server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print(f"http://127.0.0.1:{server.server_address[1]}/ffmpeg.tar.gz", flush=True)
server.serve_forever()
