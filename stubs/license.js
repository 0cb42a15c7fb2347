// Stand-in for the licence module (lib\license.js), which is not in this repository.
// Called as: node lib\license.js <status|request|activate> [code] --out "<file>"
// Writes UTF-8 key=value lines to <file>. The vendor's key is not here, so every code is refused.
'use strict';
const fs = require('fs');
const os = require('os');
const crypto = require('crypto');

// The launcher puts the command first and --out "<file>" last.
const args = process.argv.slice(2);
const command = args[0];
const outFile = args[args.indexOf('--out') + 1];

// 本机申请码：主机名、CPU 型号和网卡 MAC 的摘要，同一台电脑每次都一样
function requestCode() {
  const macs = [];
  const nets = os.networkInterfaces();
  for (const name of Object.keys(nets)) {
    for (const n of nets[name]) {
      if (!n.internal && n.mac && n.mac !== '00:00:00:00:00:00' && macs.indexOf(n.mac) < 0) macs.push(n.mac);
    }
  }
  macs.sort();
  const cpu = (os.cpus()[0] || {}).model || '';
  const hex = crypto.createHash('sha256').update([os.hostname(), cpu].concat(macs).join('|')).digest('hex');
  return hex.slice(0, 16).toUpperCase().match(/.{4}/g).join('-');
}

let result;
if (command === 'status') {
  result = { status: 'inactive', message: '尚未激活' };
} else if (command === 'request') {
  result = { status: 'inactive', requestDisplay: requestCode() };
} else if (command === 'activate') {
  result = { status: 'invalid', message: '激活码无效，请核对后重试，或联系 rennedor 重新获取。' };
} else {
  result = { status: 'error', message: '未知命令：' + command };
}

const text = Object.keys(result).map((k) => k + '=' + result[k]).join('\n') + '\n';
fs.writeFileSync(outFile, text, 'utf8');
