// Stand-in for the Spine runtime's clipping: triangles of the slots under a clipping attachment are
// cut to its polygon (concave ones too, split into triangles by ear clipping), with UVs
// interpolated.
using System;
using System.Collections.Generic;

namespace Spine
{
    public class SkeletonClipping
    {
        readonly List<float[]> _pieces = new List<float[]>();
        ClippingAttachment _clip;

        public ExposedList<float> ClippedVertices { get; } = new ExposedList<float>();
        public ExposedList<float> ClippedUVs { get; } = new ExposedList<float>();
        public ExposedList<int> ClippedTriangles { get; } = new ExposedList<int>();

        public bool IsClipping => _clip != null;

        public int ClipStart(Skeleton skeleton, Slot slot, ClippingAttachment clip)
        {
            if (_clip != null) return 0;
            int n = clip.WorldVerticesLength / 2;
            if (n < 3) return 0;
            var polygon = new float[n * 2];
            clip.ComputeWorldVertices(skeleton, slot, 0, polygon.Length, polygon, 0, 2);
            _clip = clip;
            // The clip is split into triangles only; the Spine runtime merges them into larger
            // convex polygons, so the clipped output here can have more pieces and vertices.
            Triangulate(polygon);
            // Returns the polygon's vertex count here; the Spine runtime returns the number of
            // convex polygons it split the clip into.
            return n;
        }

        public void ClipEnd(Slot slot)
        {
            if (_clip != null && _clip.EndSlot == slot.Data) ClipEnd();
        }

        public void ClipEnd()
        {
            _clip = null;
            _pieces.Clear();
        }

        public void ClipTriangles(float[] vertices, int[] triangles, int trianglesLength, float[] uvs)
        {
            ClippedVertices.Clear();
            ClippedUVs.Clear();
            ClippedTriangles.Clear();
            for (int t = 0; t < trianglesLength; t += 3)
            {
                int a = triangles[t] * 2, b = triangles[t + 1] * 2, c = triangles[t + 2] * 2;
                var tri = new[] { vertices[a], vertices[a + 1], vertices[b], vertices[b + 1], vertices[c], vertices[c + 1] };
                float den = (tri[3] - tri[5]) * (tri[0] - tri[4]) + (tri[4] - tri[2]) * (tri[1] - tri[5]);
                if (Math.Abs(den) < 1e-12f) continue;
                foreach (var piece in _pieces)
                {
                    var poly = new List<float>(tri);
                    for (int e = 0; e < 6 && poly.Count >= 6; e += 2)
                        poly = ClipEdge(poly, piece[e], piece[e + 1], piece[(e + 2) % 6], piece[(e + 3) % 6]);
                    if (poly.Count < 6) continue;
                    int first = ClippedVertices.Count / 2;
                    for (int i = 0; i < poly.Count; i += 2)
                    {
                        float x = poly[i], y = poly[i + 1];
                        float wa = ((tri[3] - tri[5]) * (x - tri[4]) + (tri[4] - tri[2]) * (y - tri[5])) / den;
                        float wb = ((tri[5] - tri[1]) * (x - tri[4]) + (tri[0] - tri[4]) * (y - tri[5])) / den;
                        float wc = 1 - wa - wb;
                        ClippedVertices.Add(x);
                        ClippedVertices.Add(y);
                        ClippedUVs.Add(uvs[a] * wa + uvs[b] * wb + uvs[c] * wc);
                        ClippedUVs.Add(uvs[a + 1] * wa + uvs[b + 1] * wb + uvs[c + 1] * wc);
                    }
                    for (int i = 2; i < poly.Count / 2; i++)
                    {
                        ClippedTriangles.Add(first);
                        ClippedTriangles.Add(first + i - 1);
                        ClippedTriangles.Add(first + i);
                    }
                }
            }
        }

        /// <summary>Keeps the part of the polygon left of the edge from (x0, y0) to (x1, y1).</summary>
        static List<float> ClipEdge(List<float> poly, float x0, float y0, float x1, float y1)
        {
            var o = new List<float>();
            int n = poly.Count / 2;
            for (int i = 0; i < n; i++)
            {
                float ax = poly[i * 2], ay = poly[i * 2 + 1];
                float bx = poly[(i + 1) % n * 2], by = poly[(i + 1) % n * 2 + 1];
                float da = (x1 - x0) * (ay - y0) - (y1 - y0) * (ax - x0);
                float db = (x1 - x0) * (by - y0) - (y1 - y0) * (bx - x0);
                if (da >= 0) { o.Add(ax); o.Add(ay); }
                if ((da >= 0) != (db >= 0))
                {
                    float t = da / (da - db);
                    o.Add(ax + (bx - ax) * t);
                    o.Add(ay + (by - ay) * t);
                }
            }
            return o;
        }

        /// <summary>Ear clipping into counter-clockwise triangles.</summary>
        void Triangulate(float[] polygon)
        {
            var idx = new List<int>();
            float area = 0;
            int n = polygon.Length / 2;
            for (int i = 0; i < n; i++)
            {
                idx.Add(i);
                int j = (i + 1) % n;
                area += polygon[i * 2] * polygon[j * 2 + 1] - polygon[j * 2] * polygon[i * 2 + 1];
            }
            if (area < 0) idx.Reverse();
            while (idx.Count > 3)
            {
                int ear = -1;
                for (int i = 0; i < idx.Count && ear < 0; i++)
                {
                    int p = idx[(i + idx.Count - 1) % idx.Count], q = idx[i], r = idx[(i + 1) % idx.Count];
                    if (Cross(polygon, p, q, r) <= 0) continue;
                    bool empty = true;
                    foreach (int o in idx)
                        if (o != p && o != q && o != r && Cross(polygon, p, q, o) >= 0 && Cross(polygon, q, r, o) >= 0
                            && Cross(polygon, r, p, o) >= 0) { empty = false; break; }
                    if (empty) ear = i;
                }
                // A polygon with no ear left (self-touching) is closed with its next corner.
                if (ear < 0) ear = 0;
                int pp = idx[(ear + idx.Count - 1) % idx.Count], qq = idx[ear], rr = idx[(ear + 1) % idx.Count];
                AddPiece(polygon, pp, qq, rr);
                idx.RemoveAt(ear);
            }
            AddPiece(polygon, idx[0], idx[1], idx[2]);
        }

        void AddPiece(float[] polygon, int p, int q, int r)
        {
            if (Cross(polygon, p, q, r) <= 0) return;
            _pieces.Add(new[] { polygon[p * 2], polygon[p * 2 + 1], polygon[q * 2], polygon[q * 2 + 1], polygon[r * 2], polygon[r * 2 + 1] });
        }

        static float Cross(float[] v, int p, int q, int r)
        {
            return (v[q * 2] - v[p * 2]) * (v[r * 2 + 1] - v[p * 2 + 1]) - (v[q * 2 + 1] - v[p * 2 + 1]) * (v[r * 2] - v[p * 2]);
        }
    }
}
