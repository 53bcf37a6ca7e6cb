"""Stand-in for the payments proxy, which can't be had here: it always answers unpaid.

/api/entitlement answers the free tier with no customer and no purchases, for the install id it
was asked about. /api/checkout answers that payments are off, so no checkout link is ever made,
and /api/portal answers that this install has no customer, so there is no portal either.
"""
import json
from urllib.parse import parse_qs


def handle(handler, path, query, body):
    """Answers one payments call on a BaseHTTPRequestHandler; False when the path isn't one."""
    if path == "/api/entitlement":
        install = (parse_qs(query).get("install_id") or [""])[0]
        if not install:
            return send(handler, 400, {"error": "no_install"})
        return send(handler, 200, {
            "install_id": install, "payments_enabled": True, "tier": "free", "status": "none",
            "has_customer": False, "welcome_used": False, "purchases": [],
        })
    if path == "/api/checkout":
        return send(handler, 503, {"error": "payments_off"})
    if path == "/api/portal":
        return send(handler, 404, {"error": "no_customer"})
    return False


def send(handler, status, payload):
    data = json.dumps(payload).encode()
    handler.send_response(status)
    handler.send_header("Content-Type", "application/json")
    handler.send_header("Content-Length", str(len(data)))
    handler.end_headers()
    handler.wfile.write(data)
    return True
