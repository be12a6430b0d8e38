/*
 * Holds the browser-side review interface for the 3D viewer as one C# verbatim string and returns
 * it after passing it through TacticalWebGlEngineJs.CompactScriptSource. The script creates the
 * global window.TacticalReviewUi. It looks up window.TacticalSandboxEngine on every call, so the
 * engine only has to exist by the time a function runs, not when the script is parsed.
 * mountUi(data) runs first and fills the bookmarks, pins, overlay options and component tree.
 * render2dHudOverlay draws one HUD frame: occInit clears the shared obstacle list occ, and each
 * block it draws afterwards adds its box so that later blocks can steer around it.
 */
using System;

namespace HydroStudio
{
    /// <summary>
    /// Static, and holds no data except the constant script text. Every member derives its result
    /// from ReviewUiBody each time it is called, and nothing is cached in this class.
    /// </summary>
    public static class TacticalWebGlReviewUiJs
    {
        /// <summary>
        /// Inside this verbatim string, each doubled quote becomes a single quote in the emitted
        /// JavaScript, so class=""tf-title"" reaches the browser as class="tf-title". A lone quote
        /// typed while editing ends the C# literal early. The inline onclick and oninput handlers
        /// call TacticalReviewUi.toggleFolderVis, toggleIsolate, toggleMeshVis, setMeshOpacity and
        /// toggleBimOrigColor through the global name, so those keys of the returned object must
        /// keep their names. A pin stores its position as fractions of its element's bounding box:
        /// x = 5 in a box spanning 0 to 20 is stored as 0.25. The pin is drawn as moved once the
        /// point rebuilt from the box lies more than 0.25 scene units from its saved point.
        /// </summary>
        private const string ReviewUiBody = @"window.TacticalReviewUi = (function() {
  const $id = s => document['getElementById'](s);
  const FONT_UI = '""Microsoft JhengHei UI"",sans-serif';
  const getE = () => window.TacticalSandboxEngine;
  const proj2s = (x, y, z, w, h) => getE().projectWorldRelToScreen(x, y, z, w, h);
  // 介面文字一律取自匯出器寫入之 hudText（依匯出語言）；{0}、{1}… 為代入值
  const L = (k, ...a) => getE().tf(k, ...a);
  const OVERLAY_MODES = Array.from({ length: 11 }, (_, id) => ({ id }));

  const ui = {
    reviewerLargeMode: false,
    activeTool: 'orbit',     // orbit | measure_tri | pin_flag | clip_pick_line
    measurePtA: null,
    measurePtB: null,
    hoverSnap: null,
    cursorX: -100, cursorY: -100,
    reviewPins: [],
    bookmarks: [],
    dualCompareOpen: false,
    intrinsicDiffMap: {}
  };

  function initBookmarks(data) {
    const E = getE(), st = E.state;
    const dz = st.maxZ - st.minZ;
    const baseDist = st.dist;
    ui.bookmarks = (Array.isArray(data.bookmarks) && data.bookmarks.length > 0) ? data.bookmarks : [
      { title: L('bm0'), azDeg: -55, elDeg: 32, fovDeg: 18, orthoMode: false, pivot: st.pivot.slice(), dist: baseDist },
      { title: L('bm1'), azDeg: -45, elDeg: 35.264, fovDeg: 18, orthoMode: true, pivot: st.pivot.slice(), dist: baseDist },
      { title: L('bm2'), azDeg: -90, elDeg: 88.5, fovDeg: 18, orthoMode: true, pivot: st.pivot.slice(), dist: baseDist * 1.05 },
      { title: L('bm3'), azDeg: -22, elDeg: 14, fovDeg: 28, orthoMode: false, pivot: [st.pivot[0]*0.6, st.pivot[1]*0.6, st.minZ + dz*0.24], dist: baseDist * 0.42 }
    ];
    const bar = $id('bookmarkBar');
    if (bar) {
      bar.innerHTML = '';
      ui.bookmarks.forEach((bm, idx) => {
        const b = document.createElement('button');
        b.className = 't-btn bm-chip';
        b.textContent = '⌖ ' + bm.title;
        b.onclick = () => E.animateCameraTo(bm, 420);
        bar.appendChild(b);
      });
    }
  }

  // ── 建立左側七大工程專業階層構件樹 [01]～[07]（含顯隱、Isolate 單獨聚焦、不透明度滑桿） ──
  function buildComponentTree() {
    const E = getE();
    const host = $id('treeContainer');
    if (!host) return;
    host.innerHTML = '';
    const folders = ['01', '02', '03', '04', '05', '06', '07'];

    folders.forEach(code => {
      const title = L('f' + code);
      const items = E.CPU_MESH_CACHE.filter(m => m.folderCode === code);
      const wrap = document.createElement('div');
      wrap.className = 'tree-folder';
      const hd = document.createElement('div');
      hd.className = 'tree-folder-hd';
      hd.innerHTML = `<span class=""tf-title"">${title} <small>(${items.length})</small></span>` +
        `<span class=""tf-ops"">` +
        `<button class=""mini-ic"" title=""${L('tVisAll')}"" onclick=""TacticalReviewUi.toggleFolderVis('${code}', event)"">👁</button>` +
        `<button class=""mini-ic"" title=""${L('tIsoAll')}"" onclick=""TacticalReviewUi.toggleIsolate('${code}', event)"">◎</button>` +
        `</span>`;
      wrap.appendChild(hd);

      const list = document.createElement('div');
      list.className = 'tree-children';
      items.forEach(cm => {
        const row = document.createElement('div');
        row.className = 'tree-item' + (E.state.selectedId === cm.id ? ' selected' : '');
        row.id = 'tree_row_' + cm.id;
        row.onclick = () => selectComponent(cm.id, true);
        row.innerHTML = `<div class=""ti-main""><span class=""ti-name"">${esc(dispName(cm))}</span>` +
          `<span class=""tf-ops"">` +
          `<button class=""mini-ic"" title=""${L('tVis')}"" onclick=""TacticalReviewUi.toggleMeshVis('${cm.id}', event)"">👁</button>` +
          `<button class=""mini-ic"" title=""${L('tIso')}"" onclick=""TacticalReviewUi.toggleIsolate('${cm.id}', event)"">◎</button>` +
          `</span></div>` +
          `<div class=""ti-sub""><span>${L('tOpacity')}</span><input type=""range"" min=""0.15"" max=""1"" step=""0.05"" value=""${cm.opacity}"" ` +
          `onclick=""event.stopPropagation()"" oninput=""TacticalReviewUi.setMeshOpacity('${cm.id}', this.value)"" /></div>`;
        list.appendChild(row);
      });
      wrap.appendChild(list);
      host.appendChild(wrap);
    });
  }

