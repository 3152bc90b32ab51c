// The main window's page: every screen of index.html, fed by the app through WebView2 messages.
// The message names are listed at the top of MainWindow.xaml.cs; post(type, fields) sends one.
'use strict';

var data = null;            // the page data (PageData.Build)
var lootRows = null;        // every loot event, as compact rows
var lootFor = null;         // the looted T5-eq they were asked at
var askAnswer = null, placeLevel = null;
var upg = null, upReq = null, upItemsKey = null, upSent = [];
var shareStatus = null, sharePreview = null, shareLinkOpen = false;
var roadmapItems = null, roadmapMessage = null;
var usagePreview = null;
var editingCounts = false;
var campLocal = null, campMore = false, campSwap = null, campOpts = null, campSentFrom = null, campPopAt = null;
var relView = null, relAxis = null;
var current = 'home';

const UP_DEFAULT = { target: 'gear', item: '', tier: 0, progress: 0, goal: 10, vtps: 0, gear: [] };
const EMPTY_CAMP = { classes: {}, races: {}, locked: [], first: [], loadouts: [], since: null, prefer: [] };
const NOTICES = [
  { id: 'usage-counts', text: 'BelleTia counts which pages you open and which features you use, with no names, ' +
    'characters or logs in it, to see what is worth improving. Settings shows exactly what is sent and turns it off.' },
];

var store = {
  get(key) { try { return localStorage.getItem(key); } catch (e) { return null; } },
  set(key, value) { try { localStorage.setItem(key, String(value)); } catch (e) { } },
};

const $ = (s, root) => (root || document).querySelector(s);
const $$ = (s, root) => [...(root || document).querySelectorAll(s)];
const esc = v => String(v == null ? '' : v).replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
const num = (v, d = 1) => v == null || isNaN(v) ? '—' : Number(v).toFixed(d);
const day = v => v ? String(v).slice(0, 10) : '—';
const clock = v => v ? String(v).slice(11, 16) : '';
const place = (zone, d) => esc(String(zone || '').replace(/^The /, '') + (d == null ? '' : ' D' + d));
const reinc = () => data.reincarnate;

function post(type, fields) {
  const m = Object.assign({ type }, fields || {});
  if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(m);
}

// Posts a setting and keeps the page's copy in step: the app sends no new page data for some.
function setting(key, value) {
  post('setting', { key, value });
  if (data && key in data.settings) data.settings[key] = value;
}

// A table: cols are [heading, row => html] pairs.
function table(rows, cols, empty) {
  if (!rows || !rows.length) return `<p class="dim">${esc(empty || 'Nothing yet.')}</p>`;
  return `<table><thead><tr>${cols.map(c => `<th>${esc(c[0])}</th>`).join('')}</tr></thead><tbody>` +
    rows.map(r => `<tr>${cols.map(c => `<td>${c[1](r)}</td>`).join('')}</tr>`).join('') + '</tbody></table>';
}

function show(name) {
  if (!$('#page-' + name)) name = 'home';
  current = name;
  $$('.page').forEach(p => p.hidden = p.id !== 'page-' + name);
  $$('nav [data-page]').forEach(b => b.classList.toggle('on', b.dataset.page === name));
  $('#main').scrollTop = 0;
  post('page', { page: name });
  if (name === 'loot' && (!lootRows || data && lootFor !== data.state.lootedT5)) { lootFor = data && data.state.lootedT5; post('loot'); }
  if (name === 'help' && !roadmapItems && !roadmapMessage) post('roadmap');
  if (name === 'upgrade' && !upg) askUpgrade();
  if (name === 'settings') { post('share', { action: 'status' }); $('#settingsDot').hidden = true; if (data && !data.settings.shareIntroSeen) setting('shareIntroSeen', true); }
  render(name);
}

function render(name) {
  if (!data) return;
  ({ home: renderHome, campaign: renderCampaign, roster: renderRoster, crawls: renderCrawls, loot: renderLoot,
    relevels: renderRelevels, ask: renderAsk, upgrade: renderUpgrade, settings: renderSettings, help: renderRoadmap })[name]();
}

function receive(m) {
  if (!m) return;
  if (m.action === 'shareStatus') { shareStatus = m; renderShare(); if (data) renderHomeShare(); return; }
  switch (m.type) {
    case undefined:
      data = m;
      $('#loading').hidden = true;
      $('#settingsDot').hidden = data.settings.shareIntroSeen;
      if (campSentFrom && campSentFrom === JSON.stringify(data.reincarnate.campaign.plan)) campSentFrom = null;
      if (!askAnswer) askAnswer = data.reincarnate.ask;
      if ($$('.page').every(p => p.hidden)) show(current); else render(current);
      break;
    case 'state': if (data) { data.state = m.state; if (current === 'home') renderHome(); } break;
    case 'loot': lootRows = m.rows; if (current === 'loot') renderLoot(); break;
    case 'ask': askAnswer = m.answer; renderAsk(); break;
    case 'upgrade': upg = m.data; renderUpgrade(); break;
    case 'campaignOptions':
      if (campOpts && campOpts.index === m.index) { campOpts.options = m.options; renderCampaign(); }
      break;
    case 'sharePreview': sharePreview = m; renderShare(); break;
    case 'roadmap': roadmapItems = m.items || roadmapItems; roadmapMessage = m.message || null; renderRoadmap(); break;
    case 'feedbackSent':
      $('#fbReply').textContent = m.ok ? 'Sent, thank you.' + (m.shot === 'failed' ? ' The screenshot did not go.' : '') : m.message;
      if (m.ok) $('#fbText').value = '';
      break;
    case 'myReports':
      $('#fbReports').innerHTML = m.message ? `<p class="dim">${esc(m.message)}</p>` : table(m.items, [
        ['Sent', r => day(r.created || r.time)], ['About', r => esc(r.kind)], ['Text', r => esc(r.text)], ['State', r => esc(r.state || r.status)]],
        'Nothing sent from this PC yet.');
      break;
    case 'usagePreview': usagePreview = m.text; renderSettings(); break;
    case 'go':
      show(m.page);
      if (m.focus && $('#' + m.focus)) $('#' + m.focus).focus();
      break;
  }
}

// ---------------------------------------------------------------- home

function homeMode(r) {
  const auto = data.state.mode === 'farming' || (r && r.level >= r.levelCap) ? 'farming' : 'between';
  let saved = null;
  try { saved = JSON.parse(store.get('homePick') || 'null'); } catch (e) { }
  return { auto, pick: saved && saved.auto === auto ? saved.pick : auto };
}

