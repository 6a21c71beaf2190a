# Tests of the built program: its backend started as HomeForm starts it, and the form's own --smoke run.
# Run inside the private network namespace of the README's test command.
import base64, hashlib, json, os, secrets, socket, subprocess, sys, tempfile, time, unittest, urllib.request

BUILD = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), 'build')
web = urllib.request.build_opener(urllib.request.ProxyHandler({}))

class Backend:
  def __init__(self, data=None):
    self.data, self.token = data or tempfile.mkdtemp(), secrets.token_hex(32)
    ready = os.path.join(self.data, 'backend-%s.json' % secrets.token_hex(8))
    env = dict(os.environ, MAESTRO_HOME_IPC_TOKEN=self.token, TEMP=self.data, TMP=self.data)
    self.proc = subprocess.Popen([os.path.join(BUILD, 'runtime', 'pythonw.exe'), '-E', '-s', '-B', os.path.join(BUILD, 'home_backend.py'), '--data', self.data,
                                  '--ready', ready, '--parent', str(os.getpid())], cwd=BUILD, env=env, stderr=subprocess.PIPE)
    until(lambda: os.path.exists(ready) or self.proc.poll() is not None)
    with open(ready) as f: self.ready = json.load(f)
    if 'port' in self.ready: self.id = self('state')['id']
  def __call__(self, name, token=None, **args):
    r = web.open(urllib.request.Request('http://127.0.0.1:%d/api' % self.ready['port'], json.dumps({'op': name, 'args': args}).encode(), {'X-Maestro-Token': token or self.token}), timeout=120)
    r = json.load(r)
    if not r['ok']: raise RuntimeError(r['error'])
    return r['result']
  def member(self, other): return next((m for m in self('state')['members'] if m['id'] == other.id), None)
  def stop(self): self.proc.kill(); self.proc.wait()

def until(check, seconds=20):
  end = time.time() + seconds
  while not check():
    if time.time() > end: raise AssertionError('not reached in %d s' % seconds)
    time.sleep(0.2)
def sha(path):
  with open(path, 'rb') as f: return hashlib.sha256(f.read()).hexdigest()
# The form's own List and Fill, given rows as the backend sends them with nothing selected: prints how many rows end up selected.
FILL = r'''using System;using System.Linq;using System.Reflection;using System.Collections.Generic;using System.Windows.Forms;using System.Web.Script.Serialization;
class FillCheck{ static void Main(string[] a){ var t=Assembly.LoadFrom(a[0]).GetType("HomeForm");var f=BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance;
  var list=(ListView)t.GetMethod("List",f).Invoke(null,new object[]{"",""});var handle=list.Handle;Func<Dictionary<string,object>,string> name=d=>(string)d["name"];
  var rows=((object[])new JavaScriptSerializer().DeserializeObject(Console.In.ReadToEnd())).Cast<Dictionary<string,object>>();
  t.GetMethod("Fill",f).Invoke(System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t),new object[]{list,rows,name,name});
  Console.Write(list.SelectedItems.Count); } }'''
def selected_after_fill(rows):
  d = tempfile.mkdtemp()
  with open(os.path.join(d, 'fill.cs'), 'w') as f: f.write(FILL)
  subprocess.run(['mcs', '-r:System.Windows.Forms', '-r:System.Web.Extensions', '-out:' + os.path.join(d, 'fill.exe'), os.path.join(d, 'fill.cs')], check=True, capture_output=True)
  return subprocess.run(['xvfb-run', '-a', 'mono', os.path.join(d, 'fill.exe'), os.path.join(BUILD, 'HomeForm.exe')], input=json.dumps(rows), capture_output=True, text=True, timeout=120, check=True).stdout
def approved(owner, joiner, code):
  joiner('join', code=code); owner('approve', id=joiner.id)
  until(lambda: (joiner.member(owner) or {}).get('online') and owner.member(joiner)['online'])

