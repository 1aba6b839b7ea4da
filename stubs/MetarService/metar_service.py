#!/usr/bin/env python3
"""Stand-in for the aviation weather data service that LiveMetarProcessor.GetLiveMetar asks
(setting MetarServiceUrl). Answers GET ?dataSource=metars&format=xml&hoursBeforeNow=H
&boundingBox=minLat,minLon,maxLat,maxLon[&mostRecentForEachStation=...] from the reports in
stations.txt, with observation times relative to now, in the service's XML.
Usage: python3 metar_service.py [port]   (listens on 127.0.0.1, port 51090 by default)"""
import datetime
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape

STATIONS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "stations.txt")
WX = re.compile(r"^(\+|-|VC)?(MI|PR|BC|DR|BL|SH|TS|FZ)?(DZ|RA|SN|SG|IC|PL|GR|GS|UP|BR|FG|FU|VA|DU|SA|HZ|PY|PO|SQ|FC|SS|DS)+$")


def decode(report):
    """The fields of one METAR body (after the time group) as (element, value) pairs."""
    body = report.split(" RMK")[0]
    fields, wx, sky = [], [], []
    m = re.search(r"(?:^| )(?:(\d+) )?(\d+)(?:/(\d+))?SM(?: |$)", body)
    if m:
        vis = float(m.group(2)) / float(m.group(3)) if m.group(3) else float(m.group(2))
        fields.append(("visibility_statute_mi", "%g" % (vis + float(m.group(1) or 0))))
    for token in body.split():
        w = re.match(r"^(\d{3})(\d{2,3})(?:G(\d{2,3}))?KT$", token)
        t = re.match(r"^(M?\d{2})/(M?\d{2})$", token)
        if w:
            fields += [("wind_dir_degrees", str(int(w.group(1)))), ("wind_speed_kt", str(int(w.group(2))))]
            if w.group(3):
                fields.append(("wind_gust_kt", str(int(w.group(3)))))
        elif re.match(r"^\d{4}$", token) or token == "CAVOK":
            meters = 10000 if token in ("9999", "CAVOK") else int(token)
            fields.append(("visibility_statute_mi", "%.2f" % (meters / 1609.344)))
        elif WX.match(token):
            wx.append(token)
        elif re.match(r"^(FEW|SCT|BKN|OVC)\d{3}$", token):
            sky.append('<sky_condition sky_cover="%s" cloud_base_ft_agl="%d" />' % (token[:3], int(token[3:]) * 100))
        elif token in ("SKC", "CLR"):
            sky.append('<sky_condition sky_cover="%s" />' % token)
        elif t:
            fields += [("temp_c", "%.1f" % int(t.group(1).replace("M", "-"))), ("dewpoint_c", "%.1f" % int(t.group(2).replace("M", "-")))]
        elif re.match(r"^A\d{4}$", token):
            fields.append(("altim_in_hg", "%.2f" % (int(token[1:]) / 100.0)))
        elif re.match(r"^Q\d{4}$", token):
            fields.append(("altim_in_hg", "%.2f" % (int(token[1:]) * 0.0295300)))
    if wx:
        fields.append(("wx_string", " ".join(wx)))
    return fields, sky


def metars(query, now):
    """The reports inside the box and age the query asks for, newest first per station if asked."""
    min_lat, min_lon, max_lat, max_lon = (float(v) for v in query["boundingBox"][0].split(","))
    max_age = float(query["hoursBeforeNow"][0]) * 60
    reports = []
    for line in open(STATIONS):
        if line.strip() and not line.startswith("#"):
            station, lat, lon, elevation, age, report = line.split(None, 5)
            if min_lat <= float(lat) <= max_lat and min_lon <= float(lon) <= max_lon and float(age) <= max_age:
                reports.append((station, lat, lon, elevation, float(age), report.strip()))
    if "mostRecentForEachStation" in query:
        newest = {}
        for r in reports:
            if r[0] not in newest or r[4] < newest[r[0]][4]:
                newest[r[0]] = r
        reports = [r for r in reports if newest[r[0]] is r]
    xml = []
    for station, lat, lon, elevation, age, report in reports:
        observed = now - datetime.timedelta(minutes=age)
        fields, sky = decode(report)
        xml.append("<METAR><raw_text>%s</raw_text><station_id>%s</station_id>"
                   "<observation_time>%s</observation_time><latitude>%s</latitude><longitude>%s</longitude>"
                   % (escape(station + observed.strftime(" %d%H%MZ ") + report), station,
                      observed.strftime("%Y-%m-%dT%H:%M:%SZ"), lat, lon)
                   + "".join("<%s>%s</%s>" % (k, escape(v), k) for k, v in fields) + "".join(sky)
                   + "<metar_type>METAR</metar_type><elevation_m>%s</elevation_m></METAR>" % elevation)
    return xml


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlparse(self.path).query)
        try:
            if query["dataSource"][0] != "metars" or query["format"][0] != "xml":
                raise ValueError("only dataSource=metars and format=xml")
            xml = metars(query, datetime.datetime.utcnow().replace(second=0, microsecond=0))
            body = ('<?xml version="1.0" encoding="UTF-8"?>\n<response version="1.2"><data_source name="metars" />'
                    '<request type="retrieve" /><errors /><warnings /><data num_results="%d">%s</data></response>'
                    % (len(xml), "".join(xml)))
            status = 200
        except (KeyError, ValueError) as e:
            body, status = "<response><errors><error>%s</error></errors></response>" % escape(str(e)), 400
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 51090
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("METAR service on http://127.0.0.1:%d/api/data/dataserver" % port, flush=True)
    server.serve_forever()
