/*
 * Decodes a model texture with WPF imaging into a frozen Bgra32 bitmap with the base colour factor
 * multiplied in. Images whose long side exceeds 2048 pixels are shrunk, and each image is charged
 * against a pixel budget the caller shares across one import. Attach decodes each RawTexture once
 * through the caller's cache. It then copies the average colour into the mesh entry and attaches
 * texture and UVs when both are usable, reporting which case happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HydroStudio
{
    /// <summary>
    /// 外部模型貼圖解碼：轉 Bgra32、乘入 baseColorFactor、長邊超過上限等比縮小、計入單次匯入像素總量；
    /// 回傳貼圖（超量或無法解碼時為 null）與平均色。
    /// </summary>
    internal static class BimTextureDecoder
    {
        public const int MaxTexturePx = 2048;

        public enum Outcome { Textured, OverCap, Undecodable, NoUv }

        /// <summary>
        /// Decodes the texture once per instance (cached) and attaches it with its UVs to the
        /// mesh; the average colour replaces the mesh colour whenever the texture decoded.
        /// </summary>
        public static Outcome Attach(TacticalBinarySceneCodec.TacticalMeshEntry entry, TacticalBimAlignAndClashManager.RawTexture raw,
            float[]? uv, Dictionary<TacticalBimAlignAndClashManager.RawTexture, object> cache, ref long pixelBudget, ref int downscaled)
        {
            // The cache is keyed by RawTexture instance and stores the decode tuple boxed as
            // object; downscaled counts each decode once, not each use.
            if (!cache.TryGetValue(raw, out var o))
            {
                var d = Decode(raw, ref pixelBudget);
                cache[raw] = o = d;
                if (d.Down) downscaled++;
            }
            var dec = ((TacticalBinarySceneCodec.BimTexture? Tex, byte[] Avg, bool Down))o;
            if (dec.Avg.Length == 4) { entry.OriginalRgba = (byte[])dec.Avg.Clone(); entry.Rgba = (byte[])dec.Avg.Clone(); }
            // A four-byte average means decoding worked, so a missing texture then means the pixel
            // budget ran out.
            if (dec.Tex is null) return dec.Avg.Length == 4 ? Outcome.OverCap : Outcome.Undecodable;
            // Needs two UV floats per three vertex floats; for 100 vertices, 200 × 3 = 300 × 2.
            if (uv is null || uv.Length * 3 != entry.RelativeVertices.Length * 2) return Outcome.NoUv;
            entry.Texture = dec.Tex;
            entry.TexCoords = uv;
            return Outcome.Textured;
        }

        public static (TacticalBinarySceneCodec.BimTexture? Tex, byte[] Avg, bool Down) Decode(
            TacticalBimAlignAndClashManager.RawTexture raw, ref long pixelBudget)
        {
            // Empty bytes or a decode failure return an empty average, which Attach reports as
            // Undecodable.
            if (raw.Encoded is not { Length: > 0 } enc) return (null, Array.Empty<byte>(), false);
            BitmapSource src;
            try
            {
                using var ms = new MemoryStream(enc);
                src = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            }
            catch (Exception ex) when (ex is NotSupportedException or IOException or FormatException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                return (null, Array.Empty<byte>(), false);
            }
            bool down = false;
            int longSide = Math.Max(src.PixelWidth, src.PixelHeight);
            if (longSide > MaxTexturePx)
            {
                // Both axes are scaled by the same factor, e.g. 4096×1024 becomes 2048×512.
                double k = MaxTexturePx / (double)longSide;
                src = new TransformedBitmap(src, new ScaleTransform(k, k));
                down = true;
            }
            var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var px = new byte[w * h * 4];
            bgra.CopyPixels(px, w * 4, 0);
            double sr = 0, sg = 0, sb = 0, sa = 0;
            bool hasAlpha = false;
            var f = raw.Factor;
            // Bytes are in B, G, R, A order, so byte i pairs with factor[2] and byte i + 2 with
            // factor[0]; alpha uses factor[3] when it exists.
            for (int i = 0; i < px.Length; i += 4)
            {
                // The factor is baked into the texels so the viewer needs no per-material tint.
                px[i] = (byte)Math.Round(px[i] * f[2]);
                px[i + 1] = (byte)Math.Round(px[i + 1] * f[1]);
                px[i + 2] = (byte)Math.Round(px[i + 2] * f[0]);
                px[i + 3] = (byte)Math.Round(px[i + 3] * (f.Length > 3 ? f[3] : 1));
                sb += px[i]; sg += px[i + 1]; sr += px[i + 2]; sa += px[i + 3];
                // Any alpha below 250 marks the texture as having transparency.
                hasAlpha |= px[i + 3] < 250;
            }
            int n = Math.Max(1, w * h);
            var avg = new[] { (byte)Math.Round(sr / n), (byte)Math.Round(sg / n), (byte)Math.Round(sb / n), (byte)Math.Round(sa / n) };
            // The average is computed before the budget check, so an image over the remaining
            // budget still tints the mesh.
            if ((long)w * h > pixelBudget) return (null, avg, down);
            pixelBudget -= (long)w * h;
            var img = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
            img.Freeze();
            return (new TacticalBinarySceneCodec.BimTexture { Image = img, HasAlpha = hasAlpha, WrapS = raw.WrapS, WrapT = raw.WrapT }, avg, down);
        }
    }
}