class Start(unittest.TestCase):
  def test_smoke_writes_state(self):
    out = os.path.join(tempfile.mkdtemp(), 'out.json')
    subprocess.run(['xvfb-run', '-a', 'mono', os.path.join(BUILD, 'HomeForm.exe'), '--smoke', out], timeout=120, check=True)
    with open(out) as f: s = json.load(f)
    self.assertEqual((s['name'], s['status'], len(s['id'])), (socket.gethostname(), 'нет группы', 64))

  def test_shares_group_and_blocks_survive_restart(self):
    b = Backend(); folder = tempfile.mkdtemp(); other = tempfile.mkdtemp(); os.mkdir(os.path.join(folder, 'sub'))
    b('share_add', path=folder, write=False); b('share_add', path=other, write=True)
    ids = {s['path']: s['id'] for s in b('state')['shares']}
    b('share_exclude', id=ids[folder], path='sub'); b('share_remove', id=ids[other]); b('create', address='127.0.0.1'); b('block', id=b.id)
    before = b('state'); b.stop()
    self.assertEqual(before['shares'], [{'id': ids[folder], 'path': folder, 'write': False}])
    self.assertEqual((before['status'], before['members'][0]['local_block']), ('владелец группы', True))
    after = Backend(b.data); self.assertEqual(after('state'), before)
    with open(os.path.join(b.data, 'home.json')) as f: self.assertEqual(json.load(f)['shares'][0]['exclude'], ['sub'])
    after('block', id=b.id); self.assertFalse(after('state')['members'][0]['local_block'])

  def test_wrong_token_and_unreadable_identity_refused(self):
    b = Backend()
    with self.assertRaises(urllib.error.HTTPError): b('state', token='0' * 64)
    with open(os.path.join(b.data, 'identity.dpapi'), 'wb') as f: f.write(os.urandom(80))
    b.stop(); self.assertEqual(Backend(b.data).ready, {'error': 'identity'})

class HomeGroup(unittest.TestCase):
  @classmethod
  def setUpClass(cls):
    cls.owner, cls.joiner = Backend(), Backend()
    cls.code = cls.owner('create', address='127.0.0.1')['code']

  def test_1_scan_join_approve(self):
    self.joiner('scan')
    found = [d for d in self.joiner('state')['discovered'] if d['id'] == self.owner.id]
    self.assertEqual(found, [{'name': socket.gethostname(), 'address': '127.0.0.1', 'id': self.owner.id, 'code': self.code}])
    self.owner('scan'); self.assertNotIn(self.owner.id, [d['id'] for d in self.owner('state')['discovered']])
    self.joiner('join', code=found[0]['code'])
    self.assertEqual(self.owner('state')['pending'], [{'id': self.joiner.id, 'name': socket.gethostname()}])
    self.assertEqual(self.joiner('state')['status'], 'ожидает разрешения владельца')
    self.owner('approve', id=self.joiner.id)
    until(lambda: (self.joiner.member(self.owner) or {}).get('online') and self.owner.member(self.joiner)['online'])
    self.assertEqual((self.joiner('state')['status'], self.owner('state')['pending']), ('участник группы', []))

  def test_2_reject_exclude_leave_and_refusals(self):
    third = Backend()
    with self.assertRaisesRegex(RuntimeError, 'Неверный код'): third('join', code=self.code[:-6] + '!!')
    third('join', code=self.code); self.owner('revoke', id=third.id)
    until(lambda: third('state')['status'] == 'нет группы')
    approved(self.owner, third, self.code)
    with self.assertRaisesRegex(RuntimeError, 'только владелец'): self.joiner('revoke', id=third.id)
    self.owner('revoke', id=third.id); until(lambda: third('state')['status'] == 'нет группы')
    until(lambda: third.id not in [m['id'] for m in self.joiner('state')['members']])
    approved(self.owner, third, self.code); third('leave')
    self.assertIsNone(self.owner.member(third)); self.assertEqual(third('state')['members'], [])