  function selectComponent(id, flyTo) {
    const E = getE();
    const cm = E.CPU_MESH_CACHE.find(x => x.id === id);
    E.state.selectedId = cm ? cm.id : null;
    document.querySelectorAll('.tree-item').forEach(el => el.classList.toggle('selected', el.id === 'tree_row_' + id));
    const card = $id('summaryCapsule');
    if (cm && card) {
      if (flyTo) E.focusMeshById(cm.id, 420);
      const intr = ui.intrinsicDiffMap[cm.name] || ui.intrinsicDiffMap[cm.id];
      let html = `<div class=""sc-title"">◆ ${esc(dispName(cm))}</div>` +
        `<div class=""sc-meta"">${esc(L('f' + cm.folderCode) || cm.folderTitle)}</div>` +
        `<div class=""sc-row"">${L('cClause')}<span>${esc(L('fc' + cm.folderCode) || cm.regClause)}</span></div>` +
        `<div class=""sc-row"">${L('cGeom')}<span>${esc(L('geomSum', cm.pos.length / 3, cm.indices.length / 3))}</span></div>`;
      if (cm.safetyFactor >= 0) html += `<div class=""sc-row"">${L('cFs')}<strong>${cm.safetyFactor.toFixed(3)}</strong></div>`;
      if (intr) {
        html += `<div class=""sc-intr"">⚠ ${L('cIntr')}${esc(intr)}</div>`;
      }
      html += memberCardHtml(cm);
      if (cm.isExternalBim || cm.folderCode === '07') {
        html += `<div style=""margin-top:6px""><button class=""t-btn"" onclick=""TacticalReviewUi.toggleBimOrigColor()"">${L('cBimColor')}</button></div>`;
      }
      card.innerHTML = html;
      card.style.display = 'block';
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(JSON.stringify({ type: 'picked', id: cm.id, name: cm.name }));
      }
    } else if (card) {
      card.style.display = 'none';
    }
  }

  // ── 痛點 21：結構拓撲優先磁吸鎖點器（□頂點、△稜線中點、○圓管／基樁中心、⊥垂直投影點） ──
  function topoSnap(clientX, clientY) {
    const E = getE();
    const hit = E.raycastScene(clientX, clientY, { penetrateWaterAndCurtain: true, exactSnap: true });
    if (!hit) return null;
    const rect = E.state.canvas.getBoundingClientRect();
    const w = rect.width || 1, h = rect.height || 1;
    const mx = clientX - rect.left, my = clientY - rect.top;

    const candidates = [];
    const tv = hit.triVerts;
    // 1. □ 頂點／角點
    tv.forEach(v => candidates.push({ kind: 'vertex', sym: '□', label: L('snapVertex'), pt: v }));
    // 2. △ 稜線中點
    for (let i = 0; i < 3; i++) {
      const a = tv[i], b = tv[(i+1)%3];
      candidates.push({ kind: 'midpoint', sym: '△', label: L('snapMid'), pt: [(a[0]+b[0])*0.5, (a[1]+b[1])*0.5, (a[2]+b[2])*0.5] });
    }
    // 3. ○ 圓管涵／人孔／基樁中心
    const nm = hit.mesh.name || '';
    if (nm.includes('管') || nm.includes('涵') || nm.includes('樁') || nm.includes('孔') || nm.includes('錨')) {
      const a = hit.mesh.aabb;
      candidates.push({ kind: 'center', sym: '○', label: L('snapCenter'), pt: [(a[0]+a[3])*0.5, (a[1]+a[4])*0.5, hit.worldRel[2]] });
    }
    // 4. ⊥ 若已有甲點，提供水平或垂直正交投影鎖點
    if (ui.measurePtA) {
      candidates.push({ kind: 'perp', sym: '⊥', label: L('snapPerp'), pt: [hit.worldRel[0], hit.worldRel[1], ui.measurePtA.pt[2]] });
    }

    let best = { kind: 'surface', sym: '＋', label: L('snapSurface'), pt: hit.worldRel, mesh: hit.mesh, pxDist: 999 };
    candidates.forEach(c => {
      const sp = proj2s(c.pt[0], c.pt[1], c.pt[2], w, h);
      if (!sp) return;
      const d = Math.hypot(sp.sx - mx, sp.sy - my);
      if (d <= 15.0 && d < best.pxDist) {
        best = { kind: c.kind, sym: c.sym, label: c.label, pt: c.pt, mesh: hit.mesh, pxDist: d, sx: sp.sx, sy: sp.sy };
      }
    });
    if (best.sx === undefined) {
      const sp = proj2s(best.pt[0], best.pt[1], best.pt[2], w, h);
      if (sp) { best.sx = sp.sx; best.sy = sp.sy; }
    }
    return best;
  }

  function onHoverMove(clientX, clientY) {
    const E = getE();
    if (!E.state.canvas) return;
    const rect = E.state.canvas.getBoundingClientRect();
    ui.cursorX = clientX - rect.left;
    ui.cursorY = clientY - rect.top;
    if (ui.activeTool === 'measure_tri' || ui.activeTool === 'pin_flag') {
      ui.hoverSnap = topoSnap(clientX, clientY);
    } else {
      ui.hoverSnap = null;
    }
  }

  function onCanvasClick(clientX, clientY) {
    const E = getE(), st = E.state;
    if (ui.activeTool === 'measure_tri') {
      const snap = topoSnap(clientX, clientY);
      if (!snap) return;
      if (!ui.measurePtA || (ui.measurePtA && ui.measurePtB)) {
        ui.measurePtA = snap;
        ui.measurePtB = null;
        notifyToast(L('toastMeasureA'));
      } else {
        ui.measurePtB = snap;
      }
      return;
    }

    if (ui.activeTool === 'pin_flag') {
      const snap = topoSnap(clientX, clientY);
      if (!snap) return;
      openPinDialogAt(snap);
      return;
    }

    if (ui.activeTool === 'clip_pick_line') {
      // 痛點 05：點選任意擋土牆／道路／渠道中心線直接垂直橫斷切開！
      const hit = E.raycastScene(clientX, clientY, { penetrateWaterAndCurtain: true });
      if (!hit) return;
      const cm = hit.mesh;
      const dx = (cm.aabb[3] - cm.aabb[0]), dy = (cm.aabb[4] - cm.aabb[1]);
      let nx = dx >= dy ? 1.0 : 0.0, ny = dx >= dy ? 0.0 : 1.0;
      const d = -(nx * hit.worldRel[0] + ny * hit.worldRel[1]);
      st.clipEnabled = true;
      st.clipMode = 'align_element';
      st.clipPlane = [nx, ny, 0, d];
      ui.activeTool = 'orbit';
      notifyToast(L('toastClipAlong', dispName(cm)));
      return;
    }

    const hit = E.raycastScene(clientX, clientY, { penetrateWaterAndCurtain: false });
    selectComponent(hit ? hit.mesh.id : null, false);
  }

