// Stand-in for the A-HAP licence server, which can't be had here. It answers the activation,
// release and trial requests that LicenseService sends, in the body shape LicenseService reads,
// and always refuses: it makes no key and grants no trial.
// Usage: node stubs/license-server.js [port]   (default 5390, on 127.0.0.1)
const http = require('http');

const port = Number(process.argv[2] || 5390);

const refusals = {
  '/api/license/activate': 'The licence server refused this activation.',
  '/api/license/release': 'The licence server refused to release this machine.',
  '/api/license/trial': 'The licence server refused to start a trial.'
};

http.createServer((req, res) => {
  let body = '';
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    const message = refusals[req.url];
    if (req.method !== 'POST' || !message) {
      res.writeHead(404);
      res.end();
      return;
    }

    let request = {};
    try { request = JSON.parse(body); } catch { }
    console.log(`${req.url}: refused for installation ${request.installationId}`);

    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({
      success: false,
      productCode: request.productCode || 'A-HAP',
      status: 'Refused',
      serverTimeUtc: new Date().toISOString(),
      message
    }));
  });
}).listen(port, '127.0.0.1', () => console.log(`Licence server stand-in on http://127.0.0.1:${port}`));
