// The local service that HanmiQuoteMaintenanceTool.exe starts: /api/health and the tool's page, on 127.0.0.1.
import { createServer } from 'node:http';
import { existsSync, readFileSync } from 'node:fs';
import { fileURLToPath } from 'node:url';

const here = (name) => fileURLToPath(new URL(name, import.meta.url));
const portArg = process.argv.find((arg) => arg.startsWith('--port='));
const port = Number(portArg ? portArg.slice('--port='.length) : process.env.PORT);

// The same rule as the launcher's ReadBuildId: the first quoted buildId value, else "dev".
const buildInfo = here('build-info.json');
const match = existsSync(buildInfo) && /"buildId"\s*:\s*"([^"]+)"/.exec(readFileSync(buildInfo, 'utf8'));
const health = JSON.stringify({
  service: 'hanmi-quote-maintenance-tool',
  buildId: match ? match[1] : 'dev',
  processId: process.pid,
});

createServer((req, res) => {
  const path = req.method === 'GET' ? req.url.split('?')[0] : '';
  if (path === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(health);
  } else if (path === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(readFileSync(here('public/index.html')));
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(port, '127.0.0.1');
