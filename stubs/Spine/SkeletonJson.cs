// Stand-in for the Spine runtime's JSON loader and its Unity asset: reads the subset of Spine's
// JSON export that the skeletons here use (bones, slots, skins with region, mesh and clipping
// attachments, and animations) against an atlas.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

namespace Spine.Unity
{
    public class SkeletonDataAsset : ScriptableObject
    {
        SkeletonData _data;

        /// <summary>Path of the JSON export; its atlas lies beside it with the extension .atlas.</summary>
        public string skeletonJSON;
        /// <summary>
        /// spine-unity's SkeletonDataAsset starts scale at 0.01; this stub starts it at 1, so bone
        /// positions, sizes and vertices are read unscaled unless it is set.
        /// </summary>
        public float scale = 1f;

        /// <summary>Reads the skeleton the first time and keeps it.</summary>
        public SkeletonData GetSkeletonData(bool quiet)
        {
            // The quiet flag is ignored here, and the atlas is always the .atlas file beside the
            // JSON path. spine-unity instead takes the JSON as a TextAsset, takes atlases from its
            // atlas assets, and logs read errors unless quiet is set.
            return _data ??= ReadSkeletonData(skeletonJSON, new Atlas(Path.ChangeExtension(skeletonJSON, ".atlas")), scale);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SkeletonData ReadSkeletonData(string path, Atlas atlas, float scale)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return SkeletonJson.Read(doc.RootElement, Path.GetFileNameWithoutExtension(path), atlas, scale);
        }
    }

    public class SkeletonRenderer : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
    }
}

namespace Spine
{
    static class SkeletonJson
    {
        /// <summary>
        /// Events and IK, transform and path constraints are not read at all, where the Spine
        /// runtime reads them into the skeleton data.
        /// </summary>
        internal static SkeletonData Read(JsonElement root, string name, Atlas atlas, float scale)
        {
            var data = new SkeletonData { Name = name };
            if (root.TryGetProperty("skeleton", out var skeleton)) data.Hash = Str(skeleton, "hash");
            foreach (var b in root.GetProperty("bones").EnumerateArray())
            {
                var parent = Str(b, "parent");
                data.Bones.Add(new BoneData
                {
                    Index = data.Bones.Count, Name = Str(b, "name"),
                    Parent = parent == null ? null : data.FindBone(parent),
                    X = Num(b, "x", 0) * scale, Y = Num(b, "y", 0) * scale, Rotation = Num(b, "rotation", 0),
                    ScaleX = Num(b, "scaleX", 1), ScaleY = Num(b, "scaleY", 1),
                });
            }
            if (root.TryGetProperty("slots", out var slots))
                foreach (var s in slots.EnumerateArray())
                    data.Slots.Add(new SlotData
                    {
                        Index = data.Slots.Count, Name = Str(s, "name"), BoneData = data.FindBone(Str(s, "bone")),
                        AttachmentName = Str(s, "attachment"), Color = Hex(Str(s, "color")),
                        BlendMode = Str(s, "blend") == null ? BlendMode.Normal
                            : (BlendMode)Enum.Parse(typeof(BlendMode), Str(s, "blend"), true),
                    });
            var clipEnds = new List<(ClippingAttachment, string)>();
            if (root.TryGetProperty("skins", out var skins))
                foreach (var s in skins.EnumerateArray())
                {
                    var skin = new Skin(Str(s, "name"));
                    if (s.TryGetProperty("attachments", out var bySlot))
                        foreach (var slot in bySlot.EnumerateObject())
                            foreach (var a in slot.Value.EnumerateObject())
                                skin.SetAttachment(data.FindSlot(slot.Name).Index, a.Name,
                                    ReadAttachment(a.Value, a.Name, atlas, scale, clipEnds));
                    data.Skins.Add(skin);
                }
            foreach (var (clip, end) in clipEnds) clip.EndSlot = data.FindSlot(end);
            if (root.TryGetProperty("animations", out var animations))
                foreach (var a in animations.EnumerateObject()) data.Animations.Add(ReadAnimation(a.Value, a.Name, data, scale));
            return data;
        }

        static Attachment ReadAttachment(JsonElement a, string name, Atlas atlas, float scale,
            List<(ClippingAttachment, string)> clipEnds)
        {
            var type = Str(a, "type") ?? "region";
            if (type == "clipping")
            {
                var clip = new ClippingAttachment(name);
                ReadVertices(a, clip, Num(a, "vertexCount", Floats(a, "vertices").Length / 2) * 2, scale);
                clipEnds.Add((clip, Str(a, "end")));
                return clip;
            }
            var path = Str(a, "path") ?? name;
            var sequence = new Sequence(1);
            sequence.Regions[0] = atlas.FindRegion(path) ?? throw new InvalidDataException("Region not found in atlas: " + path);
            if (type == "region")
            {
                var region = new RegionAttachment(name, sequence)
                {
                    X = Num(a, "x", 0) * scale, Y = Num(a, "y", 0) * scale, Rotation = Num(a, "rotation", 0),
                    ScaleX = Num(a, "scaleX", 1), ScaleY = Num(a, "scaleY", 1),
                    Width = Num(a, "width", 32) * scale, Height = Num(a, "height", 32) * scale, Color = Hex(Str(a, "color")),
                };
                region.UpdateSequence();
                return region;
            }
            // The Spine runtime also reads bounding box, path, point and linked mesh attachments;
            // this stub throws for each of them.
            if (type != "mesh") throw new InvalidDataException("Unsupported attachment type: " + type);
            var mesh = new MeshAttachment(name, sequence)
            {
                Path = path, RegionUVs = Floats(a, "uvs"), HullLength = (int)Num(a, "hull", 0) * 2,
                Width = Num(a, "width", 0) * scale, Height = Num(a, "height", 0) * scale,
            };
            mesh.Triangles = Array.ConvertAll(Floats(a, "triangles"), f => (int)f);
            if (a.TryGetProperty("edges", out _)) mesh.Edges = Array.ConvertAll(Floats(a, "edges"), f => (int)f);
            mesh.SetColor(Hex(Str(a, "color")));
            ReadVertices(a, mesh, mesh.RegionUVs.Length, scale);
            mesh.UpdateSequence();
            return mesh;
        }

