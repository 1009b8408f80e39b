// Stand-in for Unity's textures, render targets, materials, shaders and sprites (no GPU): pixels
// live in a Color32 array, row y = atlas v * height from the top; Graphics.Blit copies and
// Texture2D.ReadPixels reads the active render texture. PNG decoding uses StbImageSharp.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal Color32[] Pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// textureFormat, mipChain and linear are ignored: every texture holds plain Color32 pixels
        /// with no mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain) { }

        public Color32[] GetPixels32() { return (Color32[])Pixels.Clone(); }

        public void SetPixels32(Color32[] colors) { Array.Copy(colors, Pixels, Pixels.Length); }

        /// <summary>
        /// Empty, because pixels are used straight from the array; in Unity this is the call that
        /// uploads them to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Pixels[(destY + y) * width + destX + x] =
                        from.Pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        /// <summary>Decodes a PNG into this texture, resizing it.</summary>
        public bool LoadImage(byte[] data)
        {
            var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            width = image.Width;
            height = image.Height;
            Pixels = new Color32[width * height];
            for (int i = 0; i < Pixels.Length; i++)
                Pixels[i] = new Color32(image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3]);
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Unity pools temporaries and reuses them; this always makes a new, all-zero target and
        /// ignores depth, format and colour space.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        /// <summary>Copies the source into the target, scaled by nearest texel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity's Blit, this leaves RenderTexture.active unchanged and ignores the
            // source's filterMode.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] =
                        source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Shader : Object
    {
        static readonly string[] Shipped = { "Sprites/Default", "Spine/Skeleton" };

        Shader(string name) { this.name = name; }

        /// <summary>
        /// Only the two listed names resolve, and each call makes a new Shader, where Unity returns
        /// the same shader object.
        /// </summary>
        public static Shader Find(string name)
        {
            return Array.IndexOf(Shipped, name) >= 0 ? new Shader(name) : null;
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            name = source.name;
            _floats = new Dictionary<string, float>(source._floats);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }

        public void SetFloat(string name, float value) { _floats[name] = value; }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }

        /// <summary>Makes this material's texture the one GL draws with.</summary>
        public bool SetPass(int pass)
        {
            // The pass index is ignored, and the call always returns true.
            GL.Texture = mainTexture;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2[] vertices { get; private set; }
        public Vector2[] uv { get; private set; }
        public ushort[] triangles { get; private set; }

        /// <summary>pivot is a fraction of the rect; the mesh covers the full rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType)
        {
            var p = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            var s = new Sprite { texture = texture, rect = rect, pivot = p, pixelsPerUnit = pixelsPerUnit };
            s.vertices = new Vector2[4];
            s.uv = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                float x = i % 2 * rect.width, y = i / 2 * rect.height;
                s.vertices[i] = new Vector2((x - p.x) / pixelsPerUnit, (y - p.y) / pixelsPerUnit);
                s.uv[i] = new Vector2((rect.x + x) / texture.width, (rect.y + y) / texture.height);
            }
            s.triangles = new ushort[] { 0, 2, 1, 1, 2, 3 };
            return s;
        }
    }
}
