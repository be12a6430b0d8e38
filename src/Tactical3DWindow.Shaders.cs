/*
 * Supplies GLSL ES 3.00 source for a WebGL2 renderer as C# raw string constants, plus a property
 * that totals their UTF-8 size. The shaders pair up by matching varyings. FullscreenQuadVert feeds
 * vUv to the background, SSAO and SSAO blur fragment shaders, and ShadowVert/ShadowFrag produce
 * light-space depth. Only MainVert outputs both vWorldPos and vRawPos, which MainFrag and
 * StencilCapFrag read, and PedestalGlassVert feeds PedestalGlassFrag. MainFrag samples a shadow
 * map, a normal-and-view-depth texture and an AO texture, so those images must be rendered before
 * its final draw. Every geometry vertex shader scales positions by uExag, so one shared value
 * keeps shadows, caps and surfaces aligned.
 */
using System.Text;

namespace HydroStudio
{
    /// <summary>
    /// 戰術 3D 東方美學版 WebGL2 Shader 原始碼常量庫。
    /// </summary>
    public static class TacticalWebGlShaders
    {
        /// <summary>
        /// Builds a single oversized triangle from gl_VertexID, so it is drawn as three vertices
        /// with no vertex buffer. The corners (-1,-1), (3,-1) and (-1,3) cover the whole clip
        /// square. vUv = p·0.5+0.5 runs 0 to 1 across the visible area; the corner at x=3 maps to 2
        /// and falls off-screen. The fixed z of 0.9999 sits just inside the far plane, so
        /// depth-tested geometry drawn into the same target ends up in front of it.
        /// </summary>
        public const string FullscreenQuadVert = """
#version 300 es
precision highp float;
const vec2 POS[3] = vec2[3](vec2(-1.0,-1.0), vec2(3.0,-1.0), vec2(-1.0,3.0));
out vec2 vUv;
void main() {
  vec2 p = POS[gl_VertexID];
  vUv = p * 0.5 + 0.5;
  gl_Position = vec4(p, 0.9999, 1.0);
}
""";
        /// <summary>
        /// When uTransparentBg is 1, outputs all-zero colour and skips the rest. Otherwise blends
        /// from the bottom colour at vUv.y=0 to the top colour at 1, then adds grid lines spaced 32
        /// px (minor) and 160 px (major). Dividing the distance to the nearest line by fwidth keeps
        /// each line about one pixel wide. Example: at px.x = 64, px/32 = 2, fract(1.5) − 0.5 = 0,
        /// so the distance is 0 and the line is fully on. uViewport must be the drawing-buffer size
        /// in pixels for these spacings to hold.
        /// </summary>
        public const string BgGridFrag = """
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
""";
        /// <summary>
        /// Applies the same uExag scaling as MainVert, so depth in the shadow map lines up with the
        /// exaggerated surfaces that sample it. The position sent to the light is pushed
        /// uNormalBias world units along the normalized vertex normal, which moves stored depth off
        /// the surface to reduce self-shadow speckle. vWorldPos keeps the unbiased position so the
        /// clip-plane test agrees with MainFrag's.
        /// </summary>
        public const string ShadowVert = """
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
""";
        /// <summary>
        /// Writes no colour, so only the depth of surviving fragments reaches the shadow map. The
        /// discard uses the same half-space test as MainFrag: any point with dot(p, plane.xyz) +
        /// plane.w &gt; 0 is removed. Example: plane (1,0,0,−10) removes x &gt; 10. Cut-away
        /// geometry therefore casts no shadow onto what remains.
        /// </summary>
        public const string ShadowFrag = """
#version 300 es
precision highp float;
in vec3 vWorldPos;
uniform vec4 uClipPlane;
uniform int uClipEnabled;
void main() {
  if (uClipEnabled == 1 && dot(vWorldPos, uClipPlane.xyz) + uClipPlane.w > 0.0) discard;
}
""";

        /// <summary>
        /// Keeps the unscaled vertex position in vRawPos so procedural patterns, contours and
        /// elevation bands stay in true metres whatever uExag is. The normal's z is divided by
        /// uExag.z before renormalizing, which matches the inverse-transpose of a stretch along z
        /// only. Example: uExag.z = 2 halves the normal's z, so slopes shade steeper. The 0.2 floor
        /// caps that boost at 5×. The shadow coordinate is offset 0.08 world units along the
        /// normal, separately from ShadowVert's bias. The view normal uses the upper 3×3 of uView.
        /// </summary>
        public const string MainVert = """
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
""";

