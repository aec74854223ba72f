// Stands in for the web client's globals that plug-in pages and scripts call: ApiClient, Dashboard,
// the stored sign-in (localStorage jellyfin_credentials, set from ?token=) and the plug-in page
// route #/configurationpage?name=NAME (fetched, mounted, its scripts run, pageshow/viewshow fired).
(function () {
    'use strict';
    var origin = window.location.origin;
    var token = new URLSearchParams(window.location.search).get('token');
    var credentials = JSON.parse(localStorage.getItem('jellyfin_credentials') || '{"Servers":[]}');
    var server = credentials.Servers[0] || {};
    if (token) {
        // Signed in before any other script runs, as the web client is once its login is done.
        var request = new XMLHttpRequest();
        request.open('GET', origin + '/Users/Me', false);
        request.setRequestHeader('X-Emby-Token', token);
        request.send();
        server = { AccessToken: token, UserId: JSON.parse(request.responseText).Id, ManualAddress: origin };
        localStorage.setItem('jellyfin_credentials', JSON.stringify({ Servers: [server] }));
    }

    function headers(extra) {
        var h = Object.assign({}, extra);
        if (server.AccessToken) {
            h.Authorization = 'MediaBrowser Client="Jellyfin Web", Device="Host", DeviceId="host", Version="10.11.11", Token="' + server.AccessToken + '"';
        }
        return h;
    }

    window.ApiClient = {
        serverAddress: function () { return origin; },
        accessToken: function () { return server.AccessToken; },
        getCurrentUserId: function () { return server.UserId; },
        getUrl: function (name, params) {
            var url = origin + '/' + String(name).replace(/^\//, '');
            var query = params ? new URLSearchParams(params).toString() : '';
            return query ? url + (url.indexOf('?') < 0 ? '?' : '&') + query : url;
        },
        fetch: function (request) {
            return fetch(request.url, {
                method: request.type || 'GET',
                headers: headers(request.contentType ? { 'Content-Type': request.contentType } : {}),
                body: request.data
            }).then(function (response) {
                if (response.status >= 400) {
                    return Promise.reject(response);
                }
                return request.dataType === 'json' ? response.json() : response;
            });
        },
        ajax: function (request) { return this.fetch(request); },
        getJSON: function (url) { return this.fetch({ type: 'GET', url: url, dataType: 'json' }); }
    };

    window.Dashboard = {
        showLoadingMsg: function () { document.body.classList.add('loading'); },
        hideLoadingMsg: function () { document.body.classList.remove('loading'); },
        alert: function (options) { window.alert(typeof options === 'string' ? options : options.message); },
        navigate: function (url) { window.location.hash = '#/' + String(url).replace(/^#?\/?/, ''); }
    };

    function mountPage() {
        var match = /^#\/configurationpage\?name=([^&]+)/i.exec(window.location.hash);
        if (!match) {
            return;
        }
        fetch(ApiClient.getUrl('web/ConfigurationPage', { name: decodeURIComponent(match[1]) }))
            .then(function (response) { return response.text(); })
            .then(function (html) {
                var container = document.querySelector('.mainAnimatedPages');
                container.innerHTML = html;
                container.querySelectorAll('script').forEach(function (old) {
                    var script = document.createElement('script');
                    Array.from(old.attributes).forEach(function (a) { script.setAttribute(a.name, a.value); });
                    script.textContent = old.textContent;
                    old.replaceWith(script);
                });
                var page = container.querySelector('[data-role="page"]') || container.firstElementChild;
                ['pageshow', 'viewshow'].forEach(function (name) {
                    page.dispatchEvent(new CustomEvent(name, { bubbles: true, detail: { params: { name: match[1] } } }));
                });
            });
    }

    window.addEventListener('hashchange', mountPage);
    mountPage();
})();
