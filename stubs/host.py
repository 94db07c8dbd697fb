#!/usr/bin/env python3
"""HTTP host stand-in: replaces the HTTP API that the service posts each reading to.

Usage: stubs/host.py HOST:PORT COMPANY RECORD
Takes POST to any path ending in /grain/api/scaledeviceinterfaceFile/sendscaleweight with a JSON
body (chunked or not) and Basic "weighingScale:scale:COMPANY:1:0"; answers 401 for another
credential, 400 when intScaleDeviceId or strDeviceData is missing, else appends the device id and
the data as one line to RECORD and answers 200. Any other path: 404.
"""
import base64
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

address, company, record = sys.argv[1], sys.argv[2], sys.argv[3]
credential = 'Basic ' + base64.b64encode(('weighingScale:scale:%s:1:0' % company).encode()).decode()


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def read_body(self):
        if self.headers.get('Transfer-Encoding', '').lower() != 'chunked':
            return self.rfile.read(int(self.headers.get('Content-Length', 0)))
        body = b''
        while True:
            size = int(self.rfile.readline().split(b';')[0], 16)
            if size == 0:
                self.rfile.readline()
                return body
            body += self.rfile.read(size)
            self.rfile.readline()

    def answer(self, status, reply):
        data = json.dumps(reply).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.read_body()
        if not self.path.endswith('/grain/api/scaledeviceinterfaceFile/sendscaleweight'):
            return self.answer(404, {'message': 'not found'})
        if self.headers.get('Authorization') != credential:
            return self.answer(401, {'message': 'unauthorized'})
        data = json.loads(body or b'{}')
        if data.get('intScaleDeviceId') is None or data.get('strDeviceData') is None:
            return self.answer(400, {'message': 'intScaleDeviceId and strDeviceData are required'})
        with open(record, 'a') as file:
            file.write('%s %s\n' % (data['intScaleDeviceId'], data['strDeviceData']))
        self.answer(200, {'ReturnValue': 0})


host, port = address.split('/')[0].split(':')
ThreadingHTTPServer((host, int(port)), Handler).serve_forever()
