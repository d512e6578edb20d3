// Stand-in for the maker's release server: an https server on localhost that serves the signed
// one-line manifest of the installer it is given (launcher-release-v2.txt) and that installer
// (download/Braderex-Studio-Setup.exe). The manifest is signed with the stand-in release key
// beside this file. Certificate: trust-certificate.sh.
// Usage: node server.cjs <Braderex-Studio-Setup.exe> <version> <build id> [port]
'use strict';
const https = require('https');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

const [installer, version, build, port = process.env.UPDATE_PORT || '47443'] = process.argv.slice(2);
const body = fs.readFileSync(installer);
const fields = ['EM-STUDIO-2', version, build, crypto.createHash('sha256').update(body).digest('hex'),
  String(body.length), 'windows-x64', 'standin-1'];
const key = fs.readFileSync(path.join(__dirname, 'release-key.pem'));
const signed = fields.join(' ');
const manifest = signed + ' ' + crypto.sign('sha256', Buffer.from(signed, 'ascii'), key).toString('base64') + '\n';
const tls = path.join(__dirname, 'tls');

https.createServer({ key: fs.readFileSync(path.join(tls, 'key.pem')), cert: fs.readFileSync(path.join(tls, 'cert.pem')) },
  (request, response) => {
    const route = new URL(request.url, 'https://localhost').pathname;
    console.log(request.method + ' ' + request.url);
    if (route === '/launcher-release-v2.txt') {
      response.writeHead(200, { 'Content-Type': 'text/plain' });
      response.end(manifest);
    } else if (route === '/download/Braderex-Studio-Setup.exe') {
      response.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': body.length });
      response.end(body);
    } else {
      response.writeHead(404);
      response.end();
    }
  }).listen(Number(port), 'localhost', () => console.log('UPDATE_SERVICE_PORT=' + port));
