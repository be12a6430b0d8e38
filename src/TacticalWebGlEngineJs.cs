/*
 * Builds one JavaScript string holding a table of GLSL ES 3.00 shader sources on
 * window.HY_SHADERS, followed by a WebGL 2 sandbox engine; each piece is shrunk by a line-based
 * minifier. The engine decodes a Base64 quantised scene into typed arrays kept in memory, so GPU
 * objects can be rebuilt after a context restore. Each frame it draws a sun depth map, an optional
 * normal-and-depth prepass with SSAO and blur, and then the lit scene with a stencil-masked
 * section cap. BuildCoreEngineScript runs every shader through CompactScriptSource with GLSL rules
 * and then AppendJsStringProp, and compacts the engine body with JS rules once the watermark
 * placeholder is resolved. GLSL compaction ends in MangleGlslLocals, which gives unqualified
 * declarations short names taken from GenerateAlphabetSequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HydroStudio;

/// <summary>
/// 單檔戰術推演沙盤之 WebGL 2 渲染引擎原始碼（解開 Base64 HYT3D2 量化二進位場景封包）。
/// GLSL 管線：(1) 太陽深度陰影貼圖；(2) 視空間法線與線性深度 G-Buffer 之 SSAO 環境光遮蔽；
/// (3) 地形、道路、邊坡與岩土護裙之程序化噪波材質；(4) 透視／正交投影與三維射線拾取鎖點。
/// 另含 Context Lost 原地重建 GPU 資源、4000px 離屏高清截圖、剖切面 Stencil 實心封蓋、
/// 水體 Beer-Lambert 依水層厚度吸收，以及首秒 FPS 探針自動降檔。
/// </summary>
public static partial class TacticalWebGlEngineJs
{
    /// <summary>引擎核心 JS（標準原始碼格式，組建時經 <see cref="CompactScriptSource"/> 去縮排與串接）。</summary>
    private const string CoreEngineBody = """
window.TacticalSandboxEngine = (function() {
  const QUALITY_PROFILES = [
    { tier: 0, maxTris: 250000,  shadowSize: 1024, ssaoSamples: 0,  msaa: 0 },
    { tier: 1, maxTris: 800000,  shadowSize: 2048, ssaoSamples: 8,  msaa: 2 },
    { tier: 2, maxTris: 2000000, shadowSize: 4096, ssaoSamples: 16, msaa: 4 }
  ];
  // 介面文字一律取自匯出器寫入之 hudText（依匯出語言）；TF 以 {0}、{1}… 代入
  const TX = k => ((window.HY_RAW_DATA || {}).hudText || {})[k] || '';
  const TF = (k, ...a) => TX(k).replace(/\{(\d)\}/g, (_, i) => a[i]);

  // 主記憶體常駐 TypedArray 幾何快取（痛點 01：供 Context Lost 0.3 秒內原地無感重建 GPU 緩衝區）
  const MC = [];
  let PEDESTAL_CPU = null;
  let CAP_QUAD_CPU = null;

  const st = {
    gl: null,
    isWebGL2: false,
    fallback2d: false,
    canvas: null,
    overlay2d: null,
    ctx2d: null,
    qualityTier: 2,
    autoDowngraded: false,
    contextLostCount: 0,
    lastRestoreMs: 0,
    originE: 0, originN: 0, originZ: 0,
    minX: -60, maxX: 60, minY: -60, maxY: 60, minZ: 0, maxZ: 25,
    sceneRadius: 100,
    waterTableZ: 4.0,
    // 預設等角長焦戰術沙盤鏡頭：方位角 -55°、俯仰角 32°、垂直視角 FOV 18°
    azDeg: -55.0,
    elDeg: 32.0,
    fovDeg: 18.0,
    orthoMode: false,
    dist: 420.0,
    pivot: [0, 0, 6],
    animCam: null,
    exag: 1.25,
    sunAzDeg: 135.0,
    sunElDeg: 45.0,
    bermStepM: 5.0,
    // M2 等高線：contourStep < 0 依縮放與地形起伏自動選等高距，0 關閉，> 0 固定（m）；計曲線＝每 contourIndexEvery 條首曲線
    contourStep: -1,
    contourIndexEvery: 5,
    edgeMode: 1,          // 0 關閉、1 標準結構稜線、2 高對比審圖
    // M3 正射貼合：orthoB＝相對原點 [minE, minN, maxE, maxN]；orthoImg 為已解碼影像（Context 重建時重新上傳）
    orthoB: null,
    orthoImg: null,
    orthoBlend: 1.0,
    useOrigBimColor: false,
    overlayMode: 0,       // 0:擬真沙盤, 1..10:十大工程簽證與環評防災檢核疊加模式
    navMode: 'sandbox',   // sandbox | cad | bim | touch_pad
    clipEnabled: false,
    clipMode: 'axis',     // axis | align_element
    clipAxis: 'x',        // x | y | z
    clipFrac: 0.5,
    clipFlip: false,
    clipPlane: [1, 0, 0, 0],
    selectedId: null,
    isolatedFolderOrId: null,
    intrinsicChangedIds: new Set(),
    dualSyncCompare: false,
    startTimeMs: performance.now(),
    fpsFrames: 0,
    fpsWindowStart: 0,
    currentFps: 60,
    probeCompleted: false
  };

  const gpu = {
    progs: {},
    meshes: [],
    pedestalVao: null,
    capQuadVao: null,
    shadowFbo: null, shadowTex: null, shadowSize: 0,
    gbufFbo: null, normDepthTex: null, gbufDepthRb: null, gbufW: 0, gbufH: 0,
    ssaoFbo: null, ssaoRawTex: null, ssaoBlurFbo: null, ssaoBlurTex: null,
    orthoTex: null
  };

  // ── 輕量矩陣運算（零外部數學庫依賴） ──
  function mat4Mul(a, b) {
    const out = new Float32Array(16);
    for (let c = 0; c < 4; c++) {
      for (let r = 0; r < 4; r++) {
        out[c*4+r] = a[0*4+r]*b[c*4+0] + a[1*4+r]*b[c*4+1] + a[2*4+r]*b[c*4+2] + a[3*4+r]*b[c*4+3];
      }
    }
    return out;
  }
  function mat4Perspective(fovRad, aspect, near, far) {
    const f = 1.0 / Math.tan(fovRad * 0.5);
    const nf = 1.0 / (near - far);
    const m = new Float32Array(16);
    m[0] = f / Math.max(0.1, aspect);
    m[5] = f;
    m[10] = (far + near) * nf;
    m[11] = -1.0;
    m[14] = (2.0 * far * near) * nf;
    return m;
  }
  function mat4Ortho(left, right, bottom, top, near, far) {
    const lr = 1 / (left - right), bt = 1 / (bottom - top), nf = 1 / (near - far);
    const m = new Float32Array(16);
    m[0] = -2 * lr; m[5] = -2 * bt; m[10] = 2 * nf;
    m[12] = (left + right) * lr; m[13] = (top + bottom) * bt; m[14] = (far + near) * nf; m[15] = 1;
    return m;
  }
  function mat4LookAt(eye, target, up) {
    let zx = eye[0]-target[0], zy = eye[1]-target[1], zz = eye[2]-target[2];
    let len = Math.hypot(zx, zy, zz) || 1; zx/=len; zy/=len; zz/=len;
    let xx = up[1]*zz - up[2]*zy, xy = up[2]*zx - up[0]*zz, xz = up[0]*zy - up[1]*zx;
    len = Math.hypot(xx, xy, xz) || 1; xx/=len; xy/=len; xz/=len;
    const yx = zy*xz - zz*xy, yy = zz*xx - zx*xz, yz = zx*xy - zy*xx;
    const m = new Float32Array(16);
    m[0]=xx; m[1]=yx; m[2]=zx; m[3]=0;
    m[4]=xy; m[5]=yy; m[6]=zy; m[7]=0;
    m[8]=xz; m[9]=yz; m[10]=zz; m[11]=0;
    m[12]=-(xx*eye[0]+xy*eye[1]+xz*eye[2]);
    m[13]=-(yx*eye[0]+yy*eye[1]+yz*eye[2]);
    m[14]=-(zx*eye[0]+zy*eye[1]+zz*eye[2]);
    m[15]=1;
    return m;
  }

  // ── 痛點 06：非同步分塊解開 Base64 HYT3D2 16/24-bit 量化二進位場景封包，更新 0.1s 科技骨架進度條 ──
  async function decBin(b64, onProgress) {
    if (!b64 || b64.length < 16) return false;
    const binStr = atob(b64);
    const len = binStr.length;
    const bytes = new Uint8Array(len);
    for (let i = 0; i < len; i++) bytes[i] = binStr.charCodeAt(i);
    const dv = new DataView(bytes.buffer);
    let off = 0;
    const magic = String.fromCharCode(bytes[0],bytes[1],bytes[2],bytes[3],bytes[4],bytes[5]);
    if (magic !== 'HYT3D2') return false;
    off += 6;
    const ver = dv.getUint8(off++);
    const bits = dv.getUint8(off++);
    const use24 = (bits === 24);
    const maxQ = use24 ? 16777215.0 : 65535.0;
    st.originE = dv.getFloat64(off, true); off += 8;
    st.originN = dv.getFloat64(off, true); off += 8;
    st.originZ = dv.getFloat64(off, true); off += 8;
    const meshCount = dv.getInt32(off, true); off += 4;
    const dec = new TextDecoder('utf-8');
    function readStr() {
      const slen = dv.getUint16(off, true); off += 2;
      if (slen === 0) return '';
      const s = dec.decode(bytes.subarray(off, off + slen));
      off += slen;
      return s;
    }

    for (let m = 0; m < meshCount; m++) {
      const id = readStr(), name = readStr(), folderCode = readStr(), folderTitle = readStr();
      const regClause = readStr(), summaryNote = readStr();
      const matKind = dv.getUint8(off++);
      const flags = dv.getUint8(off++);
      const rgba = [bytes[off]/255, bytes[off+1]/255, bytes[off+2]/255, bytes[off+3]/255]; off += 4;
      const origRgba = [bytes[off]/255, bytes[off+1]/255, bytes[off+2]/255, bytes[off+3]/255]; off += 4;
      const polyFactor = dv.getFloat32(off, true); off += 4;
      const polyUnits = dv.getFloat32(off, true); off += 4;
      const stressRatio = dv.getFloat32(off, true); off += 4;
      const safetyFactor = dv.getFloat32(off, true); off += 4;
      const minReqFs = dv.getFloat32(off, true); off += 4;

      const minX = dv.getFloat32(off, true), minY = dv.getFloat32(off+4, true), minZ = dv.getFloat32(off+8, true); off += 12;
      const spanX = dv.getFloat32(off, true), spanY = dv.getFloat32(off+4, true), spanZ = dv.getFloat32(off+8, true); off += 12;
      const vCount = dv.getInt32(off, true); off += 4;
      const idxCount = dv.getInt32(off, true); off += 4;
      const idx32 = (flags & 8) !== 0;

      const pos = new Float32Array(vCount * 3);
      const nrm = new Float32Array(vCount * 3);
      for (let i = 0; i < vCount; i++) {
        let qx, qy, qz;
        if (use24) {
          qx = bytes[off] | (bytes[off+1]<<8) | (bytes[off+2]<<16);
          qy = bytes[off+3] | (bytes[off+4]<<8) | (bytes[off+5]<<16);
          qz = bytes[off+6] | (bytes[off+7]<<8) | (bytes[off+8]<<16);
          off += 9;
        } else {
          qx = dv.getUint16(off, true); qy = dv.getUint16(off+2, true); qz = dv.getUint16(off+4, true);
          off += 6;
        }
        pos[i*3]   = minX + (qx / maxQ) * spanX;
        pos[i*3+1] = minY + (qy / maxQ) * spanY;
        pos[i*3+2] = minZ + (qz / maxQ) * spanZ;

        let fx = dv.getInt8(off++) / 127.0;
        let fy = dv.getInt8(off++) / 127.0;
        let fz = 1.0 - Math.abs(fx) - Math.abs(fy);
        if (fz < 0) {
          const tx = fx, ty = fy;
          fx = (1.0 - Math.abs(ty)) * (tx >= 0 ? 1 : -1);
          fy = (1.0 - Math.abs(tx)) * (ty >= 0 ? 1 : -1);
        }
        const nl = Math.hypot(fx, fy, fz) || 1;
        nrm[i*3] = fx/nl; nrm[i*3+1] = fy/nl; nrm[i*3+2] = fz/nl;
      }

      const indices = idx32 ? new Uint32Array(idxCount) : new Uint16Array(idxCount);
      if (idx32) {
        for (let i = 0; i < idxCount; i++) { indices[i] = dv.getUint32(off, true); off += 4; }
      } else {
        for (let i = 0; i < idxCount; i++) { indices[i] = dv.getUint16(off, true); off += 2; }
      }

      MC.push({
        id, name, folderCode, folderTitle, regClause, summaryNote,
        matKind,
        doubleSided: (flags & 1) !== 0,
        slender: (flags & 2) !== 0,
        isExternalBim: (flags & 4) !== 0,
        rgba, origRgba, polyFactor, polyUnits,
        stressRatio, safetyFactor, minReqFs,
        aabb: [minX, minY, minZ, minX+spanX, minY+spanY, minZ+spanZ],
        pos, nrm, indices, idx32,
        visible: true, opacity: 1.0
      });

      if (onProgress && (m % 2 === 0 || m === meshCount - 1)) {
        onProgress(Math.round(((m + 1) / meshCount) * 85));
        await new Promise(r => requestAnimationFrame(r));
      }
    }
    return MC.length > 0;
  }

  // 若場景僅提供規則 DEM 地形網格，自動建構地形三角網與四周多地層岩土垂直剖切護裙
  function buildTerrainAndSkirtFromGrid(T) {
    if (!T || !Array.isArray(T.z)) return;
    const nc = T.ncols, nr = T.nrows, cell = T.cell;
    const vCount = nc * nr;
    const pos = new Float32Array(vCount * 3);
    const nrm = new Float32Array(vCount * 3);
    let minZ = 1e9, maxZ = -1e9;
    for (let r = 0; r < nr; r++) {
      const wy = T.y0 + (nr - 1 - r + 0.5) * cell;
      for (let c = 0; c < nc; c++) {
        const idx = r * nc + c;
        const zv = (T.z[idx] === null || T.z[idx] === undefined) ? 0 : T.z[idx];
        if (zv < minZ) minZ = zv; if (zv > maxZ) maxZ = zv;
        pos[idx*3] = T.x0 + (c + 0.5) * cell;
        pos[idx*3+1] = wy;
        pos[idx*3+2] = zv;
      }
    }
    const tris = [];
    for (let r = 0; r < nr - 1; r++) {
      for (let c = 0; c < nc - 1; c++) {
        const i00 = r*nc+c, i10 = i00+1, i01 = i00+nc, i11 = i01+1;
        tris.push(i00, i01, i10, i10, i01, i11);
      }
    }
    for (let r = 0; r < nr; r++) {
      for (let c = 0; c < nc; c++) {
        const idx = r*nc+c;
        const zl = pos[(r*nc + Math.max(0,c-1))*3+2], zr = pos[(r*nc + Math.min(nc-1,c+1))*3+2];
        const zu = pos[(Math.max(0,r-1)*nc + c)*3+2], zd = pos[(Math.min(nr-1,r+1)*nc + c)*3+2];
        const nx = -(zr - zl)/(2*cell), ny = -(zu - zd)/(2*cell), nz = 1.0;
        const nl = Math.hypot(nx, ny, nz) || 1;
        nrm[idx*3] = nx/nl; nrm[idx*3+1] = ny/nl; nrm[idx*3+2] = nz/nl;
      }
    }
    const idx32 = vCount > 65535;
    const indices = idx32 ? new Uint32Array(tris) : new Uint16Array(tris);
    const hasCutFill = Array.isArray(T.cutFillDz) && T.cutFillDz.length > 0;
    MC.unshift({
      id: 'grid_terrain_01',
      name: TX(hasCutFill ? 'gridGraded' : 'gridExisting'),
      folderCode: hasCutFill ? '02' : '01',
      folderTitle: TX(hasCutFill ? 'f02' : 'f01'),
      regClause: TX(hasCutFill ? 'fc02' : 'fc01'),
      summaryNote: TF('gridSum', nc, nr, cell),
      matKind: hasCutFill ? 1 : 0,
      doubleSided: false, slender: false, isExternalBim: false,
      rgba: [0.28, 0.44, 0.25, 1.0], origRgba: [0.28, 0.44, 0.25, 1.0],
      polyFactor: 0, polyUnits: 0, stressRatio: -1, safetyFactor: -1, minReqFs: -1,
      aabb: [T.x0, T.y0, minZ, T.x0+nc*cell, T.y0+nr*cell, maxZ],
      pos, nrm, indices, idx32, visible: true, opacity: 1.0
    });

    // 自動生成四周垂直岩土剖切立體護裙（呈現多地層土壤與風化岩條紋塊體）
    const baseZ = minZ - Math.max(4.0, (maxZ - minZ) * 0.28);
    const skPos = [], skNrm = [], skIdx = [];
    function addSkirtEdge(iA, iB, nx, ny) {
      const k = skPos.length / 3;
      const ax = pos[iA*3], ay = pos[iA*3+1], az = pos[iA*3+2];
      const bx = pos[iB*3], by = pos[iB*3+1], bz = pos[iB*3+2];
      skPos.push(ax,ay,az, bx,by,bz, bx,by,baseZ, ax,ay,baseZ);
      skNrm.push(nx,ny,0, nx,ny,0, nx,ny,0, nx,ny,0);
      skIdx.push(k, k+1, k+2, k, k+2, k+3);
    }
    for (let c = 0; c < nc - 1; c++) addSkirtEdge((nr-1)*nc+c, (nr-1)*nc+c+1, 0, -1);
    for (let c = 0; c < nc - 1; c++) addSkirtEdge(c+1, c, 0, 1);
    for (let r = 0; r < nr - 1; r++) addSkirtEdge(r*nc, (r+1)*nc, -1, 0);
    for (let r = 0; r < nr - 1; r++) addSkirtEdge((r+1)*nc+(nc-1), r*nc+(nc-1), 1, 0);
    if (skIdx.length > 0) {
      MC.push({
        id: 'pedestal_skirt_01',
        name: TX('skirtName'),
        folderCode: '01',
        folderTitle: TX('f01'),
        regClause: TX('skirtClause'),
        summaryNote: TF('skirtSum', baseZ.toFixed(1)),
        matKind: 8,
        doubleSided: true, slender: false, isExternalBim: false,
        rgba: [0.36, 0.27, 0.21, 1.0], origRgba: [0.36, 0.27, 0.21, 1.0],
        polyFactor: 0, polyUnits: 0, stressRatio: -1, safetyFactor: -1, minReqFs: -1,
        aabb: [T.x0, T.y0, baseZ, T.x0+nc*cell, T.y0+nr*cell, maxZ],
        pos: new Float32Array(skPos), nrm: new Float32Array(skNrm),
        indices: new Uint32Array(skIdx), idx32: true, visible: true, opacity: 1.0
      });
    }
  }

  function syncBounds() {
    let x0=1e9, y0=1e9, z0=1e9, x1=-1e9, y1=-1e9, z1=-1e9;
    MC.forEach(m => {
      if (m.aabb[0]<x0) x0=m.aabb[0]; if (m.aabb[3]>x1) x1=m.aabb[3];
      if (m.aabb[1]<y0) y0=m.aabb[1]; if (m.aabb[4]>y1) y1=m.aabb[4];
      if (m.aabb[2]<z0) z0=m.aabb[2]; if (m.aabb[5]>z1) z1=m.aabb[5];
    });
    if (x0 > x1) { x0=-50; x1=50; y0=-50; y1=50; z0=0; z1=20; }
    st.minX = x0; st.maxX = x1;
    st.minY = y0; st.maxY = y1;
    st.minZ = z0; st.maxZ = z1;
    st.waterTableZ = z0 + (z1 - z0) * 0.36;
    const dx = x1 - x0, dy = y1 - y0, dz = z1 - z0;
    st.sceneRadius = Math.max(15.0, Math.hypot(dx, dy, dz) * 0.5);
    st.pivot = [(x0+x1)*0.5, (y0+y1)*0.5, z0 + dz*0.32];
    // 長焦 FOV 18° 自動拉遠距離包絡全場
    st.dist = (st.sceneRadius / Math.tan((18.0 * 0.5) * Math.PI / 180.0)) * 1.18;

    // 外擴 25% 半透明暗青微發光雙層座標基準玻璃底板（留設微小懸浮間隙）
    const padX = dx * 0.25, padY = dy * 0.25;
    const gx0 = x0 - padX, gx1 = x1 + padX, gy0 = y0 - padY, gy1 = y1 + padY;
    const gz = z0 - Math.max(1.2, dz * 0.08);
    PEDESTAL_CPU = {
      gx0, gx1, gy0, gy1, gz,
      spanE: gx1 - gx0, spanN: gy1 - gy0,
      majorStep: Math.max(dx, dy) > 320 ? 100.0 : 50.0,
      minorStep: 10.0,
      pos: new Float32Array([gx0,gy0,gz, gx1,gy0,gz, gx1,gy1,gz, gx0,gy0,gz, gx1,gy1,gz, gx0,gy1,gz])
    };
    CAP_QUAD_CPU = { gx0: gx0 - 20, gx1: gx1 + 20, gy0: gy0 - 20, gy1: gy1 + 20, gz0: gz - 20, gz1: z1 + 50 };
  }

  // ── WebGL2 資源編譯與重建（痛點 01：支援 0.3 秒內 Context Restored 無感原地重建） ──
  function compileProg(gl, vsSrc, fsSrc) {
    const vs = gl.createShader(gl.VERTEX_SHADER);
    gl.shaderSource(vs, vsSrc); gl.compileShader(vs);
    if (!gl.getShaderParameter(vs, gl.COMPILE_STATUS)) throw new Error(gl.getShaderInfoLog(vs));
    const fs = gl.createShader(gl.FRAGMENT_SHADER);
    gl.shaderSource(fs, fsSrc); gl.compileShader(fs);
    if (!gl.getShaderParameter(fs, gl.COMPILE_STATUS)) throw new Error(gl.getShaderInfoLog(fs));
    const p = gl.createProgram();
    gl.attachShader(p, vs); gl.attachShader(p, fs); gl.linkProgram(p);
    if (!gl.getProgramParameter(p, gl.LINK_STATUS)) throw new Error(gl.getProgramInfoLog(p));
    gl.deleteShader(vs); gl.deleteShader(fs);
    return p;
  }

  function rebuildAllGpuResources() {
    const t0 = performance.now();
    const gl = st.gl;
    if (!gl || !st.isWebGL2) return 0;
    gl.getExtension('EXT_color_buffer_float');

    const S = window.HY_SHADERS;
    gpu.progs.bg = compileProg(gl, S.quadVert, S.bgFrag);
    gpu.progs.shadow = compileProg(gl, S.shadowVert, S.shadowFrag);
    gpu.progs.main = compileProg(gl, S.mainVert, S.mainFrag);
    gpu.progs.ped = compileProg(gl, S.pedVert, S.pedFrag);
    gpu.progs.ssao = compileProg(gl, S.quadVert, S.ssaoFrag);
    gpu.progs.blur = compileProg(gl, S.quadVert, S.blurFrag);
    gpu.progs.cap = compileProg(gl, S.mainVert, S.capFrag);

    const TXC = new Map();
    gpu.meshes = MC.map(cm => {
      const vao = gl.createVertexArray();
      gl.bindVertexArray(vao);
      const vb = gl.createBuffer();
      gl.bindBuffer(gl.ARRAY_BUFFER, vb);
      gl.bufferData(gl.ARRAY_BUFFER, cm.pos, gl.STATIC_DRAW);
      gl.enableVertexAttribArray(0);
      gl.vertexAttribPointer(0, 3, gl.FLOAT, false, 0, 0);

      const nb = gl.createBuffer();
      gl.bindBuffer(gl.ARRAY_BUFFER, nb);
      gl.bufferData(gl.ARRAY_BUFFER, cm.nrm, gl.STATIC_DRAW);
      gl.enableVertexAttribArray(1);
      gl.vertexAttribPointer(1, 3, gl.FLOAT, false, 0, 0);

      if (cm.field) {
        const fb = gl.createBuffer();
        gl.bindBuffer(gl.ARRAY_BUFFER, fb);
        gl.bufferData(gl.ARRAY_BUFFER, cm.field.a, gl.STATIC_DRAW);
        gl.enableVertexAttribArray(2);
        gl.vertexAttribPointer(2, 1, gl.FLOAT, false, 0, 0);
      }
      // 外部模型貼圖：UV 屬性（location 3）與貼圖（同一影像共用；Context 重建時由主記憶體影像重傳）
      let tx = null;
      if (cm.tex) {
        const ub = gl.createBuffer();
        gl.bindBuffer(gl.ARRAY_BUFFER, ub);
        gl.bufferData(gl.ARRAY_BUFFER, cm.tex.uv, gl.STATIC_DRAW);
        gl.enableVertexAttribArray(3);
        gl.vertexAttribPointer(3, 2, gl.FLOAT, false, 0, 0);
        tx = TXC.get(cm.tex.img);
        if (!tx) {
          TXC.set(cm.tex.img, tx = gl.createTexture());
          gl.bindTexture(gl.TEXTURE_2D, tx);
          gl.texImage2D(gl.TEXTURE_2D, 0, gl.RGBA, gl.RGBA, gl.UNSIGNED_BYTE, cm.tex.img);
          gl.generateMipmap(gl.TEXTURE_2D);
          gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR_MIPMAP_LINEAR);
          gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, cm.tex.w[0]);
          gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, cm.tex.w[1]);
        }
      }
      const ib = gl.createBuffer();
      gl.bindBuffer(gl.ELEMENT_ARRAY_BUFFER, ib);
      gl.bufferData(gl.ELEMENT_ARRAY_BUFFER, cm.indices, gl.STATIC_DRAW);
      gl.bindVertexArray(null);
      return { cpu: cm, vao, vb, nb, ib, tx, count: cm.indices.length, type: cm.idx32 ? gl.UNSIGNED_INT : gl.UNSIGNED_SHORT };
    });

    if (PEDESTAL_CPU) {
      gpu.pedestalVao = gl.createVertexArray();
      gl.bindVertexArray(gpu.pedestalVao);
      const pb = gl.createBuffer();
      gl.bindBuffer(gl.ARRAY_BUFFER, pb);
      gl.bufferData(gl.ARRAY_BUFFER, PEDESTAL_CPU.pos, gl.STATIC_DRAW);
      gl.enableVertexAttribArray(0);
      gl.vertexAttribPointer(0, 3, gl.FLOAT, false, 0, 0);
      gl.bindVertexArray(null);
    }

    // 正射貼圖：由主記憶體保留之影像重新上傳（Context Lost 重建時同樣恢復）
    gpu.orthoTex = null;
    if (st.orthoImg) {
      const t = gpu.orthoTex = gl.createTexture();
      gl.bindTexture(gl.TEXTURE_2D, t);
      gl.texImage2D(gl.TEXTURE_2D, 0, gl.RGBA, gl.RGBA, gl.UNSIGNED_BYTE, st.orthoImg);
      gl.generateMipmap(gl.TEXTURE_2D);
      gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR_MIPMAP_LINEAR);
      gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
      gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
    }

    gpu.shadowSize = 0;
    gpu.gbufW = 0; gpu.gbufH = 0;
    initShd();
    st.lastRestoreMs = Math.round((performance.now() - t0) * 10) / 10;
    return st.lastRestoreMs;
  }

  function initShd() {
    const gl = st.gl;
    const sz = QUALITY_PROFILES[st.qualityTier].shadowSize;
    if (gpu.shadowFbo && gpu.shadowSize === sz) return;
    if (gpu.shadowFbo) { gl.deleteFramebuffer(gpu.shadowFbo); gl.deleteTexture(gpu.shadowTex); }
    gpu.shadowSize = sz;
    const tex = gl.createTexture();
    gl.bindTexture(gl.TEXTURE_2D, tex);
    gl.texImage2D(gl.TEXTURE_2D, 0, gl.DEPTH_COMPONENT24, sz, sz, 0, gl.DEPTH_COMPONENT, gl.UNSIGNED_INT, null);
    gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.NEAREST);
    gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.NEAREST);
    gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
    gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
    const fbo = gl.createFramebuffer();
    gl.bindFramebuffer(gl.FRAMEBUFFER, fbo);
    gl.framebufferTexture2D(gl.FRAMEBUFFER, gl.DEPTH_ATTACHMENT, gl.TEXTURE_2D, tex, 0);
    gl.drawBuffers([gl.NONE]);
    gl.readBuffer(gl.NONE);
    gl.bindFramebuffer(gl.FRAMEBUFFER, null);
    gpu.shadowTex = tex;
    gpu.shadowFbo = fbo;
  }

  function ensureSsaoBuffers(w, h) {
    const gl = st.gl;
    const scale = st.qualityTier === 2 ? 1.0 : 0.5;
    const sw = Math.max(64, Math.floor(w * scale)), sh = Math.max(64, Math.floor(h * scale));
    if (gpu.ssaoFbo && gpu.gbufW === sw && gpu.gbufH === sh) return;
    if (gpu.ssaoFbo) {
      gl.bindFramebuffer(gl.FRAMEBUFFER, gpu.gbufFbo);
      gl.deleteTexture(gl.getFramebufferAttachmentParameter(gl.FRAMEBUFFER, gl.COLOR_ATTACHMENT0, gl.FRAMEBUFFER_ATTACHMENT_OBJECT_NAME));
      gl.bindFramebuffer(gl.FRAMEBUFFER, null);
      gl.deleteFramebuffer(gpu.gbufFbo); gl.deleteFramebuffer(gpu.ssaoFbo); gl.deleteFramebuffer(gpu.ssaoBlurFbo);
      gl.deleteTexture(gpu.normDepthTex); gl.deleteTexture(gpu.ssaoRawTex); gl.deleteTexture(gpu.ssaoBlurTex);
      gl.deleteRenderbuffer(gpu.gbufDepthRb);
    }
    gpu.gbufW = sw; gpu.gbufH = sh;

    function makeColorTex(intFmt, fmt, type) {
      const t = gl.createTexture();
      gl.bindTexture(gl.TEXTURE_2D, t);
      gl.texImage2D(gl.TEXTURE_2D, 0, intFmt, sw, sh, 0, fmt, type, null);
      gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
      gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
      gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
      gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
      return t;
    }
    const extFloat = !!gl.getExtension('EXT_color_buffer_float');
    gpu.normDepthTex = makeColorTex(extFloat ? gl.RGBA16F : gl.RGBA8, gl.RGBA, extFloat ? gl.HALF_FLOAT : gl.UNSIGNED_BYTE);
    gpu.gbufDepthRb = gl.createRenderbuffer();
    gl.bindRenderbuffer(gl.RENDERBUFFER, gpu.gbufDepthRb);
    gl.renderbufferStorage(gl.RENDERBUFFER, gl.DEPTH_COMPONENT24, sw, sh);
    gpu.gbufFbo = gl.createFramebuffer();
    gl.bindFramebuffer(gl.FRAMEBUFFER, gpu.gbufFbo);
    gl.framebufferTexture2D(gl.FRAMEBUFFER, gl.COLOR_ATTACHMENT1, gl.TEXTURE_2D, gpu.normDepthTex, 0);
    const dummyCol = makeColorTex(gl.RGBA8, gl.RGBA, gl.UNSIGNED_BYTE);
    gl.framebufferTexture2D(gl.FRAMEBUFFER, gl.COLOR_ATTACHMENT0, gl.TEXTURE_2D, dummyCol, 0);
    gl.framebufferRenderbuffer(gl.FRAMEBUFFER, gl.DEPTH_ATTACHMENT, gl.RENDERBUFFER, gpu.gbufDepthRb);
    gl.drawBuffers([gl.COLOR_ATTACHMENT0, gl.COLOR_ATTACHMENT1]);

    gpu.ssaoRawTex = makeColorTex(gl.R8, gl.RED, gl.UNSIGNED_BYTE);
    gpu.ssaoFbo = gl.createFramebuffer();
    gl.bindFramebuffer(gl.FRAMEBUFFER, gpu.ssaoFbo);
    gl.framebufferTexture2D(gl.FRAMEBUFFER, gl.COLOR_ATTACHMENT0, gl.TEXTURE_2D, gpu.ssaoRawTex, 0);

    gpu.ssaoBlurTex = makeColorTex(gl.R8, gl.RED, gl.UNSIGNED_BYTE);
    gpu.ssaoBlurFbo = gl.createFramebuffer();
    gl.bindFramebuffer(gl.FRAMEBUFFER, gpu.ssaoBlurFbo);
    gl.framebufferTexture2D(gl.FRAMEBUFFER, gl.COLOR_ATTACHMENT0, gl.TEXTURE_2D, gpu.ssaoBlurTex, 0);
    gl.bindFramebuffer(gl.FRAMEBUFFER, null);
  }

  // ── 痛點 03：地表高程查詢與最低相機高程 ≥ 地表 + 1.2m 防鑽地底漆黑護欄 ──
  function sampleGroundElevationAt(rx, ry) {
    const T = window.HY_RAW_DATA && window.HY_RAW_DATA.terrain;
    if (T && Array.isArray(T.z)) {
      const c = Math.max(0, Math.min(T.ncols - 1, Math.floor((rx - T.x0) / T.cell)));
      const r = Math.max(0, Math.min(T.nrows - 1, T.nrows - 1 - Math.floor((ry - T.y0) / T.cell)));
      const zv = T.z[r * T.ncols + c];
      if (zv !== null && zv !== undefined) return zv * st.exag;
    }
    return st.minZ * st.exag;
  }

  // 等高距：固定值，或依畫面每像素公尺數與地形起伏自動取 0.5／1／2／5／10／20／50 m（同一視角之螢幕與高清出圖一致）
  function contourInterval(h) {
    if (st.contourStep >= 0) return st.contourStep;
    const mpp = 2 * st.dist * Math.tan(st.fovDeg * Math.PI / 360) / Math.max(1, (st.canvas && st.canvas.clientHeight) || h);
    const want = Math.max((st.maxZ - st.minZ) / 60, mpp * 2.5);
    return [0.5, 1, 2, 5, 10, 20, 50].find(s => s >= want) || 100;
  }

  function calcCamMats(w, h) {
    const az = st.azDeg * Math.PI / 180.0;
    const el = st.elDeg * Math.PI / 180.0;
    const px = st.pivot[0], py = st.pivot[1], pz = st.pivot[2] * st.exag;
    let ex = px + Math.cos(el) * Math.cos(az) * st.dist;
    let ey = py + Math.cos(el) * Math.sin(az) * st.dist;
    let ez = pz + Math.sin(el) * st.dist;

    // 未開啟「模式 4：地下管網鑽孔幽靈透視」時，限制最低高程 ≥ 地表高程 + 1.2m
    if (st.overlayMode !== 4) {
      const gZ = sampleGroundElevationAt(ex, ey) + 1.2;
      if (ez < gZ) ez = gZ;
    }

    const eye = [ex, ey, ez];
    const target = [px, py, pz];
    const up = Math.abs(st.elDeg) > 88.5 ? [-Math.cos(az), -Math.sin(az), 0] : [0, 0, 1];
    const view = mat4LookAt(eye, target, up);

    // 痛點 04：每影格依場景包絡球距離動態收緊 near / far 裁剪面比值，消滅遠近共面閃爍
    const centerDist = Math.hypot(ex - (st.minX+st.maxX)*0.5, ey - (st.minY+st.maxY)*0.5, ez - ((st.minZ+st.maxZ)*0.5*st.exag));
    const rad = st.sceneRadius * Math.max(1.0, st.exag * 0.65);
    const near = Math.max(0.35, centerDist - rad * 1.75);
    const far  = Math.max(near + 20.0, centerDist + rad * 1.95);
    const aspect = Math.max(0.2, w / Math.max(1, h));

    let proj;
    if (st.orthoMode) {
      const halfH = st.dist * Math.tan((st.fovDeg * 0.5) * Math.PI / 180.0);
      const halfW = halfH * aspect;
      proj = mat4Ortho(-halfW, halfW, -halfH, halfH, Math.max(0.1, near * 0.2), far * 1.5);
    } else {
      proj = mat4Perspective(st.fovDeg * Math.PI / 180.0, aspect, near, far);
    }
    return { eye, target, view, proj, viewProj: mat4Mul(proj, view), near, far };
  }

  function updateClipPlaneEquation() {
    if (!st.clipEnabled) return;
    if (st.clipMode === 'axis') {
      const sgn = st.clipFlip ? -1.0 : 1.0;
      if (st.clipAxis === 'x') {
        const c = st.minX + (st.maxX - st.minX) * st.clipFrac;
        st.clipPlane = [sgn, 0, 0, -c * sgn];
      } else if (st.clipAxis === 'y') {
        const c = st.minY + (st.maxY - st.minY) * st.clipFrac;
        st.clipPlane = [0, sgn, 0, -c * sgn];
      } else {
        const c = (st.minZ + (st.maxZ - st.minZ) * st.clipFrac) * st.exag;
        st.clipPlane = [0, 0, sgn, -c * sgn];
      }
    }
  }

  // ── 痛點 03 & 21：高速三維射線幾何拾取與拓撲鎖點（支援穿透水體與光幕） ──
  function raycastScene(clientX, clientY, options) {
    const opts = options || {};
    const rect = st.canvas.getBoundingClientRect();
    const w = rect.width || 1, h = rect.height || 1;
    const ndcX = ((clientX - rect.left) / w) * 2.0 - 1.0;
    const ndcY = 1.0 - ((clientY - rect.top) / h) * 2.0;
    const cam = calcCamMats(w, h);

    // 由相機方位反推射線起點與方向
    const az = st.azDeg * Math.PI / 180.0, el = st.elDeg * Math.PI / 180.0;
    let fx = cam.target[0] - cam.eye[0], fy = cam.target[1] - cam.eye[1], fz = cam.target[2] - cam.eye[2];
    let fl = Math.hypot(fx, fy, fz) || 1; fx/=fl; fy/=fl; fz/=fl;
    const upRef = Math.abs(st.elDeg) > 88.5 ? [-Math.cos(az), -Math.sin(az), 0] : [0, 0, 1];
    let rx = fy*upRef[2] - fz*upRef[1], ry = fz*upRef[0] - fx*upRef[2], rz = fx*upRef[1] - fy*upRef[0];
    let rl = Math.hypot(rx, ry, rz) || 1; rx/=rl; ry/=rl; rz/=rl;
    const ux = ry*fz - rz*fy, uy = rz*fx - rx*fz, uz = rx*fy - ry*fx;

    const tanHalf = Math.tan((st.fovDeg * 0.5) * Math.PI / 180.0);
    const aspect = w / h;
    let ro, rd;
    if (st.orthoMode) {
      const halfH = st.dist * tanHalf, halfW = halfH * aspect;
      ro = [cam.eye[0] + rx*ndcX*halfW + ux*ndcY*halfH, cam.eye[1] + ry*ndcX*halfW + uy*ndcY*halfH, cam.eye[2] + rz*ndcX*halfW + uz*ndcY*halfH];
      rd = [fx, fy, fz];
    } else {
      ro = cam.eye;
      let dx = fx + rx * ndcX * tanHalf * aspect + ux * ndcY * tanHalf;
      let dy = fy + ry * ndcX * tanHalf * aspect + uy * ndcY * tanHalf;
      let dz = fz + rz * ndcX * tanHalf * aspect + uz * ndcY * tanHalf;
      const dl = Math.hypot(dx, dy, dz) || 1;
      rd = [dx/dl, dy/dl, dz/dl];
    }

    let bestT = 1e18, bestHit = null;
    for (let m = 0; m < MC.length; m++) {
      const cm = MC[m];
      if (!cm.visible) continue;
      // 痛點 21：進入量測鎖點模式時自動穿透半透明淹水面 (matKind===5) 與玻璃虛面
      if (opts.penetrateWaterAndCurtain && (cm.matKind === 5 || cm.opacity < 0.45)) continue;

      const bMinX = cm.aabb[0], bMinY = cm.aabb[1], bMinZ = cm.aabb[2] * st.exag;
      const bMaxX = cm.aabb[3], bMaxY = cm.aabb[4], bMaxZ = cm.aabb[5] * st.exag;
      let tmin = -1e18, tmax = 1e18;
      const bounds = [[bMinX,bMaxX,ro[0],rd[0]], [bMinY,bMaxY,ro[1],rd[1]], [bMinZ,bMaxZ,ro[2],rd[2]]];
      let boxOk = true;
      for (let a = 0; a < 3; a++) {
        const invD = Math.abs(bounds[a][3]) > 1e-9 ? 1.0 / bounds[a][3] : 1e9;
        let t1 = (bounds[a][0] - bounds[a][2]) * invD;
        let t2 = (bounds[a][1] - bounds[a][2]) * invD;
        if (t1 > t2) { const tmp = t1; t1 = t2; t2 = tmp; }
        if (t1 > tmin) tmin = t1;
        if (t2 < tmax) tmax = t2;
        if (tmin > tmax || tmax < 0) { boxOk = false; break; }
      }
      if (!boxOk || tmin > bestT) continue;

      const pos = cm.pos, idx = cm.indices;
      // 大型網格採步進加速防卡頓，小型構造物全三角形精確鎖點
      const triStep = (opts.exactSnap || idx.length < 90000) ? 3 : 9;
      for (let i = 0; i < idx.length; i += triStep) {
        const i0 = idx[i]*3, i1 = idx[i+1]*3, i2 = idx[i+2]*3;
        const ax = pos[i0], ay = pos[i0+1], az0 = pos[i0+2]*st.exag;
        const bx = pos[i1], by = pos[i1+1], bz0 = pos[i1+2]*st.exag;
        const cx = pos[i2], cy = pos[i2+1], cz0 = pos[i2+2]*st.exag;

        const e1x = bx-ax, e1y = by-ay, e1z = bz0-az0;
        const e2x = cx-ax, e2y = cy-ay, e2z = cz0-az0;
        const px = rd[1]*e2z - rd[2]*e2y, py = rd[2]*e2x - rd[0]*e2z, pz = rd[0]*e2y - rd[1]*e2x;
        const det = e1x*px + e1y*py + e1z*pz;
        if (Math.abs(det) < 1e-8) continue;
        const invDet = 1.0 / det;
        const tx = ro[0]-ax, ty = ro[1]-ay, tz = ro[2]-az0;
        const u = (tx*px + ty*py + tz*pz) * invDet;
        if (u < 0 || u > 1) continue;
        const qx = ty*e1z - tz*e1y, qy = tz*e1x - tx*e1z, qz = tx*e1y - ty*e1x;
        const v = (rd[0]*qx + rd[1]*qy + rd[2]*qz) * invDet;
        if (v < 0 || u + v > 1) continue;
        const t = (e2x*qx + e2y*qy + e2z*qz) * invDet;
        if (t > 0.05 && t < bestT) {
          const hx = ro[0] + rd[0]*t, hy = ro[1] + rd[1]*t, hz = ro[2] + rd[2]*t;
          if (st.clipEnabled && (hx*st.clipPlane[0] + hy*st.clipPlane[1] + hz*st.clipPlane[2] + st.clipPlane[3] > 0)) continue;
          bestT = t;
          bestHit = {
            mesh: cm,
            worldRel: [hx, hy, hz / st.exag],
            triVerts: [[ax,ay,az0/st.exag], [bx,by,bz0/st.exag], [cx,cy,cz0/st.exag]],
            dist: t
          };
        }
      }
    }
    return bestHit;
  }

  // ── 完整四階硬體渲染管線單影格繪製（支援主螢幕與 4000px 離屏超高清渲染） ──
  function drawFrame(targetFbo, w, h, transparentBg) {
    const gl = st.gl;
    if (!gl || !st.isWebGL2) return;
    updateClipPlaneEquation();

    const sunAz = st.sunAzDeg * Math.PI / 180.0, sunEl = st.sunElDeg * Math.PI / 180.0;
    const sunDir = [Math.cos(sunEl)*Math.cos(sunAz), Math.cos(sunEl)*Math.sin(sunAz), Math.sin(sunEl)];
    const skyDir = [-sunDir[0]*0.7, -sunDir[1]*0.7, 0.65];
    const sLen = Math.hypot(skyDir[0], skyDir[1], skyDir[2]) || 1;
    skyDir[0]/=sLen; skyDir[1]/=sLen; skyDir[2]/=sLen;

    // 1. 太陽深度陰影貼圖 Pass (2048 / 4096)
    initShd();
    const scx = (st.minX+st.maxX)*0.5, scy = (st.minY+st.maxY)*0.5, scz = ((st.minZ+st.maxZ)*0.5)*st.exag;
    const sRad = st.sceneRadius * 1.35;
    const lightEye = [scx + sunDir[0]*sRad*2.2, scy + sunDir[1]*sRad*2.2, scz + sunDir[2]*sRad*2.2];
    const lightView = mat4LookAt(lightEye, [scx, scy, scz], [0, 0, 1]);
    const lightProj = mat4Ortho(-sRad, sRad, -sRad, sRad, 1.0, sRad * 4.8);
    const lightVP = mat4Mul(lightProj, lightView);

    gl.bindFramebuffer(gl.FRAMEBUFFER, gpu.shadowFbo);
    gl.viewport(0, 0, gpu.shadowSize, gpu.shadowSize);
    gl.enable(gl.DEPTH_TEST);
    gl.depthMask(true);
    gl.clear(gl.DEPTH_BUFFER_BIT);
    gl.useProgram(gpu.progs.shadow);
    const uL = (pg, nm) => gl.getUniformLocation(pg, nm);
    const u1i = (pg, nm, v) => gl.uniform1i(uL(pg, nm), v);
    const u1f = (pg, nm, v) => gl.uniform1f(uL(pg, nm), v);
    const u2f = (pg, nm, a, b) => gl.uniform2f(uL(pg, nm), a, b);
    const u3f = (pg, nm, a, b, c) => gl.uniform3f(uL(pg, nm), a, b, c);
    const u3v = (pg, nm, v) => gl.uniform3fv(uL(pg, nm), v);
    const u4v = (pg, nm, v) => gl.uniform4fv(uL(pg, nm), v);
    const um4 = (pg, nm, v) => gl.uniformMatrix4fv(uL(pg, nm), false, v);

    um4(gpu.progs.shadow, 'uLightVP', lightVP);
    u3f(gpu.progs.shadow, 'uExag', 1.0, 1.0, st.exag);
    u1f(gpu.progs.shadow, 'uNormalBias', 0.06);
    u1i(gpu.progs.shadow, 'uClipEnabled', st.clipEnabled ? 1 : 0);
    u4v(gpu.progs.shadow, 'uClipPlane', st.clipPlane);
    gpu.meshes.forEach(gm => {
      if (!gm.cpu.visible || gm.cpu.matKind === 5) return;
      gl.bindVertexArray(gm.vao);
      gl.drawElements(gl.TRIANGLES, gm.count, gm.type, 0);
    });

    const cam = calcCamMats(w, h);

    // 2. 半球螢幕空間環境光遮蔽 Pass (SSAO + Bilateral Blur)
    if (st.qualityTier >= 1) {
      ensureSsaoBuffers(w, h);
      gl.bindFramebuffer(gl.FRAMEBUFFER, gpu.gbufFbo);
      gl.viewport(0, 0, gpu.gbufW, gpu.gbufH);
      gl.clearColor(0, 0, 0, 0);
      gl.clear(gl.COLOR_BUFFER_BIT | gl.DEPTH_BUFFER_BIT);
      drawMeshes(cam, lightVP, sunDir, skyDir, gpu.gbufW, gpu.gbufH, true);

      gl.bindFramebuffer(gl.FRAMEBUFFER, gpu.ssaoFbo);
      gl.viewport(0, 0, gpu.gbufW, gpu.gbufH);
      gl.disable(gl.DEPTH_TEST);
      gl.useProgram(gpu.progs.ssao);
      gl.activeTexture(gl.TEXTURE0);
      gl.bindTexture(gl.TEXTURE_2D, gpu.normDepthTex);
      u1i(gpu.progs.ssao, 'uNormalDepthTex', 0);
      u2f(gpu.progs.ssao, 'uTexelSize', 1.0/gpu.gbufW, 1.0/gpu.gbufH);
      u1i(gpu.progs.ssao, 'uSampleCount', QUALITY_PROFILES[st.qualityTier].ssaoSamples);
      u1f(gpu.progs.ssao, 'uRadiusPx', st.qualityTier === 2 ? 14.0 : 9.0);
      gl.drawArrays(gl.TRIANGLES, 0, 3);

      gl.bindFramebuffer(gl.FRAMEBUFFER, gpu.ssaoBlurFbo);
      gl.useProgram(gpu.progs.blur);
      gl.activeTexture(gl.TEXTURE0);
      gl.bindTexture(gl.TEXTURE_2D, gpu.ssaoRawTex);
      u1i(gpu.progs.blur, 'uRawAoTex', 0);
      gl.activeTexture(gl.TEXTURE1);
      gl.bindTexture(gl.TEXTURE_2D, gpu.normDepthTex);
      u1i(gpu.progs.blur, 'uNormalDepthTex', 1);
      u2f(gpu.progs.blur, 'uTexelSize', 1.0/gpu.gbufW, 1.0/gpu.gbufH);
      gl.drawArrays(gl.TRIANGLES, 0, 3);
    }

    // 3. 主畫面合成：深炭黑藍漸層正交方格背景 ＋ 懸浮雙層微發光基準玻璃底板 ＋ 主構件 ＋ Stencil 實心剖切封蓋
    gl.bindFramebuffer(gl.FRAMEBUFFER, targetFbo);
    gl.viewport(0, 0, w, h);
    gl.clearColor(0, 0, 0, 0);
    gl.clearStencil(0);
    gl.clear(gl.COLOR_BUFFER_BIT | gl.DEPTH_BUFFER_BIT | gl.STENCIL_BUFFER_BIT);

    gl.disable(gl.DEPTH_TEST);
    gl.useProgram(gpu.progs.bg);
    u2f(gpu.progs.bg, 'uViewport', w, h);
    u1i(gpu.progs.bg, 'uTransparentBg', transparentBg ? 1 : 0);
    gl.drawArrays(gl.TRIANGLES, 0, 3);

    gl.enable(gl.DEPTH_TEST);
    gl.depthFunc(gl.LEQUAL);

    // 繪製外擴 25% 懸浮暗青微發光雙層座標玻璃底板
    if (gpu.pedestalVao && PEDESTAL_CPU) {
      gl.enable(gl.BLEND);
      gl.blendFunc(gl.SRC_ALPHA, gl.ONE_MINUS_SRC_ALPHA);
      gl.depthMask(false);
      gl.useProgram(gpu.progs.ped);
      um4(gpu.progs.ped, 'uViewProj', cam.viewProj);
      u3f(gpu.progs.ped, 'uExag', 1.0, 1.0, st.exag);
      u1f(gpu.progs.ped, 'uMajorStep', PEDESTAL_CPU.majorStep);
      u1f(gpu.progs.ped, 'uMinorStep', PEDESTAL_CPU.minorStep);
      u2f(gpu.progs.ped, 'uHalfSpan', PEDESTAL_CPU.spanE*0.5, PEDESTAL_CPU.spanN*0.5);
      gl.bindVertexArray(gpu.pedestalVao);
      gl.drawArrays(gl.TRIANGLES, 0, 6);
      gl.depthMask(true);
      gl.disable(gl.BLEND);
    }

    // 繪製不透明與半透明工程構件（含痛點 04 硬體 polygonOffset 防斑馬紋）
    if (st.clipEnabled) {
      gl.enable(gl.STENCIL_TEST);
      gl.stencilFunc(gl.ALWAYS, 0, 0xFF);
      gl.stencilOpSeparate(gl.FRONT, gl.KEEP, gl.KEEP, gl.DECR_WRAP);
      gl.stencilOpSeparate(gl.BACK,  gl.KEEP, gl.KEEP, gl.INCR_WRAP);
    }

    drawMeshes(cam, lightVP, sunDir, skyDir, w, h, false);

    // 痛點 05：於 Stencil != 0 之切口繪製實心多地層土壤岩盤色帶、地下水位藍線與混凝土構造物實心封蓋
    if (st.clipEnabled) {
      drawCap(cam);
      gl.disable(gl.STENCIL_TEST);
    }
  }

  function drawMeshes(cam, lightVP, sunDir, skyDir, w, h, isPrepass) {
    const gl = st.gl;
    const p = gpu.progs.main;
    const uL = n => gl.getUniformLocation(p, n);
    gl.useProgram(p);
    gl.uniformMatrix4fv(uL('uViewProj'), false, cam.viewProj);
    gl.uniformMatrix4fv(uL('uView'), false, cam.view);
    gl.uniformMatrix4fv(uL('uLightVP'), false, lightVP);
    gl.uniform3f(uL('uExag'), 1.0, 1.0, st.exag);
    gl.uniform2f(uL('uViewport'), w, h);
    gl.uniform3fv(uL('uCamPos'), cam.eye);
    gl.uniform3fv(uL('uSunDir'), sunDir);
    gl.uniform3fv(uL('uSkyFillDir'), skyDir);
    gl.uniform1i(uL('uClipEnabled'), st.clipEnabled ? 1 : 0);
    gl.uniform4fv(uL('uClipPlane'), st.clipPlane);
    gl.uniform1i(uL('uUseOrigColor'), st.useOrigBimColor ? 1 : 0);
    gl.uniform1i(uL('uQualityTier'), isPrepass ? 0 : st.qualityTier);
    gl.uniform1i(uL('uOverlayMode'), st.overlayMode);
    gl.uniform1f(uL('uTimeSec'), (performance.now() - st.startTimeMs) * 0.001);
    gl.uniform1f(uL('uMinZ'), st.minZ);
    gl.uniform1f(uL('uMaxZ'), st.maxZ);
    gl.uniform1f(uL('uBermStepM'), st.bermStepM);
    gl.uniform1f(uL('uOriginZ'), st.originZ);
    gl.uniform2f(uL('uContour'), isPrepass ? 0 : contourInterval(h), st.contourIndexEvery);
    gl.uniform1i(uL('uEdgeMode'), isPrepass ? 0 : st.edgeMode);
    // 前置通道正寫入 normDepthTex：該單元須解除繫結，避免回饋迴路（WebGL 以繫結判定，與分支是否取樣無關）
    gl.uniform1i(uL('uNormalDepthTex'), 2);
    gl.activeTexture(gl.TEXTURE2);
    gl.bindTexture(gl.TEXTURE_2D, isPrepass ? null : gpu.normDepthTex);
    const ob = st.orthoB, ot = gpu.orthoTex && ob;
    gl.uniform1i(uL('uOrthoTex'), 3);
    gl.activeTexture(gl.TEXTURE3);
    gl.bindTexture(gl.TEXTURE_2D, ot ? gpu.orthoTex : null);
    gl.uniform4f(uL('uOrthoBounds'), ot ? ob[0] : 0, ot ? ob[1] : 0, ot ? 1 / (ob[2] - ob[0]) : 0, ot ? 1 / (ob[3] - ob[1]) : 0);
    gl.uniform1f(uL('uOrthoBlend'), ot ? st.orthoBlend : 0);
    // 外部模型貼圖單元 4：先解除繫結（避免殘留 G-Buffer 等附件形成回饋迴路），逐網格繪製時再繫結
    gl.uniform1i(uL('uBimTex'), 4);
    gl.activeTexture(gl.TEXTURE4);
    gl.bindTexture(gl.TEXTURE_2D, null);

    gl.activeTexture(gl.TEXTURE0);
    gl.bindTexture(gl.TEXTURE_2D, gpu.shadowTex);
    gl.uniform1i(uL('uShadowMap'), 0);
    if (!isPrepass && st.qualityTier >= 1 && gpu.ssaoBlurTex) {
      gl.activeTexture(gl.TEXTURE1);
      gl.bindTexture(gl.TEXTURE_2D, gpu.ssaoBlurTex);
      gl.uniform1i(uL('uSsaoTex'), 1);
    }

    const opaqueList = [], transList = [];
    gpu.meshes.forEach(gm => {
      if (!gm.cpu.visible) return;
      const isTrans = gm.cpu.opacity < 0.98 || gm.cpu.rgba[3] < 0.98 || gm.cpu.matKind === 5 || gm.cpu.matKind === 7 || (gm.tx && gm.cpu.tex.a) ||
                      (st.overlayMode === 4 && (gm.cpu.matKind === 0 || gm.cpu.matKind === 1)) ||
                      (st.isolatedFolderOrId && st.isolatedFolderOrId !== gm.cpu.id && st.isolatedFolderOrId !== gm.cpu.folderCode);
      if (isTrans) transList.push(gm); else opaqueList.push(gm);
    });

    function drawOne(gm) {
      const cm = gm.cpu;
      if (cm.doubleSided || st.clipEnabled) gl.disable(gl.CULL_FACE);
      else { gl.enable(gl.CULL_FACE); gl.cullFace(gl.BACK); }

      if (cm.polyFactor !== 0 || cm.polyUnits !== 0) {
        gl.enable(gl.POLYGON_OFFSET_FILL);
        gl.polygonOffset(cm.polyFactor, cm.polyUnits);
      } else {
        gl.disable(gl.POLYGON_OFFSET_FILL);
      }

      let hl = 0;
      if (st.selectedId === cm.id) hl = 1;
      else if (st.intrinsicChangedIds.has(cm.id) || st.intrinsicChangedIds.has(cm.name)) hl = 2;
      else if (st.isolatedFolderOrId && st.isolatedFolderOrId !== cm.id && st.isolatedFolderOrId !== cm.folderCode) hl = 3;

      gl.uniform1i(uL('uMatKind'), cm.matKind);
      gl.uniform1i(uL('uDoubleSided'), cm.doubleSided ? 1 : 0);
      gl.uniform1i(uL('uSlender'), cm.slender ? 1 : 0);
      gl.uniform1i(uL('uHighlightMode'), hl);
      gl.uniform1f(uL('uOpacity'), cm.opacity);
      gl.uniform1f(uL('uStressRatio'), cm.stressRatio);
      gl.uniform4fv(uL('uBaseRgba'), cm.rgba);
      gl.uniform4fv(uL('uOrigRgba'), cm.origRgba);
      gl.uniform1i(uL('uHasBimTex'), gm.tx ? 1 : 0);
      if (gm.tx) { gl.activeTexture(gl.TEXTURE4); gl.bindTexture(gl.TEXTURE_2D, gm.tx); }
      const fq = cm.field && ({ 5: 'cut_fill', 3: 'flood_depth' })[st.overlayMode] === cm.field.q;
      gl.uniform1i(uL('uFieldKind'), fq ? (cm.field.q === 'cut_fill' ? 1 : 2) : 0);
      gl.uniform1f(uL('uFieldMax'), fq ? Math.max(1e-6, cm.field.max) : 1);

      gl.bindVertexArray(gm.vao);
      gl.drawElements(gl.TRIANGLES, gm.count, gm.type, 0);
    }

    gl.disable(gl.BLEND);
    gl.depthMask(true);
    opaqueList.forEach(drawOne);

    if (!isPrepass && transList.length > 0) {
      gl.enable(gl.BLEND);
      gl.blendFunc(gl.SRC_ALPHA, gl.ONE_MINUS_SRC_ALPHA);
      gl.depthMask(false);
      transList.forEach(drawOne);
      gl.depthMask(true);
      gl.disable(gl.BLEND);
    }
    gl.disable(gl.POLYGON_OFFSET_FILL);
    gl.bindVertexArray(null);
  }

  function drawCap(cam) {
    const gl = st.gl;
    const n = st.clipPlane;
    const nl = Math.hypot(n[0], n[1], n[2]) || 1;
    const nx = n[0]/nl, ny = n[1]/nl, nz = n[2]/nl, d = n[3]/nl;
    const p0 = [-nx * d, -ny * d, -nz * d];
    const ref = Math.abs(nz) < 0.9 ? [0,0,1] : [1,0,0];
    let ux = ref[1]*nz - ref[2]*ny, uy = ref[2]*nx - ref[0]*nz, uz = ref[0]*ny - ref[1]*nx;
    const ul = Math.hypot(ux, uy, uz) || 1; ux/=ul; uy/=ul; uz/=ul;
    const vx = ny*uz - nz*uy, vy = nz*ux - nx*uz, vz = nx*uy - ny*ux;
    const R = st.sceneRadius * 2.5;
    const quad = new Float32Array([
      p0[0]-ux*R-vx*R, p0[1]-uy*R-vy*R, (p0[2]-uz*R-vz*R)/st.exag,
      p0[0]+ux*R-vx*R, p0[1]+uy*R-vy*R, (p0[2]+uz*R-vz*R)/st.exag,
      p0[0]+ux*R+vx*R, p0[1]+uy*R+vy*R, (p0[2]+uz*R+vz*R)/st.exag,
      p0[0]-ux*R-vx*R, p0[1]-uy*R-vy*R, (p0[2]-uz*R-vz*R)/st.exag,
      p0[0]+ux*R+vx*R, p0[1]+uy*R+vy*R, (p0[2]+uz*R+vz*R)/st.exag,
      p0[0]-ux*R+vx*R, p0[1]-uy*R+vy*R, (p0[2]-uz*R+vz*R)/st.exag
    ]);
    const nrm = new Float32Array([-nx,-ny,-nz, -nx,-ny,-nz, -nx,-ny,-nz, -nx,-ny,-nz, -nx,-ny,-nz, -nx,-ny,-nz]);

    gl.stencilFunc(gl.NOTEQUAL, 0, 0xFF);
    gl.stencilOp(gl.KEEP, gl.KEEP, gl.KEEP);
    gl.disable(gl.CULL_FACE);
    const p = gpu.progs.cap, uL = k => gl.getUniformLocation(p, k);
    gl.useProgram(p);
    gl.uniformMatrix4fv(uL('uViewProj'), false, cam.viewProj);
    gl.uniformMatrix4fv(uL('uView'), false, cam.view);
    gl.uniformMatrix4fv(uL('uLightVP'), false, cam.viewProj);
    gl.uniform3f(uL('uExag'), 1.0, 1.0, st.exag);
    gl.uniform1i(uL('uCapKind'), 0);
    gl.uniform1f(uL('uMinZ'), st.minZ);
    gl.uniform1f(uL('uMaxZ'), st.maxZ);
    gl.uniform1f(uL('uWaterTableZ'), st.waterTableZ);

    const vao = gl.createVertexArray();
    gl.bindVertexArray(vao);
    const vb = gl.createBuffer(); gl.bindBuffer(gl.ARRAY_BUFFER, vb); gl.bufferData(gl.ARRAY_BUFFER, quad, gl.STREAM_DRAW);
    gl.enableVertexAttribArray(0); gl.vertexAttribPointer(0, 3, gl.FLOAT, false, 0, 0);
    const nb = gl.createBuffer(); gl.bindBuffer(gl.ARRAY_BUFFER, nb); gl.bufferData(gl.ARRAY_BUFFER, nrm, gl.STREAM_DRAW);
    gl.enableVertexAttribArray(1); gl.vertexAttribPointer(1, 3, gl.FLOAT, false, 0, 0);
    gl.drawArrays(gl.TRIANGLES, 0, 6);
    gl.bindVertexArray(null);
    gl.deleteBuffer(vb); gl.deleteBuffer(nb); gl.deleteVertexArray(vao);
  }

  // ── 4000px 超高清離屏渲染截圖直出（支援透明背景或暗色戰術網格背景，試用版自動限縮與加蓋浮水印） ──
  function export4kRenderPng(transparentBg, isTrialMode) {
    const gl = st.gl;
    if (!gl || !st.isWebGL2) return null;
    const outW = isTrialMode ? 1280 : 4000;
    const outH = isTrialMode ? 720  : 2250;

    const colTex = gl.createTexture();
    gl.bindTexture(gl.TEXTURE_2D, colTex);
    gl.texImage2D(gl.TEXTURE_2D, 0, gl.RGBA8, outW, outH, 0, gl.RGBA, gl.UNSIGNED_BYTE, null);
    gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
    const dsRb = gl.createRenderbuffer();
    gl.bindRenderbuffer(gl.RENDERBUFFER, dsRb);
    gl.renderbufferStorage(gl.RENDERBUFFER, gl.DEPTH24_STENCIL8, outW, outH);
    const fbo = gl.createFramebuffer();
    gl.bindFramebuffer(gl.FRAMEBUFFER, fbo);
    gl.framebufferTexture2D(gl.FRAMEBUFFER, gl.COLOR_ATTACHMENT0, gl.TEXTURE_2D, colTex, 0);
    gl.framebufferRenderbuffer(gl.FRAMEBUFFER, gl.DEPTH_STENCIL_ATTACHMENT, gl.RENDERBUFFER, dsRb);

    const prevTier = st.qualityTier;
    st.qualityTier = 2; // 截圖瞬間強制切換最高採樣率極致沙盤檔渲染
    drawFrame(fbo, outW, outH, !!transparentBg);
    const pixels = new Uint8Array(outW * outH * 4);
    gl.readPixels(0, 0, outW, outH, gl.RGBA, gl.UNSIGNED_BYTE, pixels);
    st.qualityTier = prevTier;

    gl.bindFramebuffer(gl.FRAMEBUFFER, null);
    gl.deleteFramebuffer(fbo); gl.deleteRenderbuffer(dsRb); gl.deleteTexture(colTex);

    const offCvs = document.createElement('canvas');
    offCvs.width = outW; offCvs.height = outH;
    const octx = offCvs.getContext('2d');
    const imgData = octx.createImageData(outW, outH);
    for (let y = 0; y < outH; y++) {
      const srcOff = (outH - 1 - y) * outW * 4;
      const dstOff = y * outW * 4;
      imgData.data.set(pixels.subarray(srcOff, srcOff + outW * 4), dstOff);
    }
    octx.putImageData(imgData, 0, 0);

    /*__TRIAL_WATERMARK_HOOK__*/
    return offCvs.toDataURL('image/png');
  }

  // ── 相機平滑阻尼動畫（0.4 秒空白鍵回全區戰術鳥瞰、視角書籤切換、構件飛越對焦） ──
  function animateCameraTo(targetSpec, durationMs) {
    st.animCam = {
      t0: performance.now(),
      dur: Math.max(80, durationMs || 400),
      az0: st.azDeg, el0: st.elDeg, dist0: st.dist,
      piv0: st.pivot.slice(),
      az1: targetSpec.azDeg !== undefined ? targetSpec.azDeg : st.azDeg,
      el1: targetSpec.elDeg !== undefined ? targetSpec.elDeg : st.elDeg,
      dist1: targetSpec.dist !== undefined ? targetSpec.dist : st.dist,
      piv1: targetSpec.pivot ? targetSpec.pivot.slice() : st.pivot.slice(),
      ortho: targetSpec.orthoMode !== undefined ? targetSpec.orthoMode : st.orthoMode,
      fov: targetSpec.fovDeg !== undefined ? targetSpec.fovDeg : st.fovDeg
    };
  }

  function stepCameraAnimation(now) {
    if (!st.animCam) return;
    const a = st.animCam;
    let k = Math.min(1.0, (now - a.t0) / a.dur);
    const ease = 1.0 - Math.pow(1.0 - k, 3);
    st.azDeg = a.az0 + (a.az1 - a.az0) * ease;
    st.elDeg = a.el0 + (a.el1 - a.el0) * ease;
    st.dist  = a.dist0 + (a.dist1 - a.dist0) * ease;
    st.pivot[0] = a.piv0[0] + (a.piv1[0] - a.piv0[0]) * ease;
    st.pivot[1] = a.piv0[1] + (a.piv1[1] - a.piv0[1]) * ease;
    st.pivot[2] = a.piv0[2] + (a.piv1[2] - a.piv0[2]) * ease;
    st.orthoMode = a.ortho;
    st.fovDeg = a.fov;
    if (k >= 1.0) st.animCam = null;
  }

  // ── 痛點 02：綁定四種滑鼠操控習慣與徹底攔截瀏覽器 Ctrl+滾輪／雙指捏合／中鍵捲動破版 ──
  function bindNavigationEvents(canvas) {
    try {
      const saved = localStorage.getItem('hy_tactical_nav_mode');
      if (saved) st.navMode = saved;
    } catch (_) {}

    let dragging = null; // 'rot' | 'pan'
    let lastX = 0, lastY = 0, downX = 0, downY = 0;

    canvas.addEventListener('contextmenu', e => e.preventDefault());
    ['gesturestart', 'gesturechange', 'gestureend'].forEach(ev =>
      canvas.addEventListener(ev, e => e.preventDefault(), { passive: false })
    );

    canvas.addEventListener('wheel', e => {
      e.preventDefault(); // 強制攔截 Ctrl+滾輪整頁縮放與滾動衝突！
      // 痛點 03：滾輪放大瞬間向游標發射深度拾取射線，動態吸附樞紐（點背景天空維持原樞紐不亂飛）
      if (e.deltaY < 0) {
        const hit = raycastScene(e.clientX, e.clientY, { penetrateWaterAndCurtain: false });
        if (hit) {
          st.pivot[0] = st.pivot[0]*0.72 + hit.worldRel[0]*0.28;
          st.pivot[1] = st.pivot[1]*0.72 + hit.worldRel[1]*0.28;
          st.pivot[2] = st.pivot[2]*0.72 + hit.worldRel[2]*0.28;
        }
      }
      st.dist = Math.max(4.0, Math.min(st.sceneRadius * 18.0, st.dist * (e.deltaY < 0 ? 0.88 : 1.13)));
    }, { passive: false });

    canvas.addEventListener('mousedown', e => {
      if (e.button === 1) e.preventDefault(); // 攔截中鍵自動捲動圓標！
      downX = lastX = e.clientX; downY = lastY = e.clientY;
      const mode = st.navMode;
      if (mode === 'cad') {
        if (e.button === 1 && e.shiftKey) dragging = 'rot';
        else if (e.button === 1 || e.button === 2) dragging = 'pan';
      } else if (mode === 'bim') {
        if (e.button === 1 && e.shiftKey) dragging = 'rot';
        else if (e.button === 1) dragging = 'pan';
        else if (e.button === 2) dragging = 'rot';
      } else {
        // 直覺沙盤模式（預設）與簡報模式：左鍵旋轉、右鍵平移，完全免按易壞的滑鼠中鍵！
        if (e.button === 0) dragging = 'rot';
        else if (e.button === 2 || e.button === 1) dragging = 'pan';
      }
      if (dragging === 'rot') {
        const hit = raycastScene(e.clientX, e.clientY, {});
        if (hit) {
          st.pivot[0] = st.pivot[0]*0.82 + hit.worldRel[0]*0.18;
          st.pivot[1] = st.pivot[1]*0.82 + hit.worldRel[1]*0.18;
          st.pivot[2] = st.pivot[2]*0.82 + hit.worldRel[2]*0.18;
        }
      }
    });

    window.addEventListener('mousemove', e => {
      if (!dragging) {
        if (window.TacticalReviewUi && window.TacticalReviewUi.onHoverMove) {
          window.TacticalReviewUi.onHoverMove(e.clientX, e.clientY);
        }
        return;
      }
      const dx = e.clientX - lastX, dy = e.clientY - lastY;
      lastX = e.clientX; lastY = e.clientY;
      if (dragging === 'rot') {
        st.azDeg -= dx * 0.32;
        st.elDeg = Math.max(2.0, Math.min(89.0, st.elDeg + dy * 0.26));
      } else if (dragging === 'pan') {
        const s = st.dist * 0.0011;
        const az = st.azDeg * Math.PI / 180.0;
        st.pivot[0] -= (-Math.sin(az) * dx - Math.cos(az) * dy) * s;
        st.pivot[1] -= ( Math.cos(az) * dx - Math.sin(az) * dy) * s;
      }
    });

    window.addEventListener('mouseup', e => {
      const moved = Math.hypot(e.clientX - downX, e.clientY - downY);
      dragging = null;
      if (moved < 4 && e.target === canvas && e.button === 0) {
        if (window.TacticalReviewUi && window.TacticalReviewUi.onCanvasClick) {
          window.TacticalReviewUi.onCanvasClick(e.clientX, e.clientY);
        }
      }
    });

    // 雙指觸控平移與縮放攔截
    let touchDist0 = 0;
    canvas.addEventListener('touchstart', e => {
      e.preventDefault();
      if (e.touches.length === 1) {
        dragging = 'rot'; lastX = downX = e.touches[0].clientX; lastY = downY = e.touches[0].clientY;
      } else if (e.touches.length >= 2) {
        dragging = 'pan';
        touchDist0 = Math.hypot(e.touches[0].clientX - e.touches[1].clientX, e.touches[0].clientY - e.touches[1].clientY);
        lastX = (e.touches[0].clientX + e.touches[1].clientX) * 0.5;
        lastY = (e.touches[0].clientY + e.touches[1].clientY) * 0.5;
      }
    }, { passive: false });

    canvas.addEventListener('touchmove', e => {
      e.preventDefault();
      if (e.touches.length === 1 && dragging === 'rot') {
        const dx = e.touches[0].clientX - lastX, dy = e.touches[0].clientY - lastY;
        lastX = e.touches[0].clientX; lastY = e.touches[0].clientY;
        st.azDeg -= dx * 0.35; st.elDeg = Math.max(2, Math.min(89, st.elDeg + dy * 0.28));
      } else if (e.touches.length >= 2) {
        const d = Math.hypot(e.touches[0].clientX - e.touches[1].clientX, e.touches[0].clientY - e.touches[1].clientY);
        if (touchDist0 > 10 && d > 10) st.dist = Math.max(5, st.dist * (touchDist0 / d));
        touchDist0 = d;
      }
    }, { passive: false });
    canvas.addEventListener('touchend', () => { dragging = null; });

    // 痛點 03 快速救命鍵：空白鍵 0.4s 平滑歸位全區戰術鳥瞰、F 鍵聚焦當前選取構件
    window.addEventListener('keydown', e => {
      if (e.target && (e.target.tagName === 'INPUT' || e.target.tagName === 'TEXTAREA' || e.target.tagName === 'SELECT')) return;
      if (e.code === 'Space') {
        e.preventDefault();
        resetTacticalView(400);
      } else if (e.key === 'f' || e.key === 'F') {
        e.preventDefault();
        focusSelectedMesh(400);
      }
    });
  }

  function resetTacticalView(durMs) {
    const dx = st.maxX - st.minX, dy = st.maxY - st.minY, dz = st.maxZ - st.minZ;
    animateCameraTo({
      azDeg: -55.0, elDeg: 32.0, fovDeg: 18.0, orthoMode: false,
      pivot: [(st.minX+st.maxX)*0.5, (st.minY+st.maxY)*0.5, st.minZ + dz*0.32],
      dist: (st.sceneRadius / Math.tan((18.0 * 0.5) * Math.PI / 180.0)) * 1.18
    }, durMs || 400);
  }

  function focusMeshById(id, durMs) {
    const cm = MC.find(x => x.id === id || x.name === id);
    if (!cm) return;
    st.selectedId = cm.id;
    const cx = (cm.aabb[0]+cm.aabb[3])*0.5, cy = (cm.aabb[1]+cm.aabb[4])*0.5, cz = (cm.aabb[2]+cm.aabb[5])*0.5;
    const r = Math.max(6.0, Math.hypot(cm.aabb[3]-cm.aabb[0], cm.aabb[4]-cm.aabb[1], cm.aabb[5]-cm.aabb[2]) * 0.6);
    animateCameraTo({
      pivot: [cx, cy, cz],
      dist: (r / Math.tan((st.fovDeg * 0.5) * Math.PI / 180.0)) * 1.45
    }, durMs || 400);
  }

  function focusSelectedMesh(durMs) {
    if (st.selectedId) focusMeshById(st.selectedId, durMs);
    else resetTacticalView(durMs);
  }

  // ── 引擎啟動與主迴圈（含首秒 FPS 探針自動降檔與 Context Lost 原地復活監聽） ──
  async function boot(canvas, overlay2d, rawData, onBootProgress) {
    window.HY_RAW_DATA = rawData;
    st.canvas = canvas;
    st.overlay2d = overlay2d;
    st.ctx2d = overlay2d ? overlay2d.getContext('2d') : null;

    if (onBootProgress) onBootProgress(12, TX('boot1'));
    if (rawData.binarySceneB64) {
      await decBin(rawData.binarySceneB64, p => {
        if (onBootProgress) onBootProgress(15 + Math.round(p * 0.7), TX('boot2'));
      });
    }
    if (rawData.terrain && MC.filter(m => m.folderCode === '01' || m.folderCode === '02').length === 0) {
      buildTerrainAndSkirtFromGrid(rawData.terrain);
    }
    // 核心逐頂點定量資料（挖填 ΔZ、最大淹水深）：以網格 id 對應、頂點數須相符
    const FD = rawData.fields || {};
    MC.forEach(m => { const f = FD[m.id]; if (f && f.v && f.v.length === m.pos.length / 3) m.field = { q: f.q, a: new Float32Array(f.v), max: f.max }; });
    // 外部模型貼圖：bimImg＝PNG data URI；bimTex＝網格 id → { i, uv（每頂點 u,v）, w（環繞）, a（半透明） }，頂點數須相符
    const BT = rawData.bimTex || {}, BI = await Promise.all((rawData.bimImg || []).map(u => new Promise(r => { const im = new Image(); im.onload = () => r(im); im.onerror = () => r(null); im.src = u; })));
    MC.forEach(m => { const t = BT[m.id]; if (t && BI[t.i] && t.uv.length === m.pos.length / 3 * 2) m.tex = { img: BI[t.i], uv: new Float32Array(t.uv), w: t.w || [10497, 10497], a: !!t.a }; });
    // M3：內嵌正射影像（data URI，離線開啟零網路請求）；bounds＝相對場景原點之 [minE, minN, maxE, maxN]
    const od = rawData.orthoDrape;
    if (od && od.dataUri && Array.isArray(od.bounds) && od.bounds[2] > od.bounds[0] && od.bounds[3] > od.bounds[1]) {
      const img = new Image();
      await new Promise(r => { img.onload = img.onerror = r; img.src = od.dataUri; });
      if (img.naturalWidth > 0) { st.orthoImg = img; st.orthoB = od.bounds; }
    }
    syncBounds();

    // 痛點 01：強制帶入 high-performance 喚醒獨立顯卡，並註冊 Context Lost 0.3s 原地復活
    const ctxOpts = { powerPreference: 'high-performance', antialias: true, stencil: true, alpha: false, preserveDrawingBuffer: false };
    const gl = canvas.getContext('webgl2', ctxOpts);
    if (gl) {
      st.gl = gl;
      st.isWebGL2 = true;
      rebuildAllGpuResources();
    } else {
      st.fallback2d = true;
    }

    canvas.addEventListener('webglcontextlost', e => {
      e.preventDefault(); // 阻止預設黑屏死當！
      st.contextLostCount++;
    }, false);

    canvas.addEventListener('webglcontextrestored', () => {
      const ms = rebuildAllGpuResources(); // 從 CPU_MESH_CACHE TypedArray 於 <0.3s 原地重建 VAO/VBO 並保留當前相機與剖切！
      if (window.TacticalReviewUi && window.TacticalReviewUi.notifyToast) {
        window.TacticalReviewUi.notifyToast(TF('ctxRestored', (ms/1000).toFixed(2)));
      }
    }, false);

    bindNavigationEvents(canvas);
    if (onBootProgress) onBootProgress(100, TX('boot3'));

    st.fpsWindowStart = performance.now();
    function tick(now) {
      stepCameraAnimation(now);
      const dpr = Math.min(window.devicePixelRatio || 1, st.qualityTier === 2 ? 2.0 : 1.25);
      const cw = Math.max(1, Math.floor(canvas.clientWidth * dpr));
      const ch = Math.max(1, Math.floor(canvas.clientHeight * dpr));
      if (canvas.width !== cw || canvas.height !== ch) { canvas.width = cw; canvas.height = ch; }
      if (overlay2d) {
        const ow = canvas.clientWidth || 1, oh = canvas.clientHeight || 1;
        if (overlay2d.width !== ow || overlay2d.height !== oh) { overlay2d.width = ow; overlay2d.height = oh; }
      }

      if (st.isWebGL2) {
        drawFrame(null, cw, ch, false);
      }
      if (window.TacticalReviewUi && window.TacticalReviewUi.render2dHudOverlay) {
        window.TacticalReviewUi.render2dHudOverlay(st.ctx2d, canvas.clientWidth, canvas.clientHeight);
      }

      // 痛點 01：啟動首秒自動執行 FPS 探針，若低於 25 FPS 自動平順降檔保護文書公務機！
      st.fpsFrames++;
      const elapsed = now - st.fpsWindowStart;
      if (elapsed >= 1000) {
        st.currentFps = Math.round((st.fpsFrames * 1000) / elapsed);
        st.fpsFrames = 0;
        st.fpsWindowStart = now;
        if (!st.probeCompleted) {
          st.probeCompleted = true;
          if (st.currentFps < 25 && st.qualityTier > 0) {
            st.qualityTier = Math.max(0, st.qualityTier - 1);
            st.autoDowngraded = true;
            initShd();
          }
        }
      }
      requestAnimationFrame(tick);
    }
    requestAnimationFrame(tick);
  }

  function projectWorldRelToScreen(rx, ry, rz, w, h) {
    const cam = calcCamMats(w, h);
    const m = cam.viewProj;
    const x = rx, y = ry, z = rz * st.exag;
    const clipX = m[0]*x + m[4]*y + m[8]*z + m[12];
    const clipY = m[1]*x + m[5]*y + m[9]*z + m[13];
    const clipZ = m[2]*x + m[6]*y + m[10]*z + m[14];
    const clipW = m[3]*x + m[7]*y + m[11]*z + m[15];
    if (clipW <= 0.01) return null;
    const ndcX = clipX / clipW, ndcY = clipY / clipW, ndcZ = clipZ / clipW;
    return { sx: (ndcX * 0.5 + 0.5) * w, sy: (0.5 - ndcY * 0.5) * h, ndcZ, depth: clipW };
  }

  return {
    state: st,
    QUALITY_PROFILES,
    CPU_MESH_CACHE: MC,
    getPedestalInfo: () => PEDESTAL_CPU,
    contourInterval,
    tx: TX,
    tf: TF,
    boot,
    raycastScene,
    projectWorldRelToScreen,
    animateCameraTo,
    resetTacticalView,
    focusMeshById,
    focusSelectedMesh,
    rebuildAllGpuResources,
    export4kRenderPng
  };
})();
""";

    /// <summary>
    /// 組裝單檔 HTML 沙盤所需之 JavaScript：GLSL 著色器表（window.HY_SHADERS）與核心渲染引擎。
    /// 著色器與核心引擎均以 <see cref="CompactScriptSource"/> 去縮排、去註解並折疊空白，以縮短嵌入單檔之位元組長度。
    /// </summary>
    /// <param name="includeTrialWatermarkLogic">是否於截圖函式插入試用版斜排浮水印邏輯；否則佔位註解以空字串取代。</param>
    public static string BuildCoreEngineScript(bool includeTrialWatermarkLogic = false) {
        // The builder starts at 32 KB and is filled in a fixed order: first the shader object
        // literal, then the compacted engine. Each key written below must match the property the
        // engine reads from window.HY_SHADERS when it compiles programs. quadVert is linked with
        // bgFrag, ssaoFrag and blurFrag, and mainVert with mainFrag and capFrag. shadowVert and
        // pedVert each pair with their own fragment stage. The out names of a vertex stage must
        // therefore equal the in names of every fragment stage linked to it.
        StringBuilder sb = new StringBuilder(32 * 1024);

        // ── 1. 全螢幕三角形、背景與陰影 GLSL ──
        sb.Append("window.HY_SHADERS={");
        // This is a full-screen triangle built from gl_VertexID, so the engine draws it with
        // drawArrays(TRIANGLES, 0, 3) and binds no vertex buffer. Corners at (-1,-1), (3,-1) and
        // (-1,3) cover the whole clip square with a single triangle. vUv = p × 0.5 + 0.5 runs from
        // 0 to 1 across the visible part; the corner (3,-1), for example, gives vUv (2, 0), which
        // lies off screen. The depth of 0.9999 keeps the triangle just inside the far plane.
        AppendJsStringProp(sb, "quadVert", CompactScriptSource("""
            #version 300 es
            precision highp float;
            const vec2 POS[3] = vec2[3](vec2(-1.0,-1.0), vec2(3.0,-1.0), vec2(-1.0,3.0));
            out vec2 vUv;
            void main() {
              vec2 p = POS[gl_VertexID];
              vUv = p * 0.5 + 0.5;
              gl_Position = vec4(p, 0.9999, 1.0);
            }
            """, isGlsl: true));
        // This is the background of the main pass. When uTransparentBg is 1 it writes all-zero
        // RGBA so that exported images keep transparency. Otherwise it blends two dark colours by
        // vUv.y and adds a screen-space grid whose line distance is divided by fwidth, which keeps
        // lines about one pixel wide. Example: at px.x = 64, px/32 = 2, and abs(fract(1.5) − 0.5)
        // = 0, so lineS = 1. The same pixel gives 64/160 = 0.4, far from a major line, so the
        // colour gains (0.08, 0.18, 0.26) × 0.14.
        AppendJsStringProp(sb, "bgFrag", CompactScriptSource("""
            #version 300 es
            precision highp float;
            in vec2 vUv;
            uniform vec2 uViewport;
            uniform int uTransparentBg;
            out vec4 fragColor;
            void main() {
              if (uTransparentBg == 1) { fragColor = vec4(0.0); return; }
              vec3 topCol = vec3(9.0/255.0, 14.0/255.0, 20.0/255.0);
              vec3 botCol = vec3(13.0/255.0, 25.0/255.0, 34.0/255.0);
              vec3 col = mix(botCol, topCol, clamp(vUv.y, 0.0, 1.0));
              vec2 px = vUv * uViewport;
              vec2 gSmall = abs(fract(px / 32.0 - 0.5) - 0.5) / fwidth(px / 32.0);
              vec2 gMajor = abs(fract(px / 160.0 - 0.5) - 0.5) / fwidth(px / 160.0);
              float lineS = 1.0 - min(min(gSmall.x, gSmall.y), 1.0);
              float lineM = 1.0 - min(min(gMajor.x, gMajor.y), 1.0);
              col += vec3(0.08, 0.18, 0.26) * (lineS * 0.14 + lineM * 0.28);
              fragColor = vec4(col, 1.0);
            }
            """, isGlsl: true));
        // This is the vertex stage of the depth-only shadow pass. Positions are multiplied by
        // uExag, which the engine sets to (1, 1, exag), so only heights are stretched, exactly as
        // in the other passes. The vertex is then pushed along its normal by uNormalBias (0.06
        // from the engine) before the light view-projection is applied. This moves the stored
        // depths off the surface and reduces shadow acne. vWorldPos keeps the unbiased exaggerated
        // position for the section-plane test in the fragment stage.
        AppendJsStringProp(sb, "shadowVert", CompactScriptSource("""
            #version 300 es
            precision highp float;
            layout(location=0) in vec3 aPos;
            layout(location=1) in vec3 aNormal;
            uniform mat4 uLightVP;
            uniform vec3 uExag;
            uniform float uNormalBias;
            out vec3 vWorldPos;
            void main() {
              vec3 wp = aPos * uExag;
              vWorldPos = wp;
              vec3 biased = wp + normalize(aNormal) * uNormalBias;
              gl_Position = uLightVP * vec4(biased, 1.0);
            }
            """, isGlsl: true));
        // The shadow framebuffer has no colour attachment, so this stage only acts through
        // discard. It drops fragments on the positive side of uClipPlane, which is the same sign
        // test used by the main shader and the CPU ray cast. Geometry removed by the section plane
        // therefore neither shows nor casts a shadow. With clipping off, every fragment survives
        // and only its depth is written.
        AppendJsStringProp(sb, "shadowFrag", CompactScriptSource("""
            #version 300 es
            precision highp float;
            in vec3 vWorldPos;
            uniform vec4 uClipPlane;
            uniform int uClipEnabled;
            void main() {
              if (uClipEnabled == 1 && dot(vWorldPos, uClipPlane.xyz) + uClipPlane.w > 0.0) discard;
            }
            """, isGlsl: true));
        // The main and cap programs share this vertex stage. aField (location 2) and aUv (location
        // 3) only get buffers when a mesh carries field data or a texture; otherwise the disabled
        // attribute reads the WebGL default of zero. vRawPos stays unexaggerated, so material
        // bands, contours and the ortho drape follow true heights. The normal's z is divided by
        // max(0.2, exag), the inverse of the height stretch. With exag 1.25, (0, 0.6, 0.8) becomes
        // (0, 0.6, 0.64) before normalising, which tilts it to match the steeper surface. The
        // shadow coordinate is offset 0.08 along that normal.
        AppendJsStringProp(sb, "mainVert", CompactScriptSource("""
            #version 300 es
            precision highp float;
            layout(location=0) in vec3 aPos;
            layout(location=1) in vec3 aNormal;
            layout(location=2) in float aField; // 核心逐頂點定量資料（挖填 ΔZ、最大淹水深；無者為 0）
            layout(location=3) in vec2 aUv;     // 外部模型貼圖座標（glTF TEXCOORD；無者為 0）
            uniform mat4 uViewProj;
            uniform mat4 uView;
            uniform mat4 uLightVP;
            uniform vec3 uExag;
            out vec3 vWorldPos;
            out float vField;
            out vec2 vUv;
            out vec3 vRawPos;
            out vec3 vNormal;
            out vec3 vViewPos;
            out vec3 vViewNormal;
            out vec4 vShadowCoord;
            void main() {
              vField = aField;
              vUv = aUv;
              vRawPos = aPos;
              vec3 wp = aPos * uExag;
              vWorldPos = wp;
              vec3 nrm = normalize(vec3(aNormal.x, aNormal.y, aNormal.z / max(0.2, uExag.z)));
              vNormal = nrm;
              vec4 vp = uView * vec4(wp, 1.0);
              vViewPos = vp.xyz;
              vViewNormal = mat3(uView) * nrm;
              vShadowCoord = uLightVP * vec4(wp + nrm * 0.08, 1.0);
              gl_Position = uViewProj * vec4(wp, 1.0);
            }
            """, isGlsl: true));

        // ── 2. 主材質 GLSL：陰影貼圖 Poisson 旋轉抖動、G-Buffer 雙輸出、剖切、程序化材質、
        // M2 等高線／螢幕空間折角稜線（取 G-Buffer 四鄰）與 M3 正射影像平面投影貼合 ──
        AppendJsStringProp(sb, "mainFrag", CompactScriptSource("""
            #version 300 es
            precision highp float;
            in vec3 vWorldPos;
            in vec3 vRawPos;
            in vec3 vNormal;
            in vec3 vViewPos;
            in vec3 vViewNormal;
            in vec4 vShadowCoord;
            in float vField;
            in vec2 vUv;

            uniform sampler2D uShadowMap;
            uniform sampler2D uSsaoTex;
            uniform vec2 uViewport;
            uniform vec3 uCamPos;
            uniform vec3 uSunDir;
            uniform vec3 uSkyFillDir;
            uniform vec4 uClipPlane;
            uniform int uClipEnabled;
            uniform int uMatKind;
            uniform int uDoubleSided;
            uniform int uSlender;
            uniform int uUseOrigColor;
            uniform int uQualityTier;       // 2:極致沙盤檔, 1:標準工程檔, 0:行動省電檔(頂點坡腳烘焙暗影)
            uniform int uHighlightMode;     // 0:一般, 1:青色選取呼吸框, 2:紫晶內涵異動框, 3:非Isolate極淡參考態
            uniform int uOverlayMode;       // 0:擬真沙盤, 1..10:十大工程簽證檢核疊加
            uniform float uTimeSec;
            uniform float uOpacity;
            uniform float uMinZ;
            uniform float uMaxZ;
            uniform float uBermStepM;
            uniform float uStressRatio;
            uniform vec4 uBaseRgba;
            uniform vec4 uOrigRgba;
            // M2／M3：同一主通道內複用 G-Buffer（前置通道之法線＋視深）與正射貼圖，不另增 render pass
            uniform sampler2D uNormalDepthTex; // 前置通道 RGB＝視空間法線、A＝視深（m）；前置通道本身不取樣
            uniform sampler2D uOrthoTex;
            uniform vec4 uOrthoBounds;      // 相對原點 [minE, minN, 1/寬, 1/高]
            uniform float uOrthoBlend;      // 0：程序化材質；1：完整正射影像
            uniform float uOriginZ;         // 場景原點海拔（m）：相對高程＋此值＝真實高程
            uniform vec2 uContour;          // x：首曲線等高距（m，0＝關閉）；y：每幾條首曲線一條計曲線
            uniform int uEdgeMode;          // 0：關閉；1：標準結構稜線；2：高對比審圖
            uniform int uFieldKind;         // 1：挖填 ΔZ（±uFieldMax，挖紅、零白、填藍）；2：最大淹水深（0～uFieldMax，淺藍→深靛）
            uniform float uFieldMax;
            uniform sampler2D uBimTex;      // 外部模型基本色貼圖（baseColorFactor 已烘焙）
            uniform int uHasBimTex;

            layout(location=0) out vec4 fragColor;
            layout(location=1) out vec4 fragNormalDepth;

            vec3 hash33(vec3 p) {
              p = fract(p * vec3(0.1031, 0.1030, 0.0973));
              p += dot(p, p.yxz + 33.33);
              return fract((p.xxy + p.yxx) * p.zyx) * 2.0 - 1.0;
            }

            float gradNoise3D(vec3 x) {
              vec3 i = floor(x);
              vec3 f = fract(x);
              vec3 u = f * f * (3.0 - 2.0 * f);
              return mix(
                mix(mix(dot(hash33(i + vec3(0,0,0)), f - vec3(0,0,0)),
                        dot(hash33(i + vec3(1,0,0)), f - vec3(1,0,0)), u.x),
                    mix(dot(hash33(i + vec3(0,1,0)), f - vec3(0,1,0)),
                        dot(hash33(i + vec3(1,1,0)), f - vec3(1,1,0)), u.x), u.y),
                mix(mix(dot(hash33(i + vec3(0,0,1)), f - vec3(0,0,1)),
                        dot(hash33(i + vec3(1,0,1)), f - vec3(1,0,1)), u.x),
                    mix(dot(hash33(i + vec3(0,1,1)), f - vec3(0,1,1)),
                        dot(hash33(i + vec3(1,1,1)), f - vec3(1,1,1)), u.x), u.y), u.z);
            }

            float fbm3(vec3 p) {
              float v = 0.0, a = 0.5;
              for (int i = 0; i < 3; i++) {
                v += a * gradNoise3D(p);
                p = p * 2.03 + vec3(17.1, 31.7, 11.3);
                a *= 0.5;
              }
              return v;
            }

            const vec2 POISSON9[9] = vec2[9](
              vec2(0.0, 0.0),
              vec2(-0.7071,  0.7071), vec2( 0.7071,  0.7071),
              vec2(-0.7071, -0.7071), vec2( 0.7071, -0.7071),
              vec2( 0.0000,  0.9239), vec2( 0.9239,  0.0000),
              vec2( 0.0000, -0.9239), vec2(-0.9239,  0.0000)
            );

            float sampleSunShadow(vec3 N) {
              vec3 proj = vShadowCoord.xyz / max(1e-5, vShadowCoord.w);
              proj = proj * 0.5 + 0.5;
              if (proj.x < 0.002 || proj.x > 0.998 || proj.y < 0.002 || proj.y > 0.998 || proj.z > 0.999) return 1.0;
              float ndotl = max(dot(N, uSunDir), 0.0);
              float bias = max(0.0018 * (1.0 - ndotl), 0.00045);
              if (uQualityTier == 0) {
                float d0 = texture(uShadowMap, proj.xy).r;
                return (proj.z - bias > d0) ? 0.34 : 1.0;
              }
              float ang = fract(sin(dot(gl_FragCoord.xy, vec2(12.9898, 78.233))) * 43758.5453) * 6.2831853;
              float ca = cos(ang), sa = sin(ang);
              mat2 rot = mat2(ca, -sa, sa, ca);
              vec2 texel = 1.35 / vec2(textureSize(uShadowMap, 0));
              float lit = 0.0;
              for (int i = 0; i < 9; i++) {
                vec2 ofs = (rot * POISSON9[i]) * texel;
                float d = texture(uShadowMap, proj.xy + ofs).r;
                lit += (proj.z - bias <= d) ? 1.0 : 0.0;
              }
              return mix(0.30, 1.0, lit / 9.0);
            }

            // 內撐 D/C 連續漸層（無中間門檻色段）：0 綠 → 1.00 紅；超過 1.00 漸深
            vec3 stressHeatColor(float r) {
              return r <= 1.0 ? mix(vec3(0.14, 0.78, 0.48), vec3(0.96, 0.22, 0.24), clamp(r, 0.0, 1.0))
                              : mix(vec3(0.96, 0.22, 0.24), vec3(0.55, 0.05, 0.08), clamp(r - 1.0, 0.0, 1.0));
            }

            // 抗鋸齒等高線：q＝高程／等高距；d＝像素距離（fwidth 換算），w＝線寬（px）；線距小於約 3～7 px 時淡出防摩爾紋
            float contourLine(float q, float w) {
              float fq = max(fwidth(q), 1e-5);
              float d = abs(fract(q - 0.5) - 0.5) / fq;
              return clamp(w * 0.5 + 0.5 - d, 0.0, 1.0) * smoothstep(3.0, 7.0, 1.0 / fq);
            }

            // 螢幕空間折角／輪廓稜線：取 G-Buffer 上下左右四鄰之法線內積與相對視深躍變
            float creaseEdge(float creaseT, float depthT, float px) {
              vec2 uv = gl_FragCoord.xy / uViewport;
              vec2 tx = px / vec2(textureSize(uNormalDepthTex, 0));
              vec4 c = texture(uNormalDepthTex, uv);
              if (c.w <= 0.001) return 0.0;
              vec3 n0 = c.xyz * 2.0 - 1.0;
              float minDot = 1.0, maxDz = 0.0;
              for (int k = 0; k < 4; k++) {
                vec2 o = k == 0 ? vec2(-tx.x, 0.0) : k == 1 ? vec2(tx.x, 0.0) : k == 2 ? vec2(0.0, -tx.y) : vec2(0.0, tx.y);
                vec4 s = texture(uNormalDepthTex, uv + o);
                if (s.w <= 0.001) { maxDz = max(maxDz, c.w); continue; }
                minDot = min(minDot, dot(n0, s.xyz * 2.0 - 1.0));
                maxDz = max(maxDz, c.w - s.w);
              }
              return max(smoothstep(creaseT, creaseT * 1.6, 1.0 - minDot), smoothstep(depthT, depthT * 1.8, maxDz / max(1.0, c.w)));
            }

            void main() {
              if (uClipEnabled == 1 && dot(vWorldPos, uClipPlane.xyz) + uClipPlane.w > 0.0) discard;

              vec3 N = normalize(vNormal);
              if (!gl_FrontFacing && uDoubleSided == 1) N = -N;
              vec3 V = normalize(uCamPos - vWorldPos);

              float nLow = fbm3(vRawPos * 0.14);
              float nHigh = gradNoise3D(vRawPos * 1.35);
              float elevFrac = clamp((vRawPos.z - uMinZ) / max(1.0, uMaxZ - uMinZ), 0.0, 1.0);
              float slopeSteep = 1.0 - abs(N.z);

              vec3 albedo = uBaseRgba.rgb;
              float specStrength = 0.12;
              float shininess = 24.0;
              float alpha = uBaseRgba.a * uOpacity;

              if (uMatKind == 0) {
                // 原生緩坡區：苔蘚深綠、草地橄欖綠與林冠暗綠混合 ＋ 微幅植被凹凸法線
                vec3 moss = vec3(0.18, 0.33, 0.20);
                vec3 olive = vec3(0.29, 0.44, 0.24);
                vec3 canopy = vec3(0.13, 0.26, 0.17);
                albedo = mix(olive, moss, smoothstep(0.2, 0.8, elevFrac));
                albedo = mix(albedo, canopy, clamp(nLow * 0.5 + 0.35, 0.0, 0.75));
                if (slopeSteep > 0.42) {
                  vec3 earth = vec3(0.46, 0.37, 0.27);
                  albedo = mix(albedo, earth, smoothstep(0.42, 0.68, slopeSteep));
                }
                N = normalize(N + vec3(nHigh * 0.07, nLow * 0.07, 0.0));
                specStrength = 0.05;
              } else if (uMatKind == 1) {
                // 人工分階開挖與陡坡區：灰褐植生／黃褐土石 ＋ 平臺邊緣混凝土壓頂細線
                vec3 bermGrass = vec3(0.35, 0.43, 0.30);
                vec3 cutSoil = vec3(0.55, 0.44, 0.31);
                albedo = mix(bermGrass, cutSoil, smoothstep(0.18, 0.52, slopeSteep));
                float stepInterval = max(1.0, uBermStepM);
                float bermBand = abs(fract(vRawPos.z / stepInterval) - 0.02);
                if (bermBand < 0.028 && slopeSteep < 0.35) {
                  albedo = mix(albedo, vec3(0.74, 0.78, 0.81), 0.78); // 平臺邊緣混凝土壓頂線
                }
                albedo += nHigh * 0.035;
                specStrength = 0.08;
              } else if (uMatKind == 2) {
                // 聯外道路：深瀝青灰微顆粒粗糙度 ＋ 路緣白線
                albedo = vec3(0.19, 0.22, 0.26) + nHigh * 0.022;
                float edgeStripe = abs(fract((vRawPos.x + vRawPos.y) * 0.12) - 0.5);
                if (slopeSteep < 0.18 && edgeStripe > 0.475) albedo = mix(albedo, vec3(0.86, 0.89, 0.92), 0.65);
                specStrength = 0.18;
                shininess = 32.0;
              } else if (uMatKind == 3) {
                // 清水混凝土構造物：冷灰 ＋ 模板分割微暗縫
                albedo = mix(vec3(0.60, 0.65, 0.70), uBaseRgba.rgb, 0.35);
                float seamX = smoothstep(0.965, 1.0, abs(fract(vRawPos.x / 1.8) * 2.0 - 1.0));
                float seamZ = smoothstep(0.965, 1.0, abs(fract(vRawPos.z / 1.2) * 2.0 - 1.0));
                albedo *= (1.0 - 0.14 * max(seamX, seamZ));
                albedo += nHigh * 0.018;
                specStrength = 0.16;
              } else if (uMatKind == 4) {
                // 立體鋼構與型鋼內撐：低粗糙度金屬冷銀高光
                albedo = mix(vec3(0.56, 0.66, 0.76), uBaseRgba.rgb, 0.30);
                specStrength = 0.62;
                shininess = 68.0;
              } else if (uMatKind == 5) {
                // 水體：雙向行進微法線波 ＋ Beer-Lambert 依水層厚度逐色吸收（淺處清透碧青、深處飽和深藍）＋ 岸際接觸白沫 ＋ Fresnel
                float wave = sin(vRawPos.x * 0.9 + uTimeSec * 2.4) * cos(vRawPos.y * 0.9 - uTimeSec * 1.9) * 0.04
                           + sin((vRawPos.x - vRawPos.y) * 2.3 - uTimeSec * 3.1) * 0.015;
                N = normalize(N + vec3(wave, wave * 0.8, 0.0));
                // 水層厚度：G-Buffer 只含不透明面（池底、池壁），其視深減本片段視深＝視線穿過之水層（m）；無 G-Buffer 之省電檔取固定值
                float th = 2.5;
                if (uQualityTier >= 1) {
                  float bd = texture(uNormalDepthTex, gl_FragCoord.xy / uViewport).w;
                  th = bd > 0.001 ? max(0.0, bd + vViewPos.z) : 30.0;
                }
                vec3 tr = exp(-vec3(0.60, 0.24, 0.13) * th);
                albedo = mix(vec3(0.015, 0.09, 0.27), vec3(0.24, 0.70, 0.72), tr.g) * mix(vec3(1.0), vec3(0.85, 1.0, 1.05), tr.b);
                alpha = mix(0.96, 0.36, tr.g);
                // 白沫帶寬隨視距放寬（G-Buffer 視深為半精度浮點，遠處量化約 0.1～0.25 m）
                float foam = 1.0 - smoothstep(0.0, max(0.3, -vViewPos.z * 0.0028), th);
                float fres = pow(1.0 - max(dot(N, V), 0.0), 5.0);
                albedo = mix(mix(albedo, vec3(0.62, 0.78, 0.90), fres * 0.55), vec3(0.93, 0.97, 1.0), foam * 0.85);
                alpha = max(alpha, foam * 0.92) * uOpacity;
                specStrength = 0.75;
                shininess = 96.0;
              } else if (uMatKind == 6) {
                // 外部建築重映射：冷霧灰建築混凝土（支援一鍵切回建築師原色）
                if (uUseOrigColor == 1) {
                  albedo = uOrigRgba.rgb;
                  alpha = uOrigRgba.a * uOpacity;
                } else {
                  albedo = vec3(0.64, 0.69, 0.74) + nHigh * 0.015;
                  float floorJoint = smoothstep(0.97, 1.0, abs(fract(vRawPos.z / 3.6) * 2.0 - 1.0));
                  albedo *= (1.0 - 0.12 * floorJoint);
                }
                specStrength = 0.22;
                shininess = 36.0;
              } else if (uMatKind == 7) {
                // 外部建築重映射：深海青微反射帷幕玻璃（支援一鍵切回建築師原色）
                if (uUseOrigColor == 1) {
                  albedo = uOrigRgba.rgb;
                  alpha = min(0.72, uOrigRgba.a * uOpacity);
                } else {
                  float mullion = max(
                    smoothstep(0.95, 1.0, abs(fract(vRawPos.x / 1.5) * 2.0 - 1.0)),
                    smoothstep(0.96, 1.0, abs(fract(vRawPos.z / 1.8) * 2.0 - 1.0)));
                  albedo = mix(vec3(0.08, 0.28, 0.39), vec3(0.28, 0.36, 0.42), mullion);
                  alpha = mix(0.56, 0.92, mullion) * uOpacity;
                }
                specStrength = 0.88;
                shininess = 110.0;
              } else if (uMatKind == 8) {
                // 模型臺四周垂直岩土切面護裙：多地層土壤風化岩分界線 ＋ 垂直開挖條紋噪波
                float layerBand = fract(elevFrac * 4.2 + nLow * 0.08);
                vec3 topSoil = vec3(0.39, 0.28, 0.21);
                vec3 weathered = vec3(0.31, 0.24, 0.20);
                vec3 bedrock = vec3(0.22, 0.20, 0.21);
                albedo = elevFrac > 0.62 ? topSoil : (elevFrac > 0.28 ? weathered : bedrock);
                if (layerBand < 0.035) albedo *= 1.28;
                float vertStripes = gradNoise3D(vec3(vRawPos.x * 0.9, vRawPos.y * 0.9, vRawPos.z * 0.08));
                albedo *= (0.90 + 0.16 * vertStripes);
                specStrength = 0.04;
              }
              // 外部模型貼圖：方向標線、條紋與文字以原貼圖呈現（同桌面，不經戰術重映射）
              if (uHasBimTex == 1) {
                vec4 tc = texture(uBimTex, vUv);
                albedo = tc.rgb;
                alpha = tc.a * uOpacity;
              }

              bool isTerrain = uMatKind == 0 || uMatKind == 1;
              // M3：正射影像平面投影貼合（範圍外維持程序化材質），其後仍經同一套日照陰影、SSAO 與等高線
              if (isTerrain && uOrthoBlend > 0.01) {
                vec2 ou = vec2((vRawPos.x - uOrthoBounds.x) * uOrthoBounds.z, 1.0 - (vRawPos.y - uOrthoBounds.y) * uOrthoBounds.w);
                if (ou.x >= 0.0 && ou.x <= 1.0 && ou.y >= 0.0 && ou.y <= 1.0)
                  albedo = mix(albedo, texture(uOrthoTex, ou).rgb * 1.08, uOrthoBlend);
              }

              // 疊加模式著色覆寫（模式 1：內撐軸力應力比熱區，值取自構件資料；模式 4：35% 幽靈透視地表）。
              // 模式 5 原以 sin·cos 偽造之挖填高差熱圖已撤除：無真實挖填資料時維持一般材質，介面標示「此疊加模式無定量資料」
              if (uOverlayMode == 1 && uStressRatio >= 0.0) {
                albedo = stressHeatColor(uStressRatio);
              } else if (uOverlayMode == 4 && isTerrain) {
                albedo = vec3(0.14, 0.24, 0.32);
                alpha = min(alpha, 0.35);
              }

              // 疊加模式 5／3：核心逐頂點真實值著色（色標同色階尺）
              if (uFieldKind == 1) {
                float t = clamp(vField / uFieldMax, -1.0, 1.0);
                albedo = mix(vec3(0.961, 0.969, 0.98), t < 0.0 ? vec3(0.761, 0.149, 0.122) : vec3(0.122, 0.302, 0.8), abs(t));
              } else if (uFieldKind == 2) {
                albedo = mix(vec3(0.722, 0.882, 1.0), vec3(0.078, 0.125, 0.502), clamp(vField / uFieldMax, 0.0, 1.0));
                alpha = max(alpha, 0.85);
              }

              // M2：首曲線（基本等高距，細線）＋計曲線（每 uContour.y 條首曲線一條，粗線）；真實高程＝相對高程＋原點海拔
              if (isTerrain && uContour.x > 0.0) {
                float q = (vRawPos.z + uOriginZ) / uContour.x;
                albedo = mix(albedo, vec3(0.13, 0.09, 0.05), max(contourLine(q, 1.0) * 0.5, contourLine(q / uContour.y, 2.0) * 0.88));
              }

              // 四階光影合成：左上 45° 暖白平行太陽光 ＋ 右後方冷青藍天空補光 ＋ 柔和陰影 ＋ SSAO
              float sunNdotL = max(dot(N, uSunDir), 0.0);
              float skyNdotL = max(dot(N, uSkyFillDir), 0.0) * 0.5 + 0.5;
              float shadow = sampleSunShadow(N);

              float ao = 1.0;
              if (uQualityTier >= 1) {
                vec2 screenUv = gl_FragCoord.xy / max(vec2(1.0), uViewport);
                ao = mix(1.0, texture(uSsaoTex, screenUv).r, 0.78);
              } else {
                // 行動省電檔：頂點坡腳暗影烘焙替代即時 SSAO
                ao = clamp(0.68 + 0.32 * elevFrac - 0.12 * slopeSteep, 0.52, 1.0);
              }

              vec3 sunLight = vec3(1.00, 0.96, 0.90) * (sunNdotL * shadow * 0.92);
              vec3 skyFill  = vec3(0.36, 0.56, 0.74) * (skyNdotL * 0.38 * ao);
              vec3 ambient  = vec3(0.18, 0.23, 0.29) * ao;

              vec3 H = normalize(uSunDir + V);
              float spec = pow(max(dot(N, H), 0.0), shininess) * specStrength * shadow;
              vec3 color = albedo * (ambient + sunLight + skyFill) + vec3(0.88, 0.95, 1.0) * spec;

              // 細桿件（半徑 < 0.5m）邊緣 Fresnel 冷光提亮，防遠景閃爍斷裂
              if (uSlender == 1) {
                float fresnel = pow(1.0 - max(dot(N, V), 0.0), 2.5);
                color += vec3(0.36, 0.76, 0.98) * (fresnel * 0.44);
              }

              // M2：CAD／BIM 折角與輪廓稜線（1 標準、2 高對比）；水面、玻璃與半透明片段之 G-Buffer 為其後方物體，不描邊
              if (uEdgeMode > 0 && uQualityTier >= 1 && uMatKind != 5 && uMatKind != 7 && alpha > 0.97 && uHighlightMode != 3) {
                bool hi = uEdgeMode == 2;
                float e = creaseEdge(hi ? 0.10 : 0.18, hi ? 0.005 : 0.010, hi ? 1.5 : 1.0);
                color = mix(color, hi ? vec3(0.0) : vec3(0.02, 0.04, 0.06), e * (hi ? 0.92 : 0.62));
              }

              // 構件選取青色呼吸高亮 ／ 痛點 24 紫晶內涵異動外框 ／ Isolate 獨顯極淡參考線
              if (uHighlightMode == 1) {
                float pulse = 0.55 + 0.45 * sin(uTimeSec * 4.2);
                float rim = pow(1.0 - max(dot(N, V), 0.0), 1.8);
                color = mix(color, vec3(0.18, 0.90, 1.00), 0.26 * pulse + 0.52 * rim);
              } else if (uHighlightMode == 2) {
                float pulse = 0.60 + 0.40 * sin(uTimeSec * 3.6);
                float rim = pow(1.0 - max(dot(N, V), 0.0), 1.6);
                color = mix(color, vec3(0.72, 0.42, 1.00), 0.32 * pulse + 0.58 * rim); // 紫晶內涵異動外框
              } else if (uHighlightMode == 3) {
                color = vec3(0.12, 0.18, 0.24);
                alpha = min(alpha, 0.14);
              }

              fragColor = vec4(color, alpha);
              fragNormalDepth = vec4(normalize(vViewNormal) * 0.5 + 0.5, -vViewPos.z);
            }
            """, isGlsl: true));

        // ── 3. 座標玻璃底板、SSAO、雙邊模糊與剖切封蓋 GLSL ──
        AppendJsStringProp(sb, "pedVert", CompactScriptSource("""
            #version 300 es
            precision highp float;
            layout(location=0) in vec3 aPos;
            uniform mat4 uViewProj;
            uniform vec3 uExag;
            out vec3 vLocalPos;
            void main() {
              vLocalPos = aPos;
              gl_Position = uViewProj * vec4(aPos * uExag, 1.0);
            }
            """, isGlsl: true));
        // This draws the grid on the glass pedestal. The minor and major spacings come from the
        // engine (10 m, and 50 m or 100 m) and are floored at 1 and 5, so a zero uniform never
        // divides by zero. The fract/fwidth form keeps the lines about one pixel wide at every
        // zoom. edgeDist compares |xy| with uHalfSpan to add a bright rim above 0.965 and to fade
        // alpha by up to 35 % from 0.75 outward. Alpha starts at 0.38 and is clamped to 0.88, so
        // the plate stays see-through.
        AppendJsStringProp(sb, "pedFrag", CompactScriptSource("""
            #version 300 es
            precision highp float;
            in vec3 vLocalPos;
            uniform float uMajorStep;   // 50m 或 100m
            uniform float uMinorStep;   // 10m
            uniform vec2 uHalfSpan;
            out vec4 fragColor;
            void main() {
              vec2 uvMinor = abs(fract(vLocalPos.xy / max(1.0, uMinorStep) - 0.5) - 0.5) / fwidth(vLocalPos.xy / max(1.0, uMinorStep));
              vec2 uvMajor = abs(fract(vLocalPos.xy / max(5.0, uMajorStep) - 0.5) - 0.5) / fwidth(vLocalPos.xy / max(5.0, uMajorStep));
              float gMinor = 1.0 - min(min(uvMinor.x, uvMinor.y), 1.0);
              float gMajor = 1.0 - min(min(uvMajor.x, uvMajor.y), 1.0);
              vec2 edgeDist = abs(vLocalPos.xy) / max(vec2(1.0), uHalfSpan);
              float borderRim = smoothstep(0.965, 1.0, max(edgeDist.x, edgeDist.y));
              float fade = 1.0 - 0.35 * smoothstep(0.75, 1.0, max(edgeDist.x, edgeDist.y));

              vec3 glassCol = vec3(0.05, 0.14, 0.21);
              vec3 minorCol = vec3(0.16, 0.46, 0.64) * gMinor * 0.42;
              vec3 majorCol = vec3(0.24, 0.78, 0.98) * (gMajor * 0.88 + borderRim * 0.95);
              float alpha = (0.38 + gMinor * 0.18 + gMajor * 0.36 + borderRim * 0.45) * fade;
              fragColor = vec4(glassCol + minorCol + majorCol, clamp(alpha, 0.0, 0.88));
            }
            """, isGlsl: true));

        // SSAO 與深度感知雙邊模糊 GLSL
        AppendJsStringProp(sb, "ssaoFrag", CompactScriptSource("""
            #version 300 es
            precision highp float;
            in vec2 vUv;
            uniform sampler2D uNormalDepthTex;
            uniform vec2 uTexelSize;
            uniform int uSampleCount; // 極致檔 16 點，標準檔 8 點
            uniform float uRadiusPx;
            out float fragAo;

            const vec2 KERNEL16[16] = vec2[16](
              vec2( 0.355,  0.121), vec2(-0.298,  0.412), vec2( 0.112, -0.518), vec2(-0.562, -0.184),
              vec2( 0.684,  0.342), vec2(-0.145,  0.764), vec2( 0.512, -0.642), vec2(-0.794,  0.258),
              vec2( 0.228,  0.885), vec2(-0.625, -0.682), vec2( 0.912, -0.195), vec2(-0.385, -0.892),
              vec2( 0.795,  0.585), vec2(-0.942, -0.215), vec2( 0.085, -0.975), vec2(-0.745,  0.652)
            );

            void main() {
              vec4 centerND = texture(uNormalDepthTex, vUv);
              float centerD = centerND.w;
              if (centerD <= 0.001) { fragAo = 1.0; return; }
              vec3 centerN = normalize(centerND.xyz * 2.0 - 1.0);
              float rot = fract(sin(dot(gl_FragCoord.xy, vec2(12.9898, 78.233))) * 43758.5453) * 6.2831853;
              mat2 rMat = mat2(cos(rot), -sin(rot), sin(rot), cos(rot));

              float occ = 0.0;
              int cnt = clamp(uSampleCount, 4, 16);
              for (int i = 0; i < 16; i++) {
                if (i >= cnt) break;
                vec2 ofs = (rMat * KERNEL16[i]) * uTexelSize * uRadiusPx;
                vec4 sND = texture(uNormalDepthTex, vUv + ofs);
                float sD = sND.w;
                if (sD <= 0.001) continue;
                float diff = centerD - sD;
                float rangeCheck = smoothstep(0.0, 1.0, (centerD * 0.06) / max(1e-4, abs(diff)));
                vec3 sN = normalize(sND.xyz * 2.0 - 1.0);
                float angleFactor = clamp(1.0 - dot(centerN, sN), 0.15, 1.0);
                if (diff > 0.02 * (centerD * 0.015 + 0.2)) {
                  occ += rangeCheck * (0.65 + 0.35 * angleFactor);
                }
              }
              fragAo = clamp(1.0 - (occ / float(cnt)) * 1.35, 0.32, 1.0);
            }
            """, isGlsl: true));

        // This is a depth-aware 5 × 5 blur of the raw AO. Each tap is weighted by exp(−(x² +
        // y²)/4.5) in screen space and by exp(−|d − cD| / max(0.25, 0.025·cD)) in view depth,
        // which keeps occlusion from bleeding across silhouettes. Example: with the centre at 40 m
        // the depth scale is 1.0, so a neighbour at 41 m keeps e^−1 ≈ 0.37 of its spatial weight.
        // A corner tap at (2, 2) has a spatial weight of e^−1.78 ≈ 0.17. Pixels whose stored depth
        // is at most 0.001 are cleared background and return 1.0, meaning no occlusion.
        AppendJsStringProp(sb, "blurFrag", CompactScriptSource("""
            #version 300 es
            precision highp float;
            in vec2 vUv;
            uniform sampler2D uRawAoTex;
            uniform sampler2D uNormalDepthTex;
            uniform vec2 uTexelSize;
            out float fragBlurAo;
            void main() {
              float cAo = texture(uRawAoTex, vUv).r;
              float cD = texture(uNormalDepthTex, vUv).w;
              if (cD <= 0.001) { fragBlurAo = 1.0; return; }
              float sum = 0.0, wSum = 0.0;
              for (int x = -2; x <= 2; x++) {
                for (int y = -2; y <= 2; y++) {
                  vec2 uv = vUv + vec2(float(x), float(y)) * uTexelSize;
                  float ao = texture(uRawAoTex, uv).r;
                  float d = texture(uNormalDepthTex, uv).w;
                  float spatialW = exp(-float(x*x + y*y) / 4.5);
                  float depthW = exp(-abs(d - cD) / max(0.25, cD * 0.025));
                  float w = spatialW * depthW;
                  sum += ao * w;
                  wSum += w;
                }
              }
              fragBlurAo = wSum > 1e-5 ? (sum / wSum) : cAo;
            }
            """, isGlsl: true));

        // 剖切面實心封蓋：多地層岩土色帶與地下水位線，或混凝土斜線剖面
        AppendJsStringProp(sb, "capFrag", CompactScriptSource("""
            #version 300 es
            precision highp float;
            in vec3 vWorldPos;
            in vec3 vRawPos;
            uniform int uCapKind;        // 0:多地層岩土剖面, 1:混凝土構造物實心封蓋
            uniform float uMinZ;
            uniform float uMaxZ;
            uniform float uWaterTableZ;
            out vec4 fragColor;
            void main() {
              if (uCapKind == 1) {
                // 混凝土構造物實心切面（冷灰＋45度細剖面斜線紋理）
                float hatch = smoothstep(0.82, 0.95, abs(fract((vRawPos.x + vRawPos.y + vRawPos.z) * 2.2) * 2.0 - 1.0));
                vec3 rcCol = mix(vec3(0.52, 0.58, 0.64), vec3(0.36, 0.42, 0.48), hatch * 0.55);
                fragColor = vec4(rcCol, 1.0);
                return;
              }
              // 多層土壤與岩盤色帶 ＋ 地下水位藍線
              float fracZ = clamp((vRawPos.z - uMinZ) / max(1.0, uMaxZ - uMinZ), 0.0, 1.0);
              vec3 fillLayer = vec3(0.54, 0.41, 0.29);   // 表土／回填層
              vec3 colluvium = vec3(0.45, 0.34, 0.25);   // 崩積層／卵礫石層
              vec3 weathered = vec3(0.35, 0.29, 0.26);   // 風化砂頁岩層
              vec3 freshRock = vec3(0.25, 0.24, 0.26);   // 新鮮岩盤層
              vec3 col = fracZ > 0.72 ? fillLayer : (fracZ > 0.45 ? colluvium : (fracZ > 0.20 ? weathered : freshRock));
              float bandEdge = min(min(abs(fracZ - 0.72), abs(fracZ - 0.45)), abs(fracZ - 0.20));
              if (bandEdge < 0.010) col = mix(col, vec3(0.82, 0.76, 0.68), 0.65);
              // 地下水位亮藍線與飽和區微暗青色調
              float distGwt = vRawPos.z - uWaterTableZ;
              if (abs(distGwt) < 0.22) {
                col = vec3(0.18, 0.76, 1.00);
              } else if (distGwt < 0.0) {
                col = mix(col, vec3(0.14, 0.28, 0.38), 0.22);
              }
              fragColor = vec4(col, 1.0);
            }
            """, isGlsl: true), last: true);
        sb.AppendLine("};");

        // ── 4. 核心引擎主體 ──
        // 試用版浮水印：僅於要求時插入截圖函式之佔位註解處，否則以空字串取代
        string trialHook = includeTrialWatermarkLogic
            ? """
              if (isTrialMode) {
                octx.save();
                octx.translate(outW * 0.5, outH * 0.5);
                octx.rotate(-26 * Math.PI / 180);
                octx.font = 'bold 28px "Microsoft JhengHei UI", sans-serif';
                octx.fillStyle = 'rgba(255, 138, 101, 0.34)';
                octx.textAlign = 'center';
                for (let y = -outH; y <= outH; y += 180) {
                  for (let x = -outW; x <= outW; x += 520) {
                    octx.fillText(TX('trialWm'), x, y);
                  }
                }
                octx.restore();
              }
              """
            : string.Empty;

        // The placeholder is a block comment, and CompactScriptSource only removes // comments, so
        // the placeholder is always replaced here, before compaction. It becomes either the
        // watermark snippet or an empty string, and the compactor then drops the blank line left
        // behind. The snippet lands in export4kRenderPng after putImageData and before toDataURL,
        // so it uses outW, outH, octx, isTrialMode and TX from that scope and draws over the
        // finished render. Without the snippet, a trial export is still limited to 1280 × 720 but
        // carries no watermark.
        string coreBody = CoreEngineBody.Replace("/*__TRIAL_WATERMARK_HOOK__*/", trialHook, StringComparison.Ordinal);
        // The engine body is compacted with JS rules. Identifiers are never renamed, so the global
        // names the page and the shaders depend on keep their spelling. const becomes let, and
        // true and false become !0 and !1, wherever they are not preceded by a dot. Numeric
        // literals lose redundant zeros, so 0.02 becomes .02 and 16777215.0 becomes 16777215.
        // Lines that end in a closing parenthesis or a name keep their newline; lines that end in
        // the listed operators and brackets are joined to the next line.
        sb.Append(CompactScriptSource(coreBody));

        // The string runs the shader table first and the engine second. The engine only reads
        // window.HY_SHADERS when boot or a context restore rebuilds the programs, which happens
        // after the whole script has executed.
        return sb.ToString();
    }

    /// <summary>組裝後完整腳本（不含試用浮水印）之 UTF-8 位元組數。</summary>
    public static int TotalEngineUtf8Bytes {
        get {
            // Every read rebuilds the full script, repeating all compaction and renaming. The size
            // reported is for the variant without watermark code, which is the shorter one because
            // its placeholder becomes an empty string.
            string full = BuildCoreEngineScript(includeTrialWatermarkLogic: false);
            // This counts encoded bytes, not UTF-16 characters. Any non-ASCII text that survives
            // inside string literals therefore counts as two to four bytes per character.
            return System.Text.Encoding.UTF8.GetByteCount(full);
        }
    }

    /// <summary>
    /// Writes one property of the shader object literal in the form key:`value`. The value is a JS
    /// template literal, so the multi-line GLSL keeps its real newlines without escaping, which the
    /// #version line needs to stay on its own line. A comma follows every entry except the one
    /// marked last.
    /// </summary>
    private static void AppendJsStringProp(
        StringBuilder sb,
        string key,
        string val,
        bool last = false) {
        // The order of the escapes matters. Backslashes are doubled first, so the backslashes
        // added afterwards for backticks and for ${ are not doubled again. With the order
        // reversed, ` would become \` and then \\`, and that backtick would end the literal early.
        // Escaping ${ stops the template from treating any such text in the source as an
        // interpolation.
        string esc = val.Replace("\\", "\\\\").Replace("`", "\\`").Replace("${", "\\${");
        // Key names are written bare, which works because every key here is a plain identifier.
        sb.Append(key).Append(":`").Append(esc).Append('`');
        // The caller marks the final entry, so no comma sits directly before the closing brace
        // written by AppendLine.
        if (!last) {
            sb.Append(',');
        }
    }

    /// <summary>
    /// JavaScript／GLSL 原始碼精簡：剝除行首縮排、整行與行尾 `//` 註解（字串與樣板字面值內容原樣保留）並折疊空白，
    /// 在不會觸發 ASI 的行尾直接串接下一行；JS 另將 const／true／false 縮寫，數字常數去除冗餘零，
    /// GLSL 則再以 <see cref="MangleGlslLocals"/> 將區域識別碼改為短名。
    /// </summary>
    internal static string CompactScriptSource(string src, bool isGlsl = false) {
        // Null or empty input returns an empty string. An empty shader would therefore be emitted
        // as an empty template literal, and an empty engine body as nothing.
        if (string.IsNullOrEmpty(src)) {
            return string.Empty;
        }

        // The output capacity assumes that roughly a third of the source disappears as indentation
        // and comments. It is only a starting size and grows as needed.
        StringBuilder sb = new StringBuilder(capacity: src.Length * 2 / 3);
        StringBuilder line = new StringBuilder(capacity: 256);
        // Line endings are normalised first. Otherwise a \r would reach the character scan, where
        // it is neither a space nor a tab and would be copied as ordinary text.
        string[] rawLines = src.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // strQuote carries over from one line to the next. The inner lines of a multi-line
        // backtick template are therefore copied verbatim, leading spaces and any // included.
        // Single and double quotes are tracked the same way, so a quote left open at the end of a
        // line keeps string mode active on the next line.
        char strQuote = '\0'; // 目前所在字串之引號（可跨行，用於反引號樣板字面值）

        foreach (string raw in rawLines) {
            // line holds the compacted form of the current source line before it is appended to
            // sb, so the joining rules can inspect its first and last characters.
            line.Clear();
            int len = raw.Length;
            // After indentation stripping, i points to the first kept character, and the character
            // scan below starts there.
            int i = 0;

            // 1. 剝除行首縮排（Trim start）
            if (strQuote == '\0') {
                // Indentation is removed only outside strings. Inside a multi-line template
                // literal the leading spaces are part of its value and are kept.
                while (i < len && (raw[i] == ' ' || raw[i] == '\t')) {
                    i++;
                }

                // 2. 僅含空白或整行 `//` 註解 → 整行丟棄
                if (i >= len || (i + 1 < len && raw[i] == '/' && raw[i + 1] == '/')) {
                    continue;
                }
            }

            // Preprocessor lines start with # after the indentation. They are exempt from
            // identifier and number rewriting, and they always keep their newline, because GLSL
            // directives such as #version must stand alone on their line. The strQuote test is
            // evaluated first, so raw[i] is never read on an empty line inside a string, where i
            // stays 0.
            bool isPreproc = strQuote == '\0' && raw[i] == '#';
            for (int j = i; j < len; j++) {
                char c = raw[j];

                if (strQuote != '\0') {
                    // 字串內容逐字保留，跳脫字元連同下一字元一併複製
                    line.Append(c);
                    // A backslash copies the next character as well, so an escaped quote such as
                    // \' does not close the string. A backslash at the very end of a line is
                    // copied alone, and the string stays open into the next line.
                    if (c == '\\' && j + 1 < len) {
                        line.Append(raw[++j]);
                    } else if (c == strQuote) {
                        // Only the same quote character closes the string, so a ' inside a "…"
                        // string is plain text.
                        strQuote = '\0';
                    }

                    continue;
                }

                // An opening quote of any of the three JS kinds starts string mode. From here the
                // contents are copied untouched until the matching quote, across lines if needed.
                if (c == '"' || c == '\'' || c == '`') {
                    strQuote = c;
                    line.Append(c);
                    continue;
                }

                // 3. 識別碼整段複製；JS 中非屬性存取之 const／true／false 縮寫
                if (!isPreproc && (char.IsAsciiLetter(c) || c == '$' || c == '_')) {
                    // Identifiers are consumed whole. Digits inside names such as vec3 or mat4Mul
                    // are therefore never read as numbers, and keywords inside longer names, such
                    // as constant or isTrue, are never rewritten.
                    int end = j + 1;
                    while (end < len && IsIdentChar(raw[end])) {
                        end++;
                    }

                    string word = raw[j..end];
                    // afterDot protects property names: x.true or obj.const keep their spelling,
                    // because only a bare word is swapped.
                    bool afterDot = line.Length > 0 && line[^1] == '.';
                    // For JS only, const becomes let, which keeps block scoping and saves two
                    // characters, and true and false become !0 and !1, which evaluate to the same
                    // booleans. GLSL keeps const, where it marks compile-time constants such as
                    // the POISSON9 and KERNEL16 tables.
                    if (!isGlsl && !afterDot) {
                        word = word switch {
                            "const" => "let",
                            "true" => "!0",
                            "false" => "!1",
                            _ => word
                        };
                    }

                    line.Append(word);
                    // j is set to end − 1 because the for loop increments it, so scanning resumes
                    // at the first character after the word.
                    j = end - 1;
                    continue;
                }

                // 4. 數字常數精簡（GLSL 的浮點常數保留小數點，不改寫為整數字面值）
                if (!isPreproc && char.IsAsciiDigit(c)) {
                    // A digit starts a numeric literal only when the last emitted character is
                    // neither an identifier character nor a dot. Digits that follow a dot, as in a
                    // literal written .5, are copied one at a time, unchanged.
                    if (line.Length == 0 || !IsIdentChar(line[^1]) && line[^1] != '.') {
                        // AppendShortNumber returns the index just past the literal, and
                        // subtracting one lets the loop increment land there. Examples: GLSL 1.0
                        // becomes 1. and 0.9999 becomes .9999, while JS 1.0 becomes 1.
                        j = AppendShortNumber(line, raw, j, isGlsl) - 1;
                        continue;
                    }
                }

                // 5. 行尾 `//` 註解剝除（僅限前一字元為空白或 Tab 者，其餘如 `http://` 照常保留）
                if (c == '/' && j + 1 < len && raw[j + 1] == '/' && j > i) {
                    // A // counts as a trailing comment only past the line's first character and
                    // when a space or tab precedes it. Spaces already emitted before it are
                    // trimmed, and the break drops the rest of the line. Strings never reach this
                    // point, so a // inside a quoted URL is kept.
                    if (raw[j - 1] == ' ') {
                        while (line.Length > 0 && (line[^1] == ' ' || line[^1] == '\t')) {
                            line.Length--;
                        }
                    } else if (raw[j - 1] != '\t') {
                        line.Append(c);
                        continue;
                    } else {
                        // A tab before the // behaves like a space: emitted blanks are trimmed and
                        // the line ends.
                        while (line.Length > 0 && (line[^1] == ' ' || line[^1] == '\t')) {
                            line.Length--;
                        }
                    }
                    break;
                }

                // 6. 安全折疊空白（標點兩側去除空白，識別碼／數字之間保留單一空白）
                if (c == ' ' || c == '\t') {
                    // A blank is dropped at the start of the output line or right after another
                    // emitted space, so a run of blanks never yields more than one space.
                    if (line.Length == 0 || line[^1] == ' ') {
                        continue;
                    }

                    char prev = line[^1];
                    int nextIdx = j + 1;
                    // The scan looks past the whole run of blanks to the next real character,
                    // which decides whether any space is needed.
                    while (nextIdx < len && (raw[nextIdx] == ' ' || raw[nextIdx] == '\t')) {
                        nextIdx++;
                    }

                    // When only blanks remain to the end of the line, nothing is appended; the
                    // end-of-line trim would remove it anyway.
                    if (nextIdx < len) {
                        char next = raw[nextIdx];
                        // No space is kept after tight punctuation or a slash. For example, x = (a
                        // + b) becomes x=(a+b): every blank touches =, (, + or ).
                        if (IsTightPunct(prev) || prev == '/') {
                            j = nextIdx - 1;
                            continue;
                        }

                        // After a minus the blank is removed unless another minus follows. a - -b
                        // must keep its space, because a--b would parse as a decrement.
                        if (prev == '-' && next != '-') {
                            j = nextIdx - 1;
                            continue;
                        }

                        // No space is kept before tight punctuation.
                        if (IsTightPunct(next)) {
                            j = nextIdx - 1;
                            continue;
                        }

                        // safeEquiv is true when the output ends in an operand (a name, number,
                        // closing bracket or $) that is not one of the expression keywords. Only
                        // then may a following - or / be joined without a space.
                        bool safeEquiv = (char.IsAsciiLetterOrDigit(prev) || prev is '$' or ')' or ']' or '_') &&
                                          !EndsWithJsKeyword(line);

                        // 運算元後接之 `-`（非 `--`）可去除空白
                        if (safeEquiv && next == '-') {
                            // x - y becomes x-y. In x - --y, the first blank goes but the one
                            // before the double minus stays, which gives x- --y.
                            if (nextIdx + 1 >= len || raw[nextIdx + 1] != '-') {
                                j = nextIdx - 1;
                                continue;
                            }
                        }

                        // 運算元後接之 `/`（非註解起始）可去除空白
                        if (safeEquiv && next == '/') {
                            if (nextIdx + 1 >= len || (raw[nextIdx + 1] != '/' && raw[nextIdx + 1] != '*')) {
                                j = nextIdx - 1;
                                continue;
                            }
                        }

                        // In the default case, two word-like tokens such as return x, or 300 es on
                        // a #version line, keep exactly one separating space.
                        line.Append(' ');
                        j = nextIdx - 1;
                    }

                    continue;
                }

                // Every other character is copied as it is, including any - or / not absorbed by
                // the rules above.
                line.Append(c);
            }

            // 7. 行尾折空白與丟棄
            if (strQuote == '\0') {
                // Trailing spaces are trimmed only when the line ends outside a string; inside a
                // template literal they belong to its value.
                while (line.Length > 0 && line[^1] == ' ') {
                    line.Length--;
                }
            }

            // A line that compacted to nothing, such as the emptied watermark placeholder, adds
            // neither text nor a newline.
            if (line.Length == 0) {
                continue;
            }

            // 8. 以 `{` 起首之行併入上一行
            if (strQuote == '\0' && line[0] == '{' && sb.Length > 0 && sb[^1] == '\n') {
                // A line that starts with { is pulled up onto the previous line by removing only
                // that line's trailing newline, so a brace on its own line joins its header. The
                // sb[^1] check ensures that a newline, never real text, is removed.
                sb.Length--;
            }

            sb.Append(line);
            char prevChar = line[^1];
            // The newline is dropped when the line ends in { } ; = ( , : [ & | ? + or *, so the
            // next line continues directly. Preprocessor lines, and lines that end inside a
            // string, always keep it. Example: if (a) { followed by b(); yields if(a){b();. Lines
            // that end in ) or a name keep their newline.
            bool noNewline = strQuote == '\0' && line[0] != '#' &&
                             (prevChar == '{' || prevChar == '}' || prevChar == ';' ||
                              prevChar == '=' || prevChar == '(' ||
                              prevChar == ',' || prevChar == ':' || prevChar == '[' ||
                              prevChar == '&' || prevChar == '|' ||
                              prevChar == '?' || prevChar == '+' || prevChar == '*');
            if (!noNewline) {
                sb.Append('\n');
            }
        }

        // The final Trim removes the newline after the last line. A GLSL result therefore starts
        // with #version, which GLSL ES 3.00 requires as its first line.
        string trimmed = sb.ToString().Trim();
        // JS output is returned without renaming, because the engine and its callers refer to
        // functions, state fields and shader uniform names by their spelling.
        if (!isGlsl) {
            return trimmed;
        }

        // GLSL output goes on to rename unqualified local declarations.
        return MangleGlslLocals(trimmed);
    }

    /// <summary>
    /// These are the characters allowed inside a name. $ is legal in JS identifiers, and digits are
    /// included, so hash33 or vec4 reads as one token.
    /// </summary>
    private static bool IsIdentChar(char ch) =>
        char.IsAsciiLetterOrDigit(ch) || ch == '$' || ch == '_';

    /// <summary>
    /// True when the text emitted so far ends with a JS keyword after which `-` or `/` starts a
    /// new expression (`return`, `typeof` …).
    /// </summary>
    private static bool EndsWithJsKeyword(StringBuilder line) {
        // The loop walks back over trailing identifier characters to isolate the last word
        // emitted. If the line ends in punctuation, that word is empty and never matches.
        int k = line.Length;
        while (k > 0 && IsIdentChar(line[k - 1])) k--;
        // The ordinal set lookup makes the comparison case-sensitive, so Return or RETURN would
        // not count as keywords.
        return JsExprKeywords.Contains(line.ToString(k, line.Length - k));
    }

    /// <summary>
    /// After these words a following - or / starts an operand, so the space before it is kept.
    /// Example: return -1 stays return -1, whereas total -1 joins to total-1.
    /// </summary>
    private static readonly HashSet<string> JsExprKeywords = new(StringComparer.Ordinal) {
        "return", "typeof", "instanceof", "in", "of", "new", "delete", "void", "throw", "case", "do", "else", "yield", "await"
    };

    /// <summary>
    /// 數字常數精簡：小數去除尾端冗餘零，整數部分為 `0` 且仍有小數時省略（`0.50` → `.5`）；
    /// 小數部分全為零時 JS 輸出整數、GLSL 保留小數點（`1.0` → `1` 或 `1.`）。
    /// 整數、後接識別字元或小數點者原樣保留；指數部分照抄。回傳數字結束位置。
    /// </summary>
    private static int AppendShortNumber(StringBuilder sb, string line, int i, bool isGlsl) {
        // Here line is the raw source line and i is the index of the literal's first digit; the
        // return value is the index just past the literal.
        int len = line.Length;
        int j = i;
        // The integer digits are read first.
        while (j < len && char.IsAsciiDigit(line[j])) {
            j++;
        }

        string intDigits = line[i..j];
        string? fracDigits = null;
        // A single dot followed by optional digits forms the fraction, so 1. gives an empty
        // fraction. Two dots in a row leave fracDigits null; only the integer part is handled here
        // and the caller copies the dots.
        if (j < len && line[j] == '.') {
            // `..` 不視為小數點
            if (j + 1 >= len || line[j + 1] != '.') {
                int fracStart = j + 1;
                j = fracStart;
                while (j < len && char.IsAsciiDigit(line[j])) {
                    j++;
                }

                fracDigits = line[fracStart..j];
            }
        }

        // 科學記號保留
        int expStart = j;
        // An exponent is accepted only when at least one digit follows the optional sign;
        // otherwise j stays on the e. A literal such as 1e-5 is consumed whole, and because it has
        // no fraction it is copied verbatim.
        if (j < len && (line[j] == 'e' || line[j] == 'E')) {
            int k = j + 1;
            if (k < len && (line[k] == '+' || line[k] == '-')) {
                k++;
            }

            if (k < len && char.IsAsciiDigit(line[k])) {
                while (k < len && char.IsAsciiDigit(line[k])) {
                    k++;
                }

                j = k;
            }
        }

        string expText = line[expStart..j];
        // Integers, and literals followed by a name character or a dot, are copied unchanged.
        // Example: hex 0xFF stops after the 0, has no fraction and is emitted as 0. The caller
        // then reads xFF as an identifier, so the output is again 0xFF.
        if (fracDigits is null || j < len && (IsIdentChar(line[j]) || line[j] == '.')) {
            // 整數或後接識別字元／小數點者原樣輸出
            sb.Append(line, i, j - i);
            return j;
        }

        // Trailing fraction zeros are dropped. The leading 0 is dropped only when fraction digits
        // remain: 0.50 becomes .5 and 12.340 becomes 12.34.
        string strippedFrac = fracDigits.TrimEnd('0');
        string newInt = intDigits == "0" && strippedFrac.Length > 0 ? "" : intDigits;

        // An all-zero fraction keeps the dot in GLSL, because 1. is still a float literal there.
        // GLSL ES has no implicit int-to-float conversion, so a bare 1 would be an int. JS has one
        // number type, so 1.0 simply becomes 1, and 0.0 becomes 0 (GLSL 0.).
        if (strippedFrac.Length == 0) {
            sb.Append(intDigits).Append(isGlsl ? "." : "");
        } else {
            sb.Append(newInt).Append('.').Append(strippedFrac);
        }

        // The exponent is copied after the shortened mantissa, so 1.50e3 becomes 1.5e3.
        sb.Append(expText);
        return j;
    }

    /// <summary>
    /// Only these words introduce a declaration for renaming purposes. void is absent, so a void
    /// function keeps its name, and struct type names are not recognised either.
    /// </summary>
    private static readonly HashSet<string> GlslTypeWords = new(StringComparer.Ordinal) {
        "float", "int", "uint", "bool",
        "vec2", "vec3", "vec4", "ivec2", "ivec3", "ivec4", "uvec2", "uvec3", "uvec4", "bvec2", "bvec3", "bvec4",
        "mat2", "mat3", "mat4", "sampler2D",
    };

    /// <summary>
    /// Built-in functions and precision words are never renamed, even when one follows a type word.
    /// An entry for a newly used built-in only matters if it would otherwise appear in a
    /// declaration position.
    /// </summary>
    private static readonly HashSet<string> GlslBuiltinNames = new(StringComparer.Ordinal) {
        "abs", "acos", "all", "any", "asin", "atan", "ceil", "clamp", "cos", "cross", "degrees",
        "distance", "dot", "equal", "exp", "exp2", "floor", "fract", "fwidth", "dFdx", "dFdy",
        "greaterThan", "greaterThanEqual", "inverse", "inversesqrt", "length", "lessThan", "lessThanEqual",
        "log", "log2", "max", "min", "mix", "mod", "normalize", "not", "pow", "radians", "reflect",
        "refract", "round", "sign", "sin", "smoothstep", "sqrt", "step", "tan", "texelFetch", "texture",
        "textureLod", "textureSize", "transpose", "trunc", "precision", "highp", "mediump", "lowp",
    };

    /// <summary>
    /// A type word preceded by one of these words marks a declaration whose name must keep its
    /// spelling. Uniforms are looked up by name from JS, and in/out names must match between linked
    /// stages. const is not in the list, so const array names are candidates unless GlslKeepNames
    /// lists them.
    /// </summary>
    private static readonly HashSet<string> GlslQualifierWords = new(StringComparer.Ordinal) {
        "uniform", "in", "out", "inout", "flat", "smooth", "centroid",
    };

    /// <summary>
    /// These names are always kept. main is the required entry point. The other three are declared
    /// without a qualifier, so without this list they would be eligible for renaming.
    /// </summary>
    private static readonly HashSet<string> GlslKeepNames = new(StringComparer.Ordinal) {
        "main", "gradNoise3D", "POISSON9", "KERNEL16",
    };

    /// <summary>
    /// GLSL 區域識別碼縮短：緊接在型別詞彙之後（中間僅空白）且前面沒有 uniform／in／out 等修飾子的名稱，
    /// 視為區域變數、函式或參數宣告，依「出現次數 ×（長度 − 1）」排序後依序配給尚未使用之短名。
    /// 修飾子宣告（uniform、varying）、保留名稱、內建函式、型別與 `gl_` 前綴一律不改名，結構成員存取亦不替換。
    /// </summary>
    private static string MangleGlslLocals(string glsl) {
        // 1) 擷取識別碼 token（略過前置處理指令行與數字常數）
        int len = glsl.Length;
        // Each token records its position, its length and whether a dot directly precedes it. A
        // preceding dot marks swizzles and member access such as .xyz or .w, which are never
        // replaced.
        List<(int pos, int width, bool afterDot)> tokens = [];
        bool lineStart = true;
        // preproc is set when # is the first character of a line and cleared at the next newline,
        // so words such as version and es never become tokens.
        bool preproc = false;
        for (int k = 0; k < len; k++) {
            char c = glsl[k];
            if (c == '\n') {
                lineStart = true;
                preproc = false;
                continue;
            }

            if (lineStart && c == '#') {
                preproc = true;
            }

            lineStart = false;
            if (preproc) {
                continue;
            }

            // An identifier starts with a letter or underscore and continues through letters,
            // digits and underscores.
            if (char.IsAsciiLetter(c) || c == '_') {
                int e = k + 1;
                while (e < len && (char.IsAsciiLetterOrDigit(glsl[e]) || glsl[e] == '_')) {
                    e++;
                }

                tokens.Add((k, e - k, k > 0 && glsl[k - 1] == '.'));
                k = e - 1;
            } else if (char.IsAsciiDigit(c)) {
                // A number is skipped together with any trailing letters, digits, dots and
                // underscores, so the e of 1e-5 or the digits of 1.35 never become tokens.
                while (k + 1 < len && (char.IsAsciiLetterOrDigit(glsl[k + 1]) || glsl[k + 1] == '.' || glsl[k + 1] == '_')) {
                    k++;
                }
            }
        }

        // 2) 收集已用名稱，並區分有修飾子與無修飾子之宣告名稱
        HashSet<string> used = new(StringComparer.Ordinal);
        // declSucc holds names declared right after a qualified type word, such as uniform float
        // uMinZ or in vec3 aPos. These names are never renamed.
        HashSet<string> declSucc = new(StringComparer.Ordinal);
        // declSuccCoord holds names declared right after a type word with no qualifier before it:
        // locals, parameters, function names and const arrays.
        HashSet<string> declSuccCoord = new(StringComparer.Ordinal);
        for (int k = 0; k < tokens.Count; k++) {
            // used collects every token spelling, including member names after dots, so a
            // generated short name can never clash with an existing word.
            used.Add(Tok(k));
            // A declaration needs a type word followed by the next token with only spaces in
            // between. vec3 wp is a declaration; the constructor call vec3(…) is not, because a
            // parenthesis separates the tokens. Only the first name after the type is caught, so
            // later names in a comma list keep their spelling.
            if (k + 1 >= tokens.Count || !GlslTypeWords.Contains(Tok(k)) || !OnlySpacesBetween(k, k + 1)) {
                continue;
            }

            // The qualifier must also be separated from the type only by spaces, as in
            // layout(location=0) in vec3 aPos, where in sits directly before vec3.
            bool hasQualifier = k > 0 && GlslQualifierWords.Contains(Tok(k - 1)) && OnlySpacesBetween(k - 1, k);
            string succ = Tok(k + 1);
            if (hasQualifier) {
                declSucc.Add(succ);
            } else {
                declSuccCoord.Add(succ);
            }
        }

        // 3) 統計可改名識別碼之出現次數
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach ((int pos, int width, bool afterDot) in tokens) {
            if (afterDot) {
                continue;
            }

            string t = glsl.Substring(pos, width);
            // Eligible names have at least three characters, were declared without a qualifier and
            // never with one, and are not kept, built in, a type word or gl_-prefixed. Only
            // occurrences not preceded by a dot are counted.
            if (t.Length >= 3 && declSuccCoord.Contains(t) && !declSucc.Contains(t) && !GlslKeepNames.Contains(t)
                && !GlslBuiltinNames.Contains(t) && !GlslTypeWords.Contains(t) && !t.StartsWith("gl_", StringComparison.Ordinal)) {
                counts[t] = counts.TryGetValue(t, out int v) ? v + 1 : 1;
            }
        }

        // When nothing is eligible, the text is returned unchanged.
        if (counts.Count == 0) {
            return glsl;
        }

        // 4) 依節省字元數排序，依序配給未使用之短名
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        // Short names come lazily from GenerateAlphabetSequence, skipping any spelling already
        // present as a token. Every candidate has at least three characters and every generated
        // name at most two, so each candidate that receives a name gets shorter.
        using (IEnumerator<string> iter = GenerateAlphabetSequence().Where(s => !used.Contains(s)).GetEnumerator()) {
            // Candidates are ranked by count × (length − 1), with ties broken by ordinal spelling,
            // so the same input always yields the same output. Example: an eight-character local
            // used 5 times scores 35. It receives an earlier, shorter name than a four-character
            // local used 10 times, which scores 30.
            foreach (KeyValuePair<string, int> kv in counts
                         .OrderByDescending(x => x.Value * (x.Key.Length - 1))
                         .ThenBy(x => x.Key, StringComparer.Ordinal)) {
                // When the sequence runs out (962 names at most, fewer after skipping used
                // spellings), the remaining candidates keep their original names.
                if (!iter.MoveNext()) {
                    break;
                }

                if (iter.Current.Length < kv.Key.Length) {
                    map[kv.Key] = iter.Current;
                }
            }
        }

        // 5) 依映射表替換（結構成員存取不替換）
        StringBuilder sb = new(len);
        // The output is rebuilt by copying the text between replaced tokens. Tokens after a dot,
        // and names without a mapping, stay inside the copied spans.
        int prev = 0;
        foreach ((int pos, int width, bool afterDot) in tokens) {
            if (afterDot || !map.TryGetValue(glsl.Substring(pos, width), out string? to)) {
                continue;
            }

            sb.Append(glsl, prev, pos - prev).Append(to);
            // prev moves past the replaced token, so the next copy starts right after it.
            prev = pos + width;
        }

        // The tail after the last replacement is copied.
        sb.Append(glsl, prev, len - prev);
        return sb.ToString();

        // Tok reads a token's text back from the compacted shader by position and length.
        string Tok(int k) => glsl.Substring(tokens[k].pos, tokens[k].width);

        bool OnlySpacesBetween(int a, int b) {
            for (int p = tokens[a].pos + tokens[a].width; p < tokens[b].pos; p++) {
                // Only plain spaces count as a gap. That works because compaction has already
                // collapsed blanks to single spaces and joined lines; a newline between two words
                // would not form a declaration.
                if (glsl[p] != ' ') {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Spaces around these characters are always removed. - and / are excluded because joining them
    /// could form -- or open a comment, so they get the guarded handling in CompactScriptSource.
    /// </summary>
    private static bool IsTightPunct(char ch) =>
        ch is '!' or '&' or '(' or ')' or '*' or '+' or ',' or '.' or ':' or ';' or '<' or '=' or '>'
            or '?' or '[' or ']' or '{' or '|' or '}';

    /// <summary>
    /// 短名序列：先 `A`～`Z`，再以 `A`～`Z` 開頭、後接 `A`～`Z` 或 `0`～`9` 之兩字元名稱。
    /// </summary>
    internal static IEnumerable<string> GenerateAlphabetSequence() {
        // Names are produced in a fixed order: A to Z first, then AA to AZ, A0 to A9, BA and so
        // on. That is 26 + 26 × 36 = 962 upper-case names in all.
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        foreach (char a in chars) {
            yield return a.ToString();
        }

        foreach (char a in chars) {
            const string alnum = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Two-character names use an upper-case letter first, so none starts with a digit,
            // which would not be a valid identifier.
            foreach (char b in alnum) {
                yield return $"{a}{b}";
            }
        }
    }
}
