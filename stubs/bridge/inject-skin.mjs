// Stand-in for the real skin injector (inject-skin.mjs), written for running the program on this machine.
// Asks the player's debug port for its page targets and prints one JSON line:
//   {"glassApplied": <pages>, "videoSize": "<size of the first video in wallpapers/>"}
// With --remove it prints {"skinCount": <pages>}. When the port doesn't answer: stderr and exit 1.
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const here = path.dirname(fileURLToPath(import.meta.url));

function videoSize() {
  const dir = path.join(here, 'wallpapers');
  let files = [];
  try { files = fs.readdirSync(dir).filter((f) => /\.(mp4|webm|mkv|mov)$/i.test(f)).sort(); } catch (e) { }
  if (files.length === 0) return '';
  const n = fs.statSync(path.join(dir, files[0])).size;
  return n >= 1048576 ? (n / 1048576).toFixed(1) + 'MB' : Math.max(1, Math.floor(n / 1024)) + 'KB';
}

let targets;
try {
  const res = await fetch('http://127.0.0.1:9222/json/list');
  targets = await res.json();
} catch (e) {
  console.error('网易云调试端口 9222 不通：' + e.message);
  process.exit(1);
}
const pages = targets.filter((t) => t.type === 'page').length;
if (process.argv.includes('--remove')) console.log(JSON.stringify({ skinCount: pages }));
else console.log(JSON.stringify({ glassApplied: pages, videoSize: videoSize() }));
