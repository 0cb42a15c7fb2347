// Stand-in for the local map service (tools\launch.js), which is not in this repository.
// node tools\launch.js [--port N]  serves a plain page on 127.0.0.1:N until stopped; exits 1 when it can't listen.
// node tools\launch.js --doctor    prints a short health check and exits 0.
'use strict';
const http = require('http');
const net = require('net');
const fs = require('fs');
const path = require('path');

const DEFAULT_PORT = 8787;
const home = path.resolve(__dirname, '..'); // 安装目录
const args = process.argv.slice(2);
const p = args.indexOf('--port');
const port = p >= 0 ? Number(args[p + 1]) : DEFAULT_PORT;

function doctor() {
  console.log('  体检结果');
  console.log('  Node 版本 : ' + process.version + ' (' + process.arch + ')');
  for (const f of ['lib/license.js', 'tools/launch.js']) {
    console.log('  ' + f + ' : ' + (fs.existsSync(path.join(home, f)) ? '正常' : '缺失'));
  }
  const probe = net.createServer();
  probe.once('error', (e) => console.log('  端口 ' + DEFAULT_PORT + ' : 被占用（' + e.code + '）'));
  probe.listen(DEFAULT_PORT, '127.0.0.1', () => {
    console.log('  端口 ' + DEFAULT_PORT + ' : 空闲');
    probe.close();
  });
}

function serve() {
  const server = http.createServer((req, res) => {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!doctype html><meta charset="utf-8"><title>本地地图服务</title><h1>本地地图服务已运行</h1>\n');
  });
  server.once('error', (e) => {
    console.log('  [错误] 无法在端口 ' + port + ' 上启动服务：' + e.code + '（' + e.message + '）');
    process.exit(1);
  });
  server.listen(port, '127.0.0.1', () => {
    console.log('  本地地图服务已启动：http://127.0.0.1:' + port + '/  （关闭本窗口即停止）');
  });
}

if (args.indexOf('--doctor') >= 0) doctor();
else serve();
