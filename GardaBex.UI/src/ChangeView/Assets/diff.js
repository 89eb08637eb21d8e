// Changes page hosted by WebView2DiffView: draws the "render" / "fileModel" envelopes and posts
// comment edits and whole-file expand / collapse requests back as JSON strings.
(() => {
  'use strict';

  const webview = window.chrome && window.chrome.webview;
  const post = msg => webview && webview.postMessage(JSON.stringify(msg));
  const root = document.getElementById('files');

  let files = [];
  let comments = [];        // { file, line, text, stale, deleted }
  const folded = new Set(); // paths whose body the reader folded away
  const sections = new Map(); // path -> rendered <section>
  let editing = null;       // { file, line, deleted, draft } of the open comment editor

  const SIGN = { add: '+', remove: '\u2212', context: ' ' };

  function el(tag, cls, text) {
    const e = document.createElement(tag);
    if (cls) e.className = cls;
    if (text != null) e.textContent = text;
    return e;
  }

  function button(label, onClick) {
    const b = el('button', null, label);
    b.addEventListener('click', onClick);
    return b;
  }

  // Comments anchor to the new-side number, or to the old-side number on removed lines.
  const anchorOf = (file, l) => l.kind === 'remove'
    ? { file, line: l.oldLine, deleted: true }
    : { file, line: l.newLine, deleted: false };
  const same = (a, b) => a.file === b.file && a.line === b.line && !!a.deleted === !!b.deleted;

  function removeComment(c) {
    post({ type: 'comment', action: 'remove', file: c.file, line: c.line, deleted: !!c.deleted });
    comments = comments.filter(o => !same(o, c));
    redraw(c.file);
  }

  function saveComment(anchor, text) {
    if (!text.trim()) return;
    post({ type: 'comment', action: 'add', file: anchor.file, line: anchor.line, text, deleted: anchor.deleted });
    comments = comments.filter(o => !same(o, anchor));
    comments.push({ file: anchor.file, line: anchor.line, text, stale: false, deleted: anchor.deleted });
    editing = null;
    redraw(anchor.file);
  }

  function startEdit(anchor) {
    const existing = comments.find(c => same(c, anchor));
    editing = { ...anchor, draft: existing ? existing.text : '' };
    redraw(anchor.file);
  }

  function commentBox(c, showWhere) {
    const box = el('div', 'comment' + (c.stale ? ' stale' : ''));
    if (showWhere) box.append(el('span', 'where', `${c.file}:${c.line}${c.deleted ? ' (removed line)' : ''}`));
    if (c.stale) box.append(el('span', 'where', '(outdated)'));
    box.append(document.createTextNode(c.text));
    box.append(button('Edit', () => startEdit(c)), button('Remove', () => removeComment(c)));
    return box;
  }

  function editorBox() {
    const anchor = editing;
    const box = el('div', 'editor');
    const ta = el('textarea');
    ta.value = anchor.draft;
    ta.placeholder = 'Comment on this line (Ctrl+Enter saves, Esc cancels)';
    ta.addEventListener('input', () => { anchor.draft = ta.value; });
    ta.addEventListener('keydown', e => {
      if (e.key === 'Enter' && e.ctrlKey) saveComment(anchor, ta.value);
      if (e.key === 'Escape') { editing = null; redraw(anchor.file); }
    });
    box.append(ta, button('Save', () => saveComment(anchor, ta.value)),
      button('Cancel', () => { editing = null; redraw(anchor.file); }));
    setTimeout(() => ta.focus());
    return box;
  }

  // Either the open editor or the comment at this anchor, if any.
  function noteFor(anchor, showWhere) {
    if (editing && same(editing, anchor)) return editorBox();
    const c = comments.find(o => same(o, anchor));
    return c ? commentBox(c, showWhere) : null;
  }

  function wideRow(content) {
    const tr = el('tr');
    const td = el('td');
    td.colSpan = 4;
    td.append(content);
    tr.append(td);
    return tr;
  }

  function renderFile(f) {
    const sec = el('section', 'file' + (folded.has(f.path) ? ' folded' : ''));
    const head = el('header');
    const fold = button(folded.has(f.path) ? '\u25B8' : '\u25BE', () => {
      if (folded.has(f.path)) folded.delete(f.path); else folded.add(f.path);
      sec.classList.toggle('folded');
      fold.textContent = folded.has(f.path) ? '\u25B8' : '\u25BE';
    });
    fold.className = 'fold';
    head.append(fold, el('span', 'kind', f.changeKind),
      el('span', 'path', f.oldPath && f.oldPath !== f.path ? `${f.oldPath} \u2192 ${f.path}` : f.path));
    if (f.tooLarge) head.append(el('span', 'note', 'Too large to show in full'));
    else if (f.expanded) head.append(button('Show changes only', () => post({ type: 'collapseFile', path: f.path })));
    else if (f.expandable) head.append(button('Show whole file', () => post({ type: 'expandFile', path: f.path })));
    sec.append(head);

    const hunks = f.hunks || [];
    if (f.isBinary) sec.append(el('p', 'note', 'Binary file not shown.'));
    else if (!hunks.length) sec.append(el('p', 'note', 'No content changes.'));

    // Comments whose line is not in the shown hunks still show, above the lines.
    const shown = hunks.flatMap(h => h.lines.map(l => anchorOf(f.path, l)));
    comments.filter(c => c.file === f.path && !shown.some(a => same(a, c)))
      .forEach(c => sec.append(noteFor(c, true)));

    if (hunks.length) {
      const table = el('table');
      for (const h of hunks) {
        if (h.header) {
          const row = wideRow(h.header);
          row.className = 'hunk';
          table.append(row);
        }
        for (const l of h.lines) {
          const tr = el('tr', `line ${l.kind} ${l.origin}`);
          const anchor = anchorOf(f.path, l);
          const oldNum = el('td', 'num', l.oldLine ?? '');
          const newNum = el('td', 'num', l.newLine ?? '');
          if (anchor.line != null) {
            oldNum.title = newNum.title = 'Add a comment';
            oldNum.onclick = newNum.onclick = () => startEdit(anchor);
          }
          tr.append(oldNum, newNum, el('td', 'sign', SIGN[l.kind] || ' '), el('td', 'code', l.text));
          table.append(tr);
          const note = anchor.line != null && noteFor(anchor, false);
          if (note) table.append(wideRow(note));
        }
      }
      sec.append(table);
    }
    sections.set(f.path, sec);
    return sec;
  }

  function renderAll() {
    sections.clear();
    root.replaceChildren();
    if (!files.length) root.append(el('p', 'note', 'No changes.'));
    files.forEach(f => root.append(renderFile(f)));
    const paths = new Set(files.map(f => f.path));
    const orphans = comments.filter(c => !paths.has(c.file));
    if (orphans.length) {
      const sec = el('section', 'file');
      sec.append(el('header', null, 'Comments on files not in this diff'));
      orphans.forEach(c => sec.append(noteFor(c, true)));
      root.append(sec);
    }
  }

  function redraw(path) {
    const f = files.find(o => o.path === path);
    const old = sections.get(path);
    if (f && old) old.replaceWith(renderFile(f));
    else renderAll();
  }

  const handlers = {
    render: m => {
      files = m.files || [];
      comments = m.comments || [];
      renderAll();
    },
    fileModel: m => {
      const i = files.findIndex(f => f.path === m.file.path);
      if (i < 0) { files.push(m.file); renderAll(); return; }
      files[i] = m.file;
      redraw(m.file.path);
    },
    collapseAll: () => { files.forEach(f => folded.add(f.path)); renderAll(); },
    expandAll: () => { folded.clear(); renderAll(); },
  };

  if (webview) {
    webview.addEventListener('message', ev => {
      let msg;
      try { msg = typeof ev.data === 'string' ? JSON.parse(ev.data) : ev.data; } catch { return; }
      const handler = msg && handlers[msg.type];
      if (handler) handler(msg);
    });
  }

  post({ type: 'ready' });
})();
