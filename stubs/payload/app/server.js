// Stand-in for the app's server: appends the --data folder and its files to --log, then ends.
const fs = require("fs");

const arg = (name) => process.argv.find((a) => a.startsWith(`--${name}=`))?.slice(name.length + 3);
const data = arg("data");
fs.appendFileSync(arg("log"), `data ${data}: [${fs.readdirSync(data).join(", ")}]\n`);
