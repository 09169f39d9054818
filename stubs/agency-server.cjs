// Stand-in for the agency server: HTTP on PORT, HTTPS (self-signed) on HTTPS_PORT, on 127.0.0.1.
const http = require('http'), https = require('https'), fs = require('fs'), os = require('os'), { execFileSync } = require('child_process');
const version = process.env.VERSION || '0.8.23';
const cases = [{ client: '王芳', staff: '李娜' }, { client: '陈伟', staff: '李娜' }, { client: '周敏', staff: '张强' }];
const teamReport = () => Object.entries(cases.reduce((n, c) => (n[c.staff] = (n[c.staff] || 0) + 1, n), {})).map(([staff, count]) => ({ staff, count }));
const page = `<!doctype html><meta charset="utf-8"><title>机构</title><style>img{max-width:480px}</style>
<form id="login" onsubmit="login(); return false">用户 <input id="user"> 密码 <input id="password" type="password"> <label><input id="remember" type="checkbox">记住登录</label>
<button>登录</button> <button type="button" onclick="post('credentials:forget')">忘记</button> <span id="vault"></span></form>
<h3>案件分配</h3><table id="allocation" border=1></table><h3>团队报表</h3><table id="team" border=1></table>
<p><button onclick="post('pasteWeChat')">粘贴微信文字</button> <button onclick="post('pasteWeChatPhoto')">粘贴微信照片</button> <button onclick="post('captureWeChat')">截屏识别</button>
<p><button onclick="share('wechat')">微信转发</button> <button onclick="share('qq')">QQ转发</button> <button onclick="share('email')">邮件转发</button>
<a href="api/team-report.csv">下载报表</a> <button onclick="post('installClientUpdate:')">更新客户端</button> <a href="https://example.org/">外部链接</a>
<pre id="text"></pre><img id="photo">
<script>
const post = m => chrome.webview.postMessage(m), $ = id => document.getElementById(id);
const table = (id, rows) => $(id).innerHTML = rows.map(r => '<tr><td>' + Object.values(r).join('</td><td>') + '</td></tr>').join('');
function renderAllocation(rows) { table('allocation', rows); }
function renderTeamReport(rows) { table('team', rows); }
function login() { if ($('remember').checked) post('credentials:save:' + JSON.stringify({ user: $('user').value, password: $('password').value })); }
function share(channel) { post('queueShare:' + channel); location.href = 'api/team-report.csv'; }
window.receiveCredentials = answer => { $('vault').textContent = JSON.stringify(answer); if (answer && answer.user) { $('user').value = answer.user; $('password').value = answer.password; } };
window.handleWeChatText = text => $('text').textContent = text;
window.handleWeChatPhoto = png => $('photo').src = 'data:image/png;base64,' + png;
window.handleChatOCR = (text, png) => { handleWeChatText(text); handleWeChatPhoto(png); };
fetch('api/allocation').then(r => r.json()).then(renderAllocation); fetch('api/team-report').then(r => r.json()).then(renderTeamReport);
post('credentials:get');
</script>`;
function serve(req, res) {
  console.log(req.method, req.url, 'X-LBZ-Client-Version:', req.headers['x-lbz-client-version']);
  const route = req.url.split('?')[0], json = v => { res.setHeader('Content-Type', 'application/json'); res.end(JSON.stringify(v)); };
  if (route === '/api/status') return json({ version, mode: 'agency', edition: 'cloud' });
  if (route === '/api/allocation') return json(cases);
  if (route === '/api/team-report') return json(teamReport());
  if (route === '/api/team-report.csv') {
    res.writeHead(200, { 'Content-Type': 'text/csv; charset=utf-8', 'Content-Disposition': 'attachment; filename="team-report.csv"' });
    return res.end('\ufeffstaff,cases\n' + teamReport().map(t => t.staff + ',' + t.count).join('\n') + '\n');
  }
  if (route !== '/') { res.writeHead(404); return res.end(); }
  res.setHeader('Content-Type', 'text/html; charset=utf-8'); res.end(page);
}
const listening = port => () => console.log('listening on', port);
if (process.env.PORT) http.createServer(serve).listen(+process.env.PORT, '127.0.0.1', listening(process.env.PORT));
if (process.env.HTTPS_PORT) {
  const dir = fs.mkdtempSync(os.tmpdir() + '/agency-'), key = dir + '/key.pem', cert = dir + '/cert.pem';
  execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '1', '-subj', '/CN=127.0.0.1', '-keyout', key, '-out', cert], { stdio: 'ignore' });
  https.createServer({ key: fs.readFileSync(key), cert: fs.readFileSync(cert) }, serve).listen(+process.env.HTTPS_PORT, '127.0.0.1', listening(process.env.HTTPS_PORT));
}