  // ── 痛點 22 & 23：雙重錨定審查紅旗批註（世界座標 ＋ 構件局部比例錨點 ＋ 視角與剖切記憶） ──
  function openPinDialogAt(snap) {
    const E = getE(), st = E.state;
    const cm = snap.mesh;
    const a = cm.aabb;
    const u = (snap.pt[0] - a[0]) / Math.max(0.01, a[3] - a[0]);
    const v = (snap.pt[1] - a[1]) / Math.max(0.01, a[4] - a[1]);
    const w = (snap.pt[2] - a[2]) / Math.max(0.01, a[5] - a[2]);
    ui.pendingPinAnchor = {
      elementId: cm.id,
      elementName: cm.name,
      localRatio: [Number(u.toFixed(4)), Number(v.toFixed(4)), Number(w.toFixed(4))],
      worldCoords: [
        Number((snap.pt[0] + st.originE).toFixed(3)),
        Number((snap.pt[1] + st.originN).toFixed(3)),
        Number((snap.pt[2] + st.originZ).toFixed(3))
      ],
      relPt: snap.pt.slice(),
      camera: { azDeg: st.azDeg, elDeg: st.elDeg, dist: st.dist, pivot: st.pivot.slice(), fovDeg: st.fovDeg, orthoMode: st.orthoMode },
      clip: { enabled: st.clipEnabled, mode: st.clipMode, axis: st.clipAxis, frac: st.clipFrac, flip: st.clipFlip, plane: st.clipPlane.slice() }
    };
    const modal = $id('pinModal');
    if (modal) {
      $id('pinTargetLabel').textContent = `${dispName(cm)}（E=${ui.pendingPinAnchor.worldCoords[0]}, N=${ui.pendingPinAnchor.worldCoords[1]}, Z=${ui.pendingPinAnchor.worldCoords[2]}m）`;
      try {
        $id('pinReviewerName').value = localStorage.getItem('hy_rev_name') || L('pinReviewer');
        $id('pinReviewerGroup').value = localStorage.getItem('hy_rev_group') || L('pinGroup');
      } catch (_) {}
      modal.style.display = 'flex';
    }
  }

  function confirmAddPin() {
    if (!ui.pendingPinAnchor) return;
    const reviewer = $id('pinReviewerName').value.trim() || L('pinReviewer');
    const group = $id('pinReviewerGroup').value;
    const metric = $id('pinMetricSelect').value;
    const comment = $id('pinCommentInput').value.trim() || L('pinComment');
    try {
      localStorage.setItem('hy_rev_name', reviewer);
      localStorage.setItem('hy_rev_group', group);
    } catch (_) {}
    const pin = Object.assign({
      pinId: 'PIN-' + String(ui.reviewPins.length + 1).padStart(2, '0'),
      reviewer, group, metric, comment,
      createdAt: new Date().toISOString()
    }, ui.pendingPinAnchor);
    ui.reviewPins.push(pin);
    $id('pinCommentInput').value = '';
    $id('pinModal').style.display = 'none';
    ui.activeTool = 'orbit';
    refreshPinListDom();
    notifyToast(L('toastPinAdded', pin.pinId));
  }

  function refreshPinListDom() {
    const box = $id('pinListContainer');
    if (!box) return;
    box.innerHTML = '';
    ui.reviewPins.forEach(p => {
      const d = document.createElement('div');
      d.className = 'pin-row';
      d.onclick = () => restorePinViewAndClip(p);
      d.innerHTML = `<div><strong>🚩 ${esc(p.pinId)} [${esc(p.group)}] ${esc(p.reviewer)}</strong></div>` +
        `<div style=""color:#9ad2ff;font-size:11.5px"">${L('pinElem')}${esc(p.elementName)} ‧ ${esc(p.metric)}</div>` +
        `<div style=""margin-top:2px"">${esc(p.comment)}</div>`;
      box.appendChild(d);
    });
  }

  function restorePinViewAndClip(p) {
    const E = getE(), st = E.state;
    if (p.clip) {
      st.clipEnabled = !!p.clip.enabled;
      st.clipMode = p.clip.mode || 'axis';
      st.clipAxis = p.clip.axis || 'x';
      st.clipFrac = p.clip.frac !== undefined ? p.clip.frac : 0.5;
      st.clipFlip = !!p.clip.flip;
      if (Array.isArray(p.clip.plane)) st.clipPlane = p.clip.plane.slice();
    }
    if (p.camera) E.animateCameraTo(p.camera, 420);
  }

  function exportReviewPinsJson() {
    const data = window.HY_RAW_DATA || {};
    const payload = {
      schema: 'DalleRen.TacticalReviewPins.v2',
      projectName: data.projectName || L('projDefault'),
      origin: [getE().state.originE, getE().state.originN, getE().state.originZ],
      exportedAt: new Date().toISOString(),
      pins: ui.reviewPins
    };
    downloadTextFile((data.projectName || L('projDefault')) + L('pinsFileSuffix'), JSON.stringify(payload, null, 2), 'application/json');
  }

  // ── 戰場五卡片丙：一鍵下載《數位三維場景與逐步代入計算書交付招標規範建議條款》完整文件 ──
  function downloadTenderSpecClauseDoc() {
    const raw = window.HY_RAW_DATA || {};
    const md = raw.tenderSpecMd || '';
    downloadTextFile(L('tenderFile'), md, 'text/markdown;charset=utf-8');
    notifyToast(L('toastTender'));
  }

