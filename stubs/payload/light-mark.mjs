// Stand-in for the step that marks the install in --dir as the Light edition.
import fs from "node:fs";
import path from "node:path";

const file = path.join(process.argv.find((a) => a.startsWith("--dir=")).slice(6), "installed.json");
fs.writeFileSync(file, JSON.stringify({ ...JSON.parse(fs.readFileSync(file, "utf8")), edition: "light" }));
console.log("  Marked as the Light edition.");
