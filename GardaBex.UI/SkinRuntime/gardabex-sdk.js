// Skin v2 runtime: SkinCard injects it into every gardabex-skin/2 skin before the skin's own scripts.
// It keeps the latest theme, tweaks and session from the host's JSON messages (PostWebMessageAsJson),
// applies the page's data-bind* attributes and plays the clips of the session status's state in
// [data-stage]. It posts nothing back; errors reach the host through the failure bootstrap.
(() => {
  'use strict';

  const webview = window.chrome && window.chrome.webview;
  if (!webview) return;

  let theme = {};
  let tweaks = {};
  let session = {};
  let states = {};
  let shown = null; // the state on the stage
  let timer = 0;

  // "theme.foreground", "tweaks.overlay-color", "name", "context.percent", ...; a skin field reads
  // the contract key SkinFieldVocabulary aliases it to ("project" is workingDirectoryDisplay).
  const aliases = { project: 'workingDirectoryDisplay' };
  const read = path => path.split('.')
    .reduce((o, k, i) => (o == null ? undefined : o[(i === 0 && aliases[k]) || k]), { ...session, theme, tweaks });

  function bind() {
    document.querySelectorAll('[data-bind]').forEach(el => {
      const v = read(el.dataset.bind);
      el.textContent = v == null ? '' : String(v);
    });
    // "!path" hides the element while the value is empty.
    document.querySelectorAll('[data-bind-hidden]').forEach(el => {
      const expr = el.dataset.bindHidden;
      el.hidden = expr[0] === '!' ? !read(expr.slice(1)) : !!read(expr);
    });
    // "--var:path,--var2:path2"; an unset value removes the property, so the CSS fallback applies.
    document.querySelectorAll('[data-bind-style]').forEach(el => {
      for (const pair of el.dataset.bindStyle.split(',')) {
        const i = pair.indexOf(':');
        const v = read(pair.slice(i + 1).trim());
        el.style.setProperty(pair.slice(0, i).trim(), v == null ? '' : String(v));
      }
    });
  }

  const pick = (state, i) => state.random
    ? Math.floor(Math.random() * state.animations.length)
    : (i + 1) % state.animations.length;

  // sequence: each clip for its duration (seconds), else until the video ends, then the next one.
  // timed: the next clip every interval seconds, clips looping meanwhile. per-entry: one clip per
  // entry into the state (the next one, or a random one), looping until the status changes.
  function play(root, state, index) {
    const clip = state.animations[index];
    const perEntry = state.cycle === 'per-entry';
    const secs = state.cycle === 'timed' ? state.interval : clip.duration;
    const moves = !perEntry && state.animations.length > 1;
    const next = () => shown === state && play(root, state, pick(state, index));
    let el;
    if (/\.html$/i.test(clip.file)) {
      el = document.createElement('iframe');
      el.className = 'gardabex-html-clip';
      el.style.border = 'none';
    } else {
      el = document.createElement('video');
      el.muted = el.autoplay = true;
      el.loop = !moves || !!secs;
      el.addEventListener('ended', next);
    }
    el.src = clip.file;
    root.replaceChildren(el);
    state.at = index;
    if (moves && secs) timer = setTimeout(next, secs * 1000);
  }

  // A state is states[status], then states["*"], then none (an empty stage).
  function stage() {
    const root = document.querySelector('[data-stage]');
    const state = states[session.status] || states['*'] || null;
    if (!root || state === shown) return;
    shown = state;
    clearTimeout(timer);
    root.replaceChildren();
    if (state) play(root, state, pick(state, state.cycle === 'per-entry' && 'at' in state ? state.at : -1));
  }

  // pulse-finish carries nothing to keep: the host plays the finish pulse on the card itself.
  const handlers = {
    init: m => {
      theme = m.theme;
      tweaks = m.tweaks;
      session = m.session;
      states = m.states || {};
    },
    update: m => { tweaks = m.tweaks; session = m.session; },
    theme: m => { theme = m.theme; },
    tweak: m => { tweaks = { ...tweaks, ...m.edits }; },
  };

  webview.addEventListener('message', ev => {
    const handler = ev.data && handlers[ev.data.type];
    if (!handler) return;
    handler(ev.data);
    bind();
    stage();
  });
})();