function renderHome() {
  const s = data.state, r = reinc(), mode = homeMode(r);
  const c = s.current, j = s.journey, n = s.next, ses = s.session;
  let h = `<div class="card"><div class="big">${esc(data.character)} <span class="dim">· ${esc(data.server.charAt(0).toUpperCase() + data.server.slice(1))}</span></div>
    <div>${s.level != null ? 'Level ' + s.level : 'Level unknown'} · ${esc(s.trio || 'trio unknown')} · ${esc(s.race || '')}
    · ${esc(s.zone || 'no zone yet')} <span class="dim">${s.logTime ? '· last line ' + day(s.logTime) + ' ' + clock(s.logTime) : ''}${s.logQuiet ? ' · quiet' : ''}</span></div>
    ${s.importing ? `<p class="amber">Reading your logs · ${num(s.importPercent, 0)}%</p>` : ''}
    ${s.levelPercent != null ? `<div class="bar"><i style="width:${Math.min(100, s.levelPercent)}%"></i></div>
      <span class="dim">${num(s.levelPercent, 0)}% into the level${s.nextLevelMinutes != null ? ` · next in about ${num(s.nextLevelMinutes, 0)} min` : ''}</span>` : ''}
    <p><span class="seg"><button data-home-pick="between" class="${mode.pick === 'between' ? 'on' : ''}">Leveling</button><button data-home-pick="farming" class="${mode.pick === 'farming' ? 'on' : ''}">Farming</button></span></p></div>`;
  h += '<div class="grid">';
  if (c) h += `<div class="card"><h2>${place(c.baseZone, c.difficulty)} · ${esc(c.state)}</h2>
    <div>${num(c.minutes, 0)} min · ${c.kills} kills · ${num(c.levelsGained, 2)} levels · ${num(c.t5, 1)} T5-eq</div>
    <div>${mode.pick === 'farming' ? num(c.t5PerHour, 0) + ' T5-eq/h' : num(c.levelsPerHour, 1) + ' levels/h'} · ${num(c.killsPerMinute, 1)} kills/min</div>
    ${s.pace ? `<p class="${s.pace.verdict === 'slow' ? 'warn' : 'dim'}">${esc(s.pace.text)}</p>` : ''}</div>`;
  if (n) h += `<div class="card"><h2>${esc(n.title)}</h2>${n.lines.map(l => `<div>${esc(l)}</div>`).join('')}</div>`;
  if (j) h += `<div class="card"><h2>Relevel</h2><div>${esc(j.trio)} ${esc(j.race)} · level ${j.level} of ${j.cap}</div>
    <div>${num(j.activeHours, 1)} active hours${j.etaHours != null ? ` · about ${num(j.etaHours, 1)} h to go (${esc(j.etaNote)})` : ''}</div></div>`;
  if (ses && ses.visits > 0) h += `<div class="card"><h2>This sitting · ${ses.visits} crawl${ses.visits > 1 ? 's' : ''}</h2>
    <div>${ses.early ? `${ses.kills} kills so far; rates start at ${num(ses.rateFromMinutes, 0)} min`
      : mode.pick === 'farming' ? `${num(ses.t5PerHourCrawl, 0)} T5-eq/h in crawls · ${num(ses.t5PerHourWall, 0)} with resets`
      : `${num(ses.levelsPerHourCrawl, 1)} levels/h in crawls · ${num(ses.levelsPerHourWall, 1)} with resets`}</div></div>`;
  const a = r.ask;
  if (mode.pick === 'farming' && a && a.farm) h += `<div class="card"><h2>Farming at ${a.farm.at}</h2>${farmTable(a.farm.rows)}</div>`;
  else if (a && a.route && a.route.legs.length) h += `<div class="card"><h2>Route ${a.route.from}–${a.route.to}</h2>${legsTable(a.route.legs)}</div>`;
  h += '</div>';
  if (editingCounts || r.classes.every(x => x.entered == null) && r.races.every(x => x.entered == null))
    h += `<div class="card"><h2>Reincarnated before BelleTia?</h2><p>Enter your counts so ranks and experience are right.</p>
      <button data-set-counts>Enter counts</button>${editingCounts ? countsEditor() : ''}</div>`;
  h += `<h2>Recent crawls</h2>${crawlTable(s.recent)}`;
  h += `<h2>Notable drops</h2>${dropTable(data.notableDrops.slice(0, 8))}`;
  $('#homeBody').innerHTML = h;
  renderHomeNotice();
  renderHomeShare();
}

function renderHomeNotice() {
  const seen = data.settings.noticesSeen || [];
  const n = NOTICES.find(x => !seen.includes(x.id));
  $('#homeNotice').innerHTML = n ? `<div class="card"><p>${esc(n.text)}</p>
    <button data-notice="${n.id}" data-notice-action="ok">OK</button> <button data-notice="${n.id}" data-notice-action="settings">Show me</button></div>` : '';
}

function renderHomeShare() {
  const st = data.settings, ss = shareStatus || {};
  $('#homeShare').innerHTML = st.shareIntroSeen || st.shareEnabled ? '' : `<div class="card"><h2>Share your crawls?</h2>
    <p>Shared crawls build the community numbers Ask compares you with. Names are never sent; the preview in Settings shows every field.</p>
    ${ss.requireEnrollment ? '<label>Invite or link code <input id="homeShareCode"></label>' : ''}
    ${ss.error ? `<p class="warn">${esc(ss.error)}</p>` : ''}
    <button class="primary" data-home-share="yes">Share</button> <button data-home-share="no">Not now</button></div>`;
}

function crawlTable(rows) {
  return table(rows, [
    ['When', v => `${day(v.start)} ${clock(v.start)}`], ['Place', v => place(v.baseZone, v.difficulty)],
    ['Levels', v => `${v.levelStart ?? '?'}→${v.levelEnd ?? '?'}`], ['Min', v => num(v.activeMinutes, 0)],
    ['Kills', v => v.kills], ['Gained', v => num(v.levelsGained, 2)], ['Lv/h', v => num(v.levelsPerHour, 1)],
    ['T5-eq', v => num(v.t5, 1)], ['T5/h', v => num(v.t5PerHour, 0)], ['Trio', v => esc(v.trio)], ['', v => esc(v.pace && v.pace !== 'none' ? v.pace : v.state)]],
    'Finished crawls appear here.');
}

function dropTable(rows) {
  return table(rows, [['When', d => `${day(d.time)} ${clock(d.time)}`], ['Drop', d => esc((d.kind === 'Fragment' ? 'Fragment of ' : '') + d.tier)],
    ['Count', d => d.count], ['From', d => esc(d.source)], ['Zone', d => esc(d.zone)]], 'Nothing above T5 yet.');
}

// ---------------------------------------------------------------- counts

function countsEditor() {
  const r = reinc(), cell = (kind, x) => `<div><span>${esc(x.name)}</span><span>
    <button class="sub" data-count="${kind}:${esc(x.key)}">−</button> <b>${x.entered ?? x.rank}</b>
    <button class="add" data-count="${kind}:${esc(x.key)}">+</button></span></div>`;
  return `<h3>Classes</h3><div class="counts-grid">${r.classes.map(x => cell('class', x)).join('')}</div>
    <h3>Races</h3><div class="counts-grid">${r.races.map(x => cell('race', x)).join('')}</div>
    <p><button data-counts-reset>Clear every count</button></p>`;
}

