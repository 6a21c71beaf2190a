# Maestro Home backend: the JSON API on 127.0.0.1 that HomeForm drives, the group of devices and their open folders.
# Between devices every message is a PyNaCl Box between the two device keys, sent straight to the peer's port or through the owner's relay.
import argparse, base64, hashlib, hmac, json, os, queue, secrets, socket, sys, threading, time, urllib.error, urllib.request
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
import nacl.public, win32crypt

DISCOVERY, PROBE, PIECE, ONLINE, POLL = 45454, b'MAESTRO-HOME?', 1 << 19, 10, 2
NAME = socket.gethostname()
lock, seen, uploads, waiters, discovered = threading.RLock(), {}, {}, {}, []
web = urllib.request.build_opener(urllib.request.ProxyHandler({}))
class Fail(Exception): pass
def b64(b): return base64.b64encode(b).decode()
def unb64(s): return base64.b64decode(s)

def write_whole(d, path):
  # A temporary name, then a rename: a reader never sees half a file.
  with open(path + '.tmp', 'w') as f: json.dump(d, f)
  os.replace(path + '.tmp', path)
def save():
  with lock: write_whole(st, STATE)
def group(): return st['group']
def owner(): return bool(group()) and group()['owner'] == ME
def online(i): return i == ME or time.time() - seen.get(i, 0) < ONLINE
def status():
  g = group()
  return 'нет группы' if not g else 'владелец группы' if owner() else 'участник группы' if g['approved'] else 'ожидает разрешения владельца'

# Codes carry what a joiner needs to reach the owner and no secret.
def encode(d): return base64.urlsafe_b64encode(json.dumps(d).encode()).decode()
def decode(code):
  try:
    d = json.loads(base64.urlsafe_b64decode(''.join(code.split())))
    bytes.fromhex(d['id']); (d['url'], d['room']) if d['remote'] else (d['address'], int(d['port']))
    return d
  except Exception: raise Fail('Неверный код приглашения')
def new_group(c, name=''):
  return dict(c, owner=c['id'], approved=False, pending={}, members={c['id']: {'name': name, 'address': c.get('address'), 'port': c.get('port')}})

def seal(pid, msg): return {'from': ME, 'box': b64(nacl.public.Box(KEY, nacl.public.PublicKey(bytes.fromhex(pid))).encrypt(json.dumps(msg).encode()))}
def unseal(pid, env): return json.loads(nacl.public.Box(KEY, nacl.public.PublicKey(bytes.fromhex(pid))).decrypt(unb64(env['box'])))
def post(url, body, timeout):
  try: return json.load(web.open(urllib.request.Request(url, json.dumps(body).encode(), {'Content-Type': 'application/json'}), timeout=timeout))
  except urllib.error.HTTPError as e: raise Fail('Неверный ключ ретранслятора' if e.code == 403 else 'Ретранслятор отказал: код %d' % e.code)
def relay(g, path, body):
  try: return post(g['url'].rstrip('/') + '/' + path, dict(body, room=g.get('room')), 40)
  except (OSError, ValueError) as e: raise Fail('Ретранслятор недоступен: %s' % e)
def call(g, pid, msg):
  # One request, one answer: straight to the peer at home, or through the relay with the answer matched by rid.
  if not g: raise Fail('Сначала подключитесь к группе')
  env = seal(pid, msg)
  try:
    if g['remote']:
      rid = env['rid'] = secrets.token_hex(8); waiters[rid] = queue.Queue()
      try:
        relay(g, 'send', {'to': pid, 'msg': env}); end = time.time() + 60
        # A joiner's group is not kept yet, so no relay_loop receives for it: it waits for the answer itself.
        while g is not group() and waiters[rid].empty() and time.time() < end: receive(g)
        env = waiters[rid].get(timeout=max(0, end - time.time()))
      finally: waiters.pop(rid, None)
    else:
      m = g['members'][pid]; env = post('http://%s:%d/' % (m['address'], m['port']), env, 60)
  except (OSError, queue.Empty, KeyError): raise Fail('Компьютер не отвечает')
  r = unseal(pid, env); seen[pid] = time.time()
  if 'error' in r: raise Fail(r['error'])
  return r['result']

