/*
 * Redraws the icon of two pact types once their sprite has loaded, and swaps the result into the
 * pact's property. Patch looks up the reflected members and installs a postfix on the
 * sprite-loading method. AfterLoad chooses a drawing function from the pact's exact type and the
 * config switches, then chains Apply onto the task that method returns. Compose runs a caller's
 * draw callback on a temporary render texture SuperSample times larger, using GL in pixel
 * coordinates, then box-filters the result back down into a new sprite. DrawOriginal and
 * DrawOriginalFaded redraw the source sprite's mesh inside that callback, clipped by half-planes
 * and optionally faded by height.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using HarmonyLib;
using UnityEngine;

namespace LwfEyeDrops
{
    // Replaces the icon of the sponsor-lottery and buy-FAMs pacts with a
    // redrawn copy once the pact has loaded its sprite.
    internal static class PactArt
    {
        // Render at this multiple, then box-filter down.
        internal const int SuperSample = 4;

        static ManualLogSource Log { get { return EyeDropsPlugin.Log; } }

        /// <summary>
        /// Holds only icons this class produced. If a pact's Sprite is already one of them, Apply
        /// leaves it alone.
        /// </summary>
        private static readonly HashSet<Sprite> Made = new HashSet<Sprite>();

        /// <summary>
        /// Must run before any pact loads its sprite, because Apply uses _getCandidates and
        /// _spriteProperty, which are stored only here.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            var pactLoad = AccessTools.Method(typeof(Pact.PactBase), "LoadSpriteAsync");
            if (pactLoad == null) throw new MissingMethodException("PactBase.LoadSpriteAsync");
            // AccessTools does not throw for missing members, so check them here.
            if (AccessTools.Field(typeof(Pact.PactBase), "_property") == null)
                throw new MissingFieldException("PactBase._property");
            _getCandidates = AccessTools.Method(typeof(Pact.Pacts.GetItemPacts.SponsorFamLotteryPact),
                "GetCandidates");
            if (_getCandidates == null)
                throw new MissingMethodException("SponsorFamLotteryPact.GetCandidates");
            _spriteProperty = AccessTools.Property(typeof(Pact.PactProperty), "Sprite");
            // Passing true finds a non-public setter too. Apply needs a setter of any visibility
            // to write the new icon.
            if (_spriteProperty == null || _spriteProperty.GetSetMethod(true) == null)
                throw new MissingMemberException("PactProperty.Sprite");

            harmony.Patch(pactLoad, postfix: new HarmonyMethod(
                typeof(PactArt), nameof(AfterLoad)));
        }

        private static void AfterLoad(Pact.PactBase __instance, ref UniTask __result)
        {
            try
            {
                // Enabled is read on every call, so toggling it affects the next sprite load
                // without re-patching.
                if (__instance == null || !EyeDropsPlugin.Enabled.Value) return;
                Type t = __instance.GetType();
                Func<Sprite, IReadOnlyList<FamType>, Sprite> make;
                // The comparison is exact, so subclasses of either pact type fall through to the
                // final return and keep their icon.
                if (t == typeof(Pact.Pacts.GetItemPacts.SponsorFamLotteryPact))
                {
                    if (!EyeDropsPlugin.CoinToss.Value) return;
                    make = CoinTossIcon.Make;
                }
                else if (t == typeof(Pact.Pacts.GetItemPacts.BuyFamsPact))
                {
                    if (!EyeDropsPlugin.FakeEmployeeId.Value) return;
                    make = FakeIdIcon.Make;
                }
                else return;

                // Run after the loading task has finished.
                var pact = __instance;
                // Replacing __result means anything awaiting LoadSpriteAsync also waits for Apply.
                // Apply therefore runs after the sprite is set and before callers see it.
                __result = __result.ContinueWith(()
                    => Apply(pact, make));
            }
            catch (Exception ex)
            {
                Log.LogWarning("[pact] skipped: " + ex);
            }
        }

        // Swap the pact property's Sprite for the redrawn one. Made records the
        // sprites already drawn, so a sprite is never drawn over twice.
        private static void Apply(Pact.PactBase pact,
            Func<Sprite, IReadOnlyList<FamType>, Sprite> make)
        {
            // Failures are logged and swallowed, so the continuation never faults the pact's
            // loading task.
            try
            {
                var p = Traverse.Create(pact).Field("_property").GetValue<Pact.PactProperty>();
                if (p == null) return;
                Sprite s = p.Sprite;
                if (s == null || Made.Contains(s)) return;
                var cand = _getCandidates.Invoke(pact, null)
                    as IReadOnlyList<FamType>;
                if (cand == null) return;
                // The drawing function receives the loaded sprite and the candidate list that
                // GetCandidates returns. A null result leaves the original sprite in place.
                Sprite icon = make(s, cand);
                if (icon == null) return;
                Made.Add(icon);
                _spriteProperty.SetValue(p, icon, null);
            }
            catch (Exception ex)
            {
                Log.LogWarning("[pact] skipped " + pact.GetType().Name + ": " + ex);
            }
        }

        private static MethodInfo _getCandidates;
        private static PropertyInfo _spriteProperty;

        internal static Material SpriteMaterial
        {
            get
            {
                // Created on first use and reused for every draw. Only its mainTexture changes
                // between calls, and HideAndDontSave keeps it out of scene saves and unloads.
                if (_material == null)
                {
                    // Classic Sprite/Default: plain alpha blend, double-sided.
                    Shader sh = Shader.Find("Sprites/Default");
                    if (sh == null) throw new InvalidOperationException(
                        "Sprites/Default shader not found");
                    _material = new Material(sh);
                    _material.hideFlags = HideFlags.HideAndDontSave;
                }
                return _material;
            }
        }
        private static Material _material;

        // Where the original content sits, in source pixels, yDown=0 at top.
        // Measured from the sprite's vertices and pivot.
        internal struct Content
        {
            /// <summary>
            /// All values are in source-sprite pixels. Top and Bottom are y-up heights of the
            /// content's upper and lower edges.
            /// </summary>
            public float Left, Top, Bottom;

            public Vector2 ToTarget(float x, float yDown)
            {
                // Takes x from the content's left edge and yDown downward from its top, and
                // returns supersampled y-up target coordinates. Example: Left=2, Top=30, x=3,
                // yDown=10 gives ((2+3)*4, (30-10)*4) = (20, 80).
                return new Vector2((Left + x) * SuperSample, (Top - yDown) * SuperSample);
            }
        }

        internal static Content Measure(Sprite original)
        {
            float minLeft = float.MaxValue, minBottom = float.MaxValue, maxTop = float.MinValue;
            foreach (Vector2 v in original.vertices)
            {
                // Vertices are in units around the pivot, so scaling by pixelsPerUnit and adding
                // the pixel pivot gives rect pixels.
                float x = v.x * original.pixelsPerUnit + original.pivot.x;
                float yUp = v.y * original.pixelsPerUnit + original.pivot.y;
                minLeft = Math.Min(minLeft, x);
                minBottom = Math.Min(minBottom, yUp);
                maxTop = Math.Max(maxTop, yUp);
            }
            // With no vertices the initial extremes are never replaced, so MaxValue > MinValue
            // triggers this check.
            if (minBottom > maxTop) throw new InvalidOperationException("original sprite has no vertices");
            return new Content { Left = minLeft, Top = maxTop, Bottom = minBottom };
        }

        internal static Sprite Compose(Sprite original, string name, Action<Content> draw)
        {
            int w = Mathf.RoundToInt(original.rect.width), h = Mathf.RoundToInt(original.rect.height);
            int W = w * SuperSample, H = h * SuperSample;
            Content content = Measure(original);
            // The target is SuperSample times the sprite rect in each axis. The draw callback must
            // use those supersampled coordinates, as ToTarget and Emit do.
            RenderTexture target = RenderTexture.GetTemporary(W, H, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            Texture2D hi = new Texture2D(W, H, TextureFormat.RGBA32, false);
            Color32[] big;
            try
            {
                RenderTexture.active = target;
                GL.Clear(true, true, Color.clear);
                // Pixel projection over the supersampled target.
                GL.PushMatrix();
                // LoadPixelMatrix maps 0..W and 0..H directly to target pixels, with y up.
                // PopMatrix is in a finally so the GL matrix stack stays balanced if draw throws.
                try { GL.LoadPixelMatrix(0, W, 0, H); draw(content); }
                finally { GL.PopMatrix(); }
                // ReadPixels copies from the active render texture, so it must run before the
                // finally block restores prev.
                hi.ReadPixels(new Rect(0, 0, W, H), 0, 0, false);
                big = hi.GetPixels32();
            }
            finally
            {
                // These always run, even if drawing throws, so the temporary texture is released
                // and the caller's active target is restored.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(target);
                UnityEngine.Object.Destroy(hi);
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = name + " (Eye Drops)";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(Downsample(big, W, w, h));
            // No mipmaps, and makeNoLongerReadable drops the CPU copy after upload.
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Sprite.Create takes a normalized pivot. A pixel pivot of (50, 20) in a 100x40 rect
            // becomes (0.5, 0.5), so the new sprite lines up with the original.
            Vector2 pivot = new Vector2(original.pivot.x / original.rect.width,
                                        original.pivot.y / original.rect.height);
            Sprite s = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, original.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            s.name = name;
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        // A clip half-plane.
        internal struct HalfPlane
        {
            public float A, B, C; // A*x + B*y + C >= 0 is inside; source pixels, y up.
            public HalfPlane(float a, float b, float c) { A = a; B = b; C = c; }
            /// <summary>
            /// Only x and y are tested. The z and w components carry UVs, which Clip interpolates
            /// along with the position.
            /// </summary>
            public float Eval(Vector4 v) { return A * v.x + B * v.y + C; }
        }

        internal static void DrawOriginal(Sprite original, params HalfPlane[] planes)
        {
            // Equal negative-infinity bounds make fadeTop > fadeBottom false, so every vertex gets
            // alpha 1.
            DrawOriginalFaded(original, float.NegativeInfinity, float.NegativeInfinity, planes);
        }

        // Draws the original sprite's mesh, clipped to the planes. With
        // fadeTop > fadeBottom the alpha ramps from 0 at fadeBottom to 1 at fadeTop.
        internal static void DrawOriginalFaded(Sprite original, float fadeTop, float fadeBottom,
            params HalfPlane[] planes)
        {
            bool faded = fadeTop > fadeBottom;
            Vector2[] verts = original.vertices;
            Vector2[] uvs = original.uv;
            ushort[] tris = original.triangles;
            float ppu = original.pixelsPerUnit;
            float k = SuperSample;
            Material m = SpriteMaterial;
            // Must be called inside Compose's draw callback. Vertices are multiplied by
            // SuperSample to match that pixel matrix, and fade bounds are in source pixels, y up.
            m.mainTexture = original.texture;
            m.SetPass(0);
            GL.Begin(GL.TRIANGLES);
            GL.Color(Color.white);
            var poly = new List<Vector4>(8);
            // Each triangle is clipped to a convex polygon, then emitted as a fan. Any trailing
            // indices that do not form a full triangle are skipped.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                poly.Clear();
                for (int e = 0; e < 3; e++)
                {
                    int vi = tris[t + e];
                    // Sprite.vertices are in units around the pivot, Y up.
                    poly.Add(new Vector4(verts[vi].x * ppu + original.pivot.x,
                        verts[vi].y * ppu + original.pivot.y, uvs[vi].x, uvs[vi].y));
                }
                foreach (HalfPlane p in planes) poly = Clip(poly, p);
                if (!faded) { EmitFan(poly, k, float.NegativeInfinity, float.NegativeInfinity); continue; }
                // Split at fadeTop and fadeBottom, where the alpha ramp stops, so the per-vertex
                // alpha interpolates correctly in each part.
                EmitFan(Clip(poly, new HalfPlane(0, 1, -fadeTop)), k, fadeTop, fadeBottom);
                // The ramp, fadeBottom <= y <= fadeTop, then the part below it.
                List<Vector4> lower = Clip(poly, new HalfPlane(0, -1, fadeTop));
                // Example: with fadeBottom=10 and fadeTop=20, a triangle spanning y 0..30 is
                // emitted as three parts, y≥20 at alpha 1, 10..20 ramping, and y≤10 at alpha 0.
                // Within each part the clamped alpha is linear, so GL's interpolation matches it.
                EmitFan(Clip(lower, new HalfPlane(0, 1, -fadeBottom)), k, fadeTop, fadeBottom);
                EmitFan(Clip(lower, new HalfPlane(0, -1, fadeBottom)), k, fadeTop, fadeBottom);
            }
            GL.End();
        }

        private static void EmitFan(List<Vector4> poly, float k, float fadeTop, float fadeBottom)
        {
            // A polygon with fewer than three vertices, such as one clipped away entirely, emits
            // nothing.
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                Emit(poly[0], k, fadeTop, fadeBottom);
                Emit(poly[i], k, fadeTop, fadeBottom);
                Emit(poly[i + 1], k, fadeTop, fadeBottom);
            }
        }

        private static void Emit(Vector4 v, float k, float fadeTop, float fadeBottom)
        {
            // Example: fadeBottom=10, fadeTop=20 and v.y=15 give alpha 0.5. The fade test uses the
            // unscaled source y.
            float alpha = fadeTop > fadeBottom
                ? Mathf.Clamp01((v.y - fadeBottom) / (fadeTop - fadeBottom)) : 1f;
            // Colour and texture coordinate are set before Vertex3 because GL attaches the current
            // attributes to the next vertex.
            GL.Color(new Color(1, 1, 1, alpha));
            GL.TexCoord2(v.z, v.w);
            GL.Vertex3(v.x * k, v.y * k, 0);
        }

        // Sutherland-Hodgman against one half-plane.
        private static List<Vector4> Clip(List<Vector4> poly, HalfPlane plane)
        {
            // Clipping a convex polygon by one half-plane adds at most one vertex. An empty input
            // returns empty, because the loop never runs.
            var o = new List<Vector4>(poly.Count + 2);
            for (int i = 0; i < poly.Count; i++)
            {
                Vector4 a = poly[i], b = poly[(i + 1) % poly.Count];
                float fa = plane.Eval(a), fb = plane.Eval(b);
                // A vertex exactly on the boundary counts as inside.
                if (fa >= 0) o.Add(a);
                // The signs differ here, so fa - fb is never zero. Example: fa=2 and fb=-6 put the
                // crossing a quarter of the way from a to b, with the UVs interpolated the same
                // way.
                if ((fa >= 0) != (fb >= 0)) o.Add(Vector4.Lerp(a, b, fa / (fa - fb)));
            }
            return o;
        }

        // Box-filters each SuperSample x SuperSample block; the colour is
        // weighted back by the block's total alpha.
        internal static Color32[] Downsample(Color32[] src, int srcWidth, int w, int h)
        {
            var o = new Color32[w * h];
            int n = SuperSample * SuperSample;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    for (int dy = 0; dy < SuperSample; dy++)
                    {
                        // src must hold h*SuperSample rows of srcWidth pixels. Both buffers use
                        // the same bottom-row-first order, so rows map directly.
                        int row = (y * SuperSample + dy) * srcWidth + x * SuperSample;
                        for (int dx = 0; dx < SuperSample; dx++)
                        {
                            Color32 c = src[row + dx];
                            r += c.r; g += c.g; b += c.b; a += c.a;
                        }
                    }
                    // Fully transparent blocks keep the default (0,0,0,0). Example: 4 of 16
                    // samples at (100,0,0,255) and the rest clear give r = 400*255/1020 = 100 and
                    // alpha = 1020/16 = 63.
                    if (a != 0)
                        o[y * w + x] = new Color32((byte)Math.Min(255, r * 255 / a),
                            (byte)Math.Min(255, g * 255 / a), (byte)Math.Min(255, b * 255 / a),
                            (byte)(a / n));
                }
            }
            return o;
        }
    }
}
