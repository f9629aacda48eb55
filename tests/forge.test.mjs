import { after, test } from "node:test";
import assert from "node:assert/strict";
import { spawnSync } from "node:child_process";
import fs from "node:fs";
import os from "node:os";
import path from "node:path";

const setup = path.join(import.meta.dirname, "../ForgeSetup/bin/Debug/net48/ForgeSetup.exe");

// A folder of the test's own, with TMPDIR and HOME inside it.
function sandbox() {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), "forge "));
  const env = { ...process.env, TMPDIR: path.join(dir, "tmp"), HOME: path.join(dir, "home") };
  fs.mkdirSync(env.TMPDIR);
  fs.mkdirSync(env.HOME);
  after(() => fs.rmSync(dir, { recursive: true, force: true }));
  return { dir, env };
}

// Waits until the program and all it started have closed its output.
const mono = (box, exe, args, input) => spawnSync("mono", [exe, ...args], { env: box.env, input, encoding: "utf8" });

function install(box, data) {
  const dir = path.join(box.dir, "my forge");
  const r = mono(box, setup, ["--no-pause", `--dir=${dir}`, `--data=${data}`, "--lang=en"]);
  assert.equal(r.status, 0, r.stdout + r.stderr);
  return dir;
}

test("A: setup installs into --dir, marks the Light edition and leaves no temporary folder", () => {
  const box = sandbox();
  const data = path.join(box.dir, "my models");
  const dir = install(box, data);
  for (const f of ["ForgeLauncher.exe", "node.exe", "app/server.js"]) assert.ok(fs.existsSync(path.join(dir, f)), f);
  assert.deepEqual(JSON.parse(fs.readFileSync(path.join(dir, "installed.json"))), { data, edition: "light" });
  assert.deepEqual(fs.readdirSync(box.env.TMPDIR), []);
});

test("A: a failing installer's code is returned, and the window waits for Enter", () => {
  const box = sandbox();
  const r = mono(box, setup, [], "\n");
  assert.equal(r.status, 2);
  assert.match(r.stdout, /was not installed[^]*Press Enter/);
  assert.deepEqual(fs.readdirSync(box.env.TMPDIR), []);
});

test("B: --print shows both command lines, data folder from installed.json or the default", () => {
  const box = sandbox();
  const dir = install(box, path.join(box.dir, "models\\light"));
  const launcher = path.join(dir, "ForgeLauncher.exe");
  const lines = (data, log) => [
    `"${dir}/node.exe" "${dir}/app/server.js" --data="${data}" --log="${log}" --quit-when-idle=3`,
    `"${dir}/node.exe" "${dir}/app/open-window.mjs"`, ""].join("\n");
  let r = mono(box, launcher, ["--print"]);
  assert.equal(r.status, 0, r.stderr);
  assert.equal(r.stdout, lines(`${box.dir}/models\\light`, `${box.dir}/server.log`));
  fs.rmSync(path.join(dir, "installed.json"));
  const share = path.join(box.env.HOME, ".local/share");
  r = mono(box, launcher, ["--print"]);
  assert.equal(r.stdout, lines(`${share}/FORGE\\data`, `${share}/server.log`));
});

test("B: a root data folder, a missing node.exe and a missing app/ each stop with exit 1", () => {
  const box = sandbox();
  const dir = install(box, "/");
  const cases = [
    [() => {}, /not a folder Windows can use:\n\/\n/],
    [() => fs.rmSync(path.join(dir, "node.exe")), /node.exe is missing from/],
    [() => fs.rmSync(path.join(dir, "app"), { recursive: true }), /It looks for its "app" folder beside this file/],
  ];
  for (const [breakIt, message] of cases) {
    breakIt();
    const r = mono(box, path.join(dir, "ForgeLauncher.exe"), ["--print"]);
    assert.equal(r.status, 1);
    assert.match(r.stdout, message);
  }
});

test("C: the launcher makes the data folder, even one ending in a backslash, and starts the server and the window script", () => {
  const box = sandbox();
  const data = path.join(box.dir, "new models\\");
  const dir = install(box, data);
  const r = mono(box, path.join(dir, "ForgeLauncher.exe"), []);
  assert.equal(r.status, 0, r.stderr);
  assert.ok(fs.statSync(data).isDirectory());
  assert.equal(fs.readFileSync(path.join(box.dir, "server.log"), "utf8"), `data ${data}: []\n`);
  assert.match(r.stdout, /window would open/);
});
