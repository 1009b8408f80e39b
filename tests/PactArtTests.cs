/*
 * Tests how pact card icons are redrawn with fam figures under them, through the plugin's patched
 * pact loading and through the helpers it uses. The scenario tests build a Plugin, clear GL.Drawn
 * and load a pact line whose words are the pact type, icon address and fam names. They then check
 * the log, the new sprite and the recorded draws. Other tests call Make, Measure, DrawOriginal,
 * DrawOriginalFaded, Downsample and SpineFigure.Load directly, with sprites built to exact sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fams.EditIfFamAdd;
using Spine.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Utage;
using Xunit;

namespace LwfEyeDrops.Tests
{
    public class PactArtTests
    {
        const string LotteryIcon = "icons/pact_sponsor_lottery.png", BuyFamsIcon = "icons/pact_buy_fams.png";

        /// <summary>
        /// Blocks on the load handle, so tests get the icon the pact would show without the plugin.
        /// </summary>
        static Sprite Icon(string address) { return Addressables.LoadAssetAsync<Sprite>(address).WaitForCompletion(); }

        /// <summary>
        /// Builds the sprite on a new RGBA32 texture with no mipmaps, with a rect covering the
        /// whole texture and a full-rect mesh, so size, pivot and pixels per unit are exactly what
        /// the test asks for.
        /// </summary>
        static Sprite IconSprite(int width, int height, Vector2 pivot, float pixelsPerUnit)
        {
            return Sprite.Create(new Texture2D(width, height, TextureFormat.RGBA32, false), new Rect(0, 0, width, height),
                pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect);
        }

        /// <summary>The new sprite sits where the original did, and the card was drawn last, over the figures.</summary>
        static void AssertRedrawn(Sprite original, Sprite made, string name, int mode, Func<Texture, bool> figure)
        {
            Assert.Equal(name, made.name);
            Assert.NotSame(original, made);
            Assert.Equal((original.rect.width, original.rect.height), (made.rect.width, made.rect.height));
            Assert.Equal((original.pivot.x, original.pivot.y, original.pixelsPerUnit), (made.pivot.x, made.pivot.y, made.pixelsPerUnit));
            // Draws without vertices are dropped first, so "last" means the last draw that put
            // something on screen.
            var drawn = GL.Drawn.Where(p => p.vertices.Count > 0).ToList();
            Assert.Same(original.texture, drawn.Last().texture);
            Assert.Contains(drawn.Take(drawn.Count - 1), p => p.mode == mode && figure(p.texture));
        }

        [Fact]
        public void LoadingTheCoinTossPactDrawsTwoFamsStandingArtUnderTheCard()
        {
            Game.LoadStandingArt();
            using var plugin = new Plugin();
            // Cleared after the plugin is built, so only the pact load's draws are counted.
            GL.Drawn.Clear();
            Pact.PactBase pact = null;
            var log = Game.Capture(() => pact = Game.LoadPact("SponsorFamLotteryPact " + LotteryIcon + " Salamander Goblin"));
            Assert.Matches(@"\[coin\] built Salamander\+Goblin in \d+ ms", log);
            // Coin Toss figures are drawn as quads from a fam's standing-art atlas.
            AssertRedrawn(Icon(LotteryIcon), pact.Property.Sprite, "SponsorFamLotteryPact Salamander+Goblin", GL.QUADS,
                t => t.name == "pic_fam_salamander_atlas");
            Assert.Contains(GL.Drawn, p => p.mode == GL.QUADS && p.texture.name == "pic_fam_Goblin_atlas");
        }

        [Fact]
        public void LoadingTheFakeIdPactDrawsThreeFamsSpinePreviewsUnderTheCard()
        {
            // This pact draws Spine previews as triangles, so the fams are booted instead of
            // loading standing art.
            Game.BootFams();
            using var plugin = new Plugin();
            GL.Drawn.Clear();
            Pact.PactBase pact = null;
            var log = Game.Capture(() => pact = Game.LoadPact("BuyFamsPact " + BuyFamsIcon + " Goblin Slime Raven"));
            Assert.Matches(@"\[fakeid\] built Goblin\+Slime\+Raven in \d+ ms", log);
            AssertRedrawn(Icon(BuyFamsIcon), pact.Property.Sprite, "BuyFams Goblin+Slime+Raven", GL.TRIANGLES,
                t => t.name == "Slime");
            // The null-conditional lets draws without a texture pass through the search.
            Assert.Contains(GL.Drawn, p => p.texture?.name == "Raven");
        }

        [Fact]
        public async System.Threading.Tasks.Task ASecondLoadOfARedrawnPactIsNotRedrawn()
        {
            Game.LoadStandingArt();
            using var plugin = new Plugin();
            var pact = Game.LoadPact("SponsorFamLotteryPact " + LotteryIcon + " Goblin Salamander");
            var made = pact.Property.Sprite;
            // Cleared after the first load, so any draw recorded next could only come from the
            // second load.
            GL.Drawn.Clear();
            await pact.LoadSpriteAsync();
            Assert.Same(made, pact.Property.Sprite);
            // The second load keeps the same sprite object and draws nothing, so each pact is
            // redrawn once.
            Assert.Empty(GL.Drawn);
        }

        [Theory]
        [InlineData("Coin Toss", "SponsorFamLotteryPact " + LotteryIcon + " Salamander Goblin", "pact_sponsor_lottery")]
        [InlineData("Fake Employee ID", "BuyFamsPact " + BuyFamsIcon + " Goblin Slime Raven", "pact_buy_fams")]
        public void APactSwitchedOffKeepsItsIcon(string setting, string pactLine, string icon)
        {
            Game.LoadStandingArt();
            Game.BootFams();
            // Both art sources are loaded, so only the switched-off setting can explain the
            // unchanged icon.
            using var plugin = new Plugin("[3. Pacts]\n" + setting + " = false\n");
            Assert.Equal(icon, Game.LoadPact(pactLine).Property.Sprite.name);
        }

        [Fact]
        public void MakeLeavesTheOriginalForTheWrongNumberOfFamsOrAFamNotInItsTable()
        {
            // Make must return null in every case below, so the sprite's blank pixels never
            // matter.
            var original = IconSprite(64, 64, new Vector2(0.5f, 0.5f), 100);
            var unlisted = (FamType)99;
            // Coin Toss needs exactly two fams, and every fam must be in its table.
            Assert.Null(CoinTossIcon.Make(original, new[] { FamType.Goblin }));
            Assert.Null(CoinTossIcon.Make(original, new[] { FamType.Goblin, unlisted }));
            // Fake Employee ID needs exactly three fams.
            Assert.Null(FakeIdIcon.Make(original, new[] { FamType.Goblin, FamType.Slime }));
            Assert.Null(FakeIdIcon.Make(original, new[] { FamType.Goblin, FamType.Slime, unlisted }));
        }

        [Fact]
        public void AMissingStandingArtOrExpressionWarnsAndKeepsTheOriginal()
        {
            // Alraune gets only a "normal" pattern, so looking up its "charmed" expression fails.
            // Slime has no standing art registered here at all.
            Resources.Register("ingameadventure/texture/character/pic_fam_Alraune", new DicingTextures
            {
                TextureDataList = { new DicingTextureData("pic_fam_Alraune_normal", "pic_fam_Alraune_atlas", 62, 62, new List<int> { 0 }, 0) },
            });
            using var plugin = new Plugin();
            Pact.PactBase noArt = null, noExpression = null;
            var log = Game.Capture(() =>
            {
                noArt = Game.LoadPact("SponsorFamLotteryPact " + LotteryIcon + " Slime Raven");
                noExpression = Game.LoadPact("SponsorFamLotteryPact " + LotteryIcon + " Alraune Alraune");
            });
            Assert.Contains("standing art not found: ingameadventure/texture/character/pic_fam_Slime", log);
            Assert.Contains("pic_fam_Alraune: expression not found: charmed", log);
            // n occurrences split the log into n + 1 pieces, so this asserts exactly one skip
            // warning per pact.
            Assert.Equal(2, log.Split("[Warning:LWF Eye Drops] [pact] skipped SponsorFamLotteryPact").Length - 1);
            Assert.Equal("pact_sponsor_lottery", noArt.Property.Sprite.name);
            Assert.Equal("pact_sponsor_lottery", noExpression.Property.Sprite.name);
        }

        [Fact]
        public void MeasureFindsTheContentAndToTargetMapsIntoSupersampledPixels()
        {
            // A 100×60 sprite at 50 pixels per unit with pivot (0.25, 0.5) must measure from left
            // 0, with top 60 and bottom 0.
            var content = PactArt.Measure(IconSprite(100, 60, new Vector2(0.25f, 0.5f), 50));
            Assert.Equal(0, content.Left, 3);
            Assert.Equal(60, content.Top, 3);
            Assert.Equal(0, content.Bottom, 3);
            var target = new PactArt.Content { Left = 10, Top = 90 }.ToTarget(5, 20);
            Assert.Equal((60f, 280f), (target.x, target.y));
        }

        [Fact]
        public void DrawOriginalClipsToItsHalfPlanesAndDrawOriginalFadedRampsAlpha()
        {
            // The bounds and areas below show a 4× supersample: this 100×100 sprite covers 400×400
            // target pixels.
            var sprite = IconSprite(100, 100, new Vector2(0.5f, 0.5f), 100);
            GL.Drawn.Clear();
            // The asserted bounds keep source x ≥ 50 and y ≤ 80, which becomes x from 200 to 400
            // and y from 0 to 320. The area is 50 × 80 × 16 = 64000.
            PactArt.DrawOriginal(sprite, new PactArt.HalfPlane(1, 0, -50), new PactArt.HalfPlane(0, -1, 80));
            var kept = GL.Drawn.Single().vertices;
            Assert.All(kept, v => Assert.InRange(v.x, 200 - 1e-3, 400 + 1e-3));
            Assert.All(kept, v => Assert.InRange(v.y, -1e-3, 320 + 1e-3));
            // Texture u follows x across the full 400 width, so clipping crops the texture rather
            // than stretching it.
            Assert.All(kept, v => Assert.Equal(v.x / 400, v.u, 4));
            Assert.Equal(50 * 80 * 16, Area(kept), 1);

            GL.Drawn.Clear();
            // Alpha is (y/4 − 20)/60, clamped to 0..1. It is 0 at source row 20 and 1 at row 80,
            // so at y = 320 it is 1.
            PactArt.DrawOriginalFaded(sprite, 80, 20);
            var faded = GL.Drawn.Single().vertices;
            Assert.Equal(100 * 100 * 16, Area(faded), 1);
            Assert.All(faded, v => Assert.Equal(Mathf.Clamp01((v.y / 4 - 20) / 60), v.color.a, 4));
            // A vertex must sit exactly on y = 320 inside the sprite's width, so the ramp's top
            // end is a row of vertices and is not interpolated across.
            Assert.Contains(faded, v => Math.Abs(v.y - 320) < 1e-3 && Math.Abs(v.x - 200) < 200);
        }

        /// <summary>
        /// Reads vertices in consecutive triples and adds half the absolute cross product of each
        /// triangle's edges.
        /// </summary>
        static double Area(List<GL.Vertex> triangles)
        {
            double sum = 0;
            for (var i = 0; i < triangles.Count; i += 3)
            {
                GL.Vertex a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                sum += Math.Abs((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y)) / 2;
            }
            return sum;
        }

        [Fact]
        public void DownsampleWeightsColourByAlpha()
        {
            // An 8-wide, 4-high block, opaque red only in column 0.
            var block = new Color32[4 * 8];
            for (var y = 0; y < 4; y++) block[y * 8] = new Color32(255, 0, 0, 255);
            var small = PactArt.Downsample(block, 8, 2, 1);
            // Each output pixel here covers a 4×4 block. Four opaque pixels out of 16 give alpha
            // 255 × 4/16, truncated to 63, while colour weighted by alpha stays pure red.
            Assert.Equal((255, 0, 0, 63), (small[0].r, small[0].g, small[0].b, small[0].a));
            Assert.Equal(0, small[1].a);
        }

        [Fact]
        public void SpineFigureTakesTheFallbackAddressWhenTheFamMasterGivesNone()
        {
            // The booted instance is restored in finally, so later tests still see it.
            var booted = FamMaster.Instance;
            FamMaster.Instance = new FamMaster();
            try
            {
                // The prefab at the fallback address reads Goblin.json, so the loaded figure's
                // name shows which skeleton came through that path.
                var prefab = new GameObject("AlraunePivotPreview");
                prefab.AddComponent<SkeletonRenderer>().skeletonDataAsset =
                    new SkeletonDataAsset { skeletonJSON = Path.Combine(Game.Folder, "fams", "Goblin.json") };
                Addressables.Register("Assets/Prefab/Fams/Previews/AlraunePivotPreview.prefab", prefab);
                Assert.Equal("Goblin", SpineFigure.Load(FamType.Alraune).Name);
                // A fam with no preview address and no fallback throws.
                Assert.Throws<InvalidOperationException>(() => SpineFigure.Load((FamType)99));
            }
            finally { FamMaster.Instance = booted; }
        }
    }
}