function changeCount(key, by) {
  const [kind, name] = [key.slice(0, key.indexOf(':')), key.slice(key.indexOf(':') + 1)];
  const x = reinc()[kind === 'race' ? 'races' : 'classes'].find(y => y.key === name);
  const value = Math.max(0, Math.min(99, (x.entered ?? x.rank) + by));
  x.entered = value;
  post('counts', { value: { [key]: value } });
  render(current);
}

// ---------------------------------------------------------------- roster, crawls, loot

function renderRoster() {
  const r = reinc();
  $('#editCounts').textContent = editingCounts ? 'Done' : 'Enter counts';
  $('#rosterBody').innerHTML = (editingCounts ? `<div class="card">${countsEditor()}</div>` : '') +
    `<p class="dim">Completionist: ${esc(r.completionist || 'every class reincarnated once')}</p>` +
    table(r.classes, [['Class', x => `${esc(x.name)} <span class="dim">${esc(x.key)}</span>`], ['Rank', x => x.rank], ['Seen', x => x.seen],
      ['Entered', x => x.entered == null ? '' : `${x.entered} <span class="dim">${day(x.asOf)}</span>`], ['Level', x => x.level ?? ''],
      ['Reincarnated', x => day(x.reincarnated)], ['Passive', x => esc(x.passive || x.note)]]) +
    table(r.races, [['Race', x => esc(x.name)], ['Rank', x => x.rank], ['Seen', x => x.seen],
      ['Entered', x => x.entered == null ? '' : `${x.entered} <span class="dim">${day(x.asOf)}</span>`], ['Level', x => x.level ?? ''],
      ['Reincarnated', x => day(x.reincarnated)], ['Passive', x => esc(x.passive)]]);
}

function renderCrawls() {
  $('#crawlsBody').innerHTML = `<p class="dim">${data.history.length} crawls</p>` + crawlTable(data.history);
}

function renderLoot() {
  const l = data.loot, byPlace = {};
  (lootRows || []).forEach(x => { const k = x.place || 'unknown'; byPlace[k] = (byPlace[k] || 0) + x.count; });
  $('#lootBody').innerHTML = `<p class="dim">Since ${day(l.since)}</p>` +
    table(l.rows, [['Tier', x => esc(x.name)], ['T5 each', x => num(x.t5, 3)], ['Motes', x => x.motes], ['Fragments', x => x.fragments],
      ['From chests', x => x.chestMotes + x.chestFragments]], 'No motes yet.') +
    `<h2>Notable drops</h2>${dropTable(data.notableDrops)}` +
    `<h2>Where it dropped</h2>${lootRows ? table(Object.entries(byPlace).sort((a, b) => b[1] - a[1]),
      [['Zone', x => esc(x[0])], ['Motes and fragments', x => x[1]]]) : '<p class="dim">Loading…</p>'}`;
}

// ---------------------------------------------------------------- relevels

function renderRelevels() {
  relView = relView || store.get('relView') || 'splits';
  relAxis = relAxis || store.get('relAxis') || 'time';
  $$('[data-rel-view]').forEach(b => b.classList.toggle('on', b.dataset.relView === relView));
  $$('[data-rel-axis]').forEach(b => b.classList.toggle('on', b.dataset.relAxis === relAxis));
  const r = reinc(), js = r.journeys, rel = r.relevel;
  let h;
  if (relView === 'routes') {
    h = chart(js) + js.map(j => `<h2>${esc(j.trio)} ${esc(j.race)} <span class="dim">${day(j.reincarnated)}</span></h2>` +
      table(j.route, [['Leg', l => esc(l.label)], ['Levels', l => `${l.levelFrom ?? '?'}→${l.levelTo ?? '?'}`], ['Crawls', l => l.crawls],
        ['Min', l => num(l.activeMinutes, 0)], ['Lv/h', l => num(l.levelsPerHour, 1)], ['T5/h', l => num(l.t5PerHour, 0)]])).join('');
  } else {
    h = table(js, [['Trio', j => esc(j.trio)], ['Race', j => esc(j.race)], ['Rank', j => j.rank], ['Levels', j => `${j.levelFrom}→${j.levelNow}`],
      ['Active h', j => num(j.activeHours, 1)], ['Crawls', j => j.crawls], ['Kills', j => j.kills], ['Deaths', j => j.deaths],
      ['', j => j.done ? '<span class="good">done</span>' : j.etaHours != null ? `${num(j.etaHours, 1)} h to go` : '']], 'No relevels tracked yet.') +
      '<h2>Pace</h2>' + table(rel.paces, [['#', p => p.number], ['Trio', p => esc(p.trio)],
        ['Pace', p => p.pace == null ? '<span class="dim">not enough alike</span>' : `${num(p.pace, 2)}× <span class="dim">(${esc(p.kind)})</span>`],
        ['Hours compared', p => num(p.sharedHours, 1)], ['Grouped', p => num(p.groupedShare * 100, 0) + '%']]) +
      '<h2>Detours</h2>' + table(rel.detours, [['Where', d => esc(d.name)], ['Hours lost', d => num(d.hours, 1)], ['', d => esc(d.source)]], 'No detours worth naming.');
  }
  $('#relBody').innerHTML = h;
}

// Each journey's level against its active hours (or the other way round).
function chart(js) {
  const w = 760, hgt = 260, pad = 30, lines = js.map(j => j.curve || []);
  const maxH = Math.max(1, ...lines.flat().map(p => p.hours)), maxL = Math.max(2, ...lines.flat().map(p => p.level));
  const xy = p => relAxis === 'level'
    ? [pad + (p.level / maxL) * (w - 2 * pad), hgt - pad - (p.hours / maxH) * (hgt - 2 * pad)]
    : [pad + (p.hours / maxH) * (w - 2 * pad), hgt - pad - (p.level / maxL) * (hgt - 2 * pad)];
  const colors = ['#F0C860', '#8FD18F', '#7FB2E5', '#E06C5A', '#C89BE8'];
  return `<svg class="chart" viewBox="0 0 ${w} ${hgt}"><text x="${pad}" y="16" fill="#8D959E" font-size="11">${relAxis === 'level' ? 'hours by level' : 'level by active hours'}</text>` +
    lines.map((l, i) => `<polyline fill="none" stroke="${colors[i % colors.length]}" stroke-width="2" points="${l.map(p => xy(p).join(',')).join(' ')}"/>`).join('') + '</svg>';
}

// ---------------------------------------------------------------- ask

function askQuery() {
  const f = $('#askForm'), v = n => f.elements[n].value, i = n => v(n) === '' ? null : Number(v(n)), s = n => v(n) || null;
  return { q: v('q'), from: i('from'), to: i('to'), goal: s('goal'), at: i('at'), scope: v('scope'), diff: s('diff'), where: v('where'), with: v('with') };
}

function legsTable(legs) {
  return table(legs, [['Place', l => esc(l.place) + (l.beforePatch ? ' <span class="dim">before the patch</span>' : '')], ['Levels', l => `${l.from}–${l.to}`],
    ['Minutes', l => num(l.minutes, 0)], ['Per level', l => num(l.perLevel, 1)], ['Crawls', l => l.crawls], ['T5/h', l => num(l.t5PerHour, 0)],
    ['Last', l => esc(l.lastRun || '')]]);
}

