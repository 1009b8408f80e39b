/*
 * Checks FlatLids on the mining_goblin and blacksmith_salamander skeletons. Read with a default
 * Plugin, each lid mesh is rebuilt to sample a region spanning its page and logs its window, line
 * and white counts, and the goblin's triangles land on dark line art. The salamander's shared eye
 * white is trimmed only once, and a lid is built the same way whatever its slot order, bone turn
 * or attachment name. A per-character switch and lids that cannot be flattened leave the
 * attachment as read, and nothing is logged for them.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Spine;
using UnityEngine;
using Xunit;

namespace LwfEyeDrops.Tests
{
    public class FlatLidsTests
    {
        /// <summary>A lid rebuilt by FlatLids samples a region that covers its whole page.</summary>
        static bool Rebuilt(Attachment lid)
        {
            var region = (AtlasRegion)((MeshAttachment)lid).Sequence.GetRegion(0);
            return region.u == 0 && region.u2 == 1;
        }

        [Fact]
        public void ReadingTheMiningGoblinRebuildsItsLidWithDarkLineQuads()
        {
            using var plugin = new Plugin();
            var data = Game.Read("mining_goblin", out var log);
            // windows must be a positive whole number; lines needs only a first digit of 1 to 9.
            Assert.Matches(@"mining_goblin: default/eye2 windows=[1-9]\d* lines=[1-9]", log);

            var lid = (MeshAttachment)Game.At(data, "goblin/eye2", "eye2");
            Assert.True(Rebuilt(lid));
            // Some triangle's centre lies on the dark line art of the lid's page.
            var page = ((AtlasRegion)lid.Sequence.GetRegion(0)).page;
            var pixels = ((Texture2D)((Material)page.rendererObject).mainTexture).GetPixels32();
            var uvs = lid.Sequence.GetUVs(0);
            // For each triangle t, its centre in UV space is the mean of its three vertices' UVs.
            // UVs are stored as u, v pairs, so a vertex index k reads uvs[k*2] and uvs[k*2+1].
            Assert.Contains(Enumerable.Range(0, lid.Triangles.Length / 3), t =>
            {
                float u = 0, v = 0;
                for (var k = 0; k < 3; k++)
                {
                    u += uvs[lid.Triangles[t * 3 + k] * 2] / 3;
                    v += uvs[lid.Triangles[t * 3 + k] * 2 + 1] / 3;
                }
                // Rows run from the top, v times height. For example, a centre at u 0.5, v 0.25 on
                // a 128x128 page is row 32, column 64, which is index 32*128+64 = 4160. Dark line
                // art means fully opaque with no channel at 60 or above.
                var p = pixels[(int)(v * page.height) * page.width + (int)(u * page.width)];
                return p.a == 255 && Math.Max(p.r, Math.Max(p.g, p.b)) < 60;
            });
        }

        [Fact]
        public void ReadingTheBlacksmithSalamanderRebuildsBothLidsAndTrimsTheirWhiteOnce()
        {
            using var plugin = new Plugin();
            var data = Game.Read("blacksmith_salamander", out var log);
            // Only the left lid's entry carries a white= count. The right lid's entry ends after
            // lines=0 and whitespace, and the single match below shows the shared white was
            // trimmed just once.
            Assert.Matches(@"blacksmith_salamander: default/eye_l_skin windows=[1-9]\d* lines=0 white=[1-9]", log);
            Assert.Matches(@"blacksmith_salamander: default/eye_r_skin windows=[1-9]\d* lines=0\s", log);
            Assert.Single(Regex.Matches(log, "white="));

            Assert.True(Rebuilt(Game.At(data, "salamander/eye_l_skin", "eye_l_skin")));
            Assert.True(Rebuilt(Game.At(data, "salamander/eye_r_skin", "eye_r_skin")));
            var white = Assert.IsType<MeshAttachment>(Game.At(data, "salamander/eye_white", "eye_white"));
            // After trimming, the white must still have triangles left to draw.
            Assert.NotEmpty(white.Triangles);
        }

        [Fact]
        public void ASecondLidOnTheSharedWhiteIsBuiltInItsOwnBoneSpace()
        {
            using var plugin = new Plugin();
            // The right lid's slot sits on a turned bone; read once after the left lid, once first.
            MeshAttachment RightLid(bool rightFirst)
            {
                var data = Host.ReadSkeleton(Game.Skeleton("blacksmith_salamander", json =>
                {
                    // A tilt bone under head turned 90 degrees is added, and slots[6], the right
                    // lid's slot, is put on it.
                    json["bones"].AsArray().Add(new JsonObject { ["name"] = "tilt", ["parent"] = "head", ["rotation"] = 90 });
                    var slots = json["slots"].AsArray();
                    slots[6]["bone"] = "tilt";
                    // Moving slots[6] to index 5 puts the right lid ahead of the slot that was
                    // before it, so the right lid is handled first.
                    if (rightFirst) { var right = slots[6]; slots.RemoveAt(6); slots.Insert(5, right); }
                }));
                return (MeshAttachment)Game.At(data, "salamander/eye_r_skin", "eye_r_skin");
            }
            var afterLeft = RightLid(false);
            var first = RightLid(true);
            Assert.True(Rebuilt(first));
            // Equal vertices and triangles in both orders show the right lid's mesh does not
            // depend on whether the left lid was built first on the shared white.
            Assert.Equal(first.Vertices, afterLeft.Vertices);
            Assert.Equal(first.Triangles, afterLeft.Triangles);
        }

        [Fact]
        public void LidsOfOneNameInTwoSlotsAreEachBuiltFromTheirOwnSlot()
        {
            using var plugin = new Plugin();
            var named = Host.ReadSkeleton(Game.Skeleton("blacksmith_salamander"));
            var renamed = Host.ReadSkeleton(Game.Skeleton("blacksmith_salamander", json =>
            {
                // The right lid's slot and its skin entry are renamed so its attachment is also
                // called eye_l_skin, giving two slots with lids of one name.
                json["slots"][6]["attachment"] = "eye_l_skin";
                var right = json["skins"][0]["attachments"]["salamander/eye_r_skin"].AsObject();
                var mesh = right["eye_r_skin"];
                right.Remove("eye_r_skin");
                right["eye_l_skin"] = mesh;
            }));
            var lid = (MeshAttachment)Game.At(named, "salamander/eye_r_skin", "eye_r_skin");
            var sameName = (MeshAttachment)Game.At(renamed, "salamander/eye_r_skin", "eye_l_skin");
            Assert.True(Rebuilt(sameName));
            // The renamed lid matches the lid built under its own name, so it was built from its
            // own slot and not from the left slot's lid of the same name.
            Assert.Equal(lid.Vertices, sameName.Vertices);
        }

        [Fact]
        public void MiningGoblinOffLeavesTheGoblinsLidWhileTheSalamandersIsRebuilt()
        {
            // Only the goblin is switched off; the salamander read below is still rebuilt.
            using var plugin = new Plugin("[2. Characters]\nMining Goblin = false\n");
            var goblin = Host.ReadSkeleton(Game.Skeleton("mining_goblin"));
            Assert.False(Rebuilt(Game.At(goblin, "goblin/eye2", "eye2")));
            var salamander = Host.ReadSkeleton(Game.Skeleton("blacksmith_salamander"));
            Assert.True(Rebuilt(Game.At(salamander, "salamander/eye_l_skin", "eye_l_skin")));
        }

        [Theory]
        [InlineData("the head on another page")]
        [InlineData("no animation that moves the lid")]
        public void ALidThatCannotBeFlattenedIsLeftAlone(string change)
        {
            var file = change.StartsWith("the head")
                ? Game.Skeleton("mining_goblin", json => json["skins"][0]["attachments"]["goblin/head"]["head"]["path"] = "head2",
                    "mining_goblin.png\nsize: 128, 128\nhead2\n  bounds: 0, 0, 64, 64\n")
                : Game.Skeleton("mining_goblin", json => json["animations"].AsObject().Remove("blink"));
            var data = Host.ReadSkeleton(file);
            var lid = Game.At(data, "goblin/eye2", "eye2");
            // FlatLids.Apply is called directly on an already read skeleton and must log nothing
            // for either case.
            var log = Game.Capture(() => FlatLids.Apply(data, BepInEx.Logging.Logger.CreateLogSource("test"), true, true));
            Assert.Equal("", log);
            // Same instance means the attachment was not replaced at all.
            Assert.Same(lid, Game.At(data, "goblin/eye2", "eye2"));
        }
    }
}
