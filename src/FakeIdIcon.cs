/*
 * Builds a replacement card sprite showing three familiars from their Spine rigs: Make samples
 * each one's idle pose at time zero through SpineFigure, derives a scale, left edge and bottom
 * from its Place, and in the PactArt.Compose callback draws them back to front before drawing the
 * original card over them. Sizes are tied to the Goblin idle height, and built sprites are cached
 * by the ordered triple.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Fams.EditIfFamAdd;
using UnityEngine;

namespace LwfEyeDrops
{
    // =====================================================================
    // Fake ID card: a cluster of three familiars drawn from their Spine
    // rigs, sized against the Goblin's idle pose, with the original card
    // drawn back over them to the right of its sloped edge.
    // =====================================================================
    internal static class FakeIdIcon
    {
        private const string Skin = "f";
        private const string Animation = "f/act_idle";
        private const float VanillaHeight = 275f;

        /// <summary>
        /// With the half-plane built in Make, the edge line runs through CardX0 from the content's
        /// left at the content's top and moves 0.25 units in x for each unit of y.
        /// </summary>
        private const float CardX0 = 241f;
        private const float CardSlope = -0.25f;
        private const float ClusterScale = 1.1f;
        private const float FrameLeft = 6f;
        private const float ContentBottom = 304f;

        private static readonly Place[] Places =
        {
            new Place(62f, 196f, 0.55f),
            new Place(114f, 296f, 0.55f),
            new Place(168f, 188f, 0.55f),
        };

        /// <summary>
        /// Size relative to the Goblin; a familiar not listed here makes Make return null.
        /// </summary>
        private static readonly Dictionary<FamType, float> SizeFactor = new Dictionary<FamType, float>
        {
            {FamType.Goblin,     1.00f},
            {FamType.Salamander, 0.97f},
            {FamType.Slime,      0.98f},
            {FamType.Alraune,    0.91f},
            {FamType.Raven,      1.20f},
        };

        // Back to front.
        private static readonly int[] DrawOrder = { 0, 2, 1 };

        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        private static ManualLogSource Log => EyeDropsPlugin.Log;

        // null returns let the caller keep the original art.
        internal static Sprite Make(Sprite original, IReadOnlyList<FamType> fams)
        {
            if (fams.Count != 3)
                return null;
            foreach (var f in fams)
                if (!SizeFactor.ContainsKey(f))
                    return null;

            var key = fams[0] + "+" + fams[1] + "+" + fams[2];
            if (Cache.TryGetValue(key, out var cached) && cached != null)
                return cached;

            var sw = Stopwatch.StartNew();
            var goblin = SpineFigure.GetPose(FamType.Goblin, Skin, Animation, 0f);
            // k makes the Goblin idle pose VanillaHeight units tall, e.g. a pose 550 tall gives k
            // = 0.5.
            var k = VanillaHeight / goblin.Height;

            var poses = new SpineFigure.Pose[3];
            for (var i = 0; i < 3; i++)
                poses[i] = SpineFigure.GetPose(fams[i], Skin, Animation, 0f);

            var scales = new float[3];
            var lefts = new float[3];
            var bottoms = new float[3];
            var minLeft = float.MaxValue;
            var maxBottom = float.MinValue;
            for (var i = 0; i < 3; i++)
            {
                // E.g. k 0.5, Size 0.55, factor 1.20 and ClusterScale 1.1 give 0.363; each left
                // centres the scaled pose width on CenterX.
                scales[i] = k * Places[i].Size * SizeFactor[fams[i]] * ClusterScale;
                lefts[i] = Places[i].CenterX * ClusterScale - poses[i].Width * scales[i] / 2f;
                bottoms[i] = Places[i].Bottom * ClusterScale;
                minLeft = Math.Min(minLeft, lefts[i]);
                maxBottom = Math.Max(maxBottom, bottoms[i]);
            }

            var sprite = PactArt.Compose(original, "BuyFams " + key, c =>
            {
                const float art = PactArt.SuperSample;
                // Shifts the whole cluster so its leftmost figure starts FrameLeft from the
                // content's left edge and its largest bottom sits at ContentBottom.
                var shiftX = FrameLeft - c.Left - minLeft;
                var shiftY = ContentBottom - maxBottom;
                foreach (var i in DrawOrder)
                {
                    var bottomLeft = c.ToTarget(lefts[i] + shiftX, bottoms[i] + shiftY);
                    SpineFigure.Draw(poses[i], scales[i] * art, bottomLeft.x, bottomLeft.y);
                }
                // Drawn after the figures so the card covers them on its side of the sloped edge.
                PactArt.DrawOriginal(original,
                    new PactArt.HalfPlane(1, CardSlope, -c.Left - CardX0 - CardSlope * c.Top));
            });
            Cache[key] = sprite;

            Log.LogInfo("[fakeid] built " + key + " in " + sw.ElapsedMilliseconds + " ms");
            return sprite;
        }

        private struct Place
        {
            public float CenterX, Bottom, Size;
            public Place(float cx, float bottom, float size) { CenterX = cx; Bottom = bottom; Size = size; }
        }
    }
}