function farmTable(rows) {
  return table(rows, [['Place', b => esc(b.place)], ['Crawls', b => b.crawls], ['Hours', b => num(b.hours, 1)], ['Lv/h', b => num(b.levelsPerHour, 2)],
    ['T5/h', b => num(b.t5PerHour, 0)], ['Above T5/h', b => num(b.highTierPerHour, 1)], ['Deaths/h', b => num(b.deathsPerHour, 1)]], 'Not enough crawls here yet.');
}

function renderAsk() {
  const a = askAnswer;
  if (!a) { $('#askBody').innerHTML = '<p class="dim">Ask a question.</p>'; return; }
  const f = $('#askForm');
  if (a.difficulty) f.elements.diff.innerHTML = '<option value="">Nearest</option>' +
    a.difficulty.options.map(o => `<option value="${esc(o.key)}">${esc(o.label)}</option>`).join('');
  let h = `<p class="dim">From ${a.visits} of your visits · level ${a.level} of ${a.levelCap} · rank ${a.rank} (+${a.xpExtra}% XP) · farm rate ${num(a.farmRate, 0)} T5-eq/h</p>`;
  if (a.q === 'level' && a.route) {
    const r = a.route;
    h += `<h2>Level ${r.from} to ${r.to} · ${num(r.minutes / 60, 1)} h · ${num(r.t5, 0)} T5-eq</h2>${legsTable(r.legs)}` +
      (r.gaps.length ? `<p class="dim">No reading for level${r.gaps.length > 1 ? 's' : ''} ${r.gaps.join(', ')}.</p>` : '') +
      (r.alternatives.length ? '<h3>Other places</h3>' + table(r.alternatives, [['Place', x => esc(x.place)], ['Minutes', x => num(x.minutes, 0)], ['Levels', x => `${x.from}–${x.to}`]]) : '') +
      (r.community ? `<h3>The community's route · ${num(r.community.minutes / 60, 1)} h</h3>` + table(r.community.legs, [['Place', x => esc(x.place)],
        ['Levels', x => `${x.from}–${x.to}`], ['Per level', x => num(x.perLevel, 1)], ['Players', x => x.players]]) : '');
  }
  if (a.q === 'farm' && a.farm) h += `<h2>Farming at ${a.farm.at} (${esc(a.farm.band)})</h2>${farmTable(a.farm.rows)}` +
    (a.farm.before ? `<p class="dim">Before the patch: ${esc(a.farm.before.place)} ${num(a.farm.before.t5PerHour, 0)} T5/h</p>` : '') +
    (a.farm.community ? '<h3>The community</h3>' + farmTable(a.farm.community) : '');
  if (a.q === 'diff' && a.difficulty) h += ['pick', 'community'].filter(k => a.difficulty[k]).map(k => {
    const p = a.difficulty[k];
    return `<h2>${k === 'pick' ? 'Yours' : 'The community'}: ${esc(p.zone)} ${p.from}–${p.to}</h2>` + table(p.columns, [['Difficulty', c => 'D' + c.d],
      ['Crawls', c => c.crawls], ['Lv/h', c => num(c.levelsPerHour, 2)], ['T5/h', c => num(c.t5PerHour, 0)], ['Deaths/h', c => num(c.deathsPerHour, 1)], ['Kills/min', c => num(c.killsPerMinute, 1)]]);
  }).join('') || '<p class="dim">No place played on two difficulties near this level yet.</p>';
  if (a.q === 'dmg' && a.damage) h += `<h2>Damage at ${a.damage.at}</h2>` + table(a.damage.rows, [['Place', d => esc(d.place)], ['Crawls', d => d.crawls],
    ['Your DPS', d => num(d.dps, 0)], ['Community DPS', d => d.community == null ? '' : num(d.community, 0)], ['Players', d => d.players || '']]);
  if (a.q === 'places' && a.places) {
    const levels = a.places.levels, lv = levels.find(x => x.level === placeLevel) || levels.find(x => x.rows.length) || levels[0];
    h += `<div data-ask-step="place"><h2>Places at level <select id="placeLevel">${levels.map(x =>
      `<option ${lv && x.level === lv.level ? 'selected' : ''}>${x.level}</option>`).join('')}</select> <span class="dim">${esc(lv ? lv.window : '')}</span></h2>` +
      table(lv ? lv.rows : [], [['Place', p => esc(p.place) + (p.fading ? ' <span class="amber">fading</span>' : '')], ['Crawls', p => p.crawls],
        ['Lv/h', p => num(p.levelsPerHour, 2)], ['T5/h', p => num(p.t5PerHour, 0)], ['Kills/min', p => num(p.killsPerMinute, 1)], ['Last', p => esc(p.last)]]) +
      '<h3>Every stretch</h3>' + table(a.places.map, [['Place', m => esc(m.place)], ['From', m => m.level], ['Gained', m => num(m.gained, 2)],
        ['Lv/h', m => num(m.levelsPerHour, 2)], ['Trio', m => esc(m.trio)], ['When', m => day(m.start)]]) + '</div>';
  }
  $('#askBody').innerHTML = h;
}

// ---------------------------------------------------------------- upgrade

function upItemList() { return new Set(((upg && upg.gear) || []).filter(g => g.tier > 0).map(g => g.name)); }

function askUpgrade() {
  const r = upReq || UP_DEFAULT, on = r.gear.filter(g => g.on);
  upSent = on.slice(1).map(g => r.gear.indexOf(g));
  post('upgrade', { request: { target: r.target, tier: r.tier, progress: r.progress, goal: r.goal, vtps: r.vtps,
    copies: on.slice(1).map(g => ({ tier: g.tier, progress: g.progress })) } });
}

