// Stand-in for the installer: copies ForgeLauncher.exe, node.exe and app/ into --dir and writes installed.json.
import fs from "node:fs";
import path from "node:path";

const arg = (name) => process.argv.find((a) => a.startsWith(`--${name}=`))?.slice(name.length + 3);
const dir = arg("dir"), data = arg("data");
if (!dir) {
  console.log("  Say where to install with --dir=FOLDER.");
  process.exit(2);
}
fs.mkdirSync(dir, { recursive: true });
for (const name of ["ForgeLauncher.exe", "node.exe", "app"])
  fs.cpSync(path.join(import.meta.dirname, name), path.join(dir, name), { recursive: true });
fs.writeFileSync(path.join(dir, "installed.json"), JSON.stringify(data === undefined ? {} : { data }));
console.log("  Installed in " + dir);