  // ── 4000px（試用版 1280px）離屏高清出圖並下載為 PNG ──
  function saveRenderPng(transparent, trial) {
    const url = getE().export4kRenderPng(transparent, trial);
    if (!url) return null;
    const a = document.createElement('a');
    a.href = url;
    a.download = ((window.HY_RAW_DATA || {}).projectName || L('projDefault')) + (trial ? '_preview_1280.png' : transparent ? '_4000px_transparent.png' : '_4000px.png');
    document.body.appendChild(a); a.click(); document.body.removeChild(a);
    return a.download;
  }

  function downloadTextFile(filename, text, mime) {
    const blob = new Blob([text], { type: mime || 'text/plain;charset=utf-8' });
    const url = URL.createObjectURL(blob);
    const a = document.createElement('a');
    a.href = url; a.download = filename;
    document.body.appendChild(a); a.click(); document.body.removeChild(a);
    setTimeout(() => URL.revokeObjectURL(url), 1500);
  }

  // ── 痛點 19：一鍵切換「★ 審查委員大字體極簡審閱模式（16～20px 粗體 ＋ 底部四大中文遙控鍵）」 ──
  function toggleReviewerLargeMode(forceVal) {
    ui.reviewerLargeMode = forceVal !== undefined ? !!forceVal : !ui.reviewerLargeMode;
    document.body.classList.toggle('reviewer-large-mode', ui.reviewerLargeMode);
    const btn = $id('btnReviewerMode');
    if (btn) btn.classList.toggle('active', ui.reviewerLargeMode);
    const dock = $id('reviewerRemoteDock');
    if (dock) dock.style.display = ui.reviewerLargeMode ? 'flex' : 'none';
  }

