// Stand-in for the real data bridge (server.js), written for running the program on this machine.
// Listens on 127.0.0.1:3210: GET /health answers 200, GET /switch lists the videos in wallpapers/.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');

const VIDEO = /\.(mp4|webm|mkv|mov)$/i;
const dir = path.join(__dirname, 'wallpapers');

http.createServer((req, res) => {
  const url = req.url.split('?')[0];
  if (url === '/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end('{"ok":true}');
  }
  if (url === '/switch') {
    let files = [];
    try { files = fs.readdirSync(dir).filter((f) => VIDEO.test(f)); } catch (e) { }
    const esc = (s) => s.replace(/[&<>"]/g, (c) => '&#' + c.charCodeAt(0) + ';');
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    return res.end('<!doctype html><meta charset="utf-8"><title>换壁纸</title><h1>换壁纸</h1><ul>' +
      files.map((f) => '<li>' + esc(f) + '</li>').join('') + '</ul>');
  }
  res.writeHead(404);
  res.end();
}).listen(3210, '127.0.0.1', () => console.log('bridge listening on 127.0.0.1:3210'));
