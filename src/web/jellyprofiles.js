// JellyProfiles in the web client: one button with the unread-message and unseen-share count, and one
// panel for profiles, walls, follows, messages, shared items and blocks. It calls the plugin's API only
// through the web client's ApiClient, so the signed-in user's Authorization header goes with each call.
(function () {
    'use strict';
    if (window.JellyProfilesLoaded) return;
    window.JellyProfilesLoaded = true;

    var PAGE_SIZE = 10;
    var button, badge, panel, tabs, view, notice;

    // ── API ──────────────────────────────────────────────────────────────────

    function me() { return ApiClient.getCurrentUserId(); }

    // An answer with an error is thrown as an Error holding its text.
    function api(method, path, body) {
        var request = { type: method, url: ApiClient.getUrl('JellyProfiles/' + path), dataType: 'json' };
        if (body) {
            request.data        = JSON.stringify(body);
            request.contentType = 'application/json';
        }
        return ApiClient.ajax(request).catch(function (res) {
            var read = res && res.json ? res.json().catch(function () { return {}; }) : Promise.resolve({});
            return read.then(function (answer) {
                throw new Error(answer.error || ('Request failed' + (res && res.status ? ' (' + res.status + ')' : '')));
            });
        });
    }

    // ── Page helpers ─────────────────────────────────────────────────────────

    function el(tag, props, children) {
        var node = document.createElement(tag);
        Object.keys(props || {}).forEach(function (key) {
            if (key.indexOf('on') === 0) node.addEventListener(key.slice(2), props[key]);
            else if (key in node) node[key] = props[key];
            else node.setAttribute(key, props[key]);
        });
        (children || []).forEach(function (child) {
            if (child != null) node.appendChild(typeof child === 'string' ? document.createTextNode(child) : child);
        });
        return node;
    }

    function btn(text, onclick) { return el('button', { type: 'button', className: 'jp-btn', textContent: text, onclick: onclick }); }

    function when(seconds) { return new Date(seconds * 1000).toLocaleString(); }

    function say(text, isError) {
        notice.textContent = text || '';
        notice.className   = 'jp-notice' + (isError ? ' jp-error' : '');
    }

    function fail(err) { say(err && err.message ? err.message : String(err), true); }

    // Deletes on the server, then takes the row off the page.
    function drop(row, path) { api('DELETE', path).then(function () { row.remove(); }).catch(fail); }

    // Clears the panel and shows a titled view.
    function show(title, nodes) {
        say('');
        view.innerHTML = '';
        view.appendChild(el('h3', { textContent: title }));
        nodes.forEach(function (node) { if (node) view.appendChild(node); });
    }

    function detailsItemId() {
        var match = /^#\/details\?(.*)$/.exec(location.hash);
        return match ? new URLSearchParams(match[1]).get('id') : null;
    }

    // ── Count ────────────────────────────────────────────────────────────────

    function refreshCount() {
        return Promise.all([api('GET', 'messages/unread-count'), api('GET', 'shared/unseen-count')]).then(function (counts) {
            var total = counts[0].count + counts[1].count;
            badge.textContent = total;
            badge.hidden      = total === 0;
        }).catch(function () { /* tried again on the next tick */ });
    }

    // ── Walls ────────────────────────────────────────────────────────────────

    function renderPost(post, onDelete) {
        var body;
        if (post.type === 'shared_item') {
            var item = {};
            try { item = JSON.parse(post.content); } catch (e) { /* shown without a link */ }
            body = el('span', {}, ['shared ', el('a', { href: '#/details?id=' + encodeURIComponent(item.itemId || ''), textContent: item.itemName || item.itemId || 'an item' }),
                item.itemType ? ' (' + item.itemType + ')' : '']);
        } else {
            body = el('span', { textContent: post.content });
        }
        return el('li', { className: 'jp-row' }, [
            el('div', {}, [el('b', { textContent: post.username + ' ' }), body]),
            el('small', { textContent: when(post.createdAt) }),
            onDelete ? btn('Delete', onDelete) : null
        ]);
    }

    // A user's wall, a page at a time, with a way to the next page; own posts can be deleted.
    function wall(userId) {
        var list = el('ul', { className: 'jp-list' });
        var page = 0;
        var more = btn('Older posts', load);
        function load() {
            page++;
            api('GET', 'profile/' + userId + '/wall?page=' + page + '&pageSize=' + PAGE_SIZE).then(function (posts) {
                posts.forEach(function (post) {
                    var row = renderPost(post, userId === me() ? function () { drop(row, 'wall/' + post.id); } : null);
                    list.appendChild(row);
                });
                more.hidden = posts.length < PAGE_SIZE;
            }).catch(fail);
        }
        load();
        return el('div', {}, [el('h4', { textContent: 'Wall' }), list, more]);
    }

    // ── Views ────────────────────────────────────────────────────────────────

    function showMyProfile() {
        api('GET', 'profile/' + me()).then(function (p) {
            var bio       = el('textarea', { value: p.bio, rows: 3 });
            var isPublic  = el('input', { type: 'checkbox', checked: p.isPublic });
            var watchlist = el('input', { type: 'checkbox', checked: p.showWatchlist });
            var favorites = el('input', { type: 'checkbox', checked: p.showFavorites });
            var status    = el('input', { type: 'text', placeholder: 'What are you watching?' });
            show('My profile', [
                el('p', { textContent: p.followerCount + ' followers · ' + p.followingCount + ' following' + (p.statusText ? ' · ' + p.statusText : '') }),
                el('label', {}, ['Bio', bio]),
                el('label', {}, [isPublic, ' Public profile']),
                el('label', {}, [watchlist, ' Show watchlist']),
                el('label', {}, [favorites, ' Show favorites']),
                btn('Save profile', function () {
                    api('PUT', 'profile', { bio: bio.value, isPublic: isPublic.checked, showWatchlist: watchlist.checked, showFavorites: favorites.checked })
                        .then(function () { say('Profile saved.'); }).catch(fail);
                }),
                el('div', { className: 'jp-line' }, [status, btn('Post status', function () {
                    api('POST', 'wall/status', { content: status.value }).then(showMyProfile).catch(fail);
                })]),
                wall(me())
            ]);
        }).catch(fail);
    }

    function userList(title, users, onOpen, action) {
        return el('div', {}, [
            el('h4', { textContent: title }),
            users.length ? null : el('p', { textContent: 'Nobody yet.' }),
            el('ul', { className: 'jp-list' }, users.map(function (u) {
                return el('li', { className: 'jp-row' }, [
                    el('a', { href: '#', textContent: u.username, onclick: function (e) { e.preventDefault(); onOpen(u); } }),
                    action ? action(u) : null
                ]);
            }))
        ]);
    }

    function showUsers() {
        api('GET', 'users').then(function (users) {
            show('Users', [userList('Everyone', users, function (u) { showUser(u.userId); })]);
        }).catch(fail);
    }

    function showUser(userId) {
        Promise.all([api('GET', 'profile/' + userId).catch(function (err) { return { error: err.message }; }),
                     api('GET', 'follow/check/' + userId)]).then(function (answers) {
            var p = answers[0], following = answers[1].isFollowing;
            var open = function (u) { showUser(u.userId); };
            var actions = el('div', { className: 'jp-line' }, [
                btn(following ? 'Unfollow' : 'Follow', function () {
                    api(following ? 'DELETE' : 'POST', 'follow/' + userId).then(function () { showUser(userId); }).catch(fail);
                }),
                btn('Followers', function () {
                    api('GET', 'profile/' + userId + '/followers').then(function (list) { show('Followers', [userList('Followers', list, open)]); }).catch(fail);
                }),
                btn('Following', function () {
                    api('GET', 'profile/' + userId + '/following').then(function (list) { show('Following', [userList('Following', list, open)]); }).catch(fail);
                }),
                btn('Message', function () { showThread(userId, p.username || 'this user'); }),
                btn('Block', function () {
                    api('POST', 'block/' + userId).then(function () { showBlocks(); }).catch(fail);
                })
            ]);
            if (p.error) {
                show('Profile', [el('p', { className: 'jp-notice', textContent: p.error }), actions]);
                return;
            }
            show(p.username, [
                p.bio ? el('p', { textContent: p.bio }) : null,
                p.statusText ? el('p', {}, [el('i', { textContent: p.statusText })]) : null,
                el('p', { textContent: p.followerCount + ' followers · ' + p.followingCount + ' following' }),
                actions,
                wall(userId)
            ]);
        }).catch(fail);
    }

    function showInbox() {
        api('GET', 'messages/inbox').then(function (messages) {
            show('Messages', [
                messages.length ? null : el('p', { textContent: 'No messages yet.' }),
                el('ul', { className: 'jp-list' }, messages.map(function (m) {
                    var mine    = m.fromUserId === me();
                    var partner = mine ? { id: m.toUserId, name: m.toUsername } : { id: m.fromUserId, name: m.fromUsername };
                    return el('li', { className: 'jp-row' + (!mine && !m.isRead ? ' jp-new' : '') }, [
                        el('a', { href: '#', textContent: partner.name, onclick: function (e) { e.preventDefault(); showThread(partner.id, partner.name); } }),
                        el('span', { textContent: ' ' + (mine ? 'You: ' : '') + m.content }),
                        el('small', { textContent: when(m.createdAt) })
                    ]);
                }))
            ]);
        }).catch(fail);
    }

    // Opening a thread marks it read on the server, so the count is refreshed after.
    function showThread(otherId, name) {
        api('GET', 'messages/thread/' + otherId).then(function (messages) {
            var text = el('textarea', { rows: 2, placeholder: 'Write to ' + name });
            show('Messages with ' + name, [
                el('ul', { className: 'jp-list' }, messages.map(function (m) {
                    var row = el('li', { className: 'jp-row' }, [
                        el('b', { textContent: m.fromUsername + ': ' }),
                        el('span', { textContent: m.content }),
                        el('small', { textContent: when(m.createdAt) }),
                        btn('Delete', function () { drop(row, 'messages/' + m.id); })
                    ]);
                    return row;
                })),
                el('div', { className: 'jp-line' }, [text, btn('Send', function () {
                    api('POST', 'messages', { toUserId: otherId, content: text.value }).then(function () { showThread(otherId, name); }).catch(fail);
                })])
            ]);
            refreshCount();
        }).catch(fail);
    }

    function showShared() {
        api('GET', 'shared/inbox').then(function (senders) {
            show('Shared with me', [
                senders.length ? null : el('p', { textContent: 'Nothing shared with you yet.' }),
                el('ul', { className: 'jp-list' }, senders.map(function (s) {
                    return el('li', { className: 'jp-row' + (s.hasNew ? ' jp-new' : '') }, [
                        el('a', { href: '#', textContent: s.fromUsername, onclick: function (e) { e.preventDefault(); showSharedFrom(s.fromUserId, s.fromUsername); } }),
                        el('span', { textContent: ' ' + s.count + ' item' + (s.count === 1 ? '' : 's') + (s.hasNew ? ' · new' : '') })
                    ]);
                }))
            ]);
        }).catch(fail);
    }

    // Opening a sender marks their shares seen on the server, so the count is refreshed after.
    function showSharedFrom(senderId, name) {
        api('GET', 'shared/from/' + senderId).then(function (items) {
            show('Shared by ' + name, [el('ul', { className: 'jp-list' }, items.map(function (item) {
                var row = el('li', { className: 'jp-row' }, [
                    el('a', { href: '#/details?id=' + encodeURIComponent(item.itemId), textContent: item.itemName || item.itemId }),
                    el('span', { textContent: item.itemType ? ' (' + item.itemType + ')' : '' }),
                    el('small', { textContent: when(item.createdAt) }),
                    btn('Dismiss', function () { drop(row, 'share/' + item.id); })
                ]);
                return row;
            }))]);
            refreshCount();
        }).catch(fail);
    }

    function showBlocks() {
        api('GET', 'block/list').then(function (blocked) {
            show('Blocked', [userList('Blocked users', blocked, function () { /* a blocked user has no page here */ }, function (u) {
                return btn('Unblock', function () { api('DELETE', 'block/' + u.userId).then(showBlocks).catch(fail); });
            })]);
        }).catch(fail);
    }

    function showShareItem(itemId) {
        Promise.all([ApiClient.getItem(me(), itemId), api('GET', 'users')]).then(function (answers) {
            var item  = { itemId: itemId, itemName: answers[0].Name, itemType: answers[0].Type };
            var users = el('select', {}, answers[1].map(function (u) { return el('option', { value: u.userId, textContent: u.username }); }));
            show('Share ' + item.itemName, [
                btn('Share to my wall', function () {
                    api('POST', 'wall/share', item).then(function () { say('Shared to your wall.'); }).catch(fail);
                }),
                el('div', { className: 'jp-line' }, [users, btn('Share with user', function () {
                    api('POST', 'share', Object.assign({ toUserId: users.value }, item)).then(function () {
                        say('Shared with ' + users.options[users.selectedIndex].text + '.');
                    }).catch(fail);
                })])
            ]);
        }).catch(fail);
    }

    // ── Button and panel ─────────────────────────────────────────────────────

    function renderTabs() {
        var itemId = detailsItemId();
        tabs.innerHTML = '';
        [['Me', showMyProfile], ['Users', showUsers], ['Messages', showInbox], ['Shared', showShared], ['Blocked', showBlocks]]
            .concat(itemId ? [['Share this item', function () { showShareItem(itemId); }]] : [])
            .forEach(function (tab) { tabs.appendChild(btn(tab[0], tab[1])); });
    }

    function build() {
        badge  = el('span', { className: 'jp-badge', hidden: true });
        button = el('button', { type: 'button', className: 'jp-toggle', title: 'JellyProfiles', onclick: function () {
            panel.hidden = !panel.hidden;
            if (!panel.hidden) { renderTabs(); (detailsItemId() ? function () { showShareItem(detailsItemId()); } : showMyProfile)(); }
        } }, ['Social ', badge]);
        tabs   = el('div', { className: 'jp-tabs' });
        notice = el('div', { className: 'jp-notice' });
        view   = el('div', { className: 'jp-view' });
        panel  = el('div', { className: 'jp-panel', hidden: true }, [tabs, notice, view]);
        document.body.appendChild(button);
        document.body.appendChild(panel);
        window.addEventListener('hashchange', function () { if (!panel.hidden) renderTabs(); });
        refreshCount();
        setInterval(refreshCount, 15000);
    }

    // Waits for the web client to sign a user in.
    var wait = setInterval(function () {
        if (window.ApiClient && ApiClient.getCurrentUserId && ApiClient.getCurrentUserId()) {
            clearInterval(wait);
            build();
        }
    }, 500);
})();