  // ── 2D HUD 工程標尺、十大簽證疊加標牌、三線分解尺、40% 穿透紅旗與 2.5x 十字準星放大鏡繪製 ──
  function render2dHudOverlay(ctx, w, h) {
    if (!ctx || !w || !h) return;
    ctx.clearRect(0, 0, w, h);
    const E = getE(), st = E.state;
    const baseFontPx = ui.reviewerLargeMode ? 17 : 12;

    // 1. 視埠右側垂直高程比例標尺：標籤寬度依字級量測，右側面板（書籤列、明細卡）以 --hud-ruler-w 讓出此寬度，不蓋住刻度
    ctx.save();
    ctx.font = `${ui.reviewerLargeMode ? 'bold 16px' : '600 11px'} ${FONT_UI}`;
    const rl = [0, 1, 2, 3, 4, 5].map(i => (st.originZ + st.minZ + (st.maxZ - st.minZ) * i / 5).toFixed(1) + 'm');
    const lw = Math.max(ctx.measureText(L('elev')).width - 12, ...rl.map(s => ctx.measureText(s).width));
    const rx = w - 22, ryTop = Math.max(96, h * 0.18), ryBot = Math.min(h - 90, h * 0.78), rw = Math.ceil(lw + 44) + 'px';
    const bs = document.body.style;
    if (bs.getPropertyValue('--hud-ruler-w') !== rw) bs.setProperty('--hud-ruler-w', rw);
    // 明細卡最高至書籤列下緣（書籤列依語言可能換成兩列）；以實際可見高度 innerHeight 計（行動瀏覽器之 100vh 可大於可見區）
    const bb = $id('bookmarkBar'), sc = $id('summaryCapsule');
    if (bb && sc) {
      const mh = Math.floor(innerHeight - 68 - bb.getBoundingClientRect().bottom) + 'px';
      if (sc.style.maxHeight !== mh) sc.style.maxHeight = mh;
    }
    occInit(ctx);
    ctx.strokeStyle = 'rgba(110, 198, 255, 0.55)';
    ctx.fillStyle = 'rgba(218, 238, 255, 0.88)';
    ctx.lineWidth = 1.4;
    ctx.beginPath(); ctx.moveTo(rx, ryTop); ctx.lineTo(rx, ryBot); ctx.stroke();
    ctx.textAlign = 'right'; ctx.textBaseline = 'middle';
    rl.forEach((s, i) => {
      const y = ryBot - (ryBot - ryTop) * i / 5;
      ctx.beginPath(); ctx.moveTo(rx - 7, y); ctx.lineTo(rx, y); ctx.stroke();
      ctx.fillText(s, rx - 10, y);
    });
    ctx.fillStyle = '#58c4ff';
    ctx.fillText(L('elev'), rx + 2, ryTop - 14);
    ctx.restore();
    occ.push([rx - 12 - lw, ryTop - 24, rx + 4, ryBot + 8]);

    // 2. 常駐定量色階尺（物理量、範圍、門檻與出處全取自核心資料；無資料不畫）＋等高線與正射出處圖例；模式 3 流向微粒
    drawColorbar(ctx, w, h, baseFontPx);

    // 3. 懸浮基準玻璃底板外框東西向／南北向總尺寸：沿前緣（南北向沿側緣）試數個位置，避開已畫之圖例、色階尺與面板；皆被占用則不畫
    const ped = E.getPedestalInfo();
    if (ped) {
      const fp = ui.reviewerLargeMode ? 16 : 11.5;
      ctx.save();
      ctx.font = `${ui.reviewerLargeMode ? 'bold 16px' : '600 11.5px'} ${FONT_UI}`;
      ctx.fillStyle = 'rgba(118, 224, 255, 0.88)';
      ctx.textAlign = 'center';
      [[L('spanEW', ped.spanE.toFixed(1), ped.majorStep, ped.minorStep), t => proj2s(ped.gx0 + (ped.gx1 - ped.gx0) * t, ped.gy0, ped.gz, w, h), 0, 14],
       [L('spanNS', ped.spanN.toFixed(1)), t => proj2s(ped.gx1, ped.gy0 + (ped.gy1 - ped.gy0) * t, ped.gz, w, h), 12, 0]].forEach(([s, at, dx, dy]) => {
        const tw = ctx.measureText(s).width / 2 + 3;
        for (const t of [.5, .4, .6, .3, .7, .2, .8]) for (const oy of [dy, dy - fp - 10]) {
          const p = at(t);
          if (!p || p.sx < 40 || p.sx > w - 40 || p.sy < 40 || p.sy > h - 30) continue;
          const x = p.sx + dx, y = p.sy + oy, r = [x - tw, y - fp, x + tw, y + 4];
          if (hit(r)) continue;
          ctx.fillText(s, x, y);
          occ.push(r);
          return;
        }
      });
      ctx.restore();
    }

    // 4. 痛點 20：直角三角形三維空間分解標註尺（白實線斜距 ＋ 青底邊水平平距 ＋ 琥珀鉛直高程落差）
    const ptA = ui.measurePtA, ptB = ui.measurePtB || (ui.activeTool === 'measure_tri' ? ui.hoverSnap : null);
    if (ptA && ptB) {
      const pA = proj2s(ptA.pt[0], ptA.pt[1], ptA.pt[2], w, h);
      const pB = proj2s(ptB.pt[0], ptB.pt[1], ptB.pt[2], w, h);
      const pCorner = proj2s(ptB.pt[0], ptB.pt[1], ptA.pt[2], w, h);
      if (pA && pB && pCorner) {
        const dx = ptB.pt[0] - ptA.pt[0], dy = ptB.pt[1] - ptA.pt[1], dz = ptB.pt[2] - ptA.pt[2];
        const horiz = Math.hypot(dx, dy);
        const slope3d = Math.hypot(horiz, dz);
        const absDz = Math.abs(dz);
        const gradePct = horiz > 1e-4 ? (absDz / horiz * 100.0).toFixed(1) : '∞';
        const ratio = absDz > 1e-4 ? ('1:' + (horiz / absDz).toFixed(2)) : L('mFlat');

        ctx.save();
        ctx.font = `bold ${ui.reviewerLargeMode ? 17 : 12.5}px ${FONT_UI}`;
        // 青色水平投影底邊（法規退縮檢核基準）
        ctx.strokeStyle = '#18ffff'; ctx.lineWidth = 2.6; ctx.setLineDash([7, 4]);
        ctx.beginPath(); ctx.moveTo(pA.sx, pA.sy); ctx.lineTo(pCorner.sx, pCorner.sy); ctx.stroke();
        // 琥珀色鉛直高差邊
        ctx.strokeStyle = '#ffab00'; ctx.lineWidth = 2.6; ctx.setLineDash([5, 3]);
        ctx.beginPath(); ctx.moveTo(pCorner.sx, pCorner.sy); ctx.lineTo(pB.sx, pB.sy); ctx.stroke();
        // 白色實線空間斜距
        ctx.strokeStyle = '#ffffff'; ctx.lineWidth = 2.4; ctx.setLineDash([]);
        ctx.beginPath(); ctx.moveTo(pA.sx, pA.sy); ctx.lineTo(pB.sx, pB.sy); ctx.stroke();

        drawHudTag(ctx, (pA.sx+pB.sx)*0.5, (pA.sy+pB.sy)*0.5 - 16, L('mSlope', slope3d.toFixed(2)), '#ffffff', baseFontPx);
        drawHudTag(ctx, (pA.sx+pCorner.sx)*0.5, (pA.sy+pCorner.sy)*0.5 + 18, L('mHoriz', horiz.toFixed(2)), '#18ffff', baseFontPx);
        drawHudTag(ctx, pCorner.sx + 14, (pCorner.sy+pB.sy)*0.5, L('mVert', absDz.toFixed(2), gradePct, ratio), '#ffca28', baseFontPx);
        ctx.restore();
      }
    }

    // 5. 痛點 22：雙重錨定審查紅旗渲染（含一審→二審構件移位追蹤虛線 ＆ 山體遮擋 40% 半透明虛線輪廓穿透顯示）
    ui.reviewPins.forEach(p => {
      let curRel = p.relPt;
      let movedFromRel = null;
      const cm = E.CPU_MESH_CACHE.find(m => m.id === p.elementId || m.name === p.elementName);
      if (cm && Array.isArray(p.localRatio)) {
        const a = cm.aabb;
        const nx = a[0] + (a[3]-a[0])*p.localRatio[0];
        const ny = a[1] + (a[4]-a[1])*p.localRatio[1];
        const nz = a[2] + (a[5]-a[2])*p.localRatio[2];
        if (Math.hypot(nx - p.relPt[0], ny - p.relPt[1], nz - p.relPt[2]) > 0.25) {
          movedFromRel = p.relPt;
          curRel = [nx, ny, nz];
        }
      }
      const sp = proj2s(curRel[0], curRel[1], curRel[2], w, h);
      if (!sp) return;
      // 檢測是否被山體／牆體遮擋
      const occHit = E.raycastScene(sp.sx + E.state.canvas.getBoundingClientRect().left, sp.sy + E.state.canvas.getBoundingClientRect().top, {});
      const occluded = occHit && (occHit.dist + 0.8 < sp.depth);

      ctx.save();
      if (movedFromRel) {
        const spOld = proj2s(movedFromRel[0], movedFromRel[1], movedFromRel[2], w, h);
        if (spOld) {
          ctx.strokeStyle = 'rgba(105, 240, 174, 0.85)';
          ctx.setLineDash([6, 4]); ctx.lineWidth = 2;
          ctx.beginPath(); ctx.moveTo(spOld.sx, spOld.sy); ctx.lineTo(sp.sx, sp.sy); ctx.stroke();
          drawHudTag(ctx, spOld.sx, spOld.sy - 14, L('pinGhost', p.pinId), '#b0bec5', baseFontPx - 1);
        }
      }
      ctx.globalAlpha = occluded ? 0.40 : 1.0; // 被遮擋時自動轉為 40% 半透明穿透顯示！
      if (occluded) ctx.setLineDash([4, 3]);
      const poleColor = movedFromRel ? '#00e676' : '#ff5252';
      ctx.strokeStyle = poleColor; ctx.lineWidth = 2.4;
      ctx.beginPath(); ctx.moveTo(sp.sx, sp.sy); ctx.lineTo(sp.sx, sp.sy - 34); ctx.stroke();
      ctx.fillStyle = poleColor;
      ctx.fillRect(sp.sx, sp.sy - 34, 78, 22);
      ctx.strokeRect(sp.sx, sp.sy - 34, 78, 22);
      ctx.fillStyle = '#ffffff';
      ctx.font = `bold ${ui.reviewerLargeMode ? 15 : 11.5}px ${FONT_UI}`;
      ctx.fillText(`${p.pinId} ${p.group}`, sp.sx + 5, sp.sy - 19);
      ctx.restore();
    });

    // 6. 痛點 21：游標旁自動浮現「2.5 倍高精度十字準星放大鏡圓窗」
    if (ui.hoverSnap && ui.hoverSnap.sx !== undefined) {
      const hs = ui.hoverSnap;
      ctx.save();
      ctx.strokeStyle = '#00e5ff'; ctx.lineWidth = 2.2;
      ctx.strokeRect(hs.sx - 6, hs.sy - 6, 12, 12);

      const magR = 46;
      const mx = Math.min(w - magR - 14, Math.max(magR + 14, ui.cursorX + 64));
      const my = Math.max(magR + 14, ui.cursorY - 64);
      ctx.beginPath(); ctx.arc(mx, my, magR, 0, Math.PI * 2); ctx.save(); ctx.clip();
      ctx.fillStyle = '#07121c'; ctx.fillRect(mx - magR, my - magR, magR*2, magR*2);
      try {
        const dpr = E.state.canvas.width / Math.max(1, w);
        const srcR = (magR / 2.5) * dpr;
        ctx.drawImage(E.state.canvas, hs.sx*dpr - srcR, hs.sy*dpr - srcR, srcR*2, srcR*2, mx - magR, my - magR, magR*2, magR*2);
      } catch (_) {}
      ctx.strokeStyle = 'rgba(24, 255, 255, 0.85)'; ctx.lineWidth = 1.2;
      ctx.beginPath();
      ctx.moveTo(mx - magR, my); ctx.lineTo(mx + magR, my);
      ctx.moveTo(mx, my - magR); ctx.lineTo(mx, my + magR);
      ctx.stroke();
      ctx.restore();
      ctx.strokeStyle = '#18ffff'; ctx.lineWidth = 2.2;
      ctx.beginPath(); ctx.arc(mx, my, magR, 0, Math.PI * 2); ctx.stroke();
      drawHudTag(ctx, mx - magR, my + magR + 14, L('magSnap', hs.sym, hs.label), '#18ffff', 11.5);
      ctx.restore();
    }
  }