class Files(unittest.TestCase):
  @classmethod
  def setUpClass(cls):
    cls.owner, cls.joiner = Backend(), Backend()
    approved(cls.owner, cls.joiner, cls.owner('create', address='127.0.0.1')['code'])
    cls.ro, cls.rw = tempfile.mkdtemp(), tempfile.mkdtemp()
    for d in ('sub', 'hidden'): os.mkdir(os.path.join(cls.ro, d))
    with open(os.path.join(cls.ro, 'big.bin'), 'wb') as f: f.write(os.urandom(1300000))
    os.symlink('/etc', os.path.join(cls.ro, 'link'))
    cls.owner('share_add', path=cls.ro, write=False); cls.owner('share_add', path=cls.rw, write=True)
    s = {x['path']: x['id'] for x in cls.owner('state')['shares']}; cls.ro_id, cls.rw_id = s[cls.ro], s[cls.rw]
    cls.owner('share_exclude', id=cls.ro_id, path='hidden')
  def remote(self, op, **args): return self.joiner('remote', id=self.owner.id, op=op, args=args)

  def test_shares_and_listing(self):
    self.assertEqual(sorted((s['name'], s['write']) for s in self.remote('shares')), sorted([(os.path.basename(self.ro), False), (os.path.basename(self.rw), True)]))
    listing = self.remote('list', share=self.ro_id, path='')
    self.assertEqual(listing, [{'name': 'sub', 'path': 'sub', 'dir': True, 'size': 0}, {'name': 'big.bin', 'path': 'big.bin', 'dir': False, 'size': 1300000}])
    self.assertEqual(selected_after_fill(listing), '0')  # file rows carry no id: none may be selected unasked
    for path in ('hidden', 'link', '../', '/etc', 'sub/../..'):
      with self.assertRaisesRegex(RuntimeError, 'Недопустимый путь'): self.remote('list', share=self.ro_id, path=path)

  def test_download_and_upload(self):
    target = os.path.join(tempfile.mkdtemp(), 'copy.bin')
    r = self.joiner('download', id=self.owner.id, share=self.ro_id, path='big.bin', target=target)
    self.assertEqual((r['sha256'], sha(target)), (sha(os.path.join(self.ro, 'big.bin')),) * 2)
    self.joiner('upload', id=self.owner.id, share=self.rw_id, path='', source=target)
    self.assertEqual(sha(os.path.join(self.rw, 'copy.bin')), r['sha256'])
    for share, path, error in ((self.rw_id, '', 'уже есть'), (self.ro_id, '', 'только чтение'), (self.rw_id, '..', 'Недопустимый путь')):
      with self.assertRaisesRegex(RuntimeError, error): self.joiner('upload', id=self.owner.id, share=share, path=path, source=target)
    self.assertEqual(sha(os.path.join(self.rw, 'copy.bin')), r['sha256'])

  def test_blocked_device_refused(self):
    self.owner('block', id=self.joiner.id)
    try:
      self.assertTrue(self.owner.member(self.joiner)['local_block'])
      with self.assertRaisesRegex(RuntimeError, 'закрыт'): self.remote('shares')
    finally: self.owner('block', id=self.joiner.id)

class Relay(unittest.TestCase):
  def test_internet_group_through_relay(self):
    s = socket.socket(); s.bind(('127.0.0.1', 0)); port = s.getsockname()[1]; s.close()
    relay = subprocess.Popen([sys.executable, os.path.join(os.path.dirname(BUILD), 'stubs', 'relay.py'), str(port), 'room-key'])
    try:
      owner, joiner, url = Backend(), Backend(), 'http://127.0.0.1:%d' % port
      time.sleep(0.5)
      with self.assertRaisesRegex(RuntimeError, 'Неверный ключ'): owner('create', remote=True, url=url, key='wrong')
      code = owner('create', remote=True, url=url, key='room-key')['code']
      self.assertNotIn(b'room-key', base64.urlsafe_b64decode(code))
      approved(owner, joiner, code)
      folder = tempfile.mkdtemp(); owner('share_add', path=folder, write=False)
      with open(os.path.join(folder, 'a.txt'), 'wb') as f: f.write(b'through the relay')
      target = os.path.join(tempfile.mkdtemp(), 'a.txt')
      joiner('download', id=owner.id, share=owner('state')['shares'][0]['id'], path='a.txt', target=target)
      self.assertEqual(sha(target), sha(os.path.join(folder, 'a.txt')))
    finally: relay.kill()

if __name__ == '__main__': unittest.main()