function renderUpgrade() {
  upReq = upReq || JSON.parse(store.get('upReq') || 'null') || Object.assign({}, UP_DEFAULT, { gear: [] });
  const r = upReq, items = [...upItemList()];
  if (upg) upItemsKey = (upg.export.updated || '') + '|' + items.length;
  $('#upForm').innerHTML = `<div class="card"><div class="row">
    <label>Upgrade <select data-up="target"><option value="gear" ${r.target === 'gear' ? 'selected' : ''}>Gear</option><option value="spell" ${r.target === 'spell' ? 'selected' : ''}>A spell</option></select></label>
    <label>Item <select data-up="item"><option value="">—</option>${items.map(i => `<option ${i === r.item ? 'selected' : ''}>${esc(i)}</option>`).join('')}</select></label>
    <label>Tier <input type="number" min="0" max="10" data-up="tier" value="${r.tier}"></label>
    <label>Progress <input type="number" min="0" data-up="progress" value="${r.progress}"></label>
    <label>Goal <input type="number" min="1" max="10" data-up="goal" value="${r.goal}"></label>
    <label>VTPS <input type="number" min="0" data-up="vtps" value="${r.vtps}"></label>
    <button class="primary" data-up-plan>Plan</button></div>
    ${r.gear.length ? '<h3>Copies</h3>' + table(r.gear, [['Use', g => `<input type="checkbox" data-up-copy="${r.gear.indexOf(g)}" ${g.on ? 'checked' : ''}>`],
      ['Tier', g => g.tier], ['Progress', g => g.progress], ['Where', g => esc(g.place)]]) : ''}
    ${upg ? `<p class="dim">${upg.export.present ? `Inventory from ${esc(upg.export.file)}, ${day(upg.export.updated)}` : 'No inventory export yet: type /outputfile inventory in the game.'}</p>` : ''}</div>`;
  const b = upg && upg.bank, tiers = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10];
  $('#upBank').innerHTML = `<h2>Mote bank</h2><div class="card">${b ? table(tiers.filter(t => b.banked[t] || b.carried[t] || b.stored.motes[t] || b.stored.fragments[t]),
      [['Tier', t => t], ['Motes', t => b.banked[t]], ['Fragments', t => b.carried[t]]], 'Nothing banked.') +
      `<p class="dim">${b.entered ? 'Entered ' + day(b.entered) + ', with what was looted and offered since.' : 'Not entered yet.'}</p>` : ''}
    <div class="row">${tiers.map(t => `<label>T${t} motes <input type="number" min="0" size="4" data-bank="motes" data-tier="${t}" value="${b ? b.stored.motes[t] || 0 : 0}"></label>`).join('')}</div>
    <div class="row">${tiers.map(t => `<label>T${t} frags <input type="number" min="0" size="4" data-bank="fragments" data-tier="${t}" value="${b ? b.stored.fragments[t] || 0 : 0}"></label>`).join('')}</div>
    <div class="row"><label>VTPS <input type="number" min="0" id="bankVtps" value="${b ? b.vtps : 0}"></label><button data-bank-save>Save the bank</button></div></div>`;
  const p = upg && upg.plan;
  $('#upPlan').innerHTML = !p ? '' : `<h2>The plan: tier ${p.fromTier} → ${p.endTier} (goal ${p.goal})</h2><div class="card">
    <p>${p.pointsNeeded} points · costs ${num(p.costT5, 1)} T5-eq · ${num(p.farmT5, 1)} T5-eq still to farm${p.costOtherWay != null ? ` · the other way ${num(p.costOtherWay, 1)}` : ''}</p>` +
    table(p.steps, [['Offer', s => `${s.count} × ${esc(s.kind === 'Fragment' ? 'Fragment of ' + s.tier : s.tier)}`], ['Points each', s => s.pointsEach],
      ['From', s => `${s.startTier}+${s.startProgress}`], ['To', s => `${s.endTier}+${s.endProgress}`], ['Copy', s => s.copy ? upSent[s.copy - 1] != null ? '#' + (upSent[s.copy - 1] + 1) : s.copy : '']]) +
    (p.condense.length ? '<h3>Condense first</h3>' + table(p.condense, Object.keys(p.condense[0]).map(k => [k, c => esc(c[k])])) : '') + '</div>';
}

// ---------------------------------------------------------------- settings and sharing

function renderSettings() {
  const s = data.settings, opt = (v, cur, label) => `<option value="${esc(v)}" ${String(v) === String(cur) ? 'selected' : ''}>${esc(label)}</option>`;
  const check = (key, on, label) => `<label><input type="checkbox" data-setting="${key}" ${on ? 'checked' : ''}>${esc(label)}</label>`;
  $('#settingsBody').innerHTML = `<div class="grid">
  <div class="card"><h2>Estimates</h2><div class="row">
    <label>A fragment is worth <select data-setting="fragmentValue">${opt('', s.fragmentRecommended ? '' : s.fragmentValue, 'recommended (' + num(s.fragmentRecommendedValue, 2) + ')')}
      ${s.fragmentChoices.map(c => opt(c.value, s.fragmentRecommended ? '' : s.fragmentValue, `${num(c.value, 2)} T5 (goal ${c.goal})`)).join('')}</select></label>
    <label>Goal <select data-setting="goal">${opt('balanced', s.goal, 'Balanced')}${opt('speed', s.goal, 'Speed')}${opt('motes', s.goal, 'Motes')}${opt('rare', s.goal, 'Rare drops')}</select></label>
    <label>Farm rate from <select data-setting="farmRateMode">${opt('best', s.farmRateMode, 'your best place')}${opt('usual', s.farmRateMode, 'your usual')}${opt('manual', s.farmRateMode, 'the number below')}</select></label>
    <label>Farm rate (T5-eq/h) <input type="number" id="farmRate" min="1" max="1000" value="${num(s.farmRate, 0)}"></label></div></div>
  <div class="card"><h2>Overlays</h2>
    ${check('overlaysOnlyWithGame', s.overlaysOnlyWithGame, 'Only while EverQuest runs')}<br>${check('overlaysLocked', s.overlaysLocked, 'Locked (clicks pass through)')}<br>
    ${check('arrangeOverlays', s.arranging, 'Arranging')}<br>${check('sound', s.sound, 'Chime on a drop above T5')}
    ${s.overlays.map(o => `<h3>${esc(o.name)}</h3><p class="dim">${esc(o.about)}</p><div class="row">${check(`overlay.${o.id}.visible`, o.visible, 'Shown')}
      <label>Background <input type="range" min="0.3" max="1" step="0.05" data-setting="overlay.${o.id}.opacity" value="${o.opacity}"></label>
      ${o.id === 'crawl' ? `<label>Size <select data-setting="overlay.crawl.size">${['Compact', 'Standard', 'Detailed'].map(v => opt(v, o.options.size, v)).join('')}</select></label>
        <label>Mode <select data-setting="overlay.crawl.mode">${['Auto', 'Leveling', 'Farming'].map(v => opt(v, o.options.mode, v)).join('')}</select></label>` : ''}
      ${o.id === 'meter' ? `<label>A fight ends after <select data-setting="overlay.meter.fightEnd">${['3', '5', '8', '10', '15', '30'].map(v => opt(v, o.options.fightEnd, v + ' s')).join('')}</select></label>` : ''}
      </div>`).join('')}</div>
  <div class="card"><h2>BelleTia</h2>
    <label>At start <select data-setting="startWindow">${opt('Open', s.startWindow, 'Open this window')}${opt('Minimized', s.startWindow, 'Minimized')}${opt('Tray', s.startWindow, 'In the tray')}</select></label><br>
    ${check('beta', s.beta, 'Beta: new features early, and the community numbers')}${s.onBetaBuild ? ' <span class="dim">(this is a beta build)</span>' : ''}<br>
    ${check('usage', s.usage, 'Send anonymous usage counts')} <button data-usage-preview>What is sent</button>
    ${usagePreview ? `<pre>${esc(usagePreview)}</pre>` : ''}
    <p>Version ${esc(s.version)}${s.pendingUpdate ? ` · <b class="gold">${esc(s.pendingUpdate)} is ready</b> <button data-action="restartUpdate">Restart to update</button>` : ''}
      ${s.updatesEnabled ? '<button data-action="checkUpdates">Check for updates</button>' : ''}</p>
    <p class="dim">Logs: ${esc(s.logsDir)} · ${esc(s.character)}</p>
    <button data-action="changeCharacter">Change character</button> <button data-action="openData">Open the data folder</button> <button data-action="tour">The tour again</button></div>
  </div>`;
  renderShare();
}

