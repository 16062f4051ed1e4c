#!/usr/bin/env python3
"""Stand-in for the two whois services SecuBat.Notification.DnsQuery asks: the ServiceX SOAP web
service (GetWhoIS) and the SmartWhois form. It answers as the HTTP proxy that the notifier's app
config names (system.net/defaultProxy), from the records in whois-records.txt, looked up by the
domain asked for; an unknown domain gets "No match" text.
Usage: whois_server.py [port]   (default 8089, on 127.0.0.1)"""
import html, os, re, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RECORDS = {}
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "whois-records.txt")) as f:
    # Records are separated by blank lines; the first line of each names its domain.
    for block in f.read().split("\n\n"):
        lines = [l for l in block.strip().splitlines() if not l.startswith("#")]
        if lines:
            RECORDS[lines[0].strip().lower()] = "\n".join(lines[1:])


def lookup(domain):
    domain = domain.strip().lower()
    return RECORDS.get(domain, 'No match for "%s".' % domain.upper())


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("cp1252")
        if "GetWhoIS" in self.headers.get("SOAPAction", ""):
            domain = html.unescape(re.search(r"<HostName>(.*?)</HostName>", body, re.S).group(1))
            reply = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
                     '<soap:Body><GetWhoISResponse xmlns="http://www.WebserviceX.NET"><GetWhoISResult>%s</GetWhoISResult>'
                     '</GetWhoISResponse></soap:Body></soap:Envelope>' % html.escape(lookup(domain), quote=False))
            self.answer("text/xml; charset=utf-8", reply.encode("utf-8"))
        else:
            domain = urllib.parse.parse_qs(body).get("whois", [""])[0]
            page = "<html><body><h1>Whois %s</h1><pre>%s</pre></body></html>" % (html.escape(domain), html.escape(lookup(domain)))
            self.answer("text/html; charset=windows-1252", page.encode("cp1252"))

    def answer(self, content_type, data):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8089), Handler).serve_forever()
