// Stand-in for the release's local room service (server/index.mjs): the device side that
// MerchantRuntime calls with its device key, and a plain merchant side in place of the phone app.
// Listens on 127.0.0.1:$PORT and keeps its state in $DOCK_STATE_DIR/room-service.json.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';

const port = Number(process.env.PORT);
const store = path.join(process.env.DOCK_STATE_DIR, 'room-service.json');
const base = `http://127.0.0.1:${port}`;
let data = { account: null, sessions: [], paired: false, pairing: null, queue: [], results: [], state: null, seenAt: null };
try { data = { ...data, ...JSON.parse(fs.readFileSync(store, 'utf8')) }; } catch {}
const save = () => fs.writeFileSync(store, JSON.stringify(data));

function pairing() {
  if (!data.pairing || data.pairing.expiresAt <= Date.now()) {
    data.pairing = { code: String(crypto.randomInt(0, 1000000)).padStart(6, '0'), expiresAt: Date.now() + 10 * 60 * 1000 };
    save();
  }
  return { ...data.pairing, merchantUrl: base + '/merchant/' };
}
const hash = (password, salt) => crypto.scryptSync(password, salt, 32).toString('hex');
function session() {
  const token = crypto.randomBytes(24).toString('hex');
  data.sessions.push(token); save();
  return { session: token };
}
const page = (title) => `<!doctype html><title>${title}</title><h1>${title}</h1><p>Local room service stand-in.</p>`;

const routes = {
  'GET /api/device/pairing': () => [200, pairing()],
  'GET /api/device/commands': () => { const commands = data.queue; data.queue = []; save(); return [200, { commands }]; },
  'POST /api/device/result': (body) => {
    data.results.push({ requestId: body.requestId ?? null, ok: body.ok, message: body.message, at: Date.now() });
    data.state = body.state; save(); return [200, { ok: true }];
  },
  'POST /api/device/heartbeat': (body) => { data.state = body.state; data.seenAt = Date.now(); save(); return [200, { ok: true }]; },
  'POST /api/device/account-reset': (body) => {
    if (!data.account) return [409, { error: 'No merchant account.' }];
    const salt = crypto.randomBytes(16).toString('hex');
    data.account = { salt, hash: hash(String(body.password), salt) }; data.sessions = []; save();
    return [200, { ok: true }];
  },
  'POST /api/device/unpair': () => { data.paired = false; data.pairing = null; pairing(); save(); return [200, { ok: true }]; },
  'POST /api/merchant/account': (body) => {
    if (data.account) return [409, { error: 'Account exists.' }];
    const salt = crypto.randomBytes(16).toString('hex');
    data.account = { salt, hash: hash(String(body.password), salt) };
    return [201, session()];
  },
  'POST /api/merchant/login': (body) =>
    data.account && hash(String(body.password), data.account.salt) === data.account.hash ? [200, session()] : [401, { error: 'Wrong password.' }],
  'POST /api/merchant/pair': (body, token) => {
    if (!data.sessions.includes(token)) return [401, { error: 'Sign in first.' }];
    const current = data.pairing;
    if (!current || current.expiresAt <= Date.now() || String(body.code) !== current.code) return [403, { error: 'Wrong or expired pairing code.' }];
    data.paired = true; data.pairing = null; save(); return [200, { paired: true }];
  },
  'POST /api/merchant/commands': (body) => {
    const requestId = crypto.randomUUID();
    const { command, position, size, screen, fullscreen } = body;
    data.queue.push({ requestId, command, position, size, screen, fullscreen }); save();
    return [200, { requestId }];
  },
  'GET /api/merchant/device': () => [200, { paired: data.paired, state: data.state, seenAt: data.seenAt, results: data.results }],
};

http.createServer((request, response) => {
  let text = '';
  request.on('data', (chunk) => { text += chunk; });
  request.on('end', () => {
    const url = new URL(request.url, base);
    if (request.method === 'GET' && (url.pathname === '/merchant/' || url.pathname === '/merchant/access.html')) {
      response.writeHead(200, { 'Content-Type': 'text/html' });
      return response.end(page(url.pathname === '/merchant/' ? 'Merchant controls' : 'Venue setup & backups'));
    }
    const route = routes[request.method + ' ' + url.pathname];
    const token = (request.headers.authorization || '').replace(/^Bearer /, '');
    let result = [404, { error: 'Not found.' }];
    if (route && url.pathname.startsWith('/api/device/') && token !== process.env.DOCK_DEVICE_KEY) result = [401, { error: 'Unknown device.' }];
    else if (route) {
      try { result = route(text ? JSON.parse(text) : {}, token); } catch (error) { result = [400, { error: error.message }]; }
    }
    response.writeHead(result[0], { 'Content-Type': 'application/json' });
    response.end(JSON.stringify(result[1]));
  });
}).listen(port, '127.0.0.1');
