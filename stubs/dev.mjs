// Stand-in for the ZalleZa platform server, a host that is not part of this repository. It keeps
// its state in a JSON file in the temp folder named by its port, so a restart of the local host
// (a mode change) keeps the accounts, sessions, favourites, links and the active arena. It serves
// what the launcher calls under /api/v1: the server directory and favourites, the desktop sign-in
// (start, approval in a browser page, exchange), the identity reply, logout, account links, join
// tickets, arenas, the audit and the runtime downloads built from the files in runtime/. It does
// not run games. Node built-ins only.
// Start: PORT=3000 node stubs/dev.mjs (ZALLEZA_BIND_HOST defaults to 127.0.0.1).
import http from 'node:http';
import crypto from 'node:crypto';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import zlib from 'node:zlib';
import { fileURLToPath } from 'node:url';

const port = Number(process.env.PORT || 3000);
const host = process.env.ZALLEZA_BIND_HOST || '127.0.0.1';
const gamePort = Number(process.env.GAME_PORT || 30160);
const runtime = path.join(path.dirname(fileURLToPath(import.meta.url)), 'runtime');

const servers = [
  { id: '1', name: 'Vice City Freeroam', game: 'gta6', mode: 'Freeroam', description: 'Open world on the local host', region: 'Local', ownerLabel: 'Stand-in', capacity: 32, tags: ['freeroam'], resources: ['freeroam'] },
  { id: '2', name: 'Meridian Sandbox', game: 'sandbox', mode: 'Sandbox', description: 'Collect the energy cores', region: 'Local', ownerLabel: 'Stand-in', capacity: 8, tags: ['sandbox'], resources: [] },
];
const stateFile = path.join(os.tmpdir(), `zalleza-stand-in-${port}.json`);
const saved = fs.existsSync(stateFile) ? JSON.parse(fs.readFileSync(stateFile, 'utf8')) : {};
const users = new Map((saved.users || []).map(u => [u.name, { joins: {}, ...u, favorites: new Set(u.favorites) }])); // name -> user
const tokens = new Map(saved.tokens);  // token -> name
const grants = new Map();    // desktop code -> { challenge, state, name }
const links = new Map(saved.links);    // link code -> { name, provider }
const tickets = new Map();   // name -> server of the user's latest join ticket
let activeArena = saved.activeArena || null;
const save = () => fs.writeFileSync(stateFile, JSON.stringify({ users: [...users.values()].map(u => ({ ...u, favorites: [...u.favorites] })), tokens: [...tokens], links: [...links], activeArena }));

const token = () => crypto.randomBytes(24).toString('hex');
const tokenOf = req => (/^Bearer (.+)$/.exec(req.headers.authorization || '') || [])[1];
const userOf = req => tokens.get(tokenOf(req));
function user(name) {
  if (!users.has(name)) users.set(name, { id: crypto.createHash('sha256').update(name).digest('hex').slice(0, 12), name, favorites: new Set(), joins: {}, steamLinked: false, discordLinked: false, steamName: '', discordName: '' });
  return users.get(name);
}
function me(name) {
  const u = users.get(name);
  return { user: { id: u.id, name: u.name, steamName: u.steamName, discordName: u.discordName, steamLinked: u.steamLinked, discordLinked: u.discordLinked, readyToPlay: u.steamLinked && u.discordLinked } };
}
function directory(name) {
  const u = name && users.get(name);
  return servers.map(s => {
    const players = [...tickets.values()].filter(id => id === s.id).length;
    return { ...s, ip: host === '0.0.0.0' ? '0.0.0.0' : '127.0.0.1', endpoint: `127.0.0.1:${gamePort}`, players, online: true, favorite: !!u && u.favorites.has(s.id), recent: u ? u.joins[s.id] || 0 : 0 };
  });
}