  // ── M4：常駐定量色階尺（左側，避開構件樹與右側高程尺）；spec＝{title, unit, min, max, stops:[[值, 色]], marks:[{v, label}], src, available, reason} ──
  // 物理量、範圍、門檻線與出處全由匯出器自核心資料帶入；本腳本不含任何規範數字。無資料者寫「此疊加模式無定量資料」並附原因；
  // 三維未依此量著色者（stops 為空）只畫中性刻度條
  function drawColorbar(ctx, w, h, fontPx) {
    const E = getE(), st = E.state, raw = window.HY_RAW_DATA || {};
    const dock = document.querySelector('.left-dock');
    const x = dock && dock.getClientRects().length ? dock.getBoundingClientRect().right + 18 : 18;
    const bh = Math.min(220, h * 0.34), bw = 14, lh = fontPx + 4, sf = `${fontPx - 2}px ${FONT_UI}`;
    const src = [];
    const ci = st.contourStep && st.gl ? E.contourInterval(h) : 0;
    if (ci > 0) src.push(L('contour', ci, ci * st.contourIndexEvery));
    if (st.orthoB && st.orthoBlend > 0 && raw.orthoDrape && raw.orthoDrape.attribution) src.push(raw.orthoDrape.attribution);
    ctx.save();
    ctx.font = `600 ${fontPx - 1}px ${FONT_UI}`;
    ctx.textBaseline = 'middle';
    ctx.fillStyle = 'rgba(218, 238, 255, 0.86)';
    // 圖例依可用寬度斷行；超過兩列者整塊上移，其上之色階尺、說明與無資料標牌隨之上移
    const lines = [].concat(...src.map(s => wrap(ctx, s, room(x, h - 80, h - 40, w))));
    const ly = h - 66 - Math.max(0, lines.length - 2) * lh;
    lines.forEach((s, i) => {
      const y = ly + i * lh;
      ctx.fillText(s, x, y);
      occ.push([x, y - lh / 2, x + ctx.measureText(s).width, y + lh / 2]);
    });
    let y1 = Math.min(h - 100, ly - 34), y0;
    const cs = st.overlayMode > 0 && raw.colorbars ? raw.colorbars[st.overlayMode] : null;
    if (st.overlayMode === 0 && Array.isArray(raw.notes) && raw.notes.length) {
      let yb = y1 + 8;
      raw.notes.slice(0, 3).reverse().forEach(n => { yb = drawHudTag(ctx, x, yb, '• ' + n, '#ffe082', fontPx - 1, room(x, yb - 3 * lh, yb + 8, w))[1] - 11; });
    }
    ui.cbRect = null;
    if (!cs || cs.available === false) {
      // 無資料標牌依可用寬度（至明細卡或視埠右緣）斷行，往上長
      if (st.overlayMode > 0) drawHudTag(ctx, x, y1, L('cbNoData') + (cs && cs.title ? ' (' + cs.title + ')' : '') + (cs && cs.reason ? ': ' + cs.reason : ''), '#78909c', fontPx, room(x, y1 - 4 * lh, y1 + 8, w));
      ctx.restore();
      return;
    }
    // 出處與原因列在色條下方：底板寬 250～420（不超過可用寬度），依底板寬斷行，依列數上移，避免與等高線圖例重疊
    ctx.font = sf;
    const pw = Math.max(250, Math.min(420, room(x - 10, y1 - bh - 60, y1 + 60, w) + 10, 14 + Math.max(...[cs.src, cs.reason].map(s => s ? ctx.measureText(s).width : 0))));
    const ex = [].concat(...[cs.src, cs.reason].filter(Boolean).map(s => wrap(ctx, s, pw - 14)));
    ctx.font = `600 ${fontPx - 1}px ${FONT_UI}`;
    y1 -= ex.length * (fontPx + 2); y0 = y1 - bh;
    const span = (cs.max - cs.min) || 1, yv = v => y1 - (Math.min(cs.max, Math.max(cs.min, v)) - cs.min) / span * bh;
    let g = '#4a5560';
    if (cs.stops.length) {
      g = ctx.createLinearGradient(0, y1, 0, y0);
      cs.stops.forEach(s => g.addColorStop(Math.min(1, Math.max(0, (s[0] - cs.min) / span)), s[1]));
    }
    const pr = [x - 10, y0 - fontPx * 2 - 12, x - 10 + pw, y1 + 18 + ex.length * (fontPx + 2)];
    ctx.fillStyle = 'rgba(7, 16, 26, 0.84)';
    ctx.fillRect(pr[0], pr[1], pw, pr[3] - pr[1]);
    occ.push(pr);
    // 英日匯出之出處已改為該語言：游標停在色階尺上時以原文為提示
    ui.cbRect = { x0: pr[0], y0: pr[1], x1: pr[2], y1: pr[3], t: cs.srcOrig || '' };
    ctx.fillStyle = g;
    ctx.fillRect(x, y0, bw, bh);
    ctx.strokeStyle = 'rgba(200, 230, 255, 0.7)';
    ctx.lineWidth = 1;
    ctx.strokeRect(x, y0, bw, bh);
    ctx.fillStyle = '#eef6ff';
    ctx.fillText(cs.title + (cs.unit ? ' (' + cs.unit + ')' : ''), x - 2, y0 - fontPx - 2);
    [cs.min, (cs.min + cs.max) / 2, cs.max].forEach(v => ctx.fillText(String(+v.toFixed(3)), x + bw + 6, yv(v)));
    (cs.marks || []).forEach(m => {
      const yy = yv(m.v);
      ctx.strokeStyle = '#ffffff';
      ctx.lineWidth = 2;
      ctx.beginPath(); ctx.moveTo(x - 4, yy); ctx.lineTo(x + bw + 4, yy); ctx.stroke();
      ctx.fillStyle = '#ffd54f';
      ctx.fillText(m.label, x + bw + 50, yy);
    });
    ctx.fillStyle = 'rgba(176, 200, 220, 0.9)';
    ctx.font = sf;
    ex.forEach((s, i) => ctx.fillText(s, x - 2, y1 + 15 + i * (fontPx + 2)));
    ctx.restore();
  }

