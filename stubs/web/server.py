#!/usr/bin/env python3
"""Stand-in for the four web services that the program calls, under their own host names:
ipwho.is and ipapi.co (IP location), geocoding-api.open-meteo.com (city search) and
api.open-meteo.com (forecast). One HTTPS server; the Host header picks the service. It answers
from the JSON files in the data folder (argv[1]), read again on each request:
networks.json (IP location), cities.json (city search), stations.json (weather)."""
import ipaddress
import json
import math
import ssl
import sys
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DATA = sys.argv[1]


def load(name):
    with open(f"{DATA}/{name}", encoding="utf-8") as f:
        return json.load(f)


def network_of(address):
    ip = ipaddress.ip_address(address)
    return next((n for n in load("networks.json") if ip in ipaddress.ip_network(n["network"])), None)


def sun(t):
    """NOAA: declination and equation of time (minutes) at a UTC time, as in Solar.cs."""
    hours = t.hour + t.minute / 60 + t.second / 3600
    g = 2 * math.pi / 365 * (t.timetuple().tm_yday - 1 + (hours - 12) / 24)
    decl = (0.006918 - 0.399912 * math.cos(g) + 0.070257 * math.sin(g) - 0.006758 * math.cos(2 * g)
            + 0.000907 * math.sin(2 * g) - 0.002697 * math.cos(3 * g) + 0.001480 * math.sin(3 * g))
    eq = 229.18 * (0.000075 + 0.001868 * math.cos(g) - 0.032077 * math.sin(g)
                   - 0.014615 * math.cos(2 * g) - 0.040849 * math.sin(2 * g))
    return decl, eq


def elevation(lat, lon, t):
    decl, eq = sun(t)
    hours = t.hour + t.minute / 60 + t.second / 3600
    ha = math.radians((hours * 60 + eq + 4 * lon) / 4 - 180)
    la = math.radians(lat)
    s = math.sin(la) * math.sin(decl) + math.cos(la) * math.cos(decl) * math.cos(ha)
    return 90 - math.degrees(math.acos(max(-1, min(1, s))))


def rise_set(lat, lon, midnight_utc):
    """Sunrise and sunset (unix seconds) of the UTC day that starts at midnight_utc."""
    noon = datetime.fromtimestamp(midnight_utc + 43200, timezone.utc)
    decl, eq = sun(noon)
    la = math.radians(lat)
    c = math.cos(math.radians(90.833)) / (math.cos(la) * math.cos(decl)) - math.tan(la) * math.tan(decl)
    ha = math.degrees(math.acos(max(-1, min(1, c))))
    return (midnight_utc + round((720 - 4 * (lon + ha) - eq) * 60),
            midnight_utc + round((720 - 4 * (lon - ha) - eq) * 60))


def forecast(q):
    lat, lon = float(q["latitude"]), float(q["longitude"])
    station = min(load("stations.json"), key=lambda s: (s["latitude"] - lat) ** 2 + (s["longitude"] - lon) ** 2)
    now = datetime.now(timezone.utc)
    offset = round(lon / 15) * 3600  # timezone=auto: the hour zone of the longitude
    local_midnight = (int(now.timestamp()) + offset) // 86400 * 86400 - offset
    days = [local_midnight + 86400 * d for d in range(int(q.get("forecast_days", 7)))]
    events = [rise_set(lat, lon, (d + offset) // 86400 * 86400) for d in days]
    return {
        "latitude": lat, "longitude": lon, "utc_offset_seconds": offset,
        "current": {"time": int(now.timestamp()) // 900 * 900, "interval": 900,
                    "weather_code": station["weather_code"],
                    "is_day": int(elevation(lat, lon, now) > -0.833),
                    "temperature_2m": station["temperature_2m"]},
        "daily": {"time": days, "sunrise": [e[0] for e in events], "sunset": [e[1] for e in events]},
    }


def search(q):
    name = q.get("name", "").strip().casefold()
    if not name:
        return 400, {"error": True, "reason": "Parameter 'name' must not be empty"}
    found = [c for c in load("cities.json") if any(n.casefold().startswith(name) for n in c["names"])]
    results = [{k: c[k] for k in ("name", "admin1", "country", "latitude", "longitude")}
               for c in found[:int(q.get("count", 10))]]
    return 200, {"results": results, "generationtime_ms": 0.1} if results else {"generationtime_ms": 0.1}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        host = self.headers.get("Host", "").split(":")[0]
        status, body = 404, {"error": True, "reason": "Not Found"}
        if host == "ipwho.is" and url.path == "/":
            n = network_of(self.client_address[0])
            if n:
                fields = q.get("fields", "success,city,region,country,latitude,longitude").split(",")
                status, body = 200, {k: v for k, v in dict(n, success=True).items() if k in fields}
            else:
                status, body = 200, {"success": False, "message": "Reserved range"}
        elif host == "ipapi.co" and url.path == "/json/":
            n = network_of(self.client_address[0])
            body = {"ip": self.client_address[0]}
            body.update({"city": n["city"], "region": n["region"], "country_name": n["country"],
                         "latitude": n["latitude"], "longitude": n["longitude"]} if n
                        else {"error": True, "reason": "Reserved IP Address"})
            status = 200
        elif host == "geocoding-api.open-meteo.com" and url.path == "/v1/search":
            status, body = search(q)
        elif host == "api.open-meteo.com" and url.path == "/v1/forecast":
            try:
                status, body = 200, forecast(q)
            except (KeyError, ValueError) as e:
                status, body = 400, {"error": True, "reason": f"Invalid parameter: {e}"}
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(sys.argv[2], sys.argv[3])
    server.socket = tls.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
