// Stand-in for the program's Node.js backend, which this project does not hold.
// Only what the C# code calls: the studio's page on GET /, and the licence key
// that LicenseManager reports through /api/license/activate and /deactivate.
const http = require('http');

let licenseKey = null;

function send(res, status, type, body)
{
    res.writeHead(status, { 'Content-Type': type });
    res.end(body);
}

const server = http.createServer((req, res) =>
{
    if (req.method === 'GET' && req.url === '/')
    {
        const state = licenseKey ? 'PRO key received: ' + licenseKey : 'Trial Mode (no key received)';
        return send(res, 200, 'text/html; charset=utf-8',
            '<!DOCTYPE html><title>Free Ad Marketer Studio</title><h1>Free Ad Marketer Studio</h1><p id="license">' +
            state.replace(/[&<>"]/g, c => '&#' + c.charCodeAt(0) + ';') + '</p>');
    }
    if (req.method === 'POST' && req.url === '/api/license/activate')
    {
        let body = '';
        req.on('data', chunk => body += chunk);
        req.on('end', () =>
        {
            try
            {
                licenseKey = JSON.parse(body).key || null;
                send(res, 200, 'application/json', JSON.stringify({ ok: true }));
            }
            catch (e)
            {
                send(res, 400, 'text/plain', 'Bad JSON');
            }
        });
        return;
    }
    if (req.method === 'POST' && req.url === '/api/license/deactivate')
    {
        licenseKey = null;
        return send(res, 200, 'application/json', JSON.stringify({ ok: true }));
    }
    send(res, 404, 'text/plain', 'Not found');
});

server.listen(4789, '127.0.0.1');
