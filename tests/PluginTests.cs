/*
 * Tests the plugin's start and stop: the settings it writes to the config file, and the Harmony
 * postfixes it adds on skeleton reads and pact sprite loads. They also test that when the patches
 * are removed, or General Enabled is set to false, skeletons and pact icons stay as the game made
 * them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Pact;
using Spine;
using Spine.Unity;
using Xunit;

namespace LwfEyeDrops.Tests
{
    public class PluginTests
    {
        const string Lottery = "SponsorFamLotteryPact icons/pact_sponsor_lottery.png Salamander Goblin";
        static readonly MethodBase Reader = AccessTools.Method(typeof(SkeletonDataAsset), nameof(SkeletonDataAsset.ReadSkeletonData));
        static readonly MethodBase PactLoad = AccessTools.Method(typeof(PactBase), nameof(PactBase.LoadSpriteAsync));

        /// <summary>
        /// Returns the owner IDs of a method's postfixes, or none when the method was never
        /// patched.
        /// </summary>
        static IEnumerable<string> Postfixes(MethodBase method)
        {
            return Harmony.GetPatchInfo(method)?.Postfixes.Select(p => p.owner) ?? Enumerable.Empty<string>();
        }

        [Fact]
        public void StartBindsTheSixSettingsAndPatchesSkeletonReadsAndPactLoads()
        {
            using var plugin = new Plugin();
            // The boot line must report the plugin version and one patch.
            Assert.Matches(@"\[Info   :LWF Eye Drops\] \[boot\] LWF Eye Drops 1\.1\.0 \(game .+\) patches=1", plugin.Output);
            Assert.Contains("[boot] pact art patched", plugin.Output);
            var cfg = File.ReadAllText(plugin.ConfigFile);
            // Each line is matched with its newline, so the value must end there.
            foreach (var line in new[] { "[1. General]", "Enabled = true", "[2. Characters]", "Momoko = true",
                "Mining Goblin = true", "Blacksmith Salamander = true", "[3. Pacts]", "Coin Toss = true",
                "Fake Employee ID = true" })
                Assert.Contains(line + "\n", cfg);
            Assert.Contains(EyeDropsPlugin.PluginGuid, Postfixes(Reader));
            Assert.Contains(EyeDropsPlugin.PluginGuid, Postfixes(PactLoad));
        }

        [Fact]
        public void StopRemovesBothPatches()
        {
            // Builds the plugin and stops it at once, so only the teardown's effect remains.
            new Plugin().Dispose();
            Assert.DoesNotContain(EyeDropsPlugin.PluginGuid, Postfixes(Reader));
            Assert.DoesNotContain(EyeDropsPlugin.PluginGuid, Postfixes(PactLoad));
            var data = Host.ReadSkeleton(Game.Skeleton("momoko_face"));
            // Unpatched reads leave the eye white as a plain region attachment.
            Assert.IsType<RegionAttachment>(Game.At(data, "f_face_eyewhite", "eyewhite"));
            Assert.Equal("pact_sponsor_lottery", Game.LoadPact(Lottery).Property.Sprite.name);
        }

        [Fact]
        public void EnabledOffInTheConfigFileLeavesSkeletonsAndPactsAsTheGameMadeThem()
        {
            using var plugin = new Plugin("[1. General]\nEnabled = false\n");
            Assert.Contains("Enabled = false\n", File.ReadAllText(plugin.ConfigFile));
            var face = Host.ReadSkeleton(Game.Skeleton("momoko_face"));
            Assert.IsType<RegionAttachment>(Game.At(face, "f_face_eyewhite", "eyewhite"));
            var goblin = Host.ReadSkeleton(Game.Skeleton("mining_goblin"));
            // The eye mesh keeps its 36 triangle indices, which is 12 triangles.
            Assert.Equal(36, ((MeshAttachment)Game.At(goblin, "goblin/eye2", "eye2")).Triangles.Length);
            Assert.Equal("pact_sponsor_lottery", Game.LoadPact(Lottery).Property.Sprite.name);
        }
    }
}