function renderShare() {
  const box = $('#shareBox');
  if (!box || !data) return;
  const s = shareStatus || { enabled: data.settings.shareEnabled }, b = (action, label, cls) => `<button data-share="${action}" class="${cls || ''}">${label}</button>`;
  // Joining the player of another PC: a claim once this PC shares, turning sharing on with the code while it does not.
  const link = buttons => `<p><button data-share-link>${shareLinkOpen ? 'Hide' : 'I share from another PC'}</button></p>` +
    (shareLinkOpen ? `<div class="row"><label>Link code from the other PC <input id="shareClaim"></label>${buttons}</div>` : '');
  let h = '<div class="card">';
  if (s.enabled) {
    h += `<p>Sharing is ${s.paused ? '<b class="amber">paused</b>' : '<b class="good">on</b>'}${s.from ? ' from ' + esc(s.from) : ''}${s.busy ? ' · working…' : ''}
      ${s.pending ? ` · ${s.pending} to send` : ''}${s.lastUpload ? ' · last sent ' + day(s.lastUpload) + ' ' + clock(s.lastUpload) : ''}</p>` +
      (s.counts ? table(Object.entries(s.counts), [['On the server', x => esc(x[0])], ['', x => x[1]]]) : '') +
      (s.pcs ? `<p class="dim">${s.pcs} PC${s.pcs > 1 ? 's' : ''} share as you.</p>` : '') +
      b(s.paused ? 'resume' : 'pause', s.paused ? 'Resume' : 'Pause') + ' ' + b('sync', 'Send now') + ' ' + b('link', 'Link another PC') + ' ' +
      b('enroll', 'Invite someone') + ' ' + b('delete', 'Delete everything shared', 'warn') + link(b('claim', 'Link'));
    if (s.code) h += `<p>Link code <b class="gold">${esc(s.code.code)}</b> until ${clock(s.code.expires)} <button data-copy="${esc(s.code.code)}">Copy</button></p>`;
    if (s.enrollCode) h += `<p>Invite code <b class="gold">${esc(s.enrollCode.code)}</b> until ${clock(s.enrollCode.expires)} <button data-copy="${esc(s.enrollCode.code)}">Copy</button></p>`;
  } else {
    h += `<p>Sharing is off. Shared crawls carry no names: a salted code stands for your character.</p>
      ${s.requireEnrollment ? '<p class="dim">Sharing needs an invite code from someone who shares, or a link code from your other PC.</p>' : ''}
      <div class="row"><label>Invite code <input id="shareCode"></label>${b('on-all', 'Share everything', 'primary')} ${b('on-new', 'Share from now on')}</div>
      ${link(b('on-all', 'Link and share everything', 'primary') + ' ' + b('on-new', 'Link and share from now on'))}`;
  }
  if (s.notice) h += `<p class="good">${esc(s.notice)}</p>`;
  if (s.error) h += `<p class="warn">${esc(s.error)}</p>`;
  h += `<p>${b('preview', 'Preview what is sent')}</p>`;
  if (sharePreview) h += table(Object.entries(sharePreview.counts || {}), [['Would send', x => esc(x[0])], ['', x => x[1]]]) +
    `<pre>${esc(JSON.stringify(sharePreview.examples, null, 1))}</pre>`;
  box.innerHTML = h + '</div>';
}

function shareAction(action) {
  const code = id => ($('#' + id) || {}).value || null;
  if (action === 'preview') return post('sharePreview');
  if (action === 'on-all' || action === 'on-new') return post('share', { action: 'on', history: action === 'on-all' ? 'all' : 'new', enroll: code('shareCode'), link: code('shareClaim') });
  if (action === 'claim') return post('share', { action: 'claim', code: code('shareClaim') });
  if (action === 'delete' && !confirm('Delete everything you shared from the server, and turn sharing off?')) return;
  post('share', { action });
}

// ---------------------------------------------------------------- campaign

const campView = () => data.reincarnate.campaign;
const campCopy = p => JSON.parse(JSON.stringify(p));
function campPlan() { return campLocal || campView().plan; }

function campSend(plan, rebuild) {
  campSentFrom = JSON.stringify(plan);
  post('campaign', { plan, rebuild: !!rebuild });
}

function renderCampaign() {
  const v = campView(), r = reinc(), body = $('#campBody');
  if (campLocal) { body.innerHTML = campGoals(r); return; }
  const goal = g => `<span class="chip ${g.atEnd >= g.target ? 'good' : 'warn'}">${esc(g.key)} ${g.now}→${g.atEnd}/${g.target}</span>`;
  let h = `<div class="card"><p>${v.done} run${v.done === 1 ? '' : 's'} done · ${v.left} to go · the fewest that can do it: ${v.floor.runs}
    · total experience ×${num(v.totalXp, 1)} · Completionist ${v.completionistNow}→${v.completionistAtEnd}${v.classesDoneAt != null ? ` · every class goal met by run ${v.classesDoneAt}` : ''}</p>
    <div>${v.goals.map(goal).join('') || '<span class="dim">No goals yet.</span>'}</div>
    <p><button data-camp="edit">Change the goals</button> <button data-camp="rebuild">Rebuild the rows</button>
    ${v.presets.map(p => `<button data-camp-preset="${esc(p.name)}" title="${p.runs} runs">${esc(p.label)} (${p.runs})</button>`).join(' ')}</p></div>`;
  h += '<h2>Loadouts</h2>' + table(v.loadouts, [['#', l => l.index + 1], ['Race', l => esc(l.race)],
    ['Classes', l => l.classes.map((c, slot) => `<button class="chip" data-cl="${l.index}" data-pick="${slot}">${esc(c)}</button>`).join('')],
    ['Times', l => `${l.done}/${l.times}`], ['XP', l => l.xp ? '×' + num(l.xp, 1) : ''], ['', l => (l.pinned ? '📌 ' : '') +
      `<button data-cl="${l.index}" data-act="menu">⋯</button>` + (campSwap === l.index ? campSwaps(l.index) : '')]], 'No rows yet: rebuild the rows to get a plan.');
  if (v.fixes && v.fixes.length) h += '<h2>This plan misses a goal or runs long</h2>' + v.fixes.map((f, i) =>
    `<div class="card fix">${esc(f.label)} <button data-camp-fix="${i}">Use it</button></div>`).join('');
  h += '<h2>Runs</h2>' + table(v.runs, [['#', x => x.n], ['Race', x => esc(x.race)], ['Classes', x => esc(x.classes.join('/'))], ['', x => esc(x.state)],
    ['Rank after', x => x.rankAfter || ''], ['XP', x => x.xp ? '×' + num(x.xp, 1) : ''],
    ['Pays for', x => x.gains.map(g => `<span class="chip">${esc(g.key)} ${g.rank}</span>`).join('') + (x.past.length ? ` <span class="dim">past: ${esc(x.past.join(', '))}</span>` : '')]]);
  if (v.offPlan.length) h += '<h2>Off the plan</h2>' + table(v.offPlan, [['When', x => day(x.at)], ['Race', x => esc(x.race)], ['Trio', x => esc(x.trioKey)]]);
  h += `<h2>Before the plan · ${v.before}</h2>` + table(v.played || [], [['When', x => day(x.at)], ['Race', x => esc(x.race)], ['Trio', x => esc(x.trioKey)]],
    v.unseen ? `${v.unseen} reincarnations from your counts.` : 'None.');
  body.innerHTML = h;
  if (campPopAt) campOpenPop(campPopAt.what, $(campPopAt.selector));
}

