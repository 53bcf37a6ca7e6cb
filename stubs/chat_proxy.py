"""Stand-in for the chat proxy's /api/chat, which can't be had here.

It speaks the protocol ProxyChatBackend sends and reads: a JSON body with the messages, install
id, tier, purpose and effort, answered as a text/event-stream of `data: {"delta": ...}` lines and a
closing `data: {"done": true, "remaining_today": n}`. Replies are built from the request: a chat
gets its own question read back, a 20 Questions turn gets a question numbered from its turn, and a
trivia request gets five questions about the topic it names. Counted device referrals come back in
X-Referrals-Counted. A wrong Authorization header answers 401, an oversized body 413, and
`--fail CODE` makes every request fail with that error code (for example outdated or signed_out).
"""
import json
import re

TOKEN = "Bearer FENNEFEN_PROXY_TOKEN"
MAX_BODY = 4 * 1024 * 1024
DAILY = 20
used = {}
forced = {"code": None}


def reply_for(request):
    messages = request.get("messages") or []
    asked = next((m.get("content", "") for m in reversed(messages) if m.get("role") == "user"), "")
    if request.get("purpose") == "game":
        if "trivia" in asked.lower() or "multiple-choice" in asked.lower():
            topic = re.search(r"questions about (.+?)\. Reply", asked)
            topic = topic.group(1) if topic else "that"
            questions = []
            for n in range(1, 6):
                right = n * 3
                choices = [str(right - 2), str(right), str(right + 2), str(right + 4)]
                questions.append({
                    "question": f"Stand-in question {n} about {topic}: what is {n} times 3?",
                    "choices": choices, "answer": 1,
                    "fact": f"{n} times 3 is {right}.",
                })
            return json.dumps({"questions": questions})
        turn = re.search(r"This is turn (\d+) of (\d+)", asked)
        number, limit = (int(turn.group(1)), int(turn.group(2))) if turn else (1, 20)
        if number >= limit:
            return json.dumps({"type": "guess", "text": "Is it a teapot?"})
        return json.dumps({"type": "question", "text": f"Is it something you can hold? (question {number})"})
    if not asked.strip():
        return "I didn't catch a question there."
    return f"You asked: \"{asked.strip()}\". I'm the stand-in chat server, so all I can do is read it back to you."


def handle(handler, body):
    """Answers one POST /api/chat on a BaseHTTPRequestHandler."""
    if forced["code"]:
        return error(handler, 400, forced["code"])
    if handler.headers.get("Authorization") != TOKEN:
        return error(handler, 401, "unauthorized")
    if len(body) > MAX_BODY:
        return error(handler, 413, "too_large")
    try:
        request = json.loads(body)
    except ValueError:
        return error(handler, 400, "bad_request")
    install = request.get("install_id", "")
    if used.get(install, 0) >= DAILY:
        return error(handler, 429, "daily_limit")
    used[install] = used.get(install, 0) + 1
    handler.send_response(200)
    handler.send_header("Content-Type", "text/event-stream")
    referrals = request.get("device_referrals") or []
    if referrals:
        handler.send_header("X-Referrals-Counted", ",".join(referrals))
    handler.end_headers()
    for word in re.findall(r"\S+\s*", reply_for(request)):
        handler.wfile.write(b"data: " + json.dumps({"delta": word}).encode() + b"\n\n")
        handler.wfile.flush()
    closing = {"done": True, "remaining_today": DAILY - used[install]}
    handler.wfile.write(b"data: " + json.dumps(closing).encode() + b"\n\n")
    handler.wfile.flush()


def error(handler, status, code):
    data = json.dumps({"error": code}).encode()
    handler.send_response(status)
    handler.send_header("Content-Type", "application/json")
    handler.send_header("Content-Length", str(len(data)))
    handler.end_headers()
    handler.wfile.write(data)
