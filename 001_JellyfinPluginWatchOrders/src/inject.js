/* Watch Orders web integration: keeps the configured order in native Watch Orders folders and shows their progress. */
(function () {
    'use strict';
    var current = null;
    var order = null;
    var queued = false;

    function token() {
        if (window.ApiClient && typeof ApiClient.accessToken === 'function' && ApiClient.accessToken()) {
            return ApiClient.accessToken();
        }
        try {
            return JSON.parse(localStorage.getItem('jellyfin_credentials')).Servers[0].AccessToken;
        } catch (e) {
            return null;
        }
    }

    function api(path, body) {
        return fetch(new URL('../WatchOrders/' + path, location.href), {
            method: body ? 'POST' : 'GET',
            headers: { 'X-Emby-Token': token(), 'Content-Type': 'application/json' },
            body: body ? JSON.stringify(body) : undefined
        }).then(function (response) {
            if (!response.ok) {
                throw new Error('Watch Orders request failed: ' + response.status);
            }
            return response.status === 204 ? null : response.json();
        });
    }

    function normalize(id) {
        return (id || '').replace(/-/g, '').toLowerCase();
    }

    function shownFolder() {
        var query = new URLSearchParams(location.hash.split('?')[1] || '');
        return normalize(query.get('parentId') || query.get('id'));
    }

    function reorder() {
        var groups = new Map();
        document.querySelectorAll('[data-id]').forEach(function (element) {
            var index = order.indexOf(normalize(element.getAttribute('data-id')));
            if (index >= 0) {
                element.watchOrderIndex = index;
                (groups.get(element.parentNode) || groups.set(element.parentNode, []).get(element.parentNode)).push(element);
            }
        });
        groups.forEach(function (cards, parent) {
            var sorted = cards.slice().sort(function (a, b) { return a.watchOrderIndex - b.watchOrderIndex; });
            if (sorted.some(function (card, i) { return card !== cards[i]; })) {
                var anchor = cards[cards.length - 1].nextSibling;
                sorted.forEach(function (card) { parent.insertBefore(card, anchor); });
            }
        });
    }

    function removePanel() {
        document.querySelectorAll('.watchOrdersProgress').forEach(function (panel) { panel.remove(); });
    }

    function line(parent, text, parentId, itemId, canReset) {
        var row = document.createElement('div');
        row.textContent = text + ' ';
        if (canReset) {
            ['Reset', 'Clear'].forEach(function (action) {
                var button = document.createElement('button');
                button.type = 'button';
                button.textContent = action === 'Reset' ? 'Reset progress' : 'Clear reset';
                button.addEventListener('click', function () {
                    api('Native/Progress/' + action, { ParentId: parentId, ItemId: itemId }).then(function () { load(parentId); }, console.warn);
                });
                row.appendChild(button);
            });
        }
        parent.appendChild(row);
    }

    function showProgress(parentId, view) {
        removePanel();
        if (!view.canReset) {
            return;
        }
        var panel = document.createElement('div');
        panel.className = 'watchOrdersProgress';
        var watched = 0;
        var total = 0;
        view.items.forEach(function (item) { watched += item.watchedCount; total += item.totalCount; });
        line(panel, view.name + ': ' + watched + ' / ' + total + ' watched' + (view.lastResetUtc ? ', reset ' + new Date(view.lastResetUtc).toLocaleString() : ''), parentId, null, true);
        view.items.forEach(function (item) {
            line(panel, item.name + ': ' + item.watchedCount + ' / ' + item.totalCount, parentId, item.itemId, item.canReset);
        });
        var page = document.querySelector('.page:not(.hide)') || document.body;
        page.insertBefore(panel, page.firstChild);
    }

    function load(parentId) {
        api('Native/FolderIds').then(function (ids) {
            if (parentId !== current || ids.indexOf(parentId) < 0) {
                return null;
            }
            return Promise.all([api('Native/ChildOrder?parentId=' + parentId), api('Native/Progress?parentId=' + parentId)]).then(function (results) {
                if (parentId === current) {
                    order = results[0];
                    reorder();
                    showProgress(parentId, results[1]);
                }
            });
        }).catch(console.warn);
    }

    function update() {
        queued = false;
        var id = shownFolder();
        if (id !== current) {
            current = id;
            order = null;
            removePanel();
            if (id) {
                load(id);
            }
        } else if (order) {
            reorder();
        }
    }

    function queue() {
        if (!queued) {
            queued = true;
            setTimeout(update, 50);
        }
    }

    window.addEventListener('hashchange', queue);
    new MutationObserver(queue).observe(document.documentElement, { childList: true, subtree: true });
    queue();
})();
