#!/usr/bin/env python3
# Stand-in for the online services GALVENO calls (CISA KEV catalog, NVD CPE feed and CVE API,
# OSV, GALVENO's signed update feed): one HTTPS server that answers every host from
# stubs/online/*.json. Not the real services; the data is a small sample.
# Usage: online.py --cert server.crt --key server.key --signing-key sign.pem [--host H] [--port P]
import argparse
import base64
import datetime
import gzip
import io
import json
import os
import re
import ssl
import subprocess
import sys
import tarfile
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

sys.dont_write_bytecode = True
sys.path.insert(0, os.path.dirname(os.path.realpath(__file__)))
import common  # noqa: E402

FEED = "https://updates.example/downloads/galveno/signed-latest.json"
DOWNLOADS = "/downloads/galveno/"
RANGES = ("versionStartIncluding", "versionStartExcluding", "versionEndIncluding",
          "versionEndExcluding")


def data(name):
    return common.load(os.path.join("online", name))


def cpe_fields(name):
    """The 13 fields of a CPE 2.3 name, split on colons not escaped by a backslash."""
    return re.split(r"(?<!\\):", name)


def same_version(first, second):
    key = common.version_key(first)
    return first == second or key is not None and key == common.version_key(second)


def cpe_matches(requested, match):
    """True when the vulnerable cpeMatch covers the requested CPE name's product and version."""
    criteria = cpe_fields(match["criteria"])
    if len(criteria) != 13 or criteria[2:5] != requested[2:5] or not match.get("vulnerable", True):
        return False
    if criteria[10] not in ("*", requested[10]):
        return False
    if criteria[5] not in ("*", "-"):
        return same_version(criteria[5], requested[5])
    version = common.version_key(requested[5])
    bounds = {name: common.version_key(match[name]) for name in RANGES if name in match}
    if not bounds:
        return True
    if version is None or None in bounds.values():
        return False
    return ((bounds.get("versionStartIncluding") is None or version >= bounds["versionStartIncluding"])
            and (bounds.get("versionStartExcluding") is None or version > bounds["versionStartExcluding"])
            and (bounds.get("versionEndIncluding") is None or version <= bounds["versionEndIncluding"])
            and (bounds.get("versionEndExcluding") is None or version < bounds["versionEndExcluding"]))


def nvd_cve(item, kev):
    """One CVE in the NVD CVE API 2.0 shape; the cisa* fields appear only for KEV-listed CVEs."""
    cve = {"id": item["id"], "published": item.get("published"),
           "lastModified": item.get("published"), "vulnStatus": item.get("vulnStatus", "Analyzed")}
    if item["id"] in kev:
        listed = kev[item["id"]]
        cve.update(cisaExploitAdd=listed["dateAdded"], cisaActionDue=listed["dueDate"],
                   cisaRequiredAction=listed["requiredAction"],
                   cisaVulnerabilityName=listed["vulnerabilityName"])
    cve["descriptions"] = [{"lang": "en", "value": item["description"]}]
    cve["configurations"] = [{"nodes": [{"operator": "OR", "negate": False, "cpeMatch": [
        dict({"vulnerable": match.get("vulnerable", True), "criteria": match["criteria"]},
             **{name: match[name] for name in RANGES if name in match})
        for match in item["cpeMatch"]]}]}]
    return {"cve": cve}


def osv_in_range(events, version):
    """OSV SEMVER/ECOSYSTEM range evaluation over events sorted by version."""
    target = common.version_key(version)
    if target is None:
        return False
    affected = False
    keyed = [(common.version_key(value), kind) for event in events for kind, value in event.items()]
    for key, kind in sorted((key, kind) for key, kind in keyed if key is not None):
        if kind == "introduced" and key <= target:
            affected = True
        elif kind == "fixed" and key <= target or kind == "last_affected" and key < target:
            affected = False
    return affected