function campSwaps(i) {
  const o = campOpts && campOpts.index === i && campOpts.options;
  return !o ? ' <span class="dim">…</span>' : '<div>' + (o.swaps.map((s, k) => `<button data-camp-swap="${k}">${esc(s.label)}</button>`).join(' ') || 'No other trio fits.') + '</div>';
}

function campWantOptions(i) {
  const plan = JSON.stringify(campPlan());
  if (campOpts && campOpts.index === i && campOpts.plan === plan) return;
  campOpts = { index: i, plan, options: null };
  post('campaignOptions', { plan: campPlan(), index: i });
}

function campOpenPop(what, el) {
  const pop = $('#campPop'), plan = campPlan(), row = plan.loadouts[what.i];
  if (!el || !row) return campClosePop();
  campPopAt = { what, selector: `#campBody [data-cl="${what.i}"][${what.kind === 'pick' ? `data-pick="${what.slot}"` : 'data-act="menu"'}]` };
  if (what.kind === 'pick') {
    campWantOptions(what.i);
    const o = campOpts.options;
    pop.innerHTML = `<b>${esc(row.race)}, slot ${what.slot + 1}</b><div>` + (!o ? 'Loading…' : o.classes[what.slot].map(c =>
      `<button class="chip ${c.state}" data-camp-choice="${esc(c.value)}" ${c.state === 'taken' ? 'disabled' : ''}>${esc(c.value)}</button>`).join('')) +
      `</div>${o ? '<b>Race</b><div>' + o.races.map(c => `<button class="chip ${c.state}" data-camp-race="${esc(c.value)}">${esc(c.value)}</button>`).join('') + '</div>' : ''}`;
  } else pop.innerHTML = [['pin', row.pinned ? 'Unpin' : 'Pin'], ['mark', 'Mark a run done'], ['unmark', 'Unmark a run'],
    ['more', 'One more time'], ['swap', 'Other trios'], ['remove', 'Remove the row']].map(x => `<button data-camp-row="${x[0]}">${x[1]}</button>`).join('<br>');
  const box = el.getBoundingClientRect(), main = $('#main').getBoundingClientRect();
  pop.style.left = (box.left - main.left) + 'px';
  pop.style.top = (box.bottom - main.top + $('#main').scrollTop + 4) + 'px';
  pop.hidden = false;
}

function campClosePop() { campPopAt = null; const pop = $('#campPop'); if (pop) pop.hidden = true; }

function campRowAction(act) {
  const i = campPopAt.what.i, plan = campCopy(campPlan()), row = plan.loadouts[i];
  campClosePop();
  if (act === 'swap') { campSwap = i; campWantOptions(i); return renderCampaign(); }
  if (act === 'pin') row.pinned = !row.pinned;
  if (act === 'mark') row.marked = Math.min(row.times, row.marked + 1);
  if (act === 'unmark') row.marked = Math.max(0, row.marked - 1);
  if (act === 'more') row.times = Math.min(3, row.times + 1);
  if (act === 'remove') plan.loadouts.splice(i, 1);
  campSend(plan, false);
}

function campApply(delta) {
  const plan = campCopy(campPlan());
  if (delta.row < 0) return;
  plan.loadouts[delta.row].race = delta.race;
  plan.loadouts[delta.row].classes = delta.classes;
  campClosePop();
  campSend(plan, false);
}

function campGoals(r) {
  const p = campLocal, keys = r.preferences.map(x => x.key);
  const count = (kind, key, name) => `<div><span>${esc(name)}</span><select data-camp-goal="${kind}" data-key="${esc(key)}">${[0, 1, 2, 3].map(n =>
    `<option ${(p[kind][key] || 0) === n ? 'selected' : ''}>${n}</option>`).join('')}</select></div>`;
  return `<div class="card"><p>Pick the rank each class and race should reach (0 leaves it out).</p>
    <h3>Classes</h3><div class="counts-grid">${r.classes.map(c => count('classes', c.key, c.name)).join('')}</div>
    <h3>Races</h3><div class="counts-grid">${r.races.map(c => count('races', c.key, c.name)).join('')}</div>
    <p><button data-camp="more">${campMore ? 'Fewer options' : 'More options'}</button></p>
    ${campMore ? `<h3>The first run pays for (up to three)</h3><div>${[...Object.keys(p.classes).map(k => 'class:' + k), ...Object.keys(p.races).map(k => 'race:' + k)]
        .map(k => `<label><input type="checkbox" data-camp-first="${esc(k)}" ${p.first.includes(k) ? 'checked' : ''}>${esc(k)}</label>`).join(' ')}</div>
      <h3>Races not open to you yet</h3><div>${r.races.map(x => `<label><input type="checkbox" data-camp-locked="${esc(x.key)}" ${p.locked.includes(x.key) ? 'checked' : ''}>${esc(x.name)}</label>`).join(' ')}</div>
      <h3>Prefer trios with</h3><div>${r.preferences.map(x => `<label title="${esc(x.hint)}"><input type="checkbox" data-camp-prefer="${esc(x.key)}" ${(p.prefer.length ? p.prefer : keys).includes(x.key) ? 'checked' : ''}>${esc(x.name)}</label>`).join(' ')}</div>` : ''}
    <p><button class="primary" data-camp="build">Build the plan</button> <button data-camp="cancel">Cancel</button></p></div>`;
}

