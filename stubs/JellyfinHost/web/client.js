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
        server = { AccessToken: token, ManualAddress: origin };
        localStorage.setItem('jellyfin_credentials', JSON.stringify({ Servers: [server] }));
    }

    function headers(extra) {
        var h = Object.assign({}, extra);
        if (server.AccessToken) {
            h.Authorization = 'MediaBrowser Token="' + server.AccessToken + '"';
        }
        return h;
    }

    window.ApiClient = {
        serverAddress: function () { return origin; },
        accessToken: function () { return server.AccessToken; },
        getUrl: function (name, params) {
            var url = origin + '/' + String(name).replace(/^\//, '');
            var query = params ? new URLSearchParams(params).toString() : '';
            return query ? url + (url.indexOf('?') < 0 ? '?' : '&') + query : url;
        },
        ajax: function (request) {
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
        getJSON: function (url) { return this.ajax({ type: 'GET', url: url, dataType: 'json' }); },
        getImageUrl: function (itemId, options) {
            return this.getUrl('Items/' + itemId + '/Images/' + options.type, { tag: options.tag });
        }
    };

    window.Dashboard = {
        showLoadingMsg: function () { },
        hideLoadingMsg: function () { },
        alert: function (options) { window.alert(typeof options === 'string' ? options : options.message); }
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
                var page = container.querySelector('[data-role="page"]');
                ['pageshow', 'viewshow'].forEach(function (name) {
                    page.dispatchEvent(new CustomEvent(name, { bubbles: true }));
                });
            });
    }

    window.addEventListener('hashchange', mountPage);
    mountPage();
})();
