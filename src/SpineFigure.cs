/*
 * Turns a familiar's Spine skeleton into cached lists of textured triangles and replays them with
 * immediate-mode GL. Load finds the preview prefab address, from FamMaster's boot parameters or
 * else a fixed table, loads it synchronously through Addressables and keeps its SkeletonData.
 * GetPose has Collect apply one animation frame, gather region and mesh attachments into Batches
 * in draw order through CollectBatches and measure their bounds; the result is cached. Draw then
 * scales those skeleton coordinates onto a target rectangle, with one unlit material per atlas
 * texture from Unlit.
 */
using System;
using System.Collections.Generic;
using Fams.EditIfFamAdd;
using HarmonyLib;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;
using Texture = UnityEngine.Texture;

namespace LwfEyeDrops
{
    // Draws a familiar's Spine rig, taken from its preview prefab, with an
    // unlit material. Sampled poses are cached by (fam, skin, animation, time).
    internal static class SpineFigure
    {
        // Used when the fam's boot parameters give no preview address.
        private static readonly Dictionary<FamType, string> FallbackAddress =
            new Dictionary<FamType, string>
            {
                {FamType.Goblin,    "Assets/Prefab/Fams/GoblinPivotPreview.prefab"},
                {FamType.Salamander,"Assets/Prefab/Fams/Previews/SalamanderPivotPreview.prefab"},
                {FamType.Slime,     "Assets/Prefab/Fams/SmelterPivotPreview.prefab"},
                {FamType.Alraune,   "Assets/Prefab/Fams/Previews/AlraunePivotPreview.prefab"},
                {FamType.Raven,     "Assets/Prefab/Fams/RavenPivotPreview.prefab"},
            };

        private static readonly Dictionary<FamType, SkeletonData> Loaded =
            new Dictionary<FamType, SkeletonData>();

        /// <summary>
        /// Keyed by fam, skin, animation and time joined with slashes, e.g. Goblin/f/f/act_idle/0
        /// for FakeIdIcon's pose.
        /// </summary>
        private static readonly Dictionary<string, Pose> Poses =
            new Dictionary<string, Pose>();

        private static readonly Dictionary<Texture, Material> UnlitCache =
            new Dictionary<Texture, Material>();

        /// <summary>
        /// Tried in order; the first that Shader.Find returns is used.
        /// </summary>
        private static readonly string[] UnlitShaders =
            {"Spine/Skeleton", "Universal Render Pipeline/Spine/Skeleton"};

        // One draw call. Vertices are skeleton world coordinates.
        internal sealed class Batch
        {
            /// <summary>
            /// Vertices and UVs hold x,y pairs; Triangles index those pairs, and Color is set once
            /// for the whole batch.
            /// </summary>
            public Material Material;
            public float[] Vertices;
            public float[] UVs;
            public int[] Triangles;
            public Color Color;
        }

        internal sealed class Pose
        {
            internal List<Batch> Batches;
            /// <summary>
            /// Bounds over every vertex of every batch, in skeleton units; Draw measures from MinX
            /// and MinY.
            /// </summary>
            internal float MinX, MinY, MaxX, MaxY;
            internal float Width => MaxX - MinX;
            internal float Height => MaxY - MinY;
        }

        internal static SkeletonData Load(FamType fam)
        {
            // A stored null is reloaded; failures throw and store nothing.
            if (Loaded.TryGetValue(fam, out var data) && data != null)
                return data;

            string address = null;
            var master = FamMaster.Instance;
            // PreviewAddress is read by property name through Traverse; a null or empty result
            // falls back to FallbackAddress, and a familiar in neither throws.
            if (master != null && master.ParamsOnBoot.ContainsKey(fam))
                address = Traverse.Create(master.ParamsOnBoot[fam])
                    .Property("PreviewAddress").GetValue<string>();
            if (string.IsNullOrEmpty(address) && !FallbackAddress.TryGetValue(fam, out address))
                throw new InvalidOperationException("no preview prefab for " + fam);

            // WaitForCompletion blocks until the prefab loads, and the renderer search includes
            // inactive children.
            var prefab = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
            var renderer = prefab != null ? prefab.GetComponentInChildren<SkeletonRenderer>(true) : null;
            if (renderer == null || renderer.skeletonDataAsset == null)
                throw new InvalidOperationException("no skeleton in " + address);
            data = renderer.skeletonDataAsset.GetSkeletonData(true);
            if (data == null)
                throw new InvalidOperationException("skeleton data not read: " + address);
            Loaded[fam] = data;
            return data;
        }

