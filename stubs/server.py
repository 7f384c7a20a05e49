#!/usr/bin/env python3
"""Stand-in for the server the helper works for (python3, standard library).

Usage: server.py PORT WEBPORT FOLDER
Listens on 127.0.0.1:PORT for the helper, prints each line the helper sends, and sends each line
typed at it (its text alone, as one message). Serves FOLDER under /GolfTrackerWeb/file/ on WEBPORT.
"""
import functools
import http.server
import socket
import sys
import threading

PREFIX = "/GolfTrackerWeb/file/"


class Files(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if not self.path.startswith(PREFIX):
            return self.send_error(404)
        self.path = self.path[len(PREFIX) - 1:]
        super().do_GET()

    def log_message(self, format, *args):
        print("web:", format % args, flush=True)


helper = None


def type_lines():
    for line in sys.stdin:
        if helper is None:
            print("no helper connected", flush=True)
        else:
            helper.sendall(line.strip().encode("latin-1"))


def main():
    global helper
    port, web_port, folder = int(sys.argv[1]), int(sys.argv[2]), sys.argv[3]
    web = http.server.ThreadingHTTPServer(("127.0.0.1", web_port), functools.partial(Files, directory=folder))
    threading.Thread(target=web.serve_forever, daemon=True).start()
    listener = socket.create_server(("127.0.0.1", port))
    threading.Thread(target=type_lines, daemon=True).start()
    while True:
        print("waiting for the helper on port", port, flush=True)
        helper, _ = listener.accept()
        print("helper connected", flush=True)
        for line in helper.makefile("r", encoding="latin-1", newline="\r\n"):
            print(line.rstrip("\r\n"), flush=True)
        helper = None
        print("helper disconnected", flush=True)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
