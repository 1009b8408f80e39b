/*
 * Builds a replacement card sprite showing two familiars: each one's standing art is rebuilt cell
 * by cell from its diced atlas as GL quads, then the original card is drawn back over them with a
 * fade. Make accepts exactly two familiars that have Figure entries, loads both diced assets
 * through LoadDicing and passes a drawing callback to PactArt.Compose, where DrawFigure puts each
 * figure's eye point on its slot. Built sprites are cached by the ordered pair.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Fams.EditIfFamAdd;
using HarmonyLib;
using UnityEngine;
using Utage;
using StringComparison = System.StringComparison;

namespace LwfEyeDrops
{
    // =====================================================================
    // Coin-toss cover: the standing art of two familiars drawn into the two
    // slots of the card, with the original card drawn back over them between
    // its left and right edges and above its bottom row.
    // =====================================================================
    internal static class CoinTossIcon
    {
        private const string ResourceDir = "ingameadventure/texture/character/";

        /// <summary>
        /// CoinLeft and CoinRight are x offsets from the content's left edge; CoinFadeTop and
        /// CoinBottom are offsets down from its top, giving both the fade band and the bottom
        /// half-plane in Make.
        /// </summary>
        private const float CoinLeft = 185f;
        private const float CoinRight = 272f;
        private const float CoinBottom = 115f;
        private const float CoinFadeTop = 92f;

        private const float EyeSpanTarget = 54.3f;

        /// <summary>
        /// Per familiar: the diced asset, the expression suffix DrawFigure looks for, the eye point
        /// in art pixels (EyeX moved by HeadDx) and the factor from art pixels to card units.
        /// </summary>
        private static readonly Dictionary<FamType, Figure> Figures = new Dictionary<FamType, Figure>
        {
            {FamType.Salamander, new Figure {Asset = "pic_fam_salamander", Expression = "missing", EyeX = 1666f, EyeY = 1860f, HeadDx = 8f, Scale = 0.195f}},
            {FamType.Goblin,     new Figure {Asset = "pic_fam_Goblin",     Expression = "missing", EyeX = 1518f, EyeY = 2135f, HeadDx = 38f, Scale = 0.18f}},
            {FamType.Slime,      new Figure {Asset = "pic_fam_Slime",      Expression = "guruguru", EyeX = 1715f, EyeY = 2040f, HeadDx = 8f, Scale = 0.18724138f}},
            {FamType.Alraune,    new Figure {Asset = "pic_fam_Alraune",    Expression = "charmed", EyeX = 1699f, EyeY = 2060f, HeadDx = 17f, Scale = 0.18724138f}},
            {FamType.Raven,      new Figure {Asset = "pic_fam_Raven",      Expression = "uee", EyeX = 1571f, EyeY = 2060f, HeadDx = -55f, Scale = 0.19f}},
        };

        private static readonly Slot[] Slots =
        {
            new Slot {HeadX = 102.429985f, EyeY = 226.69998f},
            new Slot {HeadX = 331.08002f, EyeY = 229.30002f},
        };

        /// <summary>
        /// Keyed by the ordered pair, so Goblin+Slime and Slime+Goblin are built and kept
        /// separately; a stored null is rebuilt on the next call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, DicingTextures> Dicing = new Dictionary<string, DicingTextures>();

        private static ManualLogSource Log => EyeDropsPlugin.Log;

        // null returns let the caller keep the original art.
        internal static Sprite Make(Sprite original, IReadOnlyList<FamType> fams)
        {
            if (fams.Count != 2 || !Figures.ContainsKey(fams[0]) || !Figures.ContainsKey(fams[1]))
                return null;
            var key = fams[0] + "+" + fams[1];
            if (Cache.TryGetValue(key, out var cached) && cached != null)
                return cached;

            var sw = Stopwatch.StartNew();
            var left = Figures[fams[0]];
            var right = Figures[fams[1]];
            // Loading both here makes a missing asset throw before Compose starts; DrawFigure then
            // gets them from the cache.
            LoadDicing(left.Asset);
            LoadDicing(right.Asset);
            var sprite = PactArt.Compose(original, "SponsorFamLotteryPact " + key, c =>
            {
                // The figures go first so the faded original, drawn last, lies over them.
                DrawFigure(left, Slots[0], c);
                DrawFigure(right, Slots[1], c);
                PactArt.DrawOriginalFaded(original, c.Top - CoinFadeTop, c.Top - CoinBottom,
                    new PactArt.HalfPlane(1, 0, -(c.Left + CoinLeft)),
                    new PactArt.HalfPlane(-1, 0, c.Left + CoinRight),
                    new PactArt.HalfPlane(0, 1, -(c.Top - CoinBottom)));
            });
            Cache[key] = sprite;

            Log.LogInfo("[coin] built " + key + " in " + sw.ElapsedMilliseconds + " ms");
            return sprite;
        }

        private static void DrawFigure(Figure f, Slot slot, PactArt.Content c)
        {
            // Takes the first entry whose name ends in an underscore plus the expression, ignoring
            // case, e.g. a name ending in _charmed for Alraune.
            var dicing = LoadDicing(f.Asset);
            DicingTextureData entry = null;
            foreach (var d in dicing.TextureDataList)
                if (d.Name.EndsWith("_" + f.Expression, StringComparison.OrdinalIgnoreCase))
                { entry = d; break; }
            if (entry == null)
                throw new System.InvalidOperationException(f.Asset + ": expression not found: " + f.Expression);

            Texture2D atlas = null;
            foreach (var t in dicing.AtlasTextures)
                if (t != null && t.name == entry.AtlasName) { atlas = t; break; }
            if (atlas == null)
                throw new System.InvalidOperationException(f.Asset + ": atlas not found: " + entry.AtlasName);

            // Both are private fields read by name through Traverse: each list element is the
            // atlas cell shown at one image cell, and elements equal to transparentIndex draw
            // nothing.
            var cells = Traverse.Create(entry).Field("cellIndexList").GetValue<List<int>>();
            var transparent = Traverse.Create(entry).Field("transparentIndex").GetValue<int>();
            if (cells == null)
                throw new System.InvalidOperationException(f.Asset + ": cellIndexList not found");

            // Every atlas cell takes cellSlot pixels with pad on each side, leaving cell usable
            // pixels; lineWidth is image cells per row, rounded up, e.g. Width 1000 with cell 62
            // gives (1000+61)/62 = 17.
            var cellSlot = dicing.CellSize;
            var pad = dicing.Padding;
            var cell = cellSlot - pad * 2;
            var columns = atlas.width / cellSlot;
            var lineWidth = (entry.Width + cell - 1) / cell;
            if (cell <= 0 || columns <= 0 || lineWidth <= 0)
                throw new System.InvalidOperationException(f.Asset + ": bad cell layout");

            const float art = PactArt.SuperSample;
            var scale = f.Scale * art;
            // Placement puts the scaled eye point on the slot: the art's corner is the slot point
            // minus (EyeX + HeadDx, EyeY) times Scale, and scale adds SuperSample for target
            // units.
            var topLeft = c.ToTarget(slot.HeadX - (f.EyeX + f.HeadDx) * f.Scale,
                                     slot.EyeY - f.EyeY * f.Scale);
            var x = topLeft.x;
            // Rows stack upward from y, so the image spans y to topLeft.y.
            var y = topLeft.y - entry.Height * scale;
            var bottom = c.Bottom * art;

            // Cells wholly below the bottom row are skipped; cells crossing it
            // are trimmed at that row.
            var atlasW = atlas.width;
            var atlasH = atlas.height;
            var mat = PactArt.SpriteMaterial;
            // The shared material gets this atlas and SetPass runs before GL.Begin, so every quad
            // below samples it.
            mat.mainTexture = atlas;
            mat.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            for (var i = 0; i < cells.Count; i++)
            {
                var n = cells[i];
                if (n == transparent)
                    continue;
                // Image cell i sits at column i % lineWidth, row i / lineWidth; atlas cell n at
                // column n % columns, row n / columns, inset by pad, e.g. columns 8, cellSlot 64,
                // pad 1 and n = 10 give u0 = 129/atlasW and v0 = 65/atlasH.
                float dstX = x + i % lineWidth * cell * scale;
                float dstY = y + i / lineWidth * cell * scale;
                float right = dstX + cell * scale;
                float top = dstY + cell * scale;
                float u0 = (n % columns * cellSlot + pad) / (float)atlasW;
                float v0 = (n / columns * cellSlot + pad) / (float)atlasH;
                float u1 = u0 + cell / (float)atlasW;
                float v1 = v0 + cell / (float)atlasH;
                if (top <= bottom)
                    continue;
                if (dstY < bottom)
                {
                    // v0 moves by the same fraction as dstY: dstY 90, top 110 and bottom 100 drop
                    // the lower half of the cell's texture.
                    v0 += (v1 - v0) * (bottom - dstY) / (top - dstY);
                    dstY = bottom;
                }
                GL.TexCoord2(u0, v0); GL.Vertex3(dstX, dstY, 0f);
                GL.TexCoord2(u0, v1); GL.Vertex3(dstX, top, 0f);
                GL.TexCoord2(u1, v1); GL.Vertex3(right, top, 0f);
                GL.TexCoord2(u1, v0); GL.Vertex3(right, dstY, 0f);
            }
            GL.End();
        }

        // Loads a standing-art asset once and keeps it; a missing asset throws.
        private static DicingTextures LoadDicing(string asset)
        {
            // A failed load throws and stores nothing, so a later call tries again.
            if (Dicing.TryGetValue(asset, out var cached) && cached != null)
                return cached;
            var loaded = Resources.Load<DicingTextures>(ResourceDir + asset);
            if (loaded == null)
                throw new System.InvalidOperationException(
                    "standing art not found: " + ResourceDir + asset);
            Dicing[asset] = loaded;
            return loaded;
        }

        private sealed class Figure
        {
            public string Asset;
            public string Expression;
            public float EyeX, EyeY, HeadDx, Scale;
        }

        // HeadX: the slot's head centre; EyeY: the slot's eye line.
        private sealed class Slot
        {
            public float HeadX, EyeY;
        }
    }
}
