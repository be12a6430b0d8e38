/*
 * Computes a still pose for each animated scene node by sampling its animation tracks at each
 * animation's static_time_s, and reads localized labels from the same animations. Poses first
 * folds every track into one per-node record of sampled translation, scale, yaw, morph weight and
 * fractional frame, then rebuilds that node's mesh vertices from those samples. Sample and FrameAt
 * do the keyframe lookup: both clamp outside the key range and interpolate linearly between keys.
 * Vertex edits run in a fixed order: morph, then frame Z, then scale, then yaw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace HydroStudio;

/// <summary>
/// SOT-based screenshot sampling: with animations frozen, evaluate the animation tracks
/// directly at static_time_s — the renderer's own deterministic transform
/// (translate + rotateY + scale, and morph targets at frame f). Pure standard library.
/// </summary>
public static class Engine3dStaticMoment
{
    public sealed record NodePose(double[] Origin, (double X, double Y, double Z)[] LocalVertices);

    /// <summary>
    /// Returns an empty map unless the scene has both arrays. Only nodes hit by at least one
    /// recognized track get a pose, and a later track of the same type for a node, even from
    /// another animation, overwrites the earlier sample.
    /// </summary>
    public static Dictionary<int, NodePose> Poses(JsonElement scene)
    {
        var poses = new Dictionary<int, NodePose>();
        if (scene.ValueKind != JsonValueKind.Object
            || !scene.TryGetProperty("animations", out var animsEl)
            || animsEl.ValueKind != JsonValueKind.Array
            || !scene.TryGetProperty("nodes", out var nodesEl)
            || nodesEl.ValueKind != JsonValueKind.Array)
            return poses;
        int nodeCount = nodesEl.GetArrayLength();
        var anim = new Dictionary<int, (double[]? T, double[]? S, double Y, double? Morph, double? Frame)>();
        foreach (var a in animsEl.EnumerateArray())
        {
            // Each animation samples at its own time, defaulting to 0 when absent or not a number.
            double st = a.TryGetProperty("static_time_s", out var stEl) && stEl.ValueKind == JsonValueKind.Number
                ? stEl.GetDouble() : 0;
            if (!a.TryGetProperty("tracks", out var tracksEl) || tracksEl.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var tr in tracksEl.EnumerateArray())
            {
                // A missing node index becomes -1, which the range check then skips.
                int node = tr.TryGetProperty("node", out var nEl) ? nEl.GetInt32() : -1;
                if (node < 0 || node >= nodeCount) continue;
                var p = tr.GetProperty("times_s").EnumerateArray().Select(x => x.GetDouble()).ToArray();
                if (p.Length == 0) continue;
                if (!anim.TryGetValue(node, out var v)) v = (null, null, 0, null, null);
                switch (tr.GetProperty("type").GetString())
                {
                    case "translation": v.T = Sample(tr.GetProperty("values"), p, st); break;
                    case "scale": v.S = Sample(tr.GetProperty("values"), p, st); break;
                    case "rotation_y": v.Y = Sample(tr.GetProperty("angles_deg"), p, st)[0]; break;
                    case "morph_weight": v.Morph = Sample(tr.GetProperty("weights"), p, st)[0]; break;
                    case "frames": v.Frame = FrameAt(p, st); break;
                    // This skips the store below, so an unrecognized type alone never creates a
                    // pose.
                    default: continue;
                }
                anim[node] = v;
            }
        }
        foreach (var (i, (trans, scale, yaw, morphW, frameT)) in anim)
        {
            var node = nodesEl[i];
            var o = node.GetProperty("origin");
            // Translation only replaces the origin and is never added to the vertices.
            var origin = trans ?? [o[0].GetDouble(), o[1].GetDouble(), o[2].GetDouble()];
            var mesh = node.GetProperty("mesh");
            var verts = mesh.GetProperty("vertices").EnumerateArray()
                .Select(v => (X: v[0].GetDouble(), Y: v[1].GetDouble(), Z: v[2].GetDouble())).ToArray();
            // Blends each vertex toward its target, only when both have the same count: weight
            // 0.5, x 0, target 2 gives 1.
            if (morphW is double wgt && node.TryGetProperty("morph_target", out var mt)
                && mt.ValueKind == JsonValueKind.Array && mt.GetArrayLength() == verts.Length)
            {
                int k = 0;
                foreach (var d in mt.EnumerateArray())
                {
                    var (x, y, z) = verts[k++];
                    verts[k - 1] = (x + (d[0].GetDouble() - x) * wgt, y + (d[1].GetDouble() - y) * wgt, z + (d[2].GetDouble() - z) * wgt);
                }
            }
            if (frameT is double ft && node.TryGetProperty("frames_z", out var fz)
                && fz.ValueKind == JsonValueKind.Array && fz.GetArrayLength() > 0)
            {
                // A fractional frame of 2.25 gives lo 2, hi 3, f 0.25. Indices are clamped to
                // frames_z, and at the last frame hi equals lo, so Z is that frame's value.
                int lo = Math.Clamp((int)Math.Floor(ft), 0, fz.GetArrayLength() - 1);
                int hi = Math.Min(lo + 1, fz.GetArrayLength() - 1);
                double f = Math.Clamp(ft - lo, 0, 1);
                var f0 = fz[lo].EnumerateArray().Select(x => x.GetDouble()).ToArray();
                var f1 = hi == lo ? f0 : fz[hi].EnumerateArray().Select(x => x.GetDouble()).ToArray();
                // Only Z is replaced; X and Y keep the values from the morph step.
                for (int i2 = 0; i2 < verts.Length && i2 < f0.Length && i2 < f1.Length; i2++)
                {
                    var (x, y, _) = verts[i2];
                    verts[i2] = (x, y, f0[i2] + (f1[i2] - f0[i2]) * f);
                }
            }
            if (scale is double[] sc && sc.Length >= 3)
                for (int i2 = 0; i2 < verts.Length; i2++)
                    verts[i2] = (verts[i2].X * sc[0], verts[i2].Y * sc[1], verts[i2].Z * sc[2]);
            if (yaw != 0)
            {
                // Rotates about Y: at 90 degrees the vertex (1,0,0) becomes (0,0,-1). A yaw of 0
                // skips the loop.
                double r = yaw * Math.PI / 180, cs = Math.Cos(r), sn = Math.Sin(r);
                for (int i2 = 0; i2 < verts.Length; i2++)
                    verts[i2] = (verts[i2].X * cs + verts[i2].Z * sn, verts[i2].Y, -verts[i2].X * sn + verts[i2].Z * cs);
            }
            poses[i] = new NodePose(origin, verts);
        }
        return poses;
    }

    /// <summary>多语言物理过程标签（static_label，读取侧容错，空则留给调用方回退）。</summary>
    public static List<string> Labels(JsonElement scene, string lang)
    {
        var labels = new List<string>();
        if (scene.ValueKind != JsonValueKind.Object
            || !scene.TryGetProperty("animations", out var animsEl)
            || animsEl.ValueKind != JsonValueKind.Array)
            return labels;
        string code = lang == "en" ? "en" : lang == "ja" ? "ja" : "zh";
        foreach (var a in animsEl.EnumerateArray())
        {
            if (a.TryGetProperty("static_label", out var lab) && lab.ValueKind == JsonValueKind.Object
                && lab.TryGetProperty(code, out var v) && v.GetString() is { Length: > 0 } s)
                labels.Add(s);
        }
        return labels;
    }

    /// <summary>
    /// Wraps a scalar as a one-element array, so rotation and morph tracks can read element 0.
    /// </summary>
    private static double[] Value(JsonElement v) => v.ValueKind == JsonValueKind.Array
        ? v.EnumerateArray().Select(x => x.GetDouble()).ToArray()
        : [v.GetDouble()];

    /// <summary>
    /// Uses only as many keys as both arrays share and expects ascending times. With times [0,2],
    /// values [0,10] and t 0.5, f is 0.25 and the result is 2.5. Zip trims vector keys to the
    /// shorter length.
    /// </summary>
    private static double[] Sample(JsonElement values, double[] times, double t)
    {
        int m = Math.Min(times.Length, values.GetArrayLength());
        if (m == 0) return [0];
        if (t <= times[0] || m == 1) return Value(values[0]);
        if (t >= times[m - 1]) return Value(values[m - 1]);
        int i = Array.BinarySearch(times, 0, m, t);
        if (i >= 0) return Value(values[i]);
        // The complement is the first key later than t, so keys i-1 and i bracket it.
        i = ~i;
        double f = (t - times[i - 1]) / (times[i] - times[i - 1]);
        var a = Value(values[i - 1]);
        var b = Value(values[i]);
        return a.Zip(b, (x, y) => x + (y - x) * f).ToArray();
    }

    /// <summary>
    /// Returns a fractional key index, not a time: times [0,1,3] at t 2 gives 1 + 1/2 = 1.5, which
    /// Poses maps onto frames_z.
    /// </summary>
    private static double FrameAt(double[] times, double t)
    {
        if (t <= times[0]) return 0;
        if (t >= times[^1]) return times.Length - 1;
        int i = Array.BinarySearch(times, t);
        if (i >= 0) return i;
        i = ~i;
        return (i - 1) + (t - times[i - 1]) / (times[i] - times[i - 1]);
    }
}