// A zip with stored entries. The launcher checks its runtime files by Windows paths, so the
// entry names use backslashes.
function zip(dir) {
  const files = [];
  (function walk(rel) {
    for (const e of fs.readdirSync(path.join(dir, ...rel), { withFileTypes: true })) {
      const r = [...rel, e.name];
      if (e.isDirectory()) walk(r); else files.push([r.join('\\'), fs.readFileSync(path.join(dir, ...r))]);
    }
  })([]);
  const parts = [], central = [];
  let offset = 0;
  for (const [name, data] of files) {
    const n = Buffer.from(name), crc = zlib.crc32(data);
    const local = Buffer.alloc(30); local.writeUInt32LE(0x04034b50, 0); local.writeUInt16LE(20, 4);
    local.writeUInt32LE(crc, 14); local.writeUInt32LE(data.length, 18); local.writeUInt32LE(data.length, 22); local.writeUInt16LE(n.length, 26);
    const c = Buffer.alloc(46); c.writeUInt32LE(0x02014b50, 0); c.writeUInt16LE(20, 4); c.writeUInt16LE(20, 6);
    c.writeUInt32LE(crc, 16); c.writeUInt32LE(data.length, 20); c.writeUInt32LE(data.length, 24); c.writeUInt16LE(n.length, 28); c.writeUInt32LE(offset, 42);
    parts.push(local, n, data); central.push(c, n);
    offset += 30 + n.length + data.length;
  }
  const size = central.reduce((a, b) => a + b.length, 0), end = Buffer.alloc(22);
  end.writeUInt32LE(0x06054b50, 0); end.writeUInt16LE(files.length, 8); end.writeUInt16LE(files.length, 10); end.writeUInt32LE(size, 12); end.writeUInt32LE(offset, 16);
  return Buffer.concat([...parts, ...central, end]);
}