function campClick(t) {
  const v = campView();
  if (t.dataset.camp === 'edit') { campLocal = campCopy(v.plan); if (!campLocal.prefer.length) campLocal.prefer = reinc().preferences.map(x => x.key); }
  if (t.dataset.camp === 'cancel') campLocal = null;
  if (t.dataset.camp === 'more') campMore = !campMore;
  if (t.dataset.camp === 'rebuild') campSend(v.plan, true);
  if (t.dataset.camp === 'build') { campSend(campLocal, true); campLocal = null; }
  if (t.dataset.campPreset) campSend(v.presets.find(p => p.name === t.dataset.campPreset).plan, false);
  if (t.dataset.campFix) { const plan = campCopy(v.plan); plan.loadouts = v.fixes[+t.dataset.campFix].loadouts; campSend(plan, false); }
  if (t.dataset.campSwap && campOpts && campOpts.options) { const plan = campCopy(campPlan()); plan.loadouts = campOpts.options.swaps[+t.dataset.campSwap].loadouts; campSwap = null; campSend(plan, false); }
  if (t.dataset.campChoice || t.dataset.campRace) {
    const o = campOpts.options, c = t.dataset.campChoice ? o.classes[campPopAt.what.slot].find(x => x.value === t.dataset.campChoice) : o.races.find(x => x.value === t.dataset.campRace);
    return campApply(c.delta);
  }
  if (t.dataset.campRow) return campRowAction(t.dataset.campRow);
  if (t.dataset.cl != null && t.dataset.pick != null) return campOpenPop({ kind: 'pick', i: +t.dataset.cl, slot: +t.dataset.pick }, t);
  if (t.dataset.cl != null && t.dataset.act === 'menu') return campOpenPop({ kind: 'menu', i: +t.dataset.cl }, t);
  renderCampaign();
}

// ---------------------------------------------------------------- help

function renderRoadmap() {
  $('#roadmap').innerHTML = roadmapMessage ? `<p class="dim">${esc(roadmapMessage)}</p>` : !roadmapItems ? '<p class="dim">Loading…</p>' :
    roadmapItems.map(it => `<div class="card"><b>${esc(it.title || it.id)}</b> <span class="dim">${esc(it.state || '')}</span><p>${esc(it.text || it.body || '')}</p>
      <button data-vote="${esc(it.id)}" data-on="${it.mine ? '' : '1'}">${it.mine ? 'Voted ✓' : 'I want this'}</button> <span class="dim">${it.votes ?? ''}</span></div>`).join('');
}

function sendFeedback() {
  const file = $('#fbShot').files[0], send = shot => post('feedback', { kind: $('#fbKind').value, text: $('#fbText').value,
    contact: $('#fbContact').value, withErrors: $('#fbErrors').checked, page: current, from: 'help', shot });
  if (!$('#fbText').value.trim()) return;
  $('#fbReply').textContent = 'Sending…';
  if (!file) return send(null);
  const reader = new FileReader();
  reader.onload = () => send(reader.result);
  reader.readAsDataURL(file);
}

// ---------------------------------------------------------------- wiring

document.addEventListener('click', e => {
  const t = e.target.closest('button, [data-cl]');
  if (!t) { if (!e.target.closest('#campPop')) campClosePop(); return; }
  const d = t.dataset;
  if (d.page) return show(d.page);
  if (d.action) return post('action', { action: d.action });
  if (d.homePick) { store.set('homePick', JSON.stringify({ pick: d.homePick, auto: homeMode(reinc()).auto })); return renderHome(); }
  if ('setCounts' in d || t.id === 'editCounts') { editingCounts = !editingCounts; return render(current); }
  if (d.count) return changeCount(d.count, t.classList.contains('add') ? 1 : -1);
  if ('countsReset' in d) { post('countsReset'); reinc().classes.concat(reinc().races).forEach(x => x.entered = null); return render(current); }
  if (d.notice) {
    post('notice', { id: d.notice, action: d.noticeAction });
    data.settings.noticesSeen = (data.settings.noticesSeen || []).concat(d.notice);
    if (d.noticeAction === 'settings') show('settings'); else renderHomeNotice();
    return;
  }
  if (d.homeShare) {
    if (d.homeShare === 'yes') post('chooseSharing', { code: ($('#homeShareCode') || {}).value || null });
    else setting('shareIntroSeen', true);
    data.settings.shareIntroSeen = true;
    return renderHomeShare();
  }
  if (d.relView) { relView = d.relView; store.set('relView', relView); return renderRelevels(); }
  if (d.relAxis) { relAxis = d.relAxis; store.set('relAxis', relAxis); return renderRelevels(); }
  if (d.share) return shareAction(d.share);
  if ('shareLink' in d) { shareLinkOpen = !shareLinkOpen; return renderShare(); }
  if (d.copy) return post('copy', { value: d.copy });
  if ('usagePreview' in d) return post('usagePreview');
  if (d.vote) return post('vote', { item: d.vote, on: d.on === '1' });
  if ('upPlan' in d) { store.set('upReq', JSON.stringify(upReq)); return askUpgrade(); }
  if ('bankSave' in d) {
    const tiers = kind => { const a = new Array(11).fill(0); $$(`[data-bank=${kind}]`).forEach(i => a[+i.dataset.tier] = +i.value || 0); return a; };
    post('bank', { value: { motes: tiers('motes'), fragments: tiers('fragments'), vtps: +$('#bankVtps').value || 0 } });
    return askUpgrade();
  }
  if (t.id === 'fbSend') return sendFeedback();
  if (t.id === 'fbMine') return post('myReports');
  if (t.closest('#page-campaign')) return campClick(t);
});

document.addEventListener('change', e => {
  const t = e.target, d = t.dataset;
  if (d.setting) {
    const value = t.type === 'checkbox' ? t.checked : t.type === 'range' ? Number(t.value)
      : d.setting === 'fragmentValue' ? (t.value === '' ? null : Number(t.value)) : t.value;
    return setting(d.setting, value);
  }
  if (t.id === 'farmRate') return post('farmRate', { value: Number(t.value) });
  if (t.id === 'placeLevel') { placeLevel = Number(t.value); return renderAsk(); }
  if (d.up) {
    upReq[d.up] = t.type === 'number' ? Number(t.value) : t.value;
    if (d.up === 'item') upReq.gear = ((upg && upg.gear) || []).filter(g => g.name === t.value && g.tier > 0)
      .flatMap(g => Array.from({ length: g.count }, () => ({ tier: g.tier, progress: 0, place: g.place, on: true })));
    if (d.up === 'item' && upReq.gear.length) upReq.tier = upReq.gear[0].tier;
    return renderUpgrade();
  }
  if (d.upCopy) { upReq.gear[+d.upCopy].on = t.checked; return; }
  if (d.campGoal) { const n = Number(t.value); if (n) campLocal[d.campGoal][d.key] = n; else delete campLocal[d.campGoal][d.key]; return renderCampaign(); }
  const toggle = (list, key) => t.checked ? list.concat(key) : list.filter(x => x !== key);
  if (d.campFirst) { campLocal.first = toggle(campLocal.first, d.campFirst).slice(0, 3); return renderCampaign(); }
  if (d.campLocked) { campLocal.locked = toggle(campLocal.locked, d.campLocked); return; }
  if (d.campPrefer) { campLocal.prefer = toggle(campLocal.prefer, d.campPrefer); return; }
});

$('#askForm').addEventListener('submit', e => { e.preventDefault(); post('ask', askQuery()); });

if (window.chrome && window.chrome.webview) {
  window.chrome.webview.addEventListener('message', e => receive(e.data));
  window.chrome.webview.postMessage('ready');
}
