// A stand-in for the licence server of «Пишу вслух»; it ALWAYS REFUSES. The real server cannot be had,
// so this one answers every trial, activation and refresh request (any POST) with 403 and
// {"error":"refused"}, which LicenseStore reads as the server's refusal. It issues no token.
// Start: node stubs/license-server.js [port]   (default 8787, listens on 127.0.0.1 only)
// Point the program at it: PISHU_LICENSE_SERVER=http://127.0.0.1:8787
const http = require('http');
const port = Number(process.argv[2]) || 8787;
http.createServer((request, response) => {
  request.resume();
  const refused = request.method === 'POST';
  response.writeHead(refused ? 403 : 404, { 'Content-Type': 'application/json' });
  response.end(JSON.stringify({ error: refused ? 'refused' : 'not_found' }));
}).listen(port, '127.0.0.1', () => console.log(`licence-server stand-in (always refuses) on http://127.0.0.1:${port}`));
