// Test helper: an update service that serves a flawed release of the installer it is given,
// on the update stand-in's port and certificate. Usage: node tampered-service.cjs <installer>
// <version> <build id> <signature|hash|short>
'use strict';
const https = require('https');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

const [installer, version, build, flaw] = process.argv.slice(2);
const service = path.join(__dirname, '..', 'stubs', 'update-service');
const body = fs.readFileSync(installer);
const hash = flaw === 'hash' ? '0'.repeat(64) : crypto.createHash('sha256').update(body).digest('hex');
const signed = ['EM-STUDIO-2', version, build, hash, body.length, 'windows-x64', 'standin-1'].join(' ');
const signature = crypto.sign('sha256', Buffer.from(flaw === 'signature' ? signed + ' ' : signed),
  fs.readFileSync(path.join(service, 'release-key.pem'))).toString('base64');

https.createServer({ key: fs.readFileSync(path.join(service, 'tls', 'key.pem')), cert: fs.readFileSync(path.join(service, 'tls', 'cert.pem')) },
  (request, response) => {
    if (request.url.startsWith('/launcher-release-v2.txt')) return response.end(signed + ' ' + signature + '\n');
    // No Content-Length: the body simply ends early.
    response.end(flaw === 'short' ? body.subarray(0, body.length - 1000) : body);
  }).listen(47443, 'localhost', () => console.log('UPDATE_SERVICE_PORT=47443'));
