# Stand-in for pywin32's win32crypt (Windows DPAPI), the two calls home_backend.py makes: the blob is
# encrypted with a key tied to this user and host, so a blob from another user or host fails to unprotect.
import getpass, hashlib, socket, nacl.secret

def _box(): return nacl.secret.SecretBox(hashlib.sha256(('dpapi|%s|%s' % (getpass.getuser(), socket.gethostname())).encode()).digest())
def CryptProtectData(data, description=None, entropy=None, reserved=None, prompt=None, flags=0): return bytes(_box().encrypt(bytes(data)))
def CryptUnprotectData(data, entropy=None, reserved=None, prompt=None, flags=0): return '', _box().decrypt(bytes(data))