const page = (res, body, status = 200) => { res.writeHead(status, { 'content-type': 'text/html; charset=utf-8' }); res.end(`<!doctype html><title>ZalleZa</title><body>${body}</body>`); };
const json = (res, status, body) => { res.writeHead(status, { 'content-type': 'application/json' }); res.end(JSON.stringify(body)); };
const esc = s => String(s).replace(/[&<>"]/g, c => `&#${c.charCodeAt(0)};`);
const form = (action, fields, button) => `<form method="post" action="${action}">${fields}<button>${button}</button></form>`;
const input = (name, value = '') => `<input name="${name}" value="${esc(value)}" placeholder="${name}"> `;

async function handle(req, res) {
  const url = new URL(req.url, 'http://stand-in');
  const p = url.pathname, q = url.searchParams;
  let raw = '';
  for await (const chunk of req) raw += chunk;
  const body = (req.headers['content-type'] || '').startsWith('application/json') ? JSON.parse(raw || '{}') : Object.fromEntries(new URLSearchParams(raw));
  const name = userOf(req);
  let m;

  // Browser pages: the desktop sign-in approval and the account links.
  if (p === '/desktop' && req.method === 'GET') {
    if (!grants.has(q.get('code'))) return page(res, 'Unknown sign-in code.', 404);
    return page(res, 'Sign in to the ZalleZa launcher?' + form('/desktop', `<input type="hidden" name="code" value="${esc(q.get('code'))}">` + input('name'), 'Approve')
      + form('/desktop', `<input type="hidden" name="code" value="${esc(q.get('code'))}"><input type="hidden" name="deny" value="1">`, 'Deny'));
  }
  if (p === '/desktop' && req.method === 'POST') {
    const g = grants.get(body.code);
    if (!g || g.state !== 'pending') return page(res, 'Unknown sign-in code.', 404);
    if (body.deny || !String(body.name || '').trim()) { g.state = 'denied'; return page(res, 'Sign-in refused.'); }
    g.state = 'approved'; g.name = String(body.name).trim(); user(g.name);
    return page(res, 'Signed in as ' + esc(g.name) + '. Return to the launcher.');
  }
  if ((m = /^\/(?:api\/v1\/auth|link)\/(steam|discord)(?:\/start)?$/.exec(p)) && req.method === 'GET') {
    const code = q.get('code'), l = links.get(code);
    if (code && !l) return page(res, 'Unknown link code.', 404);
    return page(res, `Link ${m[1]}` + form('/link/' + m[1], (l ? `<input type="hidden" name="code" value="${esc(code)}">` : input('account')) + input('as'), 'Link'));
  }
  if ((m = /^\/link\/(steam|discord)$/.exec(p)) && req.method === 'POST') {
    const l = links.get(body.code), account = l ? l.name : body.account;
    if (!users.has(account) || !String(body.as || '').trim()) return page(res, 'Unknown account.', 404);
    links.delete(body.code);
    const u = users.get(account);
    u[m[1] + 'Linked'] = true; u[m[1] + 'Name'] = String(body.as).trim();
    return page(res, `${m[1]} linked to ${esc(account)}. Return to the launcher.`);
  }
  if (p === '/account') return page(res, name ? 'Signed in as ' + esc(name) : 'Sign in from the launcher: it opens the approval page.');

  if (!p.startsWith('/api/v1/')) return json(res, 404, { error: 'not found' });
  const route = req.method + ' ' + p.slice(7);

  if (route === 'GET /servers') return json(res, 200, { servers: directory(name) });
  if (route === 'POST /auth/desktop/start') {
    if (!/^[0-9a-f]{64}$/.test(body.challenge || '')) return json(res, 400, { error: 'challenge' });
    const code = token();
    grants.set(code, { challenge: body.challenge, state: 'pending' });
    return json(res, 200, { code });
  }
  if (route === 'POST /auth/desktop/exchange') {
    const g = grants.get(body.code);
    if (!g) return json(res, 404, { error: 'unknown code' });
    if (crypto.createHash('sha256').update(String(body.verifier || ''), 'ascii').digest('hex') !== g.challenge) return json(res, 403, { error: 'verifier' });
    if (g.state === 'denied') { grants.delete(body.code); return json(res, 403, { error: 'denied' }); }
    if (g.state === 'pending') return json(res, 200, { pending: true });
    grants.delete(body.code);
    const t = token(); tokens.set(t, g.name);
    return json(res, 200, { token: t, name: g.name });
  }
  if (route === 'GET /audit') return json(res, 200, { ok: !!activeArena, game: { exe: activeArena ? `arena ${activeArena} on ${host}:${port}` : null } });
  if (route === 'GET /arenas') return json(res, 200, { activeId: activeArena, arenas: ['vice-beachside-v2'] });
  if (route === 'GET /runtime/vise-bundle' || route === 'GET /runtime/vimp-client') {
    const data = zip(path.join(runtime, p.endsWith('vise-bundle') ? 'vise' : 'vimp'));
    res.writeHead(200, { 'content-type': 'application/zip', 'content-length': data.length, 'x-zalleza-sha256': crypto.createHash('sha256').update(data).digest('hex') });
    return res.end(data);
  }

  // Everything below needs a signed-in user.
  if (!name) return json(res, 401, { error: 'sign in' });
  if (route === 'GET /users/me' || route === 'POST /users/me/links') return json(res, 200, me(name));
  if (route === 'POST /auth/logout') { tokens.delete(tokenOf(req)); return json(res, 200, {}); }
  if ((m = /^POST \/auth\/(steam|discord)\/start$/.exec(route))) {
    const code = token(); links.set(code, { name, provider: m[1] });
    return json(res, 200, { url: `/link/${m[1]}?code=${code}` });
  }
  if (route === 'POST /arenas/select') { activeArena = String(body.id); return json(res, 200, { activeId: activeArena }); }
  if ((m = /^POST \/servers\/([^/]+)\/(favorite|join-ticket)$/.exec(route))) {
    const s = servers.find(x => x.id === decodeURIComponent(m[1]));
    if (!s) return json(res, 404, { error: 'unknown server' });
    if (m[2] === 'favorite') { const f = users.get(name).favorites; body.favorite ? f.add(s.id) : f.delete(s.id); return json(res, 200, { favorite: f.has(s.id) }); }
    const u = users.get(name); tickets.set(name, s.id); u.joins[s.id] = (u.joins[s.id] || 0) + 1;
    return json(res, 200, { url: `ws://${new URL('http://' + req.headers.host).hostname}:${gamePort}/world`, ticket: token(), game: s.game, version: 1 });
  }
  return json(res, 404, { error: 'not found' });
}

// Changes come only from posts; the state is written in the same turn as the reply, so before the
// stand-in can see the launcher close its input for a restart.
http.createServer((req, res) => handle(req, res).then(() => req.method === 'POST' && save()).catch(e => json(res, 400, { error: String(e.message) })))
  .listen(port, host, () => console.log(`ZalleZa platform stand-in on http://${host}:${port}`));
// The launcher asks the host to stop by closing its standard input.
if (process.env.ZALLEZA_LAUNCHER_PARENT) process.stdin.on('end', () => process.exit(0)).resume();