def on_peer(env, address=None):
  pid = env['from']
  try: msg = unseal(pid, env)
  except Exception: return {}
  try: r = {'result': handle(pid, msg, address)}
  except Fail as e: r = {'error': str(e)}
  except Exception as e: r = {'error': 'Ошибка на другом компьютере: %s' % e}
  return seal(pid, r)
def handle(pid, msg, address):
  op, g = msg['op'], group()
  with lock:
    if op == 'join':
      if not owner(): raise Fail('Группа не найдена')
      if pid not in g['members']: g['pending'][pid] = {'name': msg['name'], 'address': address, 'port': msg['port']}; save()
      return {'name': NAME}
    if op == 'hello':
      if not owner() or pid not in g['members'] and pid not in g['pending']: return {'gone': True}
      if pid in g['pending']: return {}
      seen[pid] = time.time(); g['members'][pid].update(address=address or g['members'][pid]['address'], port=msg['port'])
      return {'members': {i: dict(m, online=online(i)) for i, m in g['members'].items()}}
    if op == 'leave':
      if owner(): g['members'].pop(pid, None); g['pending'].pop(pid, None); save()
      return None
    if not g or pid not in g['members']: raise Fail('Компьютер не входит в группу')
    seen[pid] = time.time()
    if pid in st['blocks']: raise Fail('Доступ к папкам этого компьютера закрыт')
  if op == 'shares': return [{'id': s['id'], 'name': os.path.basename(os.path.normpath(s['path'])) or s['path'], 'write': s['write']} for s in st['shares']]
  s, path = resolve(msg['share'], msg['path'])
  if op == 'list':
    out = []
    for e in sorted(os.scandir(path), key=lambda e: (not e.is_dir(), e.name.lower())):
      rel = (msg['path'].strip('/') + '/' + e.name).strip('/')
      if not e.is_symlink() and not hidden(s, rel): out.append({'name': e.name, 'path': rel, 'dir': e.is_dir(), 'size': 0 if e.is_dir() else e.stat().st_size})
    return out
  if op == 'read':
    if not os.path.isfile(path): raise Fail('Файл не найден')
    with open(path, 'rb') as f: f.seek(msg['offset']); return {'data': b64(f.read(PIECE)), 'size': os.fstat(f.fileno()).st_size}
  if op == 'put':
    # The first piece creates the name exclusively; later pieces only extend the file this upload created.
    if not s['write']: raise Fail('Владелец разрешил только чтение')
    key = (pid, path)
    if msg['offset'] == 0:
      try: f = open(path, 'xb')
      except FileExistsError: raise Fail('Файл с таким именем уже есть: перезапись не разрешена')
    elif uploads.get(key) != msg['offset']: raise Fail('Передача файла прервана')
    else: f = open(path, 'ab')
    with f: f.write(unb64(msg['data'])); uploads[key] = f.tell()
    return None
  raise Fail('Неизвестная операция')
def hidden(s, rel): return os.path.normcase(rel) in {os.path.normcase(x) for x in s['exclude']}
def resolve(share, rel):
  # Every path stays inside its share: no absolute path, no "..", no hidden subfolder, no link on the way.
  s = next((s for s in st['shares'] if s['id'] == share), None)
  if not s: raise Fail('Папка закрыта')
  parts, path = rel.replace('\\', '/').split('/'), s['path']
  if rel.startswith('/') or os.path.isabs(rel) or any(p in ('.', '..') or ':' in p for p in parts): raise Fail('Недопустимый путь')
  parts = [p for p in parts if p]
  for i, p in enumerate(parts):
    path = os.path.join(path, p)
    if os.path.islink(path) or hidden(s, '/'.join(parts[:i + 1])): raise Fail('Недопустимый путь')
  return s, path