        /// <summary>Unweighted vertices are x, y pairs; weighted ones a bone count, then bone, x, y, weight per bone.</summary>
        static void ReadVertices(JsonElement a, VertexAttachment attachment, float verticesLength, float scale)
        {
            var values = Floats(a, "vertices");
            attachment.WorldVerticesLength = (int)verticesLength;
            if (values.Length == (int)verticesLength)
            {
                attachment.Vertices = Array.ConvertAll(values, v => v * scale);
                return;
            }
            var bones = new List<int>();
            var weights = new List<float>();
            for (int i = 0; i < values.Length;)
            {
                int count = (int)values[i++];
                bones.Add(count);
                for (int end = i + count * 4; i < end; i += 4)
                {
                    bones.Add((int)values[i]);
                    weights.Add(values[i + 1] * scale);
                    weights.Add(values[i + 2] * scale);
                    weights.Add(values[i + 3]);
                }
            }
            attachment.Bones = bones.ToArray();
            attachment.Vertices = weights.ToArray();
        }

        /// <summary>
        /// Only attachment, translate, rotate and draw order keys are read, and any curve on a key
        /// is ignored. The Spine runtime also reads scale, shear, colour, deform, event and
        /// constraint timelines, along with their bezier curves.
        /// </summary>
        static Animation ReadAnimation(JsonElement a, string name, SkeletonData data, float scale)
        {
            var timelines = new ExposedList<Timeline>();
            var bones = new List<int>();
            float duration = 0;
            if (a.TryGetProperty("slots", out var slots))
                foreach (var slot in slots.EnumerateObject())
                    if (slot.Value.TryGetProperty("attachment", out var keys))
                    {
                        var tl = new AttachmentTimeline(keys.GetArrayLength(), data.FindSlot(slot.Name).Index);
                        int i = 0;
                        foreach (var k in keys.EnumerateArray()) tl.SetFrame(i++, Num(k, "time", 0), Str(k, "name"));
                        timelines.Add(tl);
                    }
            if (a.TryGetProperty("bones", out var boneKeys))
                foreach (var bone in boneKeys.EnumerateObject())
                {
                    int index = data.FindBone(bone.Name).Index;
                    bones.Add(index);
                    if (bone.Value.TryGetProperty("translate", out var keys))
                    {
                        var tl = new TranslateTimeline(keys.GetArrayLength(), index);
                        int i = 0;
                        foreach (var k in keys.EnumerateArray())
                        {
                            tl.Frames[i] = Num(k, "time", 0);
                            tl.X[i] = Num(k, "x", 0) * scale;
                            tl.Y[i++] = Num(k, "y", 0) * scale;
                        }
                        timelines.Add(tl);
                    }
                    if (bone.Value.TryGetProperty("rotate", out keys))
                    {
                        var tl = new RotateTimeline(keys.GetArrayLength(), index);
                        int i = 0;
                        foreach (var k in keys.EnumerateArray())
                        {
                            tl.Frames[i] = Num(k, "time", 0);
                            tl.Degrees[i++] = Num(k, "value", 0);
                        }
                        timelines.Add(tl);
                    }
                }
            if (a.TryGetProperty("drawOrder", out var orders))
            {
                var tl = new DrawOrderTimeline(orders.GetArrayLength());
                int i = 0;
                foreach (var k in orders.EnumerateArray())
                {
                    tl.Frames[i] = Num(k, "time", 0);
                    tl.DrawOrders[i++] = k.TryGetProperty("offsets", out var offsets) ? DrawOrder(offsets, data) : null;
                }
                timelines.Add(tl);
            }
            foreach (var tl in timelines)
                foreach (var t in tl.Frames) duration = Math.Max(duration, t);
            return new Animation(name, timelines, duration, bones.ToArray());
        }

        /// <summary>Each listed slot moves by its offset; the others keep their order in the gaps.</summary>
        static int[] DrawOrder(JsonElement offsets, SkeletonData data)
        {
            int n = data.Slots.Count, original = 0;
            var order = new int[n];
            Array.Fill(order, -1);
            var unchanged = new List<int>();
            foreach (var o in offsets.EnumerateArray())
            {
                int slot = data.FindSlot(Str(o, "slot")).Index;
                while (original != slot) unchanged.Add(original++);
                order[original + (int)Num(o, "offset", 0)] = original++;
            }
            while (original < n) unchanged.Add(original++);
            for (int i = n - 1; i >= 0; i--)
                if (order[i] == -1)
                {
                    order[i] = unchanged[unchanged.Count - 1];
                    unchanged.RemoveAt(unchanged.Count - 1);
                }
            return order;
        }

        static string Str(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        static float Num(JsonElement e, string name, float fallback)
        {
            return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : fallback;
        }

        static float[] Floats(JsonElement e, string name)
        {
            var list = new List<float>();
            foreach (var v in e.GetProperty(name).EnumerateArray()) list.Add(v.GetSingle());
            return list.ToArray();
        }

        static Color Hex(string rgba)
        {
            if (rgba == null) return Color.white;
            float C(int i) => int.Parse(rgba.Substring(i, 2), NumberStyles.HexNumber) / 255f;
            return new Color(C(0), C(2), C(4), rgba.Length >= 8 ? C(6) : 1f);
        }
    }
}
