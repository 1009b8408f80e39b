/*
 * Checks the eyelid rig on the momoko_face skeleton. Read with a default Plugin, the lash mesh
 * gains cut vertices and draws from its own black-with-alpha crop of the page, the eye white
 * becomes a clipping attachment ending at the == slot, and the blink shows and hides that slot's
 * attachment. Other tests check that a second read of the same file logs nothing, that turning
 * Momoko off or an unexpected slot layout leaves the face as read, and how KeepLines treats a
 * handful of sample pixels.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Spine;
using UnityEngine;
using Xunit;
using Animation = Spine.Animation;

namespace LwfEyeDrops.Tests
{
    public class EyelidRigTests
    {
        [Fact]
        public void ReadingMomokosFaceSplitsTheLashClipsTheWhiteAndMovesIt()
        {
            using var plugin = new Plugin();
            var data = Game.Read("momoko_face", out var log);
            // The pattern pins the lash crop to 128x65 and needs a pixel count whose first digit
            // is 1 to 9, so a count of 0 fails.
            Assert.Matches(@"\[tex\] momoko_face eyelash 128x65 line pixels=[1-9]", log);
            // split must be a positive whole number; for clip only the first digit is checked,
            // which must be 1 to 9.
            Assert.Matches(@"momoko_face: default/eyelash split=[1-9]\d* clip=[1-9]", log);
            Assert.Contains("momoko_face: eye-white timelines moved in 1 animations", log);

            int equal = data.FindSlot("f_face_==").Index;
            var lash = (MeshAttachment)Game.At(data, "f_face_eyelash", "eyelash");
            // 24 * 2 is the lash's world vertex length as read, as MomokoOffLeavesTheFaceAsRead
            // asserts, so anything larger means vertices were cut in.
            Assert.True(lash.WorldVerticesLength > 24 * 2, "the lash mesh has cut vertices");
            var clip = Assert.IsType<ClippingAttachment>(Game.At(data, "f_face_eyewhite", "eyewhite"));
            // The clip's end slot is the == slot, so clipping by the white stops at that slot in
            // draw order.
            Assert.Same(data.Slots.Items[equal], clip.EndSlot);

            // The == slot shows the white in setup, and hides it while the blink hides the white.
            var skeleton = new Skeleton(data);
            skeleton.SetSkin("default");
            Assert.NotNull(skeleton.Slots.Items[equal].AppliedPose.Attachment);
            Animation blink = data.FindAnimation("blink");
            // The two times fall inside and after the part of the blink where the white is hidden,
            // so the == slot loses its attachment at 0.5 and has it again at 0.8.
            blink.Apply(skeleton, 0, 0.5f, false, null, 1, MixFrom.Setup, false, false, false);
            Assert.Null(skeleton.Slots.Items[equal].AppliedPose.Attachment);
            blink.Apply(skeleton, 0, 0.8f, false, null, 1, MixFrom.Setup, false, false, false);
            Assert.NotNull(skeleton.Slots.Items[equal].AppliedPose.Attachment);

            // The lash draws from its own crop of the page: black, with the line art as alpha.
            var page = ((AtlasRegion)lash.Sequence.GetRegion(0)).page;
            var texture = (Texture2D)((Material)page.rendererObject).mainTexture;
            // The page matches the 128x65 size logged for the lash crop, which shows the lash has
            // its own page rather than the shared one.
            Assert.Equal((128, 65), (page.width, page.height));
            var pixels = texture.GetPixels32();
            // A sum of 0 over r, g and b means every pixel is black; the alpha checks below then
            // need both solid line pixels and fully clear ones.
            Assert.All(pixels, p => Assert.Equal(0, p.r + p.g + p.b));
            Assert.Contains(pixels, p => p.a > 200);
            Assert.Contains(pixels, p => p.a == 0);
        }

        [Fact]
        public void ASecondReadOfTheSameSkeletonLogsNothing()
        {
            using var plugin = new Plugin();
            var file = Game.Skeleton("momoko_face");
            // The first read of the file logs something and the second, of the same file, logs
            // nothing at all.
            Assert.NotEqual("", Game.Capture(() => Host.ReadSkeleton(file)));
            Assert.Equal("", Game.Capture(() => Host.ReadSkeleton(file)));
        }

        [Fact]
        public void MomokoOffLeavesTheFaceAsRead()
        {
            // The settings text turns off only Momoko in the characters section.
            using var plugin = new Plugin("[2. Characters]\nMomoko = false\n");
            var data = Host.ReadSkeleton(Game.Skeleton("momoko_face"));
            Assert.IsType<RegionAttachment>(Game.At(data, "f_face_eyewhite", "eyewhite"));
            // With the rig on, the == slot has a setup attachment, as the first test asserts; here
            // it has none.
            Assert.Null(data.FindSlot("f_face_==").AttachmentName);
            Assert.Equal(24 * 2, ((MeshAttachment)Game.At(data, "f_face_eyelash", "eyelash")).WorldVerticesLength);
        }

        [Theory]
        [InlineData("== has a setup attachment")]
        [InlineData("a draw-order key moves the lash before the white")]
        public void UnexpectedEyeSlotsAreWarnedAboutAndLeftAlone(string change)
        {
            var data = Host.ReadSkeleton(Game.Skeleton("momoko_face", json =>
            {
                if (change.StartsWith("=="))
                    json["slots"][1]["attachment"] = "eyewhite";
                else
                    json["animations"]["blink"]["drawOrder"] = JsonNode.Parse(
                        "[{\"time\":0.2,\"offsets\":[{\"slot\":\"f_face_eyelash\",\"offset\":-2}]}]");
            }));
            // No Plugin is created here; EyelidRig.Apply is called directly, and its log source is
            // named test, which is why the warning reads Warning:test.
            var log = Game.Capture(() => EyelidRig.Apply(data, BepInEx.Logging.Logger.CreateLogSource("test")));
            Assert.Contains("[Warning:test] momoko_face: unexpected eye slots, skipped", log);
            // Left alone means the white is still a region attachment and the lash keeps its 48
            // world vertices.
            Assert.IsType<RegionAttachment>(Game.At(data, "f_face_eyewhite", "eyewhite"));
            Assert.Equal(24 * 2, ((MeshAttachment)Game.At(data, "f_face_eyelash", "eyelash")).WorldVerticesLength);
        }

        [Fact]
        public void KeepLinesClearsSkinAndShadowAndKeepsLinesAsBlackAlpha()
        {
            // In order: light skin, a pink shadow, a dark line, a mid grey and a fully clear
            // pixel.
            var pixels = new[]
            {
                new Color32(255, 225, 210, 255), new Color32(221, 146, 145, 255), new Color32(20, 10, 10, 255),
                new Color32(128, 113, 105, 255), new Color32(0, 0, 0, 0),
            };
            // Two pixels keep some alpha: the dark line at 255 and the mid grey at about half. The
            // skin, the shadow and the already clear pixel end at 0.
            Assert.Equal(2, LashTexture.KeepLines(pixels));
            Assert.Equal(new byte[] { 0, 0, 255 }, pixels.Take(3).Select(p => p.a));
            // The mid grey, 128, 113, 105, keeps a partial alpha near 128 rather than being cut to
            // 0 or 255.
            Assert.InRange(pixels[3].a, 120, 136);
            Assert.Equal(0, pixels[4].a);
            // Every pixel's colour is zeroed, the cleared ones too, so only alpha carries the line
            // art.
            Assert.All(pixels, p => Assert.Equal(0, p.r + p.g + p.b));
        }
    }
}
