// AlriMex page script, injected into every frame before the page's own scripts.
// Recording: the user's actions are posted as CaptureEvent JSON to window.__rpRecord, a binding that
// only the recorder exposes (nothing is sent without it). Scanning: window.__rpScan(o) lists the
// elements of this frame. Both describe an element the same way, so recorded and scanned targets match.
(() => {
  if (window.__rpScan) return;
  const norm = s => (s || '').replace(/\s+/g, ' ').trim();
  const cut = (s, n) => norm(s).slice(0, n);
  const q = v => '"' + String(v).replace(/["\\]/g, '\\$&') + '"';
  const xq = v => !v.includes("'") ? `'${v}'` : !v.includes('"') ? `"${v}"` : `concat('${v.split("'").join(`', "'", '`)}')`;
  const SECRET = /pass(word|wd|code|phrase)?\b|pwd|secret|token|api[-_ ]?key|one-time-code|\botp\b|\bpin\b|\bcvv|\bcvc|\bcsc\b|\bcc-|card|\biban\b|data-rp-sensitive|\bssn\b|social security/i;
  const ROLES = new Set(('alert alertdialog article banner button cell checkbox columnheader combobox complementary contentinfo dialog '
    + 'form grid gridcell group heading img link list listbox listitem main menu menubar menuitem menuitemcheckbox menuitemradio '
    + 'navigation option progressbar radio radiogroup region row rowheader search searchbox slider spinbutton status switch tab '
    + 'table tablist tabpanel textbox toolbar tooltip tree treeitem').split(' '));
  const FROM_CONTENT = /^(button|cell|checkbox|columnheader|gridcell|heading|link|menuitem\w*|option|radio|row|rowheader|switch|tab|tooltip|treeitem)$/;
  const WANT = 'a[href],button,input:not([type=hidden]),select,textarea,[role],[data-testid],[contenteditable],img[alt],h1,h2,h3,summary,[onclick]';
  const CLICKABLE = 'a[href],button,input,select,textarea,label,summary,[role=button],[role=link],[role=checkbox],[role=tab],[role=menuitem],[role=option],[onclick]';
  const attr = (e, a) => e.getAttribute(a) || '';
  const isField = e => /^(select|textarea)$/.test(e.localName)
    || e.localName === 'input' && !/^(button|submit|reset|image|hidden)$/.test(e.type);
  const isText = e => e.localName === 'textarea' || e.localName === 'input' && !/^(checkbox|radio|file|range|color|button|submit|reset|image|hidden)$/.test(e.type);
  const up = n => n.parentElement || (n.parentNode instanceof ShadowRoot ? n.parentNode.host : null);

  // Every element of a root and of the open shadow roots below it (Playwright pierces these; iframes are scanned on their own).
  const deep = (root, out = []) => {
    for (const e of root.querySelectorAll('*')) { out.push(e); if (e.shadowRoot) deep(e.shadowRoot, out); }
    return out;
  };
  const visible = e => { const r = e.getBoundingClientRect(); return r.width > 0 && r.height > 0 && e.checkVisibility({ visibilityProperty: true }); };
  // Text of a node without the controls inside it (a label that wraps its input) or scripts.
  const textOf = n => n.nodeType === 3 ? n.data : n.nodeType !== 1 || /^(input|select|textarea|script|style)$/.test(n.localName)
    ? '' : [...n.childNodes].map(textOf).join('');

  const role = e => {
    const explicit = attr(e, 'role').split(' ')[0];
    if (explicit) return ROLES.has(explicit) ? explicit : '';
    const t = e.localName, ty = (e.type || '').toLowerCase();
    if (t === 'input') return ty === 'hidden' ? '' : ty === 'search' ? 'searchbox' : { button: 'button', submit: 'button', reset: 'button', image: 'button',
      file: 'button', checkbox: 'checkbox', radio: 'radio', range: 'slider', number: 'spinbutton' }[ty] || 'textbox';
    if (/^h[1-6]$/.test(t)) return 'heading';
    return { a: e.hasAttribute('href') ? 'link' : '', button: 'button', select: e.multiple || e.size > 1 ? 'listbox' : 'combobox',
      textarea: 'textbox', img: attr(e, 'alt') || !e.hasAttribute('alt') ? 'img' : '', nav: 'navigation', main: 'main', dialog: 'dialog',
      ul: 'list', ol: 'list', li: 'listitem', table: 'table', option: 'option' }[t] || '';
  };
  const labels = e => [...(e.labels || [])].map(l => norm(textOf(l))).filter(Boolean);
  const byIds = e => { const r = e.getRootNode(); return norm(attr(e, 'aria-labelledby').split(/\s+/).map(i => i && r.getElementById(i)?.textContent).join(' ')); };
  const name = e => {
    const n = byIds(e) || norm(attr(e, 'aria-label'));
    if (n) return n;
    if (isField(e)) return labels(e).join(' ') || norm(attr(e, 'title') || attr(e, 'placeholder'));
    if (e.localName === 'input') return norm(e.value || attr(e, 'alt') || ({ submit: 'Submit', reset: 'Reset' })[e.type] || '');
    if (e.localName === 'img') return norm(attr(e, 'alt') || attr(e, 'title'));
    return FROM_CONTENT.test(role(e)) ? norm(e.textContent) : norm(attr(e, 'title'));
  };
  // Text Playwright's exact getByText matches on this element itself: empty when a child shows the same text.
  const ownText = e => {
    if (/^(script|style|head|title|html|body|noscript|select|textarea)$/.test(e.localName)) return '';
    if (e.localName === 'input') return /^(button|submit|reset)$/.test(e.type) ? norm(e.value) : '';
    const t = norm(e.textContent);
    return t && ![...e.children].some(c => norm(c.textContent) === t) ? t : '';
  };
  const sensitiveHints = e => [attr(e, 'autocomplete'), attr(e, 'name'), e.id, attr(e, 'aria-label'), labels(e).join(' '),
    attr(e, 'placeholder'), e.hasAttribute('data-rp-sensitive') ? 'data-rp-sensitive' : ''].filter(Boolean).join(' ');
  const sensitive = e => e.type === 'password' || SECRET.test(sensitiveHints(e));

  // Counts of the Playwright text-like strategies over the whole frame, built once per scan or event.
  const index = () => {
    const m = new Map(), all = deep(document), add = (s, v) => { if (v) m.set(s + '\n' + v, (m.get(s + '\n' + v) || 0) + 1); };
    m.roots = [document, ...all.filter(e => e.shadowRoot).map(e => e.shadowRoot)];
    for (const e of all) {
      const r = role(e);
      if (r && e.checkVisibility({ visibilityProperty: true }) && !e.closest('[aria-hidden=true]')) add('role', r + '|' + name(e));
      new Set([...labels(e), byIds(e), norm(attr(e, 'aria-label'))]).forEach(l => add('label', l));
      for (const [s, a] of [['placeholder', 'placeholder'], ['altText', 'alt'], ['title', 'title'], ['testId', 'data-testid']]) add(s, attr(e, a));
      add('text', ownText(e));
    }
    return m;
  };

  const firstClass = e => [...e.classList].find(k => /^[A-Za-z_][\w-]*$/.test(k));
  const css = (e, ix) => {
    const r = e.getRootNode(), t = e.localName, cls = firstClass(e);
    // Unique in its own root (where Selenium searches) and across the open shadow roots (which Playwright pierces).
    const one = s => { try { return r.querySelectorAll(s).length === 1 && ix.roots.reduce((n, x) => n + x.querySelectorAll(s).length, 0) === 1; } catch { return false; } };
    const tries = [e.id && '#' + CSS.escape(e.id), attr(e, 'data-testid') && `[data-testid=${q(attr(e, 'data-testid'))}]`,
      cls && `${t}.${CSS.escape(cls)}`];
    for (const a of ['name', 'aria-label', 'placeholder', 'title', 'alt', 'href', 'for', 'type'])
      if (attr(e, a) && attr(e, a).length < 100) tries.push(`${t}[${a}=${q(attr(e, a))}]`);
    const found = tries.find(s => s && one(s));
    if (found) return found;
    const parts = [];
    for (let n = e; n; n = n.parentElement) {
      if (n !== e && n.id && one('#' + CSS.escape(n.id))) { parts.unshift('#' + CSS.escape(n.id)); break; }
      const same = n.parentElement ? [...n.parentElement.children].filter(c => c.localName === n.localName) : [n];
      parts.unshift(same.length > 1 ? `${n.localName}:nth-of-type(${same.indexOf(n) + 1})` : n.localName);
      if (one(parts.join(' > '))) break;
    }
    return parts.join(' > ');
  };
  const absXPath = e => {
    const parts = [];
    for (let n = e; n; n = n.parentElement) {
      const same = n.parentElement ? [...n.parentElement.children].filter(c => c.localName === n.localName) : [n];
      parts.unshift(same.length > 1 ? `${n.localName}[${same.indexOf(n) + 1}]` : n.localName);
    }
    return '/' + parts.join('/');
  };
  const xcount = x => { try { return document.evaluate(x, document, null, 7, null).snapshotLength; } catch { return 0; } };
  const shadowHosts = (e, ix) => {
    const h = [];
    for (let r = e.getRootNode(); r instanceof ShadowRoot; r = r.host.getRootNode()) h.unshift(css(r.host, ix));
    return h;
  };

  // The element description of CaptureEvent.cs (CapturedElement) with its locator candidates and in-page match counts.
  const describe = (e, ix) => {
    const t = e.localName, ty = t === 'input' ? (e.type || 'text').toLowerCase() : '', r = role(e), n = name(e);
    const root = e.getRootNode(), inShadow = root instanceof ShadowRoot, text = isField(e) ? '' : cut(e.textContent, 100);
    const elementType = ty ? ({ button: 'button', reset: 'button', image: 'button' })[ty] || ty
      : t === 'select' || t === 'textarea' ? t : t === 'a' && e.hasAttribute('href') ? 'link' : t === 'button' ? 'button' : r || t;
    const c = [], add = (engine, strategy, value, matchCount) => { if (value && value.length < 500) c.push({ engine, strategy, value, matchCount }); };
    const pw = (s, v) => add('playwright', s, v, ix.get(s + '\n' + v) || 0);
    const rootCount = s => { try { return root.querySelectorAll(s).length; } catch { return 0; } };
    const deepAll = s => ix.roots.flatMap(x => [...x.querySelectorAll(s)]);

    pw('testId', attr(e, 'data-testid'));
    add('selenium', 'id', e.id, e.id && rootCount('#' + CSS.escape(e.id)));
    add('selenium', 'name', attr(e, 'name'), rootCount(`[name=${q(attr(e, 'name'))}]`));
    if (r && n) pw('role', r + '|' + n);
    labels(e).forEach(l => pw('label', l));
    if (isField(e)) pw('placeholder', attr(e, 'placeholder'));
    pw('altText', attr(e, 'alt'));
    pw('title', attr(e, 'title'));
    const own = ownText(e);
    if (own.length <= 80) pw('text', own);
    const sel = css(e, ix);
    add('both', 'css', sel, deepAll(sel).length);
    if (!inShadow) {
      const x = e.id ? `//${t}[@id=${xq(e.id)}]` : attr(e, 'name') ? `//${t}[@name=${xq(attr(e, 'name'))}]`
        : own && own.length <= 80 ? `//${t}[normalize-space()=${xq(own)}]` : '';
      if (x) add('both', 'xpath', x, xcount(x));
      add('both', 'xpath', absXPath(e), 1);
    }
    if (t === 'a' && e.hasAttribute('href')) {
      const lt = norm(e.innerText), links = [...root.querySelectorAll('a')].map(a => norm(a.innerText));
      add('selenium', 'linkText', lt, links.filter(l => l === lt).length);
      const words = lt.split(' ');
      if (words.length > 3) add('selenium', 'partialLinkText', words.slice(0, 3).join(' '), links.filter(l => l.includes(words.slice(0, 3).join(' '))).length);
    }
    const cls = firstClass(e);
    if (cls) add('selenium', 'className', cls, rootCount('.' + CSS.escape(cls)));
    add('selenium', 'tagName', t, rootCount(t));
    const label = e.labels?.[0];
    if (label && label.htmlFor) add('selenium', 'relative', `tag=${t};near=css=label[for=${q(label.htmlFor)}]`, null);
    // A role shared with other elements is narrowed by the nearest ancestor with an id.
    if (r && n && ix.get('role\n' + r + '|' + n) > 1) {
      let a = up(e);
      while (a && !a.id) a = up(a);
      if (a) add('playwright', 'chained', `css:#${CSS.escape(a.id)} >> role:${r}|${n}`,
        deep(a).filter(x => role(x) === r && name(x) === n).length);
    }
    if (own && own.length <= 80) {
      const base = cls ? `${t}.${CSS.escape(cls)}` : t;
      add('playwright', 'filtered', `css:${base} || hasText:${own}`,
        deepAll(base).filter(x => norm(x.textContent).toLowerCase().includes(own.toLowerCase())).length);
    }
    return {
      tag: t, type: elementType, role: r, accessibleName: n, label: labels(e).join(' '), placeholder: attr(e, 'placeholder'), text,
      testId: attr(e, 'data-testid'), elementType, id: e.id, name: attr(e, 'name'), inputType: ty, sensitiveHints: sensitiveHints(e),
      shadowHosts: shadowHosts(e, ix), candidates: c,
    };
  };
  const category = d => d.elementType === 'submit' || d.elementType === 'button' || d.role === 'button' ? 'button'
    : d.role === 'link' ? 'link' : d.elementType === 'checkbox' ? 'checkbox' : d.elementType === 'radio' ? 'option'
    : /^(select|combobox|listbox)$/.test(d.elementType) ? 'list' : d.role === 'textbox' || d.role === 'searchbox' || d.role === 'spinbutton' || d.inputType ? 'field'
    : d.role === 'img' ? 'image' : d.role === 'heading' ? 'heading' : d.text ? 'text' : 'other';
  const h1 = () => cut(document.querySelector('h1')?.textContent, 200) || null;

  window.__rpScan = (o = {}) => {
    const ix = index(), out = [];
    for (const e of deep(document)) {
      if (out.length >= (o.maxElements || 1500)) break;
      if (!e.matches(WANT)) continue;
      const v = visible(e);
      if (!v && !o.includeHidden) continue;
      const element = describe(e, ix);
      out.push({ element, category: category(element), visible: v });
    }
    return { h1: h1(), elements: out };
  };

  // ---- recording ----
  // The field being typed in is reported before any other action, so the steps keep the user's order.
  let pending = null;
  const send = (action, e, extra) => {
    if (typeof window.__rpRecord !== 'function') return;
    if (pending && action !== 'fill') fill(pending);
    const context = { url: location.href.slice(0, 2000), title: document.title.slice(0, 300), h1: h1() };
    window.__rpRecord(JSON.stringify({ action, element: e ? describe(e, index()) : null, context, ts: Date.now(), ...extra }));
  };
  const target = ev => ev.composedPath()[0];
  const actionable = el => { for (let n = el; n; n = up(n)) if (n.matches(CLICKABLE)) return n; return el; };
  const reported = new WeakMap();
  const fill = e => {
    if (pending === e) pending = null;
    if (reported.get(e) === e.value) return;
    reported.set(e, e.value);
    send('fill', e, sensitive(e) ? { redacted: true } : { value: e.value });
  };
  let pressed = false;
  window.__rpFlush = () => { if (pending) fill(pending); };
  addEventListener('input', ev => { if (isText(target(ev))) pending = target(ev); }, true);

  addEventListener('click', ev => {
    if (!ev.isTrusted || !(target(ev) instanceof Element)) return;
    const e = actionable(target(ev));
    // Alt+click marks an assertion on the element instead of clicking it.
    if (ev.altKey) {
      ev.preventDefault();
      ev.stopImmediatePropagation();
      const secret = isField(e) && sensitive(e), checkable = /^(checkbox|radio)$/.test(e.type);
      return send('assert', e, {
        redacted: secret, value: isField(e) && !secret && !checkable ? e.value : null,
        text: isField(e) ? null : cut(e.textContent, 200), checked: checkable ? e.checked : null,
      });
    }
    // Ticks are recorded from their change event, label clicks from the control's own click, a double
    // click from dblclick, and the click that Enter's form submission fires from the key press.
    if (/^(checkbox|radio)$/.test(e.type) && e.localName === 'input' || e.localName === 'label' && e.control
      || /^(option|html|body)$/.test(e.localName) || ev.detail > 1 || ev.detail === 0 && pressed) return;
    send('click', e);
  }, true);
  addEventListener('dblclick', ev => { if (ev.isTrusted) send('doubleClick', actionable(target(ev))); }, true);
  addEventListener('contextmenu', ev => { if (ev.isTrusted) send('rightClick', actionable(target(ev))); }, true);
  addEventListener('change', ev => {
    const e = target(ev);
    if (e.localName === 'select') send('select', e, { value: [...e.selectedOptions].map(o => norm(o.label)).join(';') });
    else if (e.localName === 'input' && /^(checkbox|radio)$/.test(e.type)) send(e.checked ? 'check' : 'uncheck', e, { checked: e.checked });
    else if (e.localName === 'input' && e.type === 'file') send('upload', e, { value: [...e.files].map(f => f.name).join(';') });
    else if (isText(e)) fill(e);
  }, true);
  addEventListener('keydown', ev => {
    if (!ev.isTrusted || /^(Control|Shift|Alt|Meta)$/.test(ev.key)) return;
    const chord = ev.ctrlKey || ev.metaKey || ev.altKey;
    let e = target(ev);
    if (e === document.body || e === document.documentElement) e = null;
    // Enter on a button or link is recorded as the click it causes.
    if (!chord && (!/^(Enter|Escape)$/.test(ev.key) || e && !isText(e) && e.matches(CLICKABLE))) return;
    const keys = (ev.ctrlKey ? 'Control+' : '') + (ev.altKey ? 'Alt+' : '') + (ev.metaKey ? 'Meta+' : '') + (ev.shiftKey && chord ? 'Shift+' : '') + ev.key;
    send('press', e, { keys });
    pressed = true;
    setTimeout(() => { pressed = false; });
  }, true);
})();
