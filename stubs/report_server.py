#!/usr/bin/env python3
"""Stand-in for the maker's report and update server, for trying FileRenamer on this machine.

Listens on 127.0.0.1 only.
  POST (any path): a failure report (multipart/form-data: body, mail, info, files) is saved in
      FOLDER/<time>/ (one .txt per field, files under their own names), a line is printed, 200.
  GET (any path): answers with FOLDER/version.json, which you write yourself, e.g.
      {"renamer": "1.0.4.0"}   (app Id -> newest version); 404 while it is missing.
Usage: python3 report_server.py [PORT=8765] [FOLDER=reports]
"""
import email.parser, email.policy, os, sys, time
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
FOLDER = sys.argv[2] if len(sys.argv) > 2 else 'reports'


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        data = self.rfile.read(int(self.headers['Content-Length']))
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b'Content-Type: ' + self.headers['Content-Type'].encode() + b'\r\n\r\n' + data)
        folder = os.path.join(FOLDER, time.strftime('%Y%m%d-%H%M%S-') + str(time.time_ns() % 10**6))
        os.makedirs(folder)
        fields, files = {}, 0
        for part in msg.iter_parts():
            name = part.get_param('name', header='content-disposition')
            if part.get_filename():
                files += 1
                with open(os.path.join(folder, os.path.basename(part.get_filename())), 'wb') as f:
                    f.write(part.get_payload(decode=True))
            else:
                fields[name] = part.get_content()
                with open(os.path.join(folder, name + '.txt'), 'w', encoding='utf-8') as f:
                    f.write(fields[name])
        print(f'report from {fields.get("mail") or "-"}: {fields.get("body", "")[:60]!r}, {files} files -> {folder}', flush=True)
        self.answer(200, b'OK')

    def do_GET(self):
        path = os.path.join(FOLDER, 'version.json')
        if os.path.exists(path):
            with open(path, 'rb') as f:
                self.answer(200, f.read(), 'application/json')
        else:
            self.answer(404, b'no version.json')

    def answer(self, code, body, kind='text/plain'):
        self.send_response(code)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


os.makedirs(FOLDER, exist_ok=True)
print(f'report server on http://127.0.0.1:{PORT}/ saving in {os.path.abspath(FOLDER)}', flush=True)
HTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