def api(op, a):
  g = group()
  if op == 'state':
    with lock:
      ms = g['members'].items() if g and g['approved'] else []
      return {'name': NAME, 'status': status(), 'id': ME, 'discovered': discovered,
              'members': [{'id': i, 'name': m['name'], 'online': online(i), 'local_block': i in st['blocks']} for i, m in ms],
              'pending': [{'id': i, 'name': p['name']} for i, p in g['pending'].items()] if owner() else [],
              'shares': [{'id': s['id'], 'path': s['path'], 'write': s['write']} for s in st['shares']]}
  if op == 'create':
    if g: raise Fail('Сначала отключитесь от текущей группы')
    c = {'id': ME, 'remote': bool(a.get('remote'))}
    if c['remote']: c['url'] = a['url']; c['room'] = relay(c, 'create', {'key': a['key']})['room']
    else: c.update(address=a['address'], port=st['port'])
    g = new_group(c, NAME); g.update(code=encode(c), approved=True)
    with lock: st['group'] = g; save()
    return {'code': g['code']}
  if op == 'scan':
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); s.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1); s.settimeout(0.3)
    found, end = {}, time.time() + 1.5
    with s:
      try: s.sendto(PROBE, ('255.255.255.255', DISCOVERY))
      except OSError as e: raise Fail('Поиск в сети не удался: %s' % e)
      while time.time() < end:
        try: d = json.loads(s.recv(4096)); found[d['id']] = d
        except (OSError, ValueError): pass
    discovered[:] = [d for i, d in found.items() if i != ME and not (g and g['owner'] == i)]
    return None
  if op == 'join':
    c = decode(a['code'])
    if g: raise Fail('Сначала отключитесь от текущей группы')
    if c['id'] == ME: raise Fail('Это код вашей собственной группы')
    g = new_group(c); g['code'] = a['code']
    g['members'][c['id']]['name'] = call(g, c['id'], {'op': 'join', 'name': NAME, 'port': st['port']})['name']
    with lock: st['group'] = g; save()
    return None
  if op == 'leave':
    if g and not owner():
      try: call(g, g['owner'], {'op': 'leave'})
      except Fail: pass
    with lock: st['group'] = None; save()
    return None
  if op in ('approve', 'revoke'):
    if not owner(): raise Fail('Разрешать и исключать может только владелец группы')
    with lock:
      p = g['pending'].pop(a['id'], None)
      if op == 'approve' and p: g['members'][a['id']] = p
      elif op == 'revoke' and a['id'] != ME: g['members'].pop(a['id'], None)
      save()
    return None
  if op == 'remote': return call(g, a['id'], dict(a['args'], op=a['op']))
  if op == 'download':
    h, off = hashlib.sha256(), 0
    with open(a['target'], 'wb') as f:
      while True:
        r = call(g, a['id'], {'op': 'read', 'share': a['share'], 'path': a['path'], 'offset': off}); d = unb64(r['data'])
        f.write(d); h.update(d); off += len(d)
        if not d or off >= r['size']: return {'sha256': h.hexdigest()}
  if op == 'upload':
    path, off = (a['path'].strip('/') + '/' + os.path.basename(a['source'])).strip('/'), 0
    with open(a['source'], 'rb') as f:
      while True:
        d = f.read(PIECE); call(g, a['id'], {'op': 'put', 'share': a['share'], 'path': path, 'offset': off, 'data': b64(d)}); off += len(d)
        if len(d) < PIECE: return None
  with lock:
    if op == 'share_add':
      if not os.path.isdir(a['path']): raise Fail('Папка не найдена')
      st['shares'].append({'id': secrets.token_hex(6), 'path': os.path.abspath(a['path']), 'write': bool(a['write']), 'exclude': []})
    elif op == 'share_remove': st['shares'] = [s for s in st['shares'] if s['id'] != a['id']]
    elif op == 'share_exclude': next(s for s in st['shares'] if s['id'] == a['id'])['exclude'].append(a['path'].strip('/'))
    elif op == 'block': st['blocks'].remove(a['id']) if a['id'] in st['blocks'] else st['blocks'].append(a['id'])
    else: raise Fail('Неизвестная операция')
    save()

def poll():
  # Members ask the owner at a steady interval: the member list, or word that they are no longer in the group.
  while True:
    time.sleep(POLL); g = group()
    if not g or owner(): continue
    try: r = call(g, g['owner'], {'op': 'hello', 'port': st['port']})
    except Fail: continue
    with lock:
      if group() is not g: continue
      if r.get('gone'): st['group'] = None
      elif 'members' in r:
        g.update(approved=True, members=r['members'])
        for i, m in r['members'].items():
          if m.pop('online') and i != g['owner']: seen[i] = time.time()
      save()