def osv_affects(advisory, ecosystem, name, version):
    fold = (lambda text: text.lower()) if ecosystem == "NuGet" else (lambda text: text)
    for affected in advisory.get("affected", []):
        package = affected.get("package", {})
        if package.get("ecosystem") != ecosystem or fold(package.get("name", "")) != fold(name):
            continue
        if version is None or fold(version) in [fold(item) for item in affected.get("versions", [])]:
            return True
        if any(item.get("type") in ("SEMVER", "ECOSYSTEM") and osv_in_range(item["events"], version)
               for item in affected.get("ranges", [])):
            return True
    return False


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    signing_key = None

    def send(self, status, body, content_type="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body, separators=(",", ":")).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        # HttpClient may send JSON content chunked, which http.server does not decode itself.
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            parts = []
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip(), 16)
                if size == 0:
                    while self.rfile.readline().strip():
                        pass
                    return b"".join(parts)
                parts.append(self.rfile.read(size))
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(self.path)
        routes = {
            ("GET", "raw.githubusercontent.com",
             "/cisagov/kev-data/develop/known_exploited_vulnerabilities.json"): self.kev,
            ("GET", "nvd.nist.gov", "/feeds/json/cpe/2.0/nvdcpe-2.0.tar.gz"): self.cpe_feed,
            ("GET", "services.nvd.nist.gov", "/rest/json/cves/2.0"): self.cves,
            ("POST", "api.osv.dev", "/v1/querybatch"): self.osv_batch,
            ("GET", "updates.example", DOWNLOADS + "signed-latest.json"): self.update_feed,
        }
        try:
            if (method, host, url.path) in routes:
                return routes[method, host, url.path](url)
            if method == "GET" and host == "api.osv.dev" and url.path.startswith("/v1/vulns/"):
                return self.osv_vuln(unquote(url.path[len("/v1/vulns/"):]))
            self.send(404, {"message": "Not found"})
        except (KeyError, ValueError, TypeError, AttributeError) as error:
            self.send(400, {"message": "Bad request: %s" % error})

    def kev(self, url):
        catalog = data("kev.json")
        vulnerabilities = catalog.pop("vulnerabilities")
        self.send(200, dict(catalog, count=len(vulnerabilities), vulnerabilities=vulnerabilities))

    def cpe_feed(self, url):
        """A tar.gz of JSON files, five products each, in the NVD CPE 2.0 feed shape."""
        products = [{"cpe": {"deprecated": item.get("deprecated", False),
                             "cpeName": item["cpeName"],
                             "titles": [{"title": item["title"], "lang": "en"}]}}
                    for item in data("products.json")["products"]]
        archive = io.BytesIO()
        with tarfile.open(fileobj=archive, mode="w", format=tarfile.USTAR_FORMAT) as tar:
            for index in range(0, len(products), 5):
                chunk = {"resultsPerPage": len(products[index:index + 5]), "startIndex": index,
                         "totalResults": len(products), "format": "NVD_CPE", "version": "2.0",
                         "products": products[index:index + 5]}
                content = json.dumps(chunk, indent=2).encode("utf-8")
                entry = tarfile.TarInfo("nvdcpe-2.0-chunks/nvdcpe-2.0-chunk-%05d.json"
                                        % (index // 5 + 1))
                entry.size, entry.mtime = len(content), int(time.time())
                tar.addfile(entry, io.BytesIO(content))
        self.send(200, gzip.compress(archive.getvalue()), "application/gzip")

    def cves(self, url):
        query = parse_qs(url.query, keep_blank_values=True)
        requested = cpe_fields(query["cpeName"][0])
        if len(requested) != 13 or requested[:2] != ["cpe", "2.3"]:
            return self.send(404, {"message": "Invalid cpeName"})
        start = int(query.get("startIndex", ["0"])[0])
        size = min(int(query.get("resultsPerPage", ["2000"])[0]), 2000)
        kev = {item["cveID"]: item for item in data("kev.json")["vulnerabilities"]}
        found = [item for item in data("cves.json")["cves"]
                 if any(cpe_matches(requested, match) for match in item["cpeMatch"])]
        page = found[start:start + size]
        self.send(200, {"resultsPerPage": len(page), "startIndex": start,
                        "totalResults": len(found), "format": "NVD_CVE", "version": "2.0",
                        "timestamp": datetime.datetime.now(datetime.timezone.utc)
                        .strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3],
                        "vulnerabilities": [nvd_cve(item, kev) for item in page]})

    def osv_batch(self, url):
        advisories = data("osv.json")["vulns"]
        results = []
        for query in json.loads(self.body())["queries"]:
            package = query["package"]
            vulns = [{"id": advisory["id"], "modified": advisory["modified"]}
                     for advisory in advisories
                     if osv_affects(advisory, package["ecosystem"], package["name"],
                                    query.get("version"))]
            results.append({"vulns": vulns} if vulns else {})
        self.send(200, {"results": results})

    def osv_vuln(self, identifier):
        advisory = next((item for item in data("osv.json")["vulns"] if item["id"] == identifier),
                        None)
        if advisory is None:
            return self.send(404, {"code": 5, "message": "Bug not found."})
        self.send(200, advisory)

    def update_feed(self, url):
        """A release signed now with the start command's throwaway key, not the approved one."""
        release = data("release.json")
        expires = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(
            days=release["validDays"])
        body = json.dumps({"feed": FEED, "version": release["version"],
                           "expiresAt": expires.strftime("%Y-%m-%dT%H:%M:%SZ"),
                           "artifacts": [{"target": "win-x64",
                                          "url": "https://updates.example" + DOWNLOADS
                                                 + release["filename"],
                                          "filename": release["filename"],
                                          "sizeBytes": release["sizeBytes"],
                                          "sha256": release["sha256"],
                                          "isInstaller": True}]},
                          separators=(",", ":")).encode("utf-8")
        signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", self.signing_key],
                                   input=body, capture_output=True, check=True).stdout
        self.send(200, {"keyId": "galveno-release-1",
                        "release": base64.b64encode(body).decode("ascii"),
                        "signature": base64.b64encode(signature).decode("ascii")})


def main():
    parser = argparse.ArgumentParser(description="GALVENO online-services stand-in")
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--signing-key", required=True)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    options = parser.parse_args()
    Handler.signing_key = options.signing_key
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(options.cert, options.key)
    server = ThreadingHTTPServer((options.host, options.port), Handler)
    # The handshake runs in each request's thread, so one slow client cannot hold up the rest.
    server.socket = context.wrap_socket(server.socket, server_side=True,
                                        do_handshake_on_connect=False)
    server.serve_forever()


if __name__ == "__main__":
    main()