  // ── HUD 版面避讓：每幀量測浮動面板外框為障礙；已畫之 HUD 區塊亦加入，後畫者避開或依可用寬度斷行 ──
  let occ = [];
  const hit = r => occ.some(o => r[0] < o[2] && r[2] > o[0] && r[1] < o[3] && r[3] > o[1]);
  // 自 x 起、縱向 y0～y1 之可用寬度：至右方第一個障礙（或視埠右緣）留 12px
  const room = (x, y0, y1, w) => Math.max(160, occ.reduce((m, o) => o[0] > x && y0 < o[3] && y1 > o[1] ? Math.min(m, o[0] - 12) : m, w - 12) - x);
  function occInit(ctx) {
    const c = ctx.canvas.getBoundingClientRect();
    occ = [];
    document.querySelectorAll('.left-dock,#summaryCapsule,.topbar,#bookmarkBar,#navModeCapsule,.brand-badge,#reviewerRemoteDock').forEach(el => {
      const r = el.getBoundingClientRect();
      if (r.width > 2 && r.height > 2) occ.push([r.left - c.left, r.top - c.top, r.right - c.left, r.bottom - c.top]);
    });
  }
  // 依寬度斷行：中日文逐字、西文逐詞
  function wrap(ctx, s, mw) {
    const out = [];
    let cur = '';
    for (const t of String(s).match(/[⺀-\uFFEF]|[^\s⺀-\uFFEF]+|\s+/g) || []) {
      if (cur.trim() && ctx.measureText((cur + t).trimEnd()).width > mw) { out.push(cur.trimEnd()); cur = t.trimStart(); }
      else cur += t;
    }
    if (cur.trim()) out.push(cur.trimEnd());
    return out;
  }

  // ── M4：桿件點選明細卡：數值與判定全取自核心；N_u／N_all／D/C 為 null 者不顯示任何數字；三者皆無寫「此桿件無設計計算資料」並附核心說明 ──
  function memberCardHtml(cm) {
    const raw = window.HY_RAW_DATA || {}, ms = raw.memberSlots && raw.memberSlots[cm.id];
    if (!ms) return cm.matKind === 4 ? `<div class=""sc-row sc-nodata"">${esc(L('cardNoData'))}</div>` : '';
    const vc = { pass: '#00e676', fail: '#ff5252' }[ms.verdict] || '#90a4ae';
    const vt = L({ pass: 'verdictPass', fail: 'verdictFail' }[ms.verdict] || 'verdictNA');
    const ax = ms.nuText != null && ms.nallText != null, dc = ms.dc != null;
    return `<div class=""sc-mem""><b>${esc(ms.id)}</b> | ${esc(ms.section)} | ${esc(ms.levelText)}</div>` +
      (ax ? `<div class=""sc-row"">${esc(L('nu'))} <b>${esc(ms.nuText)}</b> / ${esc(L('nall'))} <b>${esc(ms.nallText)}</b></div>` : dc ? '' : `<div class=""sc-row sc-nodata"">${esc(L('cardNoData'))}</div>`) +
      (dc ? `<div class=""sc-dc""><i style=""width:${Math.max(0, Math.min(1, ms.dc)) * 100}%;background:${vc}""></i></div>` : '') +
      `<div class=""sc-row"">${dc ? 'D/C = <b>' + esc(ms.dcText) + '</b> ' : ''}<span style=""color:${vc};font-weight:700"">● ${esc(vt)}</span></div>` +
      (ms.note ? `<div class=""sc-meta"">${esc(ms.note)}</div>` : '') + (ms.basis ? `<div class=""sc-meta""${ms.basisOrig ? ' title=""' + esc(ms.basisOrig) + '""' : ''}>${esc(ms.basis)}</div>` : '');
  }

  // 標牌：y 為末列基線；給 mw（可用寬度）者依寬度斷行、往上長；回傳外框並記入避讓清單
  function drawHudTag(ctx, x, y, text, borderCol, fontPx, mw) {
    fontPx = fontPx || 12;
    ctx.save();
    ctx.font = `bold ${fontPx}px ${FONT_UI}`;
    const padX = 8, padY = 5, lh = fontPx + 4;
    const ls = mw ? wrap(ctx, text, mw - padX * 2) : [text];
    const tw = Math.max(...ls.map(s => ctx.measureText(s).width));
    const bx = Math.max(6, Math.min(ctx.canvas.width - tw - padX*2 - 6, x));
    const by = Math.max(24 + (ls.length - 1) * lh, Math.min(ctx.canvas.height - 10, y));
    const r = [bx, by - fontPx - padY - (ls.length - 1) * lh, bx + tw + padX * 2, by + padY + 2];
    ctx.fillStyle = 'rgba(7, 16, 26, 0.88)';
    ctx.strokeStyle = borderCol || '#3ea6ff';
    ctx.lineWidth = 1.4;
    ctx.fillRect(r[0], r[1], r[2] - r[0], r[3] - r[1]);
    ctx.strokeRect(r[0], r[1], r[2] - r[0], r[3] - r[1]);
    ctx.fillStyle = '#eef6ff';
    ctx.textAlign = 'left'; ctx.textBaseline = 'bottom';
    ls.forEach((s, i) => ctx.fillText(s, bx + padX, by + 1 - (ls.length - 1 - i) * lh));
    ctx.restore();
    occ.push(r);
    return r;
  }

