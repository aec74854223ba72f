/* Multilang web client script: sends the client's item requests through Multilang/ItemsProxy and
   shows the artwork of the "ml:<encoded URL>" image tags the proxy answers with. */
(() => {
    'use strict';
    const GUID = '[0-9a-f]{8}-?[0-9a-f]{4}-?[0-9a-f]{4}-?[0-9a-f]{4}-?[0-9a-f]{12}';
    // The routes Services/ItemsProxyRequest accepts, after the server's base path.
    const ROUTES = new RegExp('^/(users/' + GUID + '/)?(items(/(latest|resume|nextup|' + GUID + '))?|genres(/' + GUID + ')?|' +
        'shows/nextup|shows/' + GUID + '/(seasons|episodes))$', 'i');

    const server = () => new URL(window.ApiClient.serverAddress(), location.href);

    // The proxy URL for a GET of an item route on this server, or null for any other request.
    const proxied = (url, method) => {
        if (!window.ApiClient || !ApiClient.accessToken() || (method || 'GET').toUpperCase() !== 'GET') return null;
        const target = new URL(url, location.href);
        const base = server();
        const basePath = base.pathname.replace(/\/$/, '');
        if (target.origin !== base.origin || !target.pathname.startsWith(basePath + '/') ||
            !ROUTES.test(target.pathname.slice(basePath.length))) return null;
        const locale = document.documentElement.lang || navigator.language;
        return ApiClient.getUrl('Multilang/ItemsProxy', { url: target.pathname + target.search, mlLocale: locale });
    };

    const originalFetch = window.fetch;
    window.fetch = function (input, init) {
        const request = input instanceof Request ? input : null;
        const proxyUrl = proxied(request ? request.url : String(input), (init && init.method) || (request && request.method));
        if (!proxyUrl) return originalFetch.apply(this, arguments);
        const headers = new Headers((init && init.headers) || (request && request.headers) || {});
        headers.set('X-Emby-Token', ApiClient.accessToken());
        return originalFetch.call(this, proxyUrl, Object.assign({}, init, { method: 'GET', headers }));
    };

    // An "ml:" tag holds the artwork URL itself; Multilang's own assets need the user's token.
    const imageUrl = tag => {
        const url = decodeURIComponent(tag.slice(3));
        if (!url.startsWith('/Multilang/Assets/')) return url;
        return server().href.replace(/\/$/, '') + url + (url.includes('?') ? '&' : '?') +
            'api_key=' + encodeURIComponent(ApiClient.accessToken());
    };

    // The web client builds image URLs with these ApiClient methods; the client may replace its
    // ApiClient, so wrap whichever one is current.
    const wrap = () => {
        const client = window.ApiClient;
        if (!client || client.multilangWrapped) return;
        client.multilangWrapped = true;
        ['getImageUrl', 'getScaledImageUrl'].forEach(name => {
            const original = client[name];
            if (typeof original !== 'function') return;
            client[name] = function (itemId, options) {
                const tag = options && options.tag;
                return typeof tag === 'string' && tag.startsWith('ml:') ? imageUrl(tag) : original.apply(this, arguments);
            };
        });
    };
    wrap();
    setInterval(wrap, 1000);
})();
