// Stand-in for the Tablet Monitor's local service (app/server.mjs): answers the health check and
// serves a plain monitor page on 127.0.0.1. No tablets can connect here.
import http from 'node:http';

const port = Number(process.env.TABLET_MONITOR_PORT) || 17841;
const page = '<!doctype html><html><head><meta charset="utf-8"><title>Tablet Monitor</title></head>' +
  '<body><h1>Tablet Monitor</h1><p>No tablets connected.</p></body></html>';

http.createServer((request, response) => {
  const path = new URL(request.url, 'http://127.0.0.1').pathname;
  if (request.method === 'GET' && path === '/api/app-info') {
    response.writeHead(200, { 'Content-Type': 'application/json' });
    response.end(JSON.stringify({ name: 'albelor-tablet-monitor', version: '1.2.4' }));
  } else if (request.method === 'GET' && path === '/') {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    response.end(page);
  } else {
    response.writeHead(404, { 'Content-Type': 'text/plain' });
    response.end('Not found');
  }
}).listen(port, '127.0.0.1', () => {
  console.error(`Tablet Monitor service on http://127.0.0.1:${port}/ (data: ${process.env.TABLET_MONITOR_DATA || 'none'})`);
});