  function notifyToast(msg) {
    const el = $id('tacticalToast');
    if (!el) return;
    el.textContent = msg;
    el.style.display = 'block';
    clearTimeout(el._tm);
    el._tm = setTimeout(() => { el.style.display = 'none'; }, 3800);
  }

  // 節點之顯示名稱：英日匯出取 nodeLabels（核心 scene.node_labels），否則原名
  function dispName(cm) {
    const m = (window.HY_RAW_DATA || {}).nodeLabels;
    return (m && m[cm.name]) || cm.name;
  }

  function esc(s) {
    // 正規式內之引號改以 \x22／\x27 表示：精簡器只追蹤字串引號，裸引號會使其後整段誤判為字串而不精簡
    return String(s || '').replace(/[&<>\x22\x27]/g, c =>({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;',""'"":'&#39;'}[c]));
  }

  function mountUi(data) {
    window.addEventListener('mousemove', e => {
      const r = ui.cbRect, vp = $id('viewport3d');
      if (!vp) return;
      const t = r && r.t && e.clientX >= r.x0 && e.clientX <= r.x1 && e.clientY >= r.y0 && e.clientY <= r.y1 ? r.t : '';
      if (vp.title !== t) vp.title = t;
    });
    initBookmarks(data);
    if (data.intrinsicDiffs && typeof data.intrinsicDiffs === 'object') {
      ui.intrinsicDiffMap = data.intrinsicDiffs;
      Object.keys(data.intrinsicDiffs).forEach(k => getE().state.intrinsicChangedIds.add(k));
    }
    if (Array.isArray(data.initialReviewPins)) {
      ui.reviewPins = data.initialReviewPins.slice();
    }
    const selOv = $id('overlayModeSelect');
    if (selOv) {
      selOv.innerHTML = '';
      OVERLAY_MODES.forEach(m => {
        const o = document.createElement('option');
        o.value = m.id; o.textContent = L('ov' + m.id);
        selOv.appendChild(o);
      });
    }
    buildComponentTree();
    refreshPinListDom();
    if (data.defaultReviewerLargeFont) toggleReviewerLargeMode(true);
  }

  return {
    ui,
    OVERLAY_MODES,
    mountUi,
    buildComponentTree,
    selectComponent,
    onHoverMove,
    onCanvasClick,
    render2dHudOverlay,
    toggleReviewerLargeMode,
    confirmAddPin,
    exportReviewPinsJson,
    downloadTenderSpecClauseDoc,
    saveRenderPng,
    notifyToast,
    setTool: function(t) {
      ui.activeTool = t;
      if (t !== 'measure_tri') { ui.measurePtA = null; ui.measurePtB = null; }
      if (L('tool_' + t)) notifyToast(L('tool_' + t));
    },
    toggleFolderVis: function(code, ev) {
      if (ev) ev.stopPropagation();
      const list = getE().CPU_MESH_CACHE.filter(m => m.folderCode === code);
      const next = list.some(m => !m.visible);
      list.forEach(m => m.visible = next);
    },
    toggleMeshVis: function(id, ev) {
      if (ev) ev.stopPropagation();
      const m = getE().CPU_MESH_CACHE.find(x => x.id === id);
      if (m) m.visible = !m.visible;
    },
    toggleIsolate: function(codeOrId, ev) {
      if (ev) ev.stopPropagation();
      const st = getE().state;
      st.isolatedFolderOrId = (st.isolatedFolderOrId === codeOrId) ? null : codeOrId;
    },
    setMeshOpacity: function(id, val) {
      const m = getE().CPU_MESH_CACHE.find(x => x.id === id);
      if (m) m.opacity = parseFloat(val) || 1.0;
    },
    toggleBimOrigColor: function() {
      const st = getE().state;
      st.useOrigBimColor = !st.useOrigBimColor;
      notifyToast(L(st.useOrigBimColor ? 'toastBimOrig' : 'toastBimTactical'));
    },
    setNavMode: function(mode) {
      getE().state.navMode = mode;
      try { localStorage.setItem('hy_tactical_nav_mode', mode); } catch (_) {}
      const pad = $id('touchDpadOverlay');
      if (pad) pad.style.display = (mode === 'touch_pad') ? 'grid' : 'none';
      document.querySelectorAll('.nav-pill-btn').forEach(b => b.classList.toggle('active', b.dataset.nav === mode));
    }
  };
})();";
        /// <summary>
        /// Returns the script in the form that is embedded: the raw body after CompactScriptSource,
        /// called with false as its second argument. The esc helper inside the script writes the
        /// quotes in its regex as \x22 and \x27 rather than bare quotes, because the script's own
        /// note says a bare quote there would keep the compactor from processing everything after
        /// it. Keep that escaping if the regex is edited.
        /// </summary>
        public static string BuildReviewUiScript()
        {
            // Nothing is cached here, so every call reruns the compaction over the whole body.
            // Both byte-count properties below go through this method, so each read of either
            // property repeats that work.
            return TacticalWebGlEngineJs.CompactScriptSource(ReviewUiBody, false);
        }

        /// <summary>
        /// Size in UTF-8 bytes of the compacted review script, which is the exact text that gets
        /// embedded. It is larger than the string's Length: CJK characters, such as those in the
        /// name checks in topoSnap, take three bytes each, and emoji like the eye icon take four.
        /// </summary>
        public static int TotalReviewUiUtf8Bytes
        {
            // The getter has no backing field, so it builds the script again on every read instead
            // of reusing an earlier result.
            get
            {
                // GetByteCount measures the encoded size without producing the byte array. As a
                // worked example: an ASCII letter counts 1, 管 counts 3, and 👁, which is a
                // surrogate pair of two C# chars, counts 4.
                return System.Text.Encoding.UTF8.GetByteCount(BuildReviewUiScript());
            }
        }

        /// <summary>
        /// Sum of the engine script's byte count and this script's byte count. Reading it reads
        /// TacticalWebGlEngineJs.TotalEngineUtf8Bytes and rebuilds the review script, so neither
        /// part is cached. For example, engine and review scripts of 300000 and 40000 bytes give
        /// 340000.
        /// </summary>
        public static int TotalCombinedCoreBytes => TacticalWebGlEngineJs.TotalEngineUtf8Bytes + TotalReviewUiUtf8Bytes;
    }
}
