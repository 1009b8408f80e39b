using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Spine;
using UnityEngine;

namespace LwfEyeDrops
{
    /// <summary>
    /// Gives eyelash attachments their own cropped textures in which skin and shadow are removed,
    /// so only the dark line art survives as black alpha.
    /// </summary>
    internal static class LashTexture
    {
        // The skin and shadow colours the lash line art is painted over.
        private static readonly float[] Skin = new float[] { 255, 225, 210 };
        private static readonly float[] Shadow = new float[] { 221, 146, 145 };

        // Page pixels are kept only until a region has been cropped from them;
        // the cropped materials are cached per texture and texel rect.
        private static readonly Dictionary<Texture, Color32[]> PageCache
            = new Dictionary<Texture, Color32[]>();

        private static readonly Dictionary<string, Material> MaterialCache
            = new Dictionary<string, Material>();

        /// <summary>
        /// Replaces each atlas region of the attachment's sequence in place. Regions that are not
        /// atlas regions or have no page stay as they are. A page whose renderer object is not a
        /// Material throws.
        /// </summary>
        public static void Apply(MeshAttachment m, ManualLogSource log)
        {
            TextureRegion[] regions = m.Sequence.Regions;
            for (int f = 0; f < regions.Length; f++)
            {
                AtlasRegion r = regions[f] as AtlasRegion;
                if (r == null || r.page == null) continue;
                Material mat = r.page.rendererObject as Material;
                if (mat == null) throw new InvalidOperationException("page has no material");
                Texture src = mat.mainTexture;
                int W = src.width, H = src.height;

                // The region's texel rect. We take min/max rather than assuming
                // an order of u/u2 and v/v2. Pad by 1 so bilinear sampling has
                // a neighbour.
                double px1 = Math.Min(r.u, r.u2) * W, px2 = Math.Max(r.u, r.u2) * W;
                double py1 = Math.Min(r.v, r.v2) * H, py2 = Math.Max(r.v, r.v2) * H;
                // Padding is clamped to the page. Example: W=1024, u=0.25, u2=0.5 gives x0=255,
                // x1=513, cw=258.
                int x0 = Math.Max(0, (int)Math.Floor(px1) - 1);
                int x1 = Math.Min(W, (int)Math.Ceiling(px2) + 1);
                int y0 = Math.Max(0, (int)Math.Floor(py1) - 1);
                int y1 = Math.Min(H, (int)Math.Ceiling(py2) + 1);
                int cw = x1 - x0, ch = y1 - y0;

                // Regions with the same page and crop share one material, so cropping and unmixing
                // run once per key.
                string key = src.GetInstanceID() + ":" + x0 + "," + y0 + "," + cw + "x" + ch;
                Material lashMat;
                if (!MaterialCache.TryGetValue(key, out lashMat))
                {
                    Color32[] px = ReadPage(src);
                    Color32[] lash = new Color32[cw * ch];
                    for (int y = 0; y < ch; y++)
                        Array.Copy(px, (y0 + y) * W + x0, lash, y * cw, cw);
                    // Page px is cached only to produce the region crop. Drop it
                    // once cropped.
                    PageCache.Remove(src);
                    int kept = KeepLines(lash);
                    var tex = new Texture2D(cw, ch, TextureFormat.RGBA32, false, false);
                    tex.SetPixels32(lash);
                    tex.Apply(false, false);
                    tex.filterMode = src.filterMode;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.name = src.name + " eyelash (LwfEyeDrops)";
                    // Copying the source material keeps its shader and settings; only the texture
                    // differs.
                    lashMat = new Material(mat);
                    lashMat.name = mat.name + " (LwfEyeDrops)";
                    lashMat.mainTexture = tex;
                    MaterialCache[key] = lashMat;
                    log.LogInfo("[tex] " + src.name + " eyelash " + cw + "x" + ch
                        + " line pixels=" + kept);
                }
                // Clone the source region wholesale, then retarget its page.
                AtlasRegion lr = r.Clone();
                // The page is cloned because other regions share the original, which must keep its
                // material and size.
                lr.page = r.page.Clone();
                lr.page.rendererObject = lashMat;
                lr.page.width = cw;
                lr.page.height = ch;
                // Rebase the UVs into the crop without reordering them, so any flip in u/u2 or
                // v/v2 carries over. Example: u=0.25, W=1024, x0=255, cw=258 gives (256-255)/258,
                // about 0.0039.
                lr.u = (float)((r.u * W - x0) / cw); lr.u2 = (float)((r.u2 * W - x0) / cw);
                lr.v = (float)((r.v * H - y0) / ch); lr.v2 = (float)((r.v2 * H - y0) / ch);
                regions[f] = lr;
            }
            // Rebuild the attachment's UVs from the retargeted regions.
            m.UpdateSequence();
        }

        // Color unmixing. Each pixel is projected onto the skin and shadow
        // colours; what neither of them explains is kept as black line coverage.
        // Alpha only.
        internal static int KeepLines(Color32[] px)
        {
            // Normal equations for fitting a pixel as a*Skin + c*Shadow. det is nonzero because
            // the two colours are not parallel.
            double sk = Dot(Skin, Skin), sh = Dot(Skin, Shadow), sw = Dot(Shadow, Shadow);
            double det = sk * sw - sh * sh;
            int kept = 0;
            for (int i = 0; i < px.Length; i++)
            {
                Color32 p = px[i];
                if (p.a == 0) continue;
                // De-premultiply back to colour.
                double alpha = p.a / 255.0;
                double r = p.r / alpha, g = p.g / alpha, b = p.b / alpha;
                double skinDot = Skin[0] * r + Skin[1] * g + Skin[2] * b;
                double shadowDot = Shadow[0] * r + Shadow[1] * g + Shadow[2] * b;
                // Cramer's rule. a and c are the weights of skin and shadow in the best fit.
                double a = (skinDot * sw - shadowDot * sh) / det;
                double c = (shadowDot * sk - skinDot * sh) / det;
                // A negative weight falls back to projecting onto the other colour alone.
                if (a < 0) { a = 0; c = shadowDot / sw; }
                if (c < 0) { c = 0; a = skinDot / sk; }
                // Example: pure skin gives a=1, c=0 and coverage=0, so the pixel is cleared. Black
                // gives coverage=1.
                double coverage = 1 - Math.Max(0, a) - Math.Max(0, c);
                // A coverage below 0.08 is cleared and one above 0.92 is fully kept. coverage=0.5
                // stays 0.5.
                coverage = (coverage - 0.08) / 0.84;
                if (coverage <= 0) px[i] = new Color32(0, 0, 0, 0);
                else
                {
                    if (coverage > 1) coverage = 1;
                    // Colour becomes black, and alpha scales the original alpha, so soft edges
                    // stay soft.
                    px[i] = new Color32(0, 0, 0, (byte)Math.Round(p.a * coverage));
                    kept++;
                }
            }
            return kept;
        }

        private static double Dot(float[] u, float[] v) { return u[0] * v[0] + u[1] * v[1] + u[2] * v[2]; }

        /// <summary>
        /// Returns the cached array itself. Callers copy from it and do not write to it.
        /// </summary>
        internal static Color32[] ReadPage(Texture src)
        {
            Color32[] c;
            if (PageCache.TryGetValue(src, out c)) return c;
            // Read without Texture.isReadable: route the GPU texture through a
            // render texture. The source page need not be readable.
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, rt);
            // The previous active render texture is restored so the game's render target is
            // unchanged.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false, false);
            tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            c = tex.GetPixels32();
            UnityEngine.Object.Destroy(tex);
            PageCache[src] = c;
            return c;
        }
    }
}
