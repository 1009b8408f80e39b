// Stand-in for Unity's immediate-mode GL (no rasteriser): Clear fills the active render texture,
// and every primitive sent between Begin and End is kept, with each vertex's texcoord and colour
// and the texture of the last SetPass, so that a run can show what was drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        public sealed class Vertex
        {
            public float x, y, z, u, v;
            public Color color;
        }

        public sealed class Primitive
        {
            public int mode;
            public Texture texture;
            public readonly List<Vertex> vertices = new List<Vertex>();
        }

        /// <summary>Everything drawn so far, oldest first.</summary>
        public static readonly List<Primitive> Drawn = new List<Primitive>();

        internal static Texture Texture;
        static Primitive _open;
        static Color _color = UnityEngine.Color.white;
        static float _u, _v;

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            var target = RenderTexture.active;
            if (clearColor && target != null)
                for (int i = 0; i < target.Pixels.Length; i++) target.Pixels[i] = backgroundColor;
        }

        // Nothing is rasterised, so no matrix is kept: vertices are recorded as sent.
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }

        public static void Begin(int mode) { _open = new Primitive { mode = mode, texture = Texture }; }

        public static void End()
        {
            Drawn.Add(_open);
            _open = null;
        }

        public static void Color(Color c) { _color = c; }

        public static void TexCoord2(float x, float y) { _u = x; _v = y; }

        public static void Vertex3(float x, float y, float z)
        {
            _open.vertices.Add(new Vertex { x = x, y = y, z = z, u = _u, v = _v, color = _color });
        }
    }
}
