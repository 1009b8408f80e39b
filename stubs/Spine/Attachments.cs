// Stand-in for the Spine runtime's attachments and atlas: region quads, weighted and unweighted
// meshes, clipping polygons, sequences of texture regions, and atlas pages whose renderer object
// is a Material with the page's texture.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Spine
{
    public abstract class Attachment
    {
        protected Attachment(string name) { Name = name; }

        public string Name { get; }
    }

    public abstract class VertexAttachment : Attachment
    {
        protected VertexAttachment(string name) : base(name) { }

        /// <summary>Null for an unweighted attachment; else per vertex a count, then that many bone indices.</summary>
        public int[] Bones { get; set; }
        /// <summary>Unweighted: x, y per vertex, local to the slot's bone. Weighted: x, y, weight per bone.</summary>
        public float[] Vertices { get; set; }
        public int WorldVerticesLength { get; set; }

        /// <summary>start and count are in floats, two per vertex.</summary>
        public void ComputeWorldVertices(Skeleton skeleton, Slot slot, int start, int count,
            float[] worldVertices, int offset, int stride)
        {
            // The slot's deform values are never used here; the Spine runtime reads the slot's
            // deform vertices in place of Vertices whenever it has any.
            int end = offset + count / 2 * stride;
            if (Bones == null)
            {
                var bp = slot.Bone.AppliedPose;
                for (int v = start, w = offset; w < end; v += 2, w += stride)
                    bp.LocalToWorld(Vertices[v], Vertices[v + 1], out worldVertices[w], out worldVertices[w + 1]);
                return;
            }
            int b = 0, f = 0;
            for (int i = 0; i < start / 2; i++)
            {
                int n = Bones[b];
                b += n + 1;
                f += n * 3;
            }
            for (int w = offset; w < end; w += stride)
            {
                float wx = 0, wy = 0;
                for (int n = Bones[b++]; n > 0; n--, b++, f += 3)
                {
                    var bp = skeleton.Bones.Items[Bones[b]].AppliedPose;
                    float vx = Vertices[f], vy = Vertices[f + 1], weight = Vertices[f + 2];
                    wx += (vx * bp.A + vy * bp.B + bp.WorldX) * weight;
                    wy += (vx * bp.C + vy * bp.D + bp.WorldY) * weight;
                }
                worldVertices[w] = wx;
                worldVertices[w + 1] = wy;
            }
        }
    }

    public class MeshAttachment : VertexAttachment
    {
        Color _color = Color.white;

        public MeshAttachment(string name, Sequence sequence) : base(name) { Sequence = sequence; }

        public Sequence Sequence { get; }
        public float[] RegionUVs { get; set; }
        public int[] Triangles { get; set; }
        public int HullLength { get; set; }
        public int[] Edges { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public string Path { get; set; }
        /// <summary>The mesh a linked mesh shares its vertices with; null for an ordinary mesh.</summary>
        public MeshAttachment SourceMesh { get; set; }

        public Color GetColor() { return _color; }
        public void SetColor(Color color) { _color = color; }

        /// <summary>Maps RegionUVs into every region of the sequence.</summary>
        public void UpdateSequence() { Sequence.Update(RegionUVs); }
    }

    public class RegionAttachment : Attachment
    {
        internal float X, Y, Rotation, ScaleX = 1, ScaleY = 1, Width, Height;
        internal Color Color = Color.white;

        public RegionAttachment(string name, Sequence sequence) : base(name) { Sequence = sequence; }

        public Sequence Sequence { get; }

        public Color GetColor() { return Color; }

        /// <summary>The corners in the bone's frame: bottom-left, upper-left, upper-right, bottom-right.</summary>
        public float[] GetOffsets(SlotPose pose)
        {
            // pose is ignored here and the corners come from Width and Height alone; the Spine
            // runtime takes them from the sequence region the pose selects, using that region's
            // offsets and original size.
            double r = Rotation * Math.PI / 180;
            float cos = (float)Math.Cos(r), sin = (float)Math.Sin(r);
            float hw = Width / 2 * ScaleX, hh = Height / 2 * ScaleY;
            float[] local = { -hw, -hh, -hw, hh, hw, hh, hw, -hh };
            var o = new float[8];
            for (int i = 0; i < 8; i += 2)
            {
                o[i] = local[i] * cos - local[i + 1] * sin + X;
                o[i + 1] = local[i] * sin + local[i + 1] * cos + Y;
            }
            return o;
        }

        public void ComputeWorldVertices(Slot slot, float[] offsets, float[] worldVertices, int offset, int stride)
        {
            var bp = slot.Bone.AppliedPose;
            for (int i = 0; i < 8; i += 2, offset += stride)
                bp.LocalToWorld(offsets[i], offsets[i + 1], out worldVertices[offset], out worldVertices[offset + 1]);
        }

        internal void UpdateSequence() { Sequence.Update(new float[] { 0, 1, 0, 0, 1, 0, 1, 1 }); }
    }

    public class ClippingAttachment : VertexAttachment
    {
        public ClippingAttachment(string name) : base(name) { }

        /// <summary>The last slot the clip applies to.</summary>
        public SlotData EndSlot { get; set; }
    }

    public class Sequence
    {
        float[][] _uvs;

        public Sequence(int count)
        {
            Regions = new TextureRegion[count];
            _uvs = new float[count][];
        }

        public Sequence(Sequence other)
        {
            Regions = (TextureRegion[])other.Regions.Clone();
            _uvs = (float[][])other._uvs.Clone();
        }

        public TextureRegion[] Regions { get; }

        public TextureRegion GetRegion(int index) { return Regions[index]; }
        public float[] GetUVs(int index) { return _uvs[index]; }

        /// <summary>
        /// A SequenceIndex of -1 gives the first region here; in the Spine runtime it gives the
        /// sequence's setup index.
        /// </summary>
        public int ResolveIndex(SlotPose pose) { return Math.Min(Math.Max(0, pose.SequenceIndex), Regions.Length - 1); }

        /// <summary>Region UVs of 0..1 map linearly onto each region's u..u2 and v..v2.</summary>
        internal void Update(float[] regionUVs)
        {
            // Rotated atlas regions are mapped the same as unrotated ones here; the Spine runtime
            // swaps the UV axes for a region with degrees set.
            for (int r = 0; r < Regions.Length; r++)
            {
                var region = Regions[r];
                var uvs = new float[regionUVs.Length];
                for (int i = 0; i < uvs.Length; i += 2)
                {
                    uvs[i] = region.u + regionUVs[i] * (region.u2 - region.u);
                    uvs[i + 1] = region.v + regionUVs[i + 1] * (region.v2 - region.v);
                }
                _uvs[r] = uvs;
            }
        }
    }

    public class TextureRegion
    {
        public float u, v, u2, v2;
        public int width, height;
    }

    public class AtlasRegion : TextureRegion
    {
        public string name;
        public AtlasPage page;
        public int x, y, originalWidth, originalHeight, degrees;
        public float offsetX, offsetY;
        public bool rotate;

        public AtlasRegion Clone() { return (AtlasRegion)MemberwiseClone(); }
    }

    public class AtlasPage
    {
        public string name;
        public int width, height;
        public bool pma;
        public object rendererObject;

        public AtlasPage Clone() { return (AtlasPage)MemberwiseClone(); }
    }

    /// <summary>
    /// Reads a .atlas file: a page line (its PNG) with size and pma, then region names, each with
    /// its bounds.
    /// </summary>
    public class Atlas
    {
        readonly List<AtlasRegion> _regions = new List<AtlasRegion>();

        public Atlas(string path)
        {
            AtlasPage page = null;
            AtlasRegion region = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                int colon = line.IndexOf(':');
                if (colon < 0 && line.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = System.IO.Path.GetFileNameWithoutExtension(line) };
                    tex.LoadImage(File.ReadAllBytes(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), line)));
                    var material = new Material(Shader.Find("Spine/Skeleton")) { name = tex.name, mainTexture = tex };
                    page = new AtlasPage { name = line, width = tex.width, height = tex.height, rendererObject = material };
                    region = null;
                }
                else if (colon < 0)
                    _regions.Add(region = new AtlasRegion { name = line, page = page });
                else
                {
                    var key = line.Substring(0, colon).Trim();
                    var values = line.Substring(colon + 1).Split(',');
                    if (region == null && key == "pma") page.pma = values[0].Trim() == "true";
                    if (region == null && key == "size")
                    {
                        page.width = int.Parse(values[0].Trim());
                        page.height = int.Parse(values[1].Trim());
                    }
                    // Only the page line, size, pma, region names and bounds are read here. Keys
                    // such as offsets and rotate are skipped, so rotate stays false and the
                    // original size equals the bounds; the Spine runtime reads these keys.
                    if (region != null && key == "bounds")
                    {
                        int[] b = Array.ConvertAll(values, s => int.Parse(s.Trim()));
                        region.x = b[0]; region.y = b[1];
                        region.width = region.originalWidth = b[2];
                        region.height = region.originalHeight = b[3];
                        region.u = b[0] / (float)page.width; region.v = b[1] / (float)page.height;
                        region.u2 = (b[0] + b[2]) / (float)page.width; region.v2 = (b[1] + b[3]) / (float)page.height;
                    }
                }
            }
        }

        public AtlasRegion FindRegion(string name)
        {
            return _regions.Find(r => r.name == name);
        }
    }
}
