/* Plain stand-in for WHO's Embedded Classification Tool (ECT) coding tool front end.
   This is NOT WHO's code: a small independent replacement written for this repo.
   The build copies it to wwwroot/ct11/ect/. Plain ES2017, no dependencies, no build step.
   Starts on DOMContentLoaded from <div id="ect" data-mode="ct|browse" data-api-base-url
   data-release-id data-linearization data-language>. */
(function () {
  'use strict';

  function el(tag, cls, text) {
    const e = document.createElement(tag);
    if (cls) e.className = cls;
    if (text != null) e.textContent = text;
    return e;
  }
  // parse into an inert document: nothing runs, nothing loads
  function parse(html) { return new DOMParser().parseFromString(html || '', 'text/html').body; }
  function plain(html) { return parse(html).textContent; }
  // rebuild highlighted text keeping only <em class="found">
  function highlighted(html) {
    const frag = document.createDocumentFragment();
    parse(html).childNodes.forEach(n => {
      frag.append(n.nodeType === 1 && n.tagName === 'EM' ? el('em', 'found', n.textContent) : n.textContent);
    });
    return frag;
  }
  function val(x) { return (x && (typeof x === 'string' ? x : x['@value'])) || ''; }
  function clickable(li, fn) {
    li.tabIndex = 0;
    li.addEventListener('click', fn);
    li.addEventListener('keydown', e => { if (e.key === 'Enter') fn(); });
  }

  async function api(ctx, url, opts) {
    opts = opts || {};
    const headers = { 'API-Version': 'v2', 'Accept': 'application/json', 'Accept-Language': ctx.lang };
    if (opts.body) headers['Content-Type'] = 'application/json';
    const r = await fetch(url, { method: opts.method || 'GET', headers: headers, body: opts.body });
    if (!r.ok) throw new Error(r.status + ' ' + r.statusText);
    return opts.raw ? r : r.json();
  }

  function ct(root, ctx) {
    const input = el('input', 'ect-search');
    input.type = 'search';
    input.placeholder = 'Search ICD-11';
    input.setAttribute('aria-label', 'Search');
    const status = el('div', 'ect-status');
    const list = el('ul', 'ect-results');
    const sel = el('div', 'ect-selected');
    root.append(input, status, list, sel);
    let timer, seq = 0;

    input.addEventListener('input', () => {
      clearTimeout(timer);
      const q = input.value.trim();
      if (!q) { seq++; list.textContent = ''; status.textContent = ''; return; }
      timer = setTimeout(() => search(q), 300);
    });

    async function search(q) {
      const my = ++seq;
      status.textContent = 'Searching\u2026';
      try {
        const r = await api(ctx, ctx.base + '/icd/release/11/' + encodeURIComponent(ctx.rel) + '/' +
          encodeURIComponent(ctx.lin) + '/search?q=' + encodeURIComponent(q) + '&flatResults=true&highlightingEnabled=true');
        if (my !== seq) return;
        list.textContent = '';
        if (r.error) { status.textContent = r.errorMessage || 'Search error'; return; }
        const hits = r.destinationEntities || [];
        status.textContent = hits.length + ' result(s)';
        hits.forEach(h => {
          const li = el('li', 'ect-item');
          const t = el('span', 'ect-title');
          t.append(highlighted(h.title));
          li.append(el('span', 'ect-code', h.theCode || ''), ' ', t);
          clickable(li, () => choose(h, r.uniqueSearchId));
          list.append(li);
        });
      } catch (e) {
        if (my === seq) status.textContent = 'Error: ' + e.message;
      }
    }

    function choose(h, sid) {
      const title = plain(h.title);
      const pv = (h.matchingPVs || [])[0];
      const data = {
        uniqueSearchId: sid,
        code: h.theCode,
        uri: h.id,
        bestMatchingText: pv && pv.label ? plain(pv.label) : title,
        selectedSearchResultEntityType: 0,
        sourceApp: 'ECT stand-in'
      };
      sel.textContent = '';
      sel.append(el('strong', 'ect-code', h.theCode || ''), ' ', el('span', 'ect-title', title));
      if (sid) {
        api(ctx, ctx.base + '/analytics/clientanalytics',
          { method: 'POST', body: JSON.stringify(data), raw: true }).catch(() => {});
      }
      root.dispatchEvent(new CustomEvent('ectSelected', { detail: data, bubbles: true }));
    }
  }

  async function browse(root, ctx) {
    const head = el('h2', 'ect-head');
    const list = el('ul', 'ect-list');
    const detail = el('div', 'ect-detail');
    root.append(head, list, detail);
    const toApi = u => String(u).replace(/^https?:\/\/id\.who\.int/, ctx.base);

    function fill(ul, uris) {
      (uris || []).forEach(u => {
        const li = el('li', 'ect-item', '\u2026');
        ul.append(li);
        api(ctx, toApi(u)).then(ent => {
          li.textContent = '';
          li.dataset.kind = ent.classKind || '';
          li.append(el('span', 'ect-code', ent.code || ''), ' ', el('span', 'ect-title', val(ent.title)));
          clickable(li, () => open(ent));
        }).catch(e => { li.textContent = 'Error: ' + e.message; });
      });
    }

    function open(ent) {
      detail.textContent = '';
      const h = el('h3');
      h.append(el('span', 'ect-code', ent.code || ''), ' ', el('span', 'ect-title', val(ent.title)));
      detail.append(h);
      if (ent.definition) detail.append(el('p', 'ect-def', val(ent.definition)));
      const ul = el('ul', 'ect-list');
      detail.append(ul);
      fill(ul, ent.child);
      detail.scrollIntoView && detail.scrollIntoView({ block: 'nearest' });
    }

    try {
      const lin = await api(ctx, ctx.base + '/icd/release/11/' + encodeURIComponent(ctx.rel) + '/' + encodeURIComponent(ctx.lin));
      head.textContent = val(lin.title);
      fill(list, lin.child);
    } catch (e) {
      head.textContent = 'Error: ' + e.message;
    }
  }

  function start() {
    const root = document.getElementById('ect');
    if (!root || root.dataset.ectStarted) return;
    root.dataset.ectStarted = '1';
    const d = root.dataset;
    const ctx = {
      base: (d.apiBaseUrl || location.origin).replace(/\/+$/, ''),
      rel: d.releaseId || '',
      lin: d.linearization || 'mms',
      lang: d.language || document.documentElement.lang || 'en'
    };
    root.classList.add('ect');
    (d.mode === 'browse' ? browse : ct)(root, ctx);
  }

  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start);
  else start();
})();
