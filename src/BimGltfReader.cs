/*
 * Reads a glTF 2.0 JSON file or a GLB container into a RawModel of world-space triangle meshes.
 * Read separates the JSON from any embedded binary chunk and loads every buffer. Build then works
 * out node parents and which nodes the scene reaches, and samples the first animation's channels
 * into evenly spaced frames of world matrices and morph weights. It also computes each triangle
 * primitive's positions per frame, with morph targets and skinning applied. Accessor turns any
 * accessor, sparse or dense, into a flat double array, and ReadMaterial attaches the base colour,
 * a shared texture record and transformed UVs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace HydroStudio
{
    /// <summary>
    /// glTF 2.0／GLB 讀入（供 <see cref="TacticalBimAlignAndClashManager"/>）：節點 TRS／矩陣階層、
    /// sparse accessor、baseColor 貼圖與係數、KHR_texture_transform、形變目標、蒙皮，
    /// 以及第一段動畫以每秒 30 影格於 CPU 取樣（LINEAR／STEP／CUBICSPLINE）。座標維持 glTF Y-up 公尺。
    /// </summary>
    internal static class BimGltfReader
    {
        /// <summary>
        /// Sampling rate for animation frames; a clip spanning two seconds becomes round(2 × 30) +
        /// 1 = 61 frames.
        /// </summary>
        private const double FramesPerSecond = 30;

        /// <summary>
        /// Parsed document state shared by the readers: the JSON root, buffer bytes indexed as in
        /// the buffers array, and the folder that relative URIs resolve against.
        /// </summary>
        private sealed class Doc
        {
            public JsonElement Root;
            public List<byte[]> Buffers = new();
            public string Dir = "";
        }

        /// <summary>
        /// One sampled animation channel. Values holds Width numbers per key, or three groups of
        /// Width (in-tangent, value, out-tangent) per key for CUBICSPLINE; for weights channels
        /// Width is the morph target count.
        /// </summary>
        private sealed class Channel
        {
            public int Node;
            public string Path = "";
            public double[] Times = Array.Empty<double>();
            public double[] Values = Array.Empty<double>();
            public int Width;
            public string Interp = "LINEAR";
        }

        /// <summary>
        /// Accepts either GLB or JSON bytes; path is used only for the extension check and to
        /// resolve external buffer and image files.
        /// </summary>
        public static TacticalBimAlignAndClashManager.RawModel Read(string path, byte[] bytes)
        {
            var d = new Doc { Dir = Path.GetDirectoryName(path) ?? "" };
            byte[]? bin = null;
            string json;
            // GLB input starts with the binary magic; a .glb extension without it is rejected
            // rather than parsed as JSON.
            if (bytes.Length >= 4 && BitConverter.ToUInt32(bytes, 0) == 0x46546C67)
            {
                // Header checks: version 2, declared total length not beyond the bytes, and the
                // first chunk's type at offset 16 must be the JSON chunk type.
                if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 4) != 2 || BitConverter.ToUInt32(bytes, 8) > bytes.Length
                    || BitConverter.ToUInt32(bytes, 16) != 0x4E4F534A)
                    throw new InvalidDataException(TacticalSceneText.BimInvalidGlbHeader);
                int jl = (int)BitConverter.ToUInt32(bytes, 12);
                // The sum is done in long so a huge declared JSON length cannot wrap around and
                // pass the bounds check.
                if (20L + jl > bytes.Length) throw new InvalidDataException(TacticalSceneText.BimInvalidGlbHeader);
                json = Encoding.UTF8.GetString(bytes, 20, jl);
                int off = 20 + jl;
                // The optional second chunk becomes the binary buffer only when its type matches;
                // its length is clamped to the bytes actually present.
                if (off + 8 <= bytes.Length && BitConverter.ToUInt32(bytes, off + 4) == 0x004E4942)
                {
                    int bl = (int)Math.Min(BitConverter.ToUInt32(bytes, off), (uint)(bytes.Length - off - 8));
                    bin = bytes.AsSpan(off + 8, bl).ToArray();
                }
            }
            else if (Path.GetExtension(path).Equals(".glb", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(TacticalSceneText.BimInvalidGlbHeader);
            else json = Encoding.UTF8.GetString(bytes);

            // jd is disposed when Read returns, so all JsonElement use in Build has to finish
            // before then, which it does because Build runs inside this scope.
            using var jd = JsonDocument.Parse(json);
            d.Root = jd.RootElement;
            // A buffer without a uri is the GLB's binary chunk, or an empty array in a plain JSON
            // file.
            foreach (var b in Arr(d.Root, "buffers"))
                d.Buffers.Add(b.TryGetProperty("uri", out var u) ? LoadUri(d, u.GetString() ?? "") : bin ?? Array.Empty<byte>());
            return Build(d);
        }

        /// <summary>
        /// Yields nothing when e is not an object or the property is missing or not an array, so
        /// optional arrays need no checks.
        /// </summary>
        private static IEnumerable<JsonElement> Arr(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

        /// <summary>
        /// Unlike Arr, this throws when the top-level array is missing or the index is out of
        /// range.
        /// </summary>
        private static JsonElement At(JsonElement root, string name, int i)
            => root.GetProperty(name)[i];

        /// <summary>
        /// Returns null rather than an empty array when absent, so callers can fall back with ??.
        /// </summary>
        private static double[]? Nums(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(x => x.GetDouble()).ToArray() : null;

        /// <summary>
        /// Returns null unless the property exists and is a JSON number, so missing optional
        /// indices fall through ?? defaults.
        /// </summary>
        private static int? Int(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt32() : null;

        /// <summary>
        /// Data URIs are decoded from the base64 text after the first comma; anything else is a
        /// percent-decoded path relative to the model's folder.
        /// </summary>
        private static byte[] LoadUri(Doc d, string uri)
        {
            if (uri.StartsWith("data:", StringComparison.Ordinal))
            {
                int comma = uri.IndexOf(',');
                return Convert.FromBase64String(uri[(comma + 1)..]);
            }
            return File.ReadAllBytes(Path.Combine(d.Dir, Uri.UnescapeDataString(uri)));
        }

        /// <summary>
        /// Copies the view's byte range out of its buffer; stride comes back as 0 when the view
        /// declares none, which callers treat as tightly packed.
        /// </summary>
        private static byte[] ViewBytes(Doc d, int view, out int stride)
        {
            var v = At(d.Root, "bufferViews", view);
            var buf = d.Buffers[v.GetProperty("buffer").GetInt32()];
            int off = Int(v, "byteOffset") ?? 0, len = v.GetProperty("byteLength").GetInt32();
            stride = Int(v, "byteStride") ?? 0;
            return buf.AsSpan(off, len).ToArray();
        }

        /// <summary>
        /// Components per element for an accessor type; an unknown type throws with the type text
        /// as the message.
        /// </summary>
        private static int Comps(string type) => type switch
        {
            "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16,
            _ => throw new InvalidDataException(type)
        };

        /// <summary>
        /// Bytes per component: codes 5120/5121 read one byte, 5122/5123 two, every other code
        /// four.
        /// </summary>
        private static int Size(int ct) => ct switch { 5120 or 5121 => 1, 5122 or 5123 => 2, _ => 4 };

        /// <summary>
        /// Normalized signed values are scaled and clamped at -1, so sbyte -128 gives max(-1.0079,
        /// -1) = -1, while a normalized unsigned byte maps 255 to 1.0; code 5125 and the float
        /// default ignore norm.
        /// </summary>
        private static double ReadComp(byte[] b, int o, int ct, bool norm) => ct switch
        {
            5120 => norm ? Math.Max((sbyte)b[o] / 127.0, -1) : (sbyte)b[o],
            5121 => norm ? b[o] / 255.0 : b[o],
            5122 => norm ? Math.Max(BitConverter.ToInt16(b, o) / 32767.0, -1) : BitConverter.ToInt16(b, o),
            5123 => norm ? BitConverter.ToUInt16(b, o) / 65535.0 : BitConverter.ToUInt16(b, o),
            5125 => BitConverter.ToUInt32(b, o),
            _ => BitConverter.ToSingle(b, o)
        };

        /// <summary>讀取 accessor 為扁平 double 陣列（含 sparse 覆寫；無 bufferView 者為零）。</summary>
        private static double[] Accessor(Doc d, int index, out int width)
        {
            var a = At(d.Root, "accessors", index);
            int count = a.GetProperty("count").GetInt32(), ct = a.GetProperty("componentType").GetInt32();
            width = Comps(a.GetProperty("type").GetString() ?? "");
            bool norm = a.TryGetProperty("normalized", out var ne) && ne.ValueKind == JsonValueKind.True;
            // Elements stay zero when there is no bufferView, unless the sparse section below
            // overwrites them.
            var outv = new double[count * width];
            if (Int(a, "bufferView") is int bv)
            {
                var b = ViewBytes(d, bv, out int stride);
                int off = Int(a, "byteOffset") ?? 0, es = Size(ct);
                // A zero stride means elements are packed back to back, e.g. a float VEC3 advances
                // 4 × 3 = 12 bytes.
                if (stride == 0) stride = es * width;
                for (int i = 0; i < count; i++)
                    for (int k = 0; k < width; k++) outv[i * width + k] = ReadComp(b, off + i * stride + k * es, ct, norm);
            }
            // Sparse entries replace whole elements: each index names the target element, and the
            // values are packed width components per entry after the value byte offset.
            if (a.TryGetProperty("sparse", out var sp))
            {
                int n = sp.GetProperty("count").GetInt32();
                var ie = sp.GetProperty("indices");
                var ib = ViewBytes(d, ie.GetProperty("bufferView").GetInt32(), out _);
                int ict = ie.GetProperty("componentType").GetInt32(), ioff = Int(ie, "byteOffset") ?? 0;
                var ve = sp.GetProperty("values");
                var vb = ViewBytes(d, ve.GetProperty("bufferView").GetInt32(), out _);
                int voff = Int(ve, "byteOffset") ?? 0, es = Size(ct);
                for (int s = 0; s < n; s++)
                {
                    // Indices are read unnormalized and advance by the index component size only.
                    int target = (int)ReadComp(ib, ioff + s * Size(ict), ict, false);
                    for (int k = 0; k < width; k++) outv[target * width + k] = ReadComp(vb, voff + (s * width + k) * es, ct, norm);
                }
            }
            return outv;
        }

        // ─── 4×4 矩陣（column-major，同 glTF）────────────────────────────
        private static double[] Identity() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>
        /// Returns a × b for column-major 4×4 matrices, element (row, c) being row of a times
        /// column c of b, so Mul(parent, child) applies the child first.
        /// </summary>
        private static double[] Mul(double[] a, double[] b)
        {
            var r = new double[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[c * 4 + k];
                    r[c * 4 + row] = s;
                }
            return r;
        }

        /// <summary>
        /// Builds translation × rotation × scale in column-major order; the quaternion (x, y, z, w)
        /// is normalized first, which also absorbs the unnormalized result of slerp, and each
        /// rotation column is multiplied by its scale component.
        /// </summary>
        private static double[] Trs(double[] t, double[] q, double[] s)
        {
            double n = Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
            double x = q[0] / n, y = q[1] / n, z = q[2] / n, w = q[3] / n;
            return new[]
            {
                (1 - 2 * (y * y + z * z)) * s[0], 2 * (x * y + z * w) * s[0], 2 * (x * z - y * w) * s[0], 0,
                2 * (x * y - z * w) * s[1], (1 - 2 * (x * x + z * z)) * s[1], 2 * (y * z + x * w) * s[1], 0,
                2 * (x * z + y * w) * s[2], 2 * (y * z - x * w) * s[2], (1 - 2 * (x * x + y * y)) * s[2], 0,
                t[0], t[1], t[2], 1
            };
        }

        /// <summary>
        /// Adds wgt times m × (x, y, z, 1) into o[i..i+2]; accumulating lets skinning sum several
        /// weighted joint transforms into one output vertex.
        /// </summary>
        private static void Apply(double[] m, double x, double y, double z, double wgt, double[] o, int i)
        {
            o[i] += wgt * (m[0] * x + m[4] * y + m[8] * z + m[12]);
            o[i + 1] += wgt * (m[1] * x + m[5] * y + m[9] * z + m[13]);
            o[i + 2] += wgt * (m[2] * x + m[6] * y + m[10] * z + m[14]);
        }

        // ─── 動畫取樣 ────────────────────────────────────────────────
        private static double[] Sample(Channel ch, double t)
        {
            // Gives the channel value at time t, holding the first or last key outside the key
            // range.
            int w = ch.Width, keys = ch.Times.Length;
            bool cubic = ch.Interp == "CUBICSPLINE";
            // For cubic splines the value is the middle of each key's triplet, so key k's value
            // starts at (3k + 1) × w.
            double[] Val(int k) => ch.Values.AsSpan((cubic ? k * 3 + 1 : k) * w, w).ToArray();
            if (t <= ch.Times[0] || keys == 1) return Val(0);
            if (t >= ch.Times[^1]) return Val(keys - 1);
            // Linear scan to the last key at or before t; with times 0, 1, 2 and t = 1.5 it stops
            // at i = 1 with s = 0.5.
            int i = 0;
            while (i + 1 < keys && ch.Times[i + 1] <= t) i++;
            double dt = ch.Times[i + 1] - ch.Times[i], s = (t - ch.Times[i]) / dt;
            var a = Val(i); var b = Val(i + 1);
            var r = new double[w];
            // STEP holds the earlier key's value across the whole interval.
            if (ch.Interp == "STEP") return a;
            if (cubic)
            {
                // Hermite form with tangents scaled by the interval length dt, using the
                // out-tangent of key i and the in-tangent of key i + 1.
                var outT = ch.Values.AsSpan((i * 3 + 2) * w, w);
                var inT = ch.Values.AsSpan(((i + 1) * 3) * w, w);
                double s2 = s * s, s3 = s2 * s;
                for (int k = 0; k < w; k++)
                    r[k] = (2 * s3 - 3 * s2 + 1) * a[k] + (s3 - 2 * s2 + s) * dt * outT[k] + (-2 * s3 + 3 * s2) * b[k] + (s3 - s2) * dt * inT[k];
            }
            else if (ch.Path == "rotation")
            {
                // Quaternion slerp: a negative dot flips b to take the shorter arc, and nearly
                // parallel pairs (dot > 0.9995) use linear weights to avoid dividing by a tiny
                // sine.
                double dot = a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3];
                if (dot < 0) { dot = -dot; for (int k = 0; k < 4; k++) b[k] = -b[k]; }
                double ka, kb;
                if (dot > 0.9995) { ka = 1 - s; kb = s; }
                else { double th = Math.Acos(dot), sn = Math.Sin(th); ka = Math.Sin((1 - s) * th) / sn; kb = Math.Sin(s * th) / sn; }
                for (int k = 0; k < 4; k++) r[k] = ka * a[k] + kb * b[k];
                return r;
            }
            else for (int k = 0; k < w; k++) r[k] = a[k] + (b[k] - a[k]) * s;
            return r;
        }

        private static TacticalBimAlignAndClashManager.RawModel Build(Doc d)
        {
            var root = d.Root;
            // The model is tagged as Y-up metres in source-local space; no unit or axis conversion
            // happens here.
            var model = new TacticalBimAlignAndClashManager.RawModel { UpAxis = TacticalBimAlignAndClashManager.BimUpAxis.YUp, DeclaredUnit = TacticalBimAlignAndClashManager.BimUnitKind.MeterSourceLocal };
            var nodes = Arr(root, "nodes").ToList();
            // parent[i] stays -1 for every node that no children list mentions.
            var parent = Enumerable.Repeat(-1, nodes.Count).ToArray();
            for (int i = 0; i < nodes.Count; i++)
                foreach (var c in Arr(nodes[i], "children")) parent[c.GetInt32()] = i;
            // 場景根節點：指定之 scene，否則第一個 scene，否則所有無父節點者。
            var scenes = Arr(root, "scenes").ToList();
            int sceneIdx = Int(root, "scene") ?? 0;
            var roots = scenes.Count > sceneIdx ? Arr(scenes[sceneIdx], "nodes").Select(x => x.GetInt32()).ToList()
                : Enumerable.Range(0, nodes.Count).Where(i => parent[i] < 0).ToList();
            var inScene = new bool[nodes.Count];
            // Depth-first walk from the roots marks each reachable node; the inScene check stops
            // repeated visits. Only in-scene nodes produce meshes, but every node still gets world
            // matrices.
            var stack = new Stack<int>(roots);
            while (stack.Count > 0) { int n = stack.Pop(); if (inScene[n]) continue; inScene[n] = true; foreach (var c in Arr(nodes[n], "children")) stack.Push(c.GetInt32()); }

            // 第一段動畫之通道。
            var anims = Arr(root, "animations").ToList();
            // ClipTotal counts every animation, although only the first one is sampled.
            model.ClipTotal = anims.Count;
            var channels = new List<Channel>();
            int morphSkipped = 0;
            if (anims.Count > 0)
            {
                var an = anims[0];
                // A clip with no name or an empty name is labelled #1.
                model.ClipName = an.TryGetProperty("name", out var nm) && nm.GetString() is { Length: > 0 } s ? s : "#1";
                var samplers = Arr(an, "samplers").ToList();
                foreach (var c in Arr(an, "channels"))
                {
                    var tg = c.GetProperty("target");
                    string p = tg.TryGetProperty("path", out var pe) ? pe.GetString() ?? "" : "";
                    int? node = Int(tg, "node"), si = Int(c, "sampler");
                    bool isW = p == "weights";
                    // Channels without a node or with a missing sampler are dropped; only dropped
                    // weights channels are counted for the note.
                    if (node is null || si is null || si >= samplers.Count) { if (isW) morphSkipped++; continue; }
                    var smp = samplers[si.Value];
                    var times = Accessor(d, smp.GetProperty("input").GetInt32(), out _);
                    var vals = Accessor(d, smp.GetProperty("output").GetInt32(), out int w);
                    string interp = smp.TryGetProperty("interpolation", out var ie) ? ie.GetString() ?? "LINEAR" : "LINEAR";
                    // per is the number of value groups per key, three for cubic splines.
                    int per = interp == "CUBICSPLINE" ? 3 : 1;
                    if (isW)
                    {
                        int targets = MorphTargetCount(root, nodes[node.Value]);
                        // A weights channel needs exactly keys × per × targets values, e.g. 10
                        // linear keys on 3 targets need 30; otherwise it is skipped and counted.
                        if (targets == 0 || times.Length == 0 || vals.Length != times.Length * per * targets) { morphSkipped++; continue; }
                        w = targets;
                    }
                    else if (p is not ("translation" or "rotation" or "scale") || times.Length == 0 || vals.Length < times.Length * per * w) continue;
                    channels.Add(new Channel { Node = node.Value, Path = p, Times = times, Values = vals, Width = w, Interp = interp });
                }
            }
            if (morphSkipped > 0) model.Notes.Add(TacticalSceneText.BimAnimMorphSkipped(morphSkipped));

            // animated marks nodes whose world transform can change across frames.
            var animated = new bool[nodes.Count];
            foreach (var ch in channels) animated[ch.Node] = true;
            // 子孫繼承「受動畫影響」。
            bool changed = true;
            // Repeats until a pass changes nothing, so chains of any depth inherit the mark
            // whatever order the nodes are listed in.
            while (changed)
            {
                changed = false;
                for (int i = 0; i < nodes.Count; i++)
                    if (!animated[i] && parent[i] >= 0 && animated[parent[i]]) { animated[i] = true; changed = true; }
            }

            // The sampling window runs from the earliest first key to the latest last key across
            // all kept channels.
            double t0 = channels.Count > 0 ? channels.Min(c => c.Times[0]) : 0, t1 = channels.Count > 0 ? channels.Max(c => c.Times[^1]) : 0;
            // With no channels or a zero-length window there is one frame; otherwise there are at
            // least two, e.g. a 0.01 s window rounds to 0 + 1 and is raised to 2.
            int frameCount = t1 > t0 ? Math.Max(2, (int)Math.Round((t1 - t0) * FramesPerSecond) + 1) : 1;
            // Frames are evenly spaced with both endpoints included; with no animation the single
            // frame at time 0 is the rest pose.
            var times01 = Enumerable.Range(0, frameCount).Select(i => frameCount == 1 ? t0 : t0 + (t1 - t0) * i / (frameCount - 1)).ToArray();

            // 每影格之節點世界矩陣與形變權重。
            var worlds = new List<double[][]>();
            var weights = new List<Dictionary<int, double[]>>();
            foreach (var t in times01)
            {
                var local = new double[nodes.Count][];
                var wts = new Dictionary<int, double[]>();
                for (int i = 0; i < nodes.Count; i++)
                {
                    var n = nodes[i];
                    // A node matrix is used as is unless a TRS channel animates the node; then the
                    // node is rebuilt from its TRS properties and the sampled values.
                    if (Nums(n, "matrix") is { Length: 16 } mtx && !channels.Any(c => c.Node == i && c.Path != "weights")) { local[i] = mtx; continue; }
                    var tr = Nums(n, "translation") ?? new double[] { 0, 0, 0 };
                    var rq = Nums(n, "rotation") ?? new double[] { 0, 0, 0, 1 };
                    var sc = Nums(n, "scale") ?? new double[] { 1, 1, 1 };
                    foreach (var ch in channels.Where(c => c.Node == i))
                    {
                        var v = Sample(ch, t);
                        // A sampled channel replaces the node's static value for its path; weights
                        // go into wts under the node index.
                        if (ch.Path == "translation") tr = v; else if (ch.Path == "rotation") rq = v; else if (ch.Path == "scale") sc = v; else wts[i] = v;
                    }
                    local[i] = Trs(tr, rq, sc);
                }
                var world = new double[nodes.Count][];
                // Memoized recursion: each world matrix is parent world × local, computed once per
                // frame whatever order nodes are visited in.
                double[] W(int i) => world[i] ??= parent[i] >= 0 ? Mul(W(parent[i]), local[i]) : local[i];
                for (int i = 0; i < nodes.Count; i++) W(i);
                worlds.Add(world);
                weights.Add(wts);
            }

            // Texture records are shared by primitives whose image, factor and wrap modes all
            // match.
            var texCache = new Dictionary<string, TacticalBimAlignAndClashManager.RawTexture>(StringComparer.Ordinal);
            var meshes = Arr(root, "meshes").ToList();
            var skins = Arr(root, "skins").ToList();
            for (int ni = 0; ni < nodes.Count; ni++)
            {
                // Only in-scene nodes that reference an existing mesh produce output.
                if (!inScene[ni] || Int(nodes[ni], "mesh") is not int mi || mi >= meshes.Count) continue;
                var mesh = meshes[mi];
                int? skinIdx = Int(nodes[ni], "skin");
                int[] joints = skinIdx is int sk && sk < skins.Count ? Arr(skins[sk], "joints").Select(j => j.GetInt32()).ToArray() : Array.Empty<int>();
                // Inverse bind matrices default to identity when the skin supplies none.
                double[][] ibm = joints.Select(_ => Identity()).ToArray();
                if (skinIdx is int sk2 && sk2 < skins.Count && Int(skins[sk2], "inverseBindMatrices") is int ia)
                {
                    var m = Accessor(d, ia, out _);
                    for (int j = 0; j < joints.Length; j++) ibm[j] = m.AsSpan(j * 16, 16).ToArray();
                }
                // A mesh gets frames if its node, any of its joints or its morph weights are
                // animated.
                bool isAnimated = animated[ni] || joints.Any(j => animated[j]) || weights.Any(w => w.ContainsKey(ni));
                // Node weights take precedence over mesh weights as the static morph weights.
                var defaultW = Nums(nodes[ni], "weights") ?? Nums(mesh, "weights");
                string mname = mesh.TryGetProperty("name", out var mn) && mn.GetString() is { Length: > 0 } ms ? ms
                    : nodes[ni].TryGetProperty("name", out var nn) ? nn.GetString() ?? "" : "";
                var prims = Arr(mesh, "primitives").ToList();
                for (int pi = 0; pi < prims.Count; pi++)
                {
                    var prim = prims[pi];
                    int mode = Int(prim, "mode") ?? 4;
                    // Only triangle, strip and fan modes are kept; points and lines are skipped.
                    if (mode is not (4 or 5 or 6)) continue;
                    var attrs = prim.GetProperty("attributes");
                    if (Int(attrs, "POSITION") is not int pa) continue;
                    var basePos = Accessor(d, pa, out _);
                    int vc = basePos.Length / 3;
                    // Non-indexed primitives use vertices 0 to vc - 1 in order.
                    var idx = Int(prim, "indices") is int ix ? Accessor(d, ix, out _).Select(x => (int)x).ToArray() : Enumerable.Range(0, vc).ToArray();
                    idx = Triangulate(idx, mode).Where(i => i >= 0).ToArray();
                    // A primitive referencing a vertex past the position count is skipped
                    // entirely.
                    if (idx.Any(i => i >= vc)) continue;
                    // targets keeps one entry per morph target, null where a target has no
                    // POSITION, so weight k still lines up with target k.
                    var targets = Arr(prim, "targets").Select(tg => Int(tg, "POSITION") is int tp ? Accessor(d, tp, out _) : null).ToList();
                    // Skin data is read only when the skin lists joints and the primitive has
                    // JOINTS_0; WEIGHTS_0 is read only after JOINTS_0.
                    double[]? jnt = joints.Length > 0 && Int(attrs, "JOINTS_0") is int ja ? Accessor(d, ja, out _) : null;
                    double[]? wgt = jnt != null && Int(attrs, "WEIGHTS_0") is int wa ? Accessor(d, wa, out _) : null;

                    // World positions for frame f: morph deltas are added to a copy of the base
                    // positions, which are then skinned or moved by the node's world matrix.
                    double[] Pose(int f)
                    {
                        var p = (double[])basePos.Clone();
                        // Frame weights from the animation win over the static weights; zero
                        // weights and targets beyond the weight list are skipped.
                        var mw = weights[f].TryGetValue(ni, out var aw) ? aw : defaultW;
                        if (mw != null)
                            for (int k = 0; k < targets.Count && k < mw.Length; k++)
                                if (targets[k] is { } tgt && mw[k] != 0)
                                    for (int i = 0; i < p.Length && i < tgt.Length; i++) p[i] += mw[k] * tgt[i];
                        var o = new double[p.Length];
                        var world = worlds[f];
                        if (jnt != null && wgt != null)
                        {
                            // Joint matrix k is joint world × inverse bind matrix k; each vertex
                            // sums up to four weighted joint transforms into o.
                            var jm = joints.Select((j, k) => Mul(world[j], ibm[k])).ToArray();
                            for (int v = 0; v < vc; v++)
                                for (int k = 0; k < 4; k++)
                                {
                                    double wv = wgt[v * 4 + k];
                                    int j = (int)jnt[v * 4 + k];
                                    // Joint indices past the skin's joint list are ignored.
                                    if (wv != 0 && j < jm.Length) Apply(jm[j], p[v * 3], p[v * 3 + 1], p[v * 3 + 2], wv, o, v * 3);
                                }
                        }
                        else
                            for (int v = 0; v < vc; v++) Apply(world[ni], p[v * 3], p[v * 3 + 1], p[v * 3 + 2], 1, o, v * 3);
                        return o;
                    }

                    // Later primitives of a multi-primitive mesh are named with #2, #3 and so on;
                    // Pos is always the frame 0 pose.
                    var raw = new TacticalBimAlignAndClashManager.RawMesh { Name = prims.Count > 1 && pi > 0 ? $"{mname} #{pi + 1}" : mname, Idx = idx, Pos = Pose(0) };
                    // Frames begin with Pos itself, then hold one pose per remaining frame,
                    // aligned with times01.
                    if (isAnimated && frameCount > 1)
                    {
                        raw.Frames = new List<double[]> { raw.Pos };
                        for (int f = 1; f < frameCount; f++) raw.Frames.Add(Pose(f));
                        raw.Times = times01;
                    }
                    ReadMaterial(d, prim, attrs, raw, texCache);
                    model.Meshes.Add(raw);
                }
            }
            return model;
        }

        /// <summary>
        /// Largest target count over the mesh's primitives, or 0 when the node has no mesh or the
        /// mesh has no primitives.
        /// </summary>
        private static int MorphTargetCount(JsonElement root, JsonElement node)
        {
            if (Int(node, "mesh") is not int mi) return 0;
            var mesh = At(root, "meshes", mi);
            return Arr(mesh, "primitives").Select(p => Arr(p, "targets").Count()).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// Expands indices to a plain triangle list: mode 4 keeps whole triples and drops a
        /// trailing partial one, mode 6 fans from the first index, and mode 5 swaps the first two
        /// indices of odd strip triangles, so strip 0,1,2,3 gives 0,1,2 then 2,1,3.
        /// </summary>
        private static IEnumerable<int> Triangulate(int[] idx, int mode)
        {
            if (mode == 4) { for (int i = 0; i + 2 < idx.Length; i++) if (i % 3 == 0) { yield return idx[i]; yield return idx[i + 1]; yield return idx[i + 2]; } yield break; }
            for (int i = 0; i + 2 < idx.Length; i++)
            {
                if (mode == 6) { yield return idx[0]; yield return idx[i + 1]; yield return idx[i + 2]; }
                else if (i % 2 == 0) { yield return idx[i]; yield return idx[i + 1]; yield return idx[i + 2]; }
                else { yield return idx[i + 1]; yield return idx[i]; yield return idx[i + 2]; }
            }
        }

        /// <summary>
        /// Returns without touching raw when the material is missing, and stops after setting Rgba
        /// when there is no base colour texture.
        /// </summary>
        private static void ReadMaterial(Doc d, JsonElement prim, JsonElement attrs, TacticalBimAlignAndClashManager.RawMesh raw,
            Dictionary<string, TacticalBimAlignAndClashManager.RawTexture> cache)
        {
            if (Int(prim, "material") is not int mi || !d.Root.TryGetProperty("materials", out var mats) || mi >= mats.GetArrayLength()) return;
            var mat = mats[mi];
            var pbr = mat.TryGetProperty("pbrMetallicRoughness", out var pe) ? pe : default;
            var factor = Nums(pbr, "baseColorFactor") ?? new double[] { 1, 1, 1, 1 };
            // Factor channels become bytes with rounding, e.g. 0.5 × 255 = 127.5 rounds to 128.
            raw.Rgba = factor.Select(f => (byte)Math.Clamp(Math.Round(f * 255), 0, 255)).ToArray();
            if (pbr.ValueKind != JsonValueKind.Object || !pbr.TryGetProperty("baseColorTexture", out var bct) || Int(bct, "index") is not int ti) return;
            var tex = At(d.Root, "textures", ti);
            int texCoord = Int(bct, "texCoord") ?? 0;
            // KHR_texture_transform may override texCoord and later supplies the UV offset, scale
            // and rotation.
            var xf = bct.TryGetProperty("extensions", out var ext) && ext.TryGetProperty("KHR_texture_transform", out var kt) ? kt : default;
            if (Int(xf, "texCoord") is int tc2) texCoord = tc2;
            if (Int(tex, "source") is not int src) return;
            // Wrap modes default to 10497 when there is no sampler or no wrap value.
            int wrapS = 10497, wrapT = 10497;
            if (Int(tex, "sampler") is int smi)
            {
                var smp = At(d.Root, "samplers", smi);
                wrapS = Int(smp, "wrapS") ?? 10497; wrapT = Int(smp, "wrapT") ?? 10497;
            }
            // The key includes the factor because the decoder bakes it into the texels, so one
            // image used with two factors yields two records.
            string key = $"{src}|{string.Join(",", factor)}|{wrapS}|{wrapT}";
            if (!cache.TryGetValue(key, out var rt))
            {
                byte[]? enc = null;
                // Unreadable or malformed image data leaves Encoded null; the record is still
                // cached, so the failure is not retried.
                try
                {
                    var img = At(d.Root, "images", src);
                    enc = img.TryGetProperty("uri", out var u) ? LoadUri(d, u.GetString() ?? "")
                        : Int(img, "bufferView") is int bv ? ViewBytes(d, bv, out _) : null;
                }
                catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException) { enc = null; }
                cache[key] = rt = new TacticalBimAlignAndClashManager.RawTexture { Encoded = enc, Factor = factor, WrapS = wrapS, WrapT = wrapT };
            }
            raw.Texture = rt;
            // Without the chosen TEXCOORD attribute the mesh keeps the texture record but gets no
            // UVs.
            if (Int(attrs, "TEXCOORD_" + texCoord) is not int ua) return;
            var uv = Accessor(d, ua, out _);
            if (xf.ValueKind == JsonValueKind.Object)
            {
                var off = Nums(xf, "offset") ?? new double[] { 0, 0 };
                var sc = Nums(xf, "scale") ?? new double[] { 1, 1 };
                double r = xf.TryGetProperty("rotation", out var re) ? re.GetDouble() : 0, c = Math.Cos(r), s = Math.Sin(r);
                // Each UV pair is scaled, then rotated by r, then offset.
                for (int i = 0; i + 1 < uv.Length; i += 2)
                {
                    double u0 = uv[i] * sc[0], v0 = uv[i + 1] * sc[1];
                    uv[i] = c * u0 - s * v0 + off[0];
                    uv[i + 1] = s * u0 + c * v0 + off[1];
                }
            }
            raw.Uv = uv.Select(x => (float)x).ToArray();
        }
    }
}