        /// <summary>
        /// Shades each surface in fixed stages: clip discard, procedural albedo per uMatKind 0–8
        /// (any other value keeps uBaseRgba), then texture, orthophoto, overlay, field and contour
        /// colouring, then sun, sky-fill and ambient light with shadow and AO, then edges and
        /// highlight. Later stages overwrite earlier ones, so a field kind replaces an overlay
        /// colour. Output 1 stores the view normal packed into 0..1 and positive view depth. Depth
        /// at or below 0.001 is read as empty by SSAO, blur and edge code. Example: 6 of 9 shadow
        /// taps lit gives 0.30 + 0.70·6/9 ≈ 0.77.
        /// </summary>
        public const string MainFrag = """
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
""";

        /// <summary>
        /// Passes the unscaled position as vLocalPos, so the grid spacing in PedestalGlassFrag
        /// stays in metres, while the drawn position is stretched by uExag like the other geometry.
        /// </summary>
        public const string PedestalGlassVert = """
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
""";

        /// <summary>
        /// Draws minor and major grid lines on local x/y, antialiased with fwidth. The step floors
        /// of 1 and 5 keep a zero uniform from dividing by zero. edgeDist is the position as a
        /// fraction of uHalfSpan. The rim brightens the outer 3.5%, and the fade dims the outer 25%
        /// by up to 35%. Alpha is clamped to 0.88. Example: plain glass at 0.9 of the half-span
        /// gives smoothstep = 0.648 and fade ≈ 0.773, so alpha ≈ 0.38·0.773 ≈ 0.29.
        /// </summary>
        public const string PedestalGlassFrag = """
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
""";

        /// <summary>
        /// Estimates occlusion from the normal-depth texture alone. A 16-point kernel is rotated by
        /// a per-pixel pseudo-random angle, scaled by uRadiusPx texels, and cut to uSampleCount
        /// clamped to 4..16. A sample occludes when it lies nearer than the centre by more than
        /// 0.02·(0.015·depth + 0.2). At 100 m that threshold is 0.034 m. rangeCheck fades samples
        /// whose depth gap greatly exceeds 6% of the centre depth. Empty samples are skipped but
        /// still count in the divisor. Example: 8 samples with occlusion summing to 4 give 1 −
        /// 0.5·1.35 = 0.325, which is raised to the 0.32 floor only below that.
        /// </summary>
        public const string SsaoFrag = """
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
""";

        /// <summary>
        /// Smooths raw AO over a 5×5 neighbourhood while keeping depth edges. Each tap's weight is
        /// exp(−(x²+y²)/4.5) times exp(−|Δdepth| / max(0.25, 0.025·depth)). Example: at 20 m the
        /// depth scale is 0.5 m, so a neighbour 1 m deeper gets exp(−2) ≈ 0.135 of its spatial
        /// weight, and empty neighbours at depth 0 get almost nothing. The centre tap always has
        /// weight 1. Pixels with no surface output 1, meaning unoccluded.
        /// </summary>
        public const string SsaoBilateralBlurFrag = """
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
""";

        /// <summary>
        /// Colours cut faces where the clip plane opens a solid. uCapKind 1 draws grey with
        /// diagonal hatching that repeats every 1/2.2 along x+y+z. Any other value draws four
        /// horizontal bands, split at 0.72, 0.45 and 0.20 of the uMinZ..uMaxZ range. A pale line
        /// marks points within 0.010 of each split. Example: uMinZ 0, uMaxZ 100, z = 50 gives fracZ
        /// = 0.5, the colluvium band. A bright line within 0.22 m of uWaterTableZ overrides the
        /// bands, and anything below it is tinted.
        /// </summary>
        public const string StencilCapFrag = """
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
""";

        /// <summary>
        /// Recomputes on every read the UTF-8 byte total of all eleven shader constants. The
        /// non-ASCII characters in the GLSL comments take several bytes each, so the total exceeds
        /// the character count. A new shader constant is counted only if it is added to this sum.
        /// </summary>
        public static int TotalShaderUtf8Bytes =>
            Encoding.UTF8.GetByteCount(FullscreenQuadVert)
            + Encoding.UTF8.GetByteCount(BgGridFrag)
            + Encoding.UTF8.GetByteCount(ShadowVert)
            + Encoding.UTF8.GetByteCount(ShadowFrag)
            + Encoding.UTF8.GetByteCount(MainVert)
            + Encoding.UTF8.GetByteCount(MainFrag)
            + Encoding.UTF8.GetByteCount(PedestalGlassVert)
            + Encoding.UTF8.GetByteCount(PedestalGlassFrag)
            + Encoding.UTF8.GetByteCount(SsaoFrag)
            + Encoding.UTF8.GetByteCount(SsaoBilateralBlurFrag)
            + Encoding.UTF8.GetByteCount(StencilCapFrag);
    }
}
