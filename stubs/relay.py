# Stand-in for the owner's relay server (its source ships separately): python3 stubs/relay.py PORT KEY
# Plain HTTP on 127.0.0.1. POST /create {key} makes a room only for the right key; POST /send {room, to, msg} and
# POST /recv {room, id} pass the devices' sealed messages through a short queue held in memory.
import collections, hmac, json, secrets, sys, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

PORT, KEY, QUEUE, WAIT = int(sys.argv[1]), sys.argv[2], 64, 20
rooms, changed = {}, threading.Condition()

class Handler(BaseHTTPRequestHandler):
  def log_message(self, *a): pass
  def do_POST(self):
    b, op, r = json.loads(self.rfile.read(int(self.headers['Content-Length']))), self.path.rstrip('/').rsplit('/', 1)[-1], None
    with changed:
      if op == 'create':
        if hmac.compare_digest(str(b.get('key')), KEY): r = {'room': secrets.token_hex(16)}; rooms[r['room']] = {}
        else: return self.answer(403)
      elif b.get('room') not in rooms: return self.answer(404)
      elif op == 'send':
        q = rooms[b['room']].setdefault(b['to'], collections.deque())
        if len(q) >= QUEUE: return self.answer(503)
        q.append(b['msg']); changed.notify_all(); r = {}
      elif op == 'recv':
        q = rooms[b['room']].setdefault(b['id'], collections.deque())
        changed.wait_for(lambda: q, WAIT); r = {'messages': list(q)}; q.clear()
    self.answer(200 if r is not None else 404, r)
  def answer(self, code, r=None):
    out = json.dumps(r).encode() if r is not None else b''
    self.send_response(code); self.send_header('Content-Type', 'application/json'); self.send_header('Content-Length', str(len(out))); self.end_headers(); self.wfile.write(out)

ThreadingHTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
