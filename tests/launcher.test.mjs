// Drives the built launcher with mono from a temporary copy of the build output, as a user would.
// Runs under xvfb-run (README): the launcher's message boxes need a display, and xdotool answers them.
import { test, afterEach } from 'node:test';
import assert from 'node:assert/strict';
import { spawn, execFile } from 'node:child_process';
import { cpSync, existsSync, mkdtempSync, readFileSync, writeFileSync, appendFileSync } from 'node:fs';
import { tmpdir } from 'node:os';
import { join } from 'node:path';
import { fileURLToPath } from 'node:url';
import { once } from 'node:events';

const root = fileURLToPath(new URL('..', import.meta.url));
const started = [];

// Stops what each test started: the services found on the range, and the running copies it made.
afterEach(async () => {
  started.push(...(await servicesInRange()).map((s) => s.processId).filter(Boolean));
  for (const pid of started.splice(0)) {
    try { process.kill(pid); } catch {}
  }
});

// A copy of the build output with its own buildId, and a recording xdg-open beside it.
function makeCopy(buildId) {
  const home = mkdtempSync(join(tmpdir(), 'hanmi-'));
  const app = join(home, 'app');
  cpSync(join(root, 'bin', 'Debug', 'net48'), app, { recursive: true });
  writeFileSync(join(app, 'build-info.json'), JSON.stringify({ buildId }));
  const log = join(home, 'opened');
  writeFileSync(join(home, 'xdg-open'), `#!/bin/sh\necho "$1" >> '${log}'\n`, { mode: 0o755 });
  return { home, app, opened: () => (existsSync(log) ? readFileSync(log, 'utf8').split('\n').filter(Boolean) : []) };
}

const run = (file, args) => new Promise((resolve, reject) =>
  execFile(file, args, { timeout: 20000 }, (err, stdout) => (err ? reject(err) : resolve(stdout))));

// Starts the launcher; where a message box is awaited, presses `key` in it (Return is OK, Escape Cancel).
async function launch(copy, key) {
  const env = { ...process.env, PATH: `${copy.home}:${join(root, 'stubs')}:${process.env.PATH}` };
  const mono = spawn('mono', [join(copy.app, 'HanmiQuoteMaintenanceTool.exe')], { env, stdio: 'ignore' });
  const exited = once(mono, 'exit');
  // A box that nobody expects keeps the launcher waiting: it is ended, and the test fails.
  const timer = setTimeout(() => mono.kill(), 30000);
  try {
    if (key) {
      await run('xdotool', ['search', '--sync', '--onlyvisible', '--name', '^OK$']);
      await run('xdotool', ['key', key]);
    }
    const [code] = await exited;
    assert.equal(code, 0);
  } finally {
    clearTimeout(timer);
    mono.kill();
  }
}

async function health(port) {
  try {
    const res = await fetch(`http://127.0.0.1:${port}/api/health`);
    return res.status === 200 ? await res.json() : null;
  } catch {
    return null;
  }
}

async function servicesInRange() {
  const found = [];
  for (let port = 5328; port <= 5358; port++) {
    const body = await health(port);
    if (body) found.push({ port, ...body });
  }
  return found;
}

// A running copy on port 5340: a package's own server.mjs, or inline node that answers like an older build.
async function startOldCopy(args) {
  const old = spawn(process.execPath, args, { stdio: 'ignore' });
  started.push(old.pid);
  for (let i = 0; i < 50 && !(await health(5340)); i++) await new Promise((r) => setTimeout(r, 100));
  return old;
}

const alive = (pid) => { try { process.kill(pid, 0); return true; } catch { return false; } };

// Answers OK to the running-copy box: the old copy is gone, and this build answers on its port.
async function assertReplacedOnOk(old) {
  const copy = makeCopy('new-build');
  await launch(copy, 'Return');
  assert.notEqual(old.exitCode ?? old.signalCode, null);
  const services = await servicesInRange();
  assert.deepEqual(services.map((s) => [s.port, s.buildId]), [[5340, 'new-build']]);
  assert.deepEqual(copy.opened(), ['http://127.0.0.1:5340/']);
}

test('starting the tool runs its service on a free port and opens it in the browser', async () => {
  const copy = makeCopy('start-test');
  await launch(copy);
  const services = await servicesInRange();
  assert.equal(services.length, 1);
  const [service] = services;
  assert.equal(service.service, 'hanmi-quote-maintenance-tool');
  assert.equal(service.buildId, 'start-test');
  assert.ok(alive(service.processId));
  const page = await (await fetch(`http://127.0.0.1:${service.port}/`)).text();
  assert.match(page, /<title>报价信息聚合本地版<\/title>/);
  assert.deepEqual(copy.opened(), [`http://127.0.0.1:${service.port}/`]);
});

test('a service that writes to its output keeps running after the launcher exits', async () => {
  const copy = makeCopy('logging');
  appendFileSync(join(copy.app, 'server.mjs'), "setInterval(() => console.log('up'), 100);\n");
  await launch(copy);
  await new Promise((r) => setTimeout(r, 500));
  assert.deepEqual((await servicesInRange()).map((s) => s.buildId), ['logging']);
});

test('a package that is not this tool is refused with an error box', async () => {
  const copy = makeCopy('refused');
  appendFileSync(join(copy.app, 'public', 'index.html'), '<p>跨境美妆待定价表</p>\n');
  await launch(copy, 'Return');
  assert.deepEqual(await servicesInRange(), []);
  assert.deepEqual(copy.opened(), []);
});

test('OK replaces a running copy with this build on its port', async () => {
  const old = await startOldCopy([join(makeCopy('old-build').app, 'server.mjs'), '--port=5340']);
  await assertReplacedOnOk(old);
});

test('Cancel keeps the running copy and opens nothing', async () => {
  await startOldCopy([join(makeCopy('old-build').app, 'server.mjs'), '--port=5340']);
  const copy = makeCopy('new-build');
  await launch(copy, 'Escape');
  const services = await servicesInRange();
  assert.deepEqual(services.map((s) => [s.port, s.buildId]), [[5340, 'old-build']]);
  assert.deepEqual(copy.opened(), []);
});

test('an older copy with no processId in its health body is found through netstat and replaced', async () => {
  const old = await startOldCopy(['-e', `require('http').createServer((req, res) =>
    res.end('{"service":"hanmi-local-quote-tool"}')).listen(5340, '127.0.0.1')`]);
  await assertReplacedOnOk(old);
});
