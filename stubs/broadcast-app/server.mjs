// Stand-in for the Broadcast's local service (app/server.mjs): the health check, the key the
// readers post with, the channel state from settings.json, the readings the readers post, and
// plain pages for the controls, setup help, tablet mirror and the OBS overlays. Nothing else of
// the real service (tablet pairing, result and stats jobs) is here.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';

const port = Number(process.env.SCOREBOARD_PORT) || 17831;
const data = process.env.SCOREBOARD_DATA || '.';
const key = crypto.randomBytes(24).toString('hex');
const channels = ['main', 'second'];
const kinds = { '/api/ingest': 'readings', '/api/completed-results': 'results', '/api/match-stats': 'stats' };
const latest = { readings: {}, results: {}, stats: {} };

const escape = (text) => String(text).replace(/[&<>"']/g, (c) => `&#${c.charCodeAt(0)};`);
const page = (title, body) => `<!doctype html><html><head><meta charset="utf-8"><title>${escape(title)}</title></head><body>${body}</body></html>`;

// Read at each request, so a saved change applies on the reader's next tick.
function channelConfig() {
  let saved = {};
  try { saved = JSON.parse(fs.readFileSync(path.join(data, 'settings.json'), 'utf8')).channels || {}; } catch { }
  const result = {};
  for (const id of channels) {
    const channel = saved[id] || {};
    result[id] = {
      eventId: String(channel.eventId ?? '0'),
      tournament: String(channel.tournament ?? '0'),
      scorezoneUrl: String(channel.scorezoneUrl ?? ''),
      mode: String(channel.mode ?? ''),
    };
  }
  return result;
}

function send(response, status, type, body) {
  response.writeHead(status, { 'Content-Type': type, 'Cache-Control': 'no-store' });
  response.end(body);
}
const json = (response, status, value) => send(response, status, 'application/json', JSON.stringify(value));
const html = (response, title, body) => send(response, 200, 'text/html; charset=utf-8', page(title, body));

function receive(request, response, kind) {
  if (request.headers['x-score-key'] !== key) return json(response, 401, { error: 'Unknown scoreboard key.' });
  let body = '';
  request.setEncoding('utf8');
  request.on('data', (chunk) => { body += chunk; });
  request.on('end', () => {
    let value;
    try { value = JSON.parse(body); } catch { return json(response, 400, { error: 'The body is not JSON.' }); }
    if (!value || !channels.includes(value.channel)) return json(response, 400, { error: 'Name the channel main or second.' });
    latest[kind][value.channel] = value;
    json(response, 200, { ok: true });
  });
}

function overlay(response, id) {
  const reading = latest.readings[id];
  const rows = reading
    ? Object.entries(reading).map(([name, value]) => `<tr><th>${escape(name)}</th><td>${escape(typeof value === 'object' ? JSON.stringify(value) : value)}</td></tr>`).join('')
    : '<tr><td>Waiting for the first reading.</td></tr>';
  html(response, `OBS overlay ${id === 'main' ? 1 : 2}`, `<table>${rows}</table>`);
}

http.createServer((request, response) => {
  const url = new URL(request.url, 'http://127.0.0.1');
  const route = `${request.method} ${url.pathname}`;
  if (request.method === 'POST' && kinds[url.pathname]) return receive(request, response, kinds[url.pathname]);
  switch (route) {
    case 'GET /api/app-info': return json(response, 200, { name: 'albelor-obs-scoreboard', version: '1.19.4' });
    case 'GET /api/bootstrap': return json(response, 200, { key });
    case 'GET /api/state': return json(response, 200, { config: { channels: channelConfig() }, finalRequests: {}, statsRequests: {}, finalRefreshRequests: {} });
    case 'GET /overlay/main': return overlay(response, 'main');
    case 'GET /overlay/second': return overlay(response, 'second');
    case 'GET /': return html(response, 'Scoreboard', '<h1>Scoreboard</h1><p>Broadcast 1 and Broadcast 2 read their tournaments from settings.json.</p>');
    case 'GET /setup': return html(response, 'Setup', '<h1>Setup</h1><p>Paste each broadcast\'s tournament URL, then add its OBS address as a 1920 × 1080 Browser Source.</p>');
    case 'GET /tablet-mirror': return html(response, 'Tablet mirror', `<h1>Tablet mirror</h1><p>Device ${escape(url.searchParams.get('device') || '')}</p>`);
    default: return send(response, 404, 'text/plain', 'Not found');
  }
}).listen(port, '127.0.0.1', () => {
  console.error(`Broadcast service on http://127.0.0.1:${port}/ (data: ${data})`);
});