        internal static Pose GetPose(FamType fam, string skin, string animation, float time)
        {
            var key = fam + "/" + skin + "/" + animation + "/" + time;
            if (Poses.TryGetValue(key, out var cached))
                return cached;
            // A Collect that throws stores nothing, so the pose is tried again next time.
            var pose = Collect(Load(fam), skin, animation, time);
            Poses[key] = pose;
            return pose;
        }

        // left, bottom: where the lower-left corner of the pose's bounds lands.
        internal static void Draw(Pose p, float scale, float left, float bottom)
        {
            foreach (var batch in p.Batches)
            {
                // SetPass comes before each GL.Begin, so each batch draws with its own material
                // and texture.
                batch.Material.SetPass(0);
                GL.Begin(GL.TRIANGLES);
                GL.Color(batch.Color);
                foreach (var i in batch.Triangles)
                {
                    GL.TexCoord2(batch.UVs[i * 2], batch.UVs[i * 2 + 1]);
                    // With scale 2, a vertex at (MinX + 10, MinY) lands at (left + 20, bottom).
                    GL.Vertex3(left + (batch.Vertices[i * 2] - p.MinX) * scale,
                               bottom + (batch.Vertices[i * 2 + 1] - p.MinY) * scale, 0f);
                }
                GL.End();
            }
        }

        private static Pose Collect(SkeletonData data, string skin, string animation, float time)
        {
            // A new Skeleton each call; the skin is checked, set and followed by SetupPose so
            // slots and bones start from setup before the animation is applied at time with full
            // alpha and no event list.
            var skeleton = new Skeleton(data);
            if (data.FindSkin(skin) == null)
                throw new InvalidOperationException(data.Name + ": skin not found: " + skin);
            skeleton.SetSkin(skin);
            skeleton.SetupPose();
            var anim = data.FindAnimation(animation);
            if (anim == null)
                throw new InvalidOperationException(data.Name + ": animation not found: " + animation);
            anim.Apply(skeleton, 0, time, true, null, 1f, MixFrom.Setup, false, false, false);
            // World transforms must be updated after the animation, since the vertex computations
            // in CollectBatches read them.
            skeleton.UpdateWorldTransform(Spine.Physics.Pose);

            var batches = CollectBatches(skeleton);
            // Throwing on an empty result keeps Width and Height from being taken from the
            // MaxValue and MinValue seeds.
            if (batches.Count == 0)
                throw new InvalidOperationException(data.Name + ": nothing to draw");
            var pose = new Pose { Batches = batches };
            pose.MinX = pose.MinY = float.MaxValue;
            pose.MaxX = pose.MaxY = float.MinValue;
            foreach (var b in batches)
                for (var i = 0; i + 1 < b.Vertices.Length; i += 2)
                {
                    pose.MinX = Math.Min(pose.MinX, b.Vertices[i]);
                    pose.MaxX = Math.Max(pose.MaxX, b.Vertices[i]);
                    pose.MinY = Math.Min(pose.MinY, b.Vertices[i + 1]);
                    pose.MaxY = Math.Max(pose.MaxY, b.Vertices[i + 1]);
                }
            return pose;
        }

        // One material per atlas texture, created on demand and kept for the
        // session.
        private static Material Unlit(Texture tex, bool pma)
        {
            if (UnlitCache.TryGetValue(tex, out var cached) && cached != null)
                return cached;
            Shader shader = null;
            foreach (var name in UnlitShaders)
            {
                shader = Shader.Find(name);
                if (shader != null)
                    break;
            }
            if (shader == null)
                throw new InvalidOperationException("unlit Spine shader not found");
            var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            material.mainTexture = tex;
            // Straight-alpha atlases switch the shader through both the _StraightAlphaInput float
            // and the matching keyword.
            if (!pma)
            {
                material.SetFloat("_StraightAlphaInput", 1f);
                material.EnableKeyword("_STRAIGHT_ALPHA_INPUT");
            }
            UnlitCache[tex] = material;
            return material;
        }

