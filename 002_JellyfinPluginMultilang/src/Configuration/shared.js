/* Multilang: helpers shared by the plug-in pages (token, API calls, downloads, escaping). */
(() => {
    'use strict';

    // In the web client the ApiClient knows the token; a standalone page reads the signed-in user's
    // credentials that the web client keeps in localStorage.
    const token = () => {
        if (window.ApiClient) return ApiClient.accessToken();
        const servers = (JSON.parse(localStorage.getItem('jellyfin_credentials') || '{}').Servers || [])
            .filter(s => s.AccessToken);
        return (servers.find(s => s.ManualAddress === location.origin) || servers[0] || {}).AccessToken || '';
    };

    const url = path => {
        if (window.ApiClient) return ApiClient.getUrl('Multilang/' + path);
        const p = location.pathname;
        return p.slice(0, p.lastIndexOf('/Multilang/') + 1) + 'Multilang/' + path;
    };

    // Calls a Multilang route; a failed call rejects with the error the controller returned.
    const send = async (method, path, body) => {
        const init = { method, headers: { 'X-Emby-Token': token() } };
        if (body instanceof FormData) {
            init.body = body;
        } else if (body !== undefined) {
            init.body = JSON.stringify(body);
            init.headers['Content-Type'] = 'application/json';
        }
        const r = await fetch(url(path), init);
        if (r.ok) return r;
        const text = await r.text();
        let data;
        try { data = JSON.parse(text); } catch (e) { data = { error: text }; }
        throw new Error((data && (data.error || data.title)) || 'HTTP ' + r.status);
    };

    const api = async (method, path, body) => (await send(method, path, body)).json();

    const download = async path => {
        const r = await send('GET', path);
        const name = /filename="?([^";]+)/.exec(r.headers.get('Content-Disposition') || '');
        const a = document.createElement('a');
        a.href = URL.createObjectURL(await r.blob());
        a.download = name ? name[1] : 'multilang.zip';
        document.body.appendChild(a);
        a.click();
        a.remove();
    };

    const esc = value => String(value ?? '').replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');

    // Writes a message into the page's status line; errors also go to the web client's alert.
    const say = (page, text, isError) => {
        const el = page.querySelector('.mlStatus');
        el.textContent = text;
        el.className = 'mlStatus' + (isError ? ' mlError' : '');
        if (isError && window.Dashboard) Dashboard.alert(text);
    };

    // An array of flat objects as a table, one column per key of the first row.
    const table = rows => {
        if (!rows || !rows.length) return '<p>None.</p>';
        const keys = Object.keys(rows[0]);
        const cell = v => esc(v !== null && typeof v === 'object' ? JSON.stringify(v) : v);
        return '<table class="mlTable"><tr>' + keys.map(k => '<th>' + esc(k) + '</th>').join('') + '</tr>' +
            rows.map(row => '<tr>' + keys.map(k => '<td>' + cell(row[k]) + '</td>').join('') + '</tr>').join('') +
            '</table>';
    };

    const list = text => String(text || '').split(',').map(s => s.trim()).filter(Boolean);

    window.MultilangShared = { api, download, esc, say, table, list };
})();