def receive(g):
  try: msgs = relay(g, 'recv', {'id': ME})['messages']
  except Fail: time.sleep(2); return
  for m in msgs:
    if 're' in m: waiters.get(m['re'], queue.Queue()).put(m)
    else: threading.Thread(target=lambda m=m: relay(g, 'send', {'to': m['from'], 'msg': dict(on_peer(m), re=m['rid'])}), daemon=True).start()
def relay_loop():
  while True:
    g = group()
    if g and g['remote']: receive(g)
    else: time.sleep(1)
def discovery():
  s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1); s.bind(('', DISCOVERY))
  while True:
    d, addr = s.recvfrom(64); g = group()
    if d == PROBE and owner() and not g['remote']: s.sendto(json.dumps({'name': NAME, 'address': g['address'], 'id': ME, 'code': g['code']}).encode(), addr)

class Handler(BaseHTTPRequestHandler):
  def log_message(self, *a): pass
  def do_POST(self):
    r = self.server.serve(self, json.loads(self.rfile.read(int(self.headers['Content-Length']))))
    out = json.dumps(r).encode() if r is not None else b''
    self.send_response(200 if r is not None else 403); self.send_header('Content-Type', 'application/json'); self.send_header('Content-Length', str(len(out))); self.end_headers(); self.wfile.write(out)
def serve_api(h, body):
  if not hmac.compare_digest(h.headers.get('X-Maestro-Token', ''), TOKEN): return None
  try: return {'ok': True, 'result': api(body['op'], body.get('args') or {})}
  except Fail as e: return {'ok': False, 'error': str(e)}
  except Exception as e: return {'ok': False, 'error': 'Ошибка: %s' % e}
def server(address, serve):
  s = ThreadingHTTPServer(address, Handler); s.serve, s.daemon_threads = serve, True
  threading.Thread(target=s.serve_forever, daemon=True).start(); return s
def alive(pid):
  if os.name == 'nt':
    import ctypes; k = ctypes.windll.kernel32; h = k.OpenProcess(0x100000, 0, pid)
    if not h: return False
    r = k.WaitForSingleObject(h, 0); k.CloseHandle(h); return r == 258
  try: os.kill(pid, 0); return True
  except OSError: return False

def main():
  global STATE, st, KEY, ME, TOKEN
  p = argparse.ArgumentParser(); p.add_argument('--data'); p.add_argument('--ready'); p.add_argument('--parent', type=int); a = p.parse_args()
  TOKEN, STATE, ident = os.environ.get('MAESTRO_HOME_IPC_TOKEN', ''), os.path.join(a.data, 'home.json'), os.path.join(a.data, 'identity.dpapi')
  try:
    if os.path.exists(ident):
      with open(ident, 'rb') as f: KEY = nacl.public.PrivateKey(win32crypt.CryptUnprotectData(f.read(), None, None, None, 0)[1])
    else:
      KEY = nacl.public.PrivateKey.generate()
      with open(ident, 'wb') as f: f.write(win32crypt.CryptProtectData(bytes(KEY), 'Maestro Home', None, None, None, 0))
  except Exception: write_whole({'error': 'identity'}, a.ready); return
  try:
    ME = bytes(KEY.public_key).hex()
    st = {'port': 0, 'group': None, 'shares': [], 'blocks': []}
    if os.path.exists(STATE):
      with open(STATE) as f: st.update(json.load(f))
    # The peer port is kept so that a code stays good after a restart.
    st['port'] = server(('', st['port']), lambda h, body: on_peer(body, h.client_address[0])).server_address[1]; save()
    port = server(('127.0.0.1', 0), serve_api).server_address[1]
    for f in (poll, relay_loop, discovery): threading.Thread(target=f, daemon=True).start()
  except Exception as e: write_whole({'error': 'start', 'message': 'Сетевой модуль не запущен: %s' % e}, a.ready); return
  write_whole({'port': port}, a.ready)
  os.dup2(os.open(os.devnull, os.O_WRONLY), 2); sys.stderr = open(os.devnull, 'w')
  while alive(a.parent): time.sleep(1)

if __name__ == '__main__': main()
