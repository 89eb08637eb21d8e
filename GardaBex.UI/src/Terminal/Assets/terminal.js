// Terminal page hosted by WebView2TerminalView: one xterm.js Terminal per session, one visible.
// Both directions speak JSON strings (PostWebMessageAsString / TryGetWebMessageAsString).
(() => {
  'use strict';

  const webview = window.chrome && window.chrome.webview;
  const post = msg => webview && webview.postMessage(JSON.stringify(msg));

  // Claude Code's context readout in the terminal text, e.g. "85k/200k tokens (42%)",
  // forwarded as "context" for the card's context meter.
  const CONTEXT_READOUT = /(\d+(?:\.\d+)?)k\/(\d+(?:\.\d+)?)k tokens \((\d+(?:\.\d+)?)%\)/;

  const container = document.getElementById('terminals');
  const sessions = new Map();   // sessionId -> { term, fit, el }
  const appearance = new Map(); // sessionId -> last setAppearance, latched for later createInstance
  let visibleId = null;
  let submitInverted = false;

  function applyAppearance(s, a) {
    s.term.options.theme = { foreground: a.foreground, background: a.background, cursor: a.foreground };
    s.term.options.fontFamily = a.fontFamily;
    s.term.options.fontSize = a.fontSize;
    s.term.options.lineHeight = a.lineHeight;
    s.el.style.background = a.background;
  }

  function createInstance(id) {
    if (sessions.has(id)) return;
    const el = document.createElement('div');
    el.className = 'session';
    el.hidden = true;
    container.appendChild(el);
    const term = new Terminal({
      scrollback: 10000,
      cursorBlink: true,
      fontFamily: 'Cascadia Mono, Consolas, monospace',
      fontSize: 15,
      theme: { foreground: '#cccccc', background: '#1e1e1e', cursor: '#cccccc' },
    });
    const fit = new FitAddon.FitAddon();
    term.loadAddon(fit);
    term.open(el);
    const s = { term, fit, el };
    sessions.set(id, s);
    if (appearance.has(id)) applyAppearance(s, appearance.get(id));

    term.onData(data => post({ type: 'input', sessionId: id, data }));
    term.onResize(({ cols, rows }) => post({ type: 'resize', sessionId: id, cols, rows }));
    term.buffer.onBufferChange(buf =>
      post({ type: 'altBuffer', sessionId: id, active: buf.type === 'alternate' }));
    term.attachCustomKeyEventHandler(ev => onKey(id, term, ev));
  }

  // Returns false for keys the page consumes; true lets xterm turn the key into input.
  function onKey(id, term, ev) {
    if (ev.type !== 'keydown') return true;
    const ctrl = ev.ctrlKey && !ev.altKey && !ev.metaKey;
    const digit = /^Digit([0-9])$/.exec(ev.code);
    if (ctrl && !ev.shiftKey && digit) {
      // Ctrl+1..9 recalls a slot; Ctrl+0 minimises back to the board.
      post(digit[1] === '0' ? { type: 'minimize' } : { type: 'recallSlot', slot: Number(digit[1]) });
      return false;
    }
    if (ctrl && ev.code === 'KeyC' && term.hasSelection()) {
      post({ type: 'clipboard-write', text: term.getSelection() });
      term.clearSelection();
      ev.preventDefault();
      return false;
    }
    if ((ctrl && !ev.shiftKey && ev.code === 'KeyC') ||
        (ev.key === 'Escape' && !ev.ctrlKey && !ev.altKey && !ev.shiftKey && !ev.metaKey)) {
      post({ type: 'interrupt', sessionId: id });
    } else if (ctrl && !ev.shiftKey && ev.code === 'KeyV') {
      // xterm still sends ^V, so the TUI reads the clipboard itself; the host answers with
      // "paste-response" only when the clipboard holds file references.
      post({ type: 'paste-request', sessionId: id });
    } else if (ev.key === 'Enter' && !ev.altKey && !ev.shiftKey && !ev.metaKey &&
               ev.ctrlKey === submitInverted) {
      // Plain Enter submits and collapses; Ctrl+Enter submits without. Inverted swaps the two.
      post({ type: 'collapseOnSubmit', sessionId: id });
    }
    return true;
  }

  function fitVisible() {
    const s = visibleId && sessions.get(visibleId);
    if (s) s.fit.fit();
  }

  function show(id) {
    const s = sessions.get(id);
    if (!s) return;
    sessions.forEach((o, key) => { o.el.hidden = key !== id; });
    visibleId = id;
    document.body.style.background = s.el.style.background;
    const { cols, rows } = s.term;
    s.fit.fit();
    // An unchanged size raises no onResize, but a freshly attached pty still needs it.
    if (s.term.cols === cols && s.term.rows === rows) post({ type: 'resize', sessionId: id, cols, rows });
    s.term.focus();
  }

  const handlers = {
    createInstance: m => createInstance(m.sessionId),
    showInstance: m => show(m.sessionId),
    hideAll: () => {
      sessions.forEach(s => { s.el.hidden = true; });
      visibleId = null;
    },
    destroyInstance: m => {
      const s = sessions.get(m.sessionId);
      if (!s) return;
      s.term.dispose();
      s.el.remove();
      sessions.delete(m.sessionId);
      appearance.delete(m.sessionId);
      if (visibleId === m.sessionId) visibleId = null;
    },
    output: m => {
      const s = sessions.get(m.sessionId);
      if (!s) return;
      s.term.write(m.text);
      const c = CONTEXT_READOUT.exec(m.text);
      if (c) {
        post({ type: 'context', sessionId: m.sessionId, percent: Number(c[3]),
               used: Math.round(Number(c[1]) * 1000), total: Math.round(Number(c[2]) * 1000) });
      }
    },
    setAppearance: m => {
      appearance.set(m.sessionId, m);
      const s = sessions.get(m.sessionId);
      if (!s) return;
      applyAppearance(s, m);
      if (visibleId === m.sessionId) {
        document.body.style.background = m.background;
        fitVisible();
      }
    },
    setSubmitMode: m => { submitInverted = m.inverted === true; },
    'paste-response': m => {
      // The file paths go onto the clipboard as text, then a synthetic ^V lets the TUI insert them.
      if (!sessions.has(m.sessionId) || !m.text) return;
      post({ type: 'clipboard-write', text: m.text });
      setTimeout(() => post({ type: 'input', sessionId: m.sessionId, data: '\x16' }), 100);
    },
  };

  if (webview) {
    webview.addEventListener('message', ev => {
      let msg;
      try { msg = typeof ev.data === 'string' ? JSON.parse(ev.data) : ev.data; } catch { return; }
      const handler = msg && handlers[msg.type];
      if (handler) handler(msg);
    });
  }

  new ResizeObserver(fitVisible).observe(container);
  window.addEventListener('focus', () => {
    const s = visibleId && sessions.get(visibleId);
    if (s) s.term.focus();
  });
  post({ type: 'ready' });
})();
