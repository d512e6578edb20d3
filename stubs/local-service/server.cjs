// Stand-in for the launcher's local web service: serves the launcher page on 127.0.0.1 and
// answers with the service id the launcher expects. Writes nothing into the build folder.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');

const page = fs.readFileSync(path.join(__dirname, 'public', 'launcher.html'));
const server = http.createServer((request, response) => {
  const route = new URL(request.url, 'http://127.0.0.1').pathname;
  if (request.method !== 'GET' || (route !== '/launcher' && route !== '/launcher-v2')) {
    response.writeHead(404);
    response.end();
    return;
  }
  response.writeHead(200, {
    'Content-Type': 'text/html; charset=utf-8',
    'X-Braderex-Local-Service': process.env.EM_STUDIO_SERVICE_ID || '',
  });
  response.end(page);
});

server.on('listening', () => console.log('BRADEREX_LOCAL_PORT=' + server.address().port));
// The requested port may be taken by something else: then any free port is announced instead.
server.on('error', (error) => {
  if (error.code !== 'EADDRINUSE') throw error;
  server.listen(0, '127.0.0.1');
});
server.listen(Number(process.env.KONTUR_PORT) || 0, '127.0.0.1');

if (process.env.EM_STUDIO_MANAGED_SERVICE === '1') {
  process.stdin.on('end', () => process.exit(0));
  process.stdin.resume();
}