        // Region and mesh attachments in draw order, with clipping applied.
        private static List<Batch> CollectBatches(Skeleton sk)
        {
            // One clipper spans the walk: a clipping attachment starts it at its slot,
            // ClipEnd(slot) after each slot ends a clip whose end slot this is, and the final
            // ClipEnd closes any clip still open.
            var batches = new List<Batch>();
            var clipper = new SkeletonClipping();
            var color = sk.GetColor();
            var slots = sk.DrawOrder.AppliedPose;
            for (var s = 0; s < slots.Count; s++)
            {
                var slot = slots.Items[s];
                // A slot whose bone is inactive draws nothing but still gets ClipEnd, so a clip
                // ending there is closed.
                if (!slot.Bone.Active)
                {
                    clipper.ClipEnd(slot);
                    continue;
                }
                var slotPose = slot.AppliedPose;
                var attachment = slotPose.Attachment;
                float[] verts = null;
                float[] uvs = null;
                int[] tris = null;
                TextureRegion region = null;
                var attachmentColor = Color.white;

                if (attachment is RegionAttachment regionAttachment)
                {
                    // A region is four corners at stride 2, split into two triangles 0-1-2 and
                    // 2-3-0.
                    verts = new float[8];
                    regionAttachment.ComputeWorldVertices(slot, regionAttachment.GetOffsets(slotPose),
                        verts, 0, 2);
                    // The sequence index picks the frame whose UVs and region are used.
                    var i = regionAttachment.Sequence.ResolveIndex(slotPose);
                    uvs = regionAttachment.Sequence.GetUVs(i);
                    region = regionAttachment.Sequence.GetRegion(i);
                    tris = new[] {0, 1, 2, 2, 3, 0};
                    attachmentColor = regionAttachment.GetColor();
                }
                else if (attachment is MeshAttachment mesh)
                {
                    // WorldVerticesLength counts floats, two per vertex, so the array holds
                    // exactly the computed x,y pairs.
                    var count = mesh.WorldVerticesLength;
                    verts = new float[count];
                    mesh.ComputeWorldVertices(sk, slot, 0, count, verts, 0, 2);
                    var i = mesh.Sequence.ResolveIndex(slotPose);
                    uvs = mesh.Sequence.GetUVs(i);
                    region = mesh.Sequence.GetRegion(i);
                    tris = mesh.Triangles;
                    attachmentColor = mesh.GetColor();
                }
                else if (attachment is ClippingAttachment clip)
                {
                    clipper.ClipStart(sk, slot, clip);
                    continue;
                }

                if (verts != null && region != null)
                {
                    // Skeleton, slot and attachment colours multiply; a product with zero alpha is
                    // skipped entirely.
                    var slotColor = color * slotPose.GetColor() * attachmentColor;
                    if (slotColor.a > 0f)
                    {
                        if (clipper.IsClipping)
                        {
                            // While a clip is open, the attachment's arrays are replaced by the
                            // clipper's clipped vertices, UVs and triangles.
                            clipper.ClipTriangles(verts, tris, tris.Length, uvs);
                            verts = clipper.ClippedVertices.ToArray();
                            uvs = clipper.ClippedUVs.ToArray();
                            tris = clipper.ClippedTriangles.ToArray();
                        }
                        // The texture comes from the atlas page's renderer material; if any link
                        // is missing, or clipping left no triangles, the attachment adds no batch.
                        var atlasRegion = region as AtlasRegion;
                        var page = atlasRegion != null ? atlasRegion.page : null;
                        var atlasMat = page != null ? page.rendererObject as Material : null;
                        var tex = atlasMat != null ? atlasMat.mainTexture : null;
                        if (tex != null && tris.Length > 0)
                        {
                            // Additive slots are drawn with zero alpha.
                            var pma = atlasRegion.page.pma;
                            var alpha = slot.Data.BlendMode == BlendMode.Additive ? 0f : slotColor.a;
                            // Premultiplied pages get the RGB scaled by alpha: colour (1, 0.5,
                            // 0.5, 0.5) becomes (0.5, 0.25, 0.25, 0.5), or alpha 0 for an additive
                            // slot.
                            var final = pma
                                ? new Color(slotColor.r * slotColor.a, slotColor.g * slotColor.a,
                                            slotColor.b * slotColor.a, alpha)
                                : new Color(slotColor.r, slotColor.g, slotColor.b, alpha);
                            batches.Add(new Batch
                            {
                                Material = Unlit(tex, pma),
                                Vertices = verts,
                                UVs = uvs,
                                Triangles = tris,
                                Color = final,
                            });
                        }
                    }
                }
                clipper.ClipEnd(slot);
            }
            clipper.ClipEnd();
            return batches;
        }
    }
}
