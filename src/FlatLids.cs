/*
 * Rebuilds the weighted eyelid meshes of a Spine skeleton so that the parts that animate are
 * covered by geometry textured from the head quad, and can trim the eye white to match. Apply
 * finds lid slots and calls Build for each skin. Build takes the cached motion analysis from
 * Analyze, which compares the rest pose with the most displaced animation frame. It then splits
 * triangles into kept and reworked ones, maps the reworked corners onto the head's UVs, clips them
 * against bounds and the strips that Strips and VisibleWhite produce, and packs the result into a
 * cloned MeshAttachment. Shifted, Blend and AddCopy create new weighted vertices, and PagePixels
 * supplies the texture reads for OpaquePoints, ArcThickness and DarkLines. Apply builds every plan
 * before it swaps any attachment, and static caches keyed on the skeleton hash share work between
 * calls.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Spine;
using UnityEngine;

namespace LwfEyeDrops
{
    internal static class FlatLids
    {
        /// <summary>
        /// Fraction of the lid's travel by which an unparented reworked vertex is pushed along the
        /// retraction direction; with a travel of 20 the push is 0.8 units.
        /// </summary>
        private const float Overlap = 0.04f;
        /// <summary>
        /// A vertex counts as fixed when it moves less than this fraction of the largest
        /// displacement; Analyze marks vertices above 0.6 as moving, so vertices in between are
        /// neither.
        /// </summary>
        private const float FixedThreshold = 0.15f;
        /// <summary>
        /// Fraction of the clip range's span added to each end when no strip quads exist; a span of
        /// 50 grows by 1 on each side.
        /// </summary>
        private const float TrimMargin = 0.02f;
        /// <summary>
        /// Number of bands that Strips cuts a point set into along the tangent; its envelope array
        /// holds one entry more than this.
        /// </summary>
        private const int StripCount = 6;

        /// <summary>
        /// Suffixes matched against slot names; when several match, the later index wins, because
        /// the loop in Apply does not stop at the first hit.
        /// </summary>
        private static readonly string[] SlotKeys =
            new string[] { "/eye2", "/eye_l_skin", "/eye_r_skin" };

        /// <summary>
        /// Indexed like SlotKeys: true selects the sliding build, where fixed vertices get moving
        /// copies, instead of the plain triangle split.
        /// </summary>
        private static readonly bool[] Slide = new bool[] { false, true, true };
        /// <summary>
        /// Indexed like SlotKeys: 0 ties the slot to Apply's goblin flag and 1 to its salamander
        /// flag.
        /// </summary>
        private static readonly int[] Owner = new int[] { 0, 1, 1 };

        /// <summary>
        /// Keyed as Build describes; a null Info is cached as well, so a mesh with no usable motion
        /// is not analyzed again.
        /// </summary>
        private static readonly Dictionary<string, Info> Cache = new Dictionary<string, Info>();
        /// <summary>
        /// Holds VisibleWhite's groups; TexelCache stores the texel size under the same key, and
        /// VisibleWhite always writes both together.
        /// </summary>
        private static readonly Dictionary<string, List<List<float>>> WhiteCache =
            new Dictionary<string, List<List<float>>>();
        private static readonly Dictionary<string, float> TexelCache = new Dictionary<string, float>();

        /// <summary>
        /// Both values are multiples of a texel: the lid-edge margin and the side widening handed
        /// to Strips. Build adds 0.1 to each for the clip quads.
        /// </summary>
        internal static float TopMargin = 0.75f;
        internal static float SideMargin = 0.3f;

        /// <summary>
        /// When set, this replaces the texture read in PagePixels, and the page's declared width
        /// and height become the pixel grid size.
        /// </summary>
        internal static Func<AtlasPage, Color32[]> DevPagePixels;

        /// <summary>
        /// One pending swap from Build, applied by Apply: the new lid mesh, the counts used for
        /// logging, and the optional trimmed white with the slot and key it replaces.
        /// </summary>
        private sealed class Plan
        {
            public Skin Skin;
            public int Slot;
            public string Key;
            public MeshAttachment Mesh;
            public int Windows;
            public int Lines;
            public int Dropped;
            /// <summary>
            /// -1, with a null WhiteKey, when the group has no eye-white slot.
            /// </summary>
            public int WhiteSlot;
            public string WhiteKey;
            public MeshAttachment WhiteMesh;
        }

        /// <summary>
        /// One working vertex: U, the flipped V, the rest (R) and lowest-frame (L) positions in
        /// reference-bone space, and x, y, weight triples per bone.
        /// </summary>
        private sealed class Vertex
        {
            public float U, FlippedV, Rx, Ry, Lx, Ly;
            public readonly List<int> Bones = new List<int>();
            /// <summary>
            /// Holds three floats for each entry of Bones, so its length is always three times
            /// Bones.Count.
            /// </summary>
            public readonly List<float> Data = new List<float>();
        }

        /// <summary>
        /// Collects a plan for every matching lid slot and skin, then installs them. A slot
        /// qualifies when its name ends in a key, it has a setup attachment, its owner flag is on,
        /// and its group (the name up to the last slash) has a head slot with an attachment. A skin
        /// qualifies when the lid is an unlinked weighted mesh and the head is a region attachment
        /// on the same atlas page.
        /// </summary>
        public static void Apply(SkeletonData sd, ManualLogSource log, bool goblin, bool salamander)
        {
            var plans = new List<Plan>();
            foreach (SlotData slot in sd.Slots)
            {
                int k = -1;
                for (int i = 0; i < SlotKeys.Length; i++)
                    if (slot.Name.EndsWith(SlotKeys[i], StringComparison.Ordinal)) k = i;
                if (k < 0 || String.IsNullOrEmpty(slot.AttachmentName)) continue;
                if ((Owner[k] == 0 ? goblin : salamander) == false) continue;

                // For a name with no slash, LastIndexOf gives -1, so the group is empty and the
                // lookups use the bare names "head" and "eye_white".
                string group = slot.Name.Substring(0, slot.Name.LastIndexOf('/') + 1);
                SlotData head = sd.FindSlot(group + "head");
                SlotData white = sd.FindSlot(group + "eye_white");
                if (head == null || String.IsNullOrEmpty(head.AttachmentName)) continue;

                foreach (Skin skin in sd.Skins)
                {
                    var mesh = skin.GetAttachment(slot.Index, slot.AttachmentName) as MeshAttachment;
                    var headAtt = skin.GetAttachment(head.Index, head.AttachmentName) as RegionAttachment;
                    // A null Bones means an unweighted mesh and a set SourceMesh means a linked
                    // mesh; both are skipped.
                    if (mesh == null || mesh.Bones == null || mesh.SourceMesh != null || headAtt == null) continue;
                    var region = mesh.Sequence.GetRegion(0) as AtlasRegion;
                    var headRegion = headAtt.Sequence.GetRegion(0) as AtlasRegion;
                    if (region == null || headRegion == null || region.page != headRegion.page) continue;
                    var whiteAtt = white != null && !String.IsNullOrEmpty(white.AttachmentName)
                        ? skin.GetAttachment(white.Index, white.AttachmentName) as RegionAttachment : null;

                    Plan plan = Build(sd, skin, slot, mesh, head, headAtt, white, whiteAtt, Slide[k], log);
                    if (plan != null) plans.Add(plan);
                }
            }

            // Every plan is built from the original attachments before any of them is swapped.
            foreach (Plan plan in plans)
            {
                plan.Skin.SetAttachment(plan.Slot, plan.Key, plan.Mesh);
                string graft = "";
                // The white is swapped only while it still holds a region attachment, so a second
                // plan for the same skin and white slot leaves the first trimmed mesh in place.
                if (plan.WhiteMesh != null &&
                    plan.Skin.GetAttachment(plan.WhiteSlot, plan.WhiteKey) is RegionAttachment)
                {
                    plan.Skin.SetAttachment(plan.WhiteSlot, plan.WhiteKey, plan.WhiteMesh);
                    // Each strip of the trimmed white has two triangles, so this logs twice the
                    // strip count.
                    graft = " white=" + plan.WhiteMesh.Triangles.Length / 3;
                }
                log.LogInfo(sd.Name + ": " + plan.Skin.Name + "/" + plan.Mesh.Name +
                    " windows=" + plan.Windows + " lines=" + plan.Lines + graft);
            }
        }

        /// <summary>
        /// Builds a replacement lid mesh, or returns null when the analysis fails, no triangle
        /// needs rework, the head quad is degenerate, the moving vertices have no net displacement,
        /// or no triangle survives clipping. Every new vertex is appended to vs after the n
        /// originals, and all of them are compacted at the end.
        /// </summary>
        private static Plan Build(SkeletonData sd, Skin skin, SlotData slot, MeshAttachment original,
            SlotData head, RegionAttachment headAtt, SlotData white, RegionAttachment whiteAtt,
            bool slide, ManualLogSource log)
        {
            var sk = new Skeleton(sd);
            sk.SetSkin(skin);

            // The key ignores the skin, so skins sharing this slot, mesh name and these vertex and
            // index counts reuse one analysis.
            string key = sd.Hash + "/" + slot.Name + "/" + original.Name + "/" + original.WorldVerticesLength + "/" +
                         original.Triangles.Length;
            Info info;
            if (!Cache.TryGetValue(key, out info))
                Cache[key] = info = Analyze(sd, sk, slot.Index, original);
            if (info == null) return null;

            // Analyze, when it runs, leaves sk on its last sampled frame, so the setup pose is
            // restored first; refPose and every later world transform then use rest positions.
            sk.SetupPose();
            sk.UpdateWorldTransform(Spine.Physics.Pose);
            BonePose refPose = EyelidRig.RefBone(sk, slot.Index).AppliedPose;

            int n = original.WorldVerticesLength / 2;
            var vs = new List<Vertex>();
            float[] uv = original.Sequence.GetUVs(0);
            // Walks the weighted layout: Bones holds a count and then that many bone indices per
            // vertex, and Vertices holds an x, y, weight triple for each of those bones, so b and
            // vi advance together.
            for (int i = 0, b = 0, vi = 0; i < n; i++)
            {
                // FlippedV stores the vertical UV as 1 - v, and every reader turns it back with
                // 1 - FlippedV.
                var v = new Vertex { U = uv[i * 2], FlippedV = 1f - uv[i * 2 + 1],
                    Rx = info.Rest[i * 2], Ry = info.Rest[i * 2 + 1],
                    Lx = info.Low[i * 2], Ly = info.Low[i * 2 + 1] };
                for (int count = original.Bones[b++], j = 0; j < count; j++, b++)
                {
                    v.Bones.Add(original.Bones[b]);
                    v.Data.Add(original.Vertices[vi++]);
                    v.Data.Add(original.Vertices[vi++]);
                    v.Data.Add(original.Vertices[vi++]);
                }
                vs.Add(v);
            }

            var keep = new List<int>();
            var work = new List<int[]>();
            var stillTris = new List<int>();
            var parent = new Dictionary<int, int>();
            var pinned = new HashSet<int>();
            var cloneOf = new Dictionary<int, int>();
            int[] tris = original.Triangles;
            Dictionary<int, int> copyOf = null;
            // A triangle whose three corners are all fixed, or that has at least one fixed and one
            // moving corner, is reworked; the all-fixed ones are also recorded in stillTris for
            // DarkLines. Every other triangle is kept unchanged.
            if (!slide)
            {
                for (int t = 0; t < tris.Length; t += 3)
                {
                    int at = tris[t], bt = tris[t + 1], ct = tris[t + 2];
                    int nf = (info.Fixed[at] ? 1 : 0) + (info.Fixed[bt] ? 1 : 0) + (info.Fixed[ct] ? 1 : 0);
                    int nm = (info.Moving[at] ? 1 : 0) + (info.Moving[bt] ? 1 : 0) + (info.Moving[ct] ? 1 : 0);
                    if (nf == 3)
                    { stillTris.Add(at); stillTris.Add(bt); stillTris.Add(ct); }
                    if (nf == 3 || (nf >= 1 && nm >= 1)) work.Add(new[] { at, bt, ct });
                    else { keep.Add(at); keep.Add(bt); keep.Add(ct); }
                }
            }
            else
            {
                copyOf = new Dictionary<int, int>();   // stationary vertex -> its copy
                // Each fixed vertex gets one copy, taken from the last moving corner of the first
                // triangle found that has one. The copy rests where the fixed vertex rests but
                // moves with its donor.
                for (int t = 0; t < tris.Length; t += 3)
                    for (int k = 0; k < 3; k++)
                    {
                        int pv = tris[t + k];
                        if (!info.Fixed[pv] || copyOf.ContainsKey(pv)) continue;
                        int donor = -1;
                        for (int m = 0; m < 3; m++) if (info.Moving[tris[t + m]]) donor = tris[t + m];
                        if (donor >= 0) copyOf[pv] = AddCopy(sk, refPose, vs, pv, donor, parent);
                    }
                // A fixed vertex in no triangle with a moving vertex still gets a copy, from the
                // nearest moving vertex.
                for (int pv = 0; pv < n; pv++)
                {
                    if (!info.Fixed[pv] || copyOf.ContainsKey(pv)) continue;
                    int donor = -1;
                    float best = float.MaxValue;
                    for (int m = 0; m < n; m++)
                    {
                        if (!info.Moving[m]) continue;
                        float dx = vs[m].Rx - vs[pv].Rx, dy = vs[m].Ry - vs[pv].Ry;
                        if (dx * dx + dy * dy < best) { best = dx * dx + dy * dy; donor = m; }
                    }
                    if (donor >= 0) copyOf[pv] = AddCopy(sk, refPose, vs, pv, donor, parent);
                }
                // Every triangle is kept with its fixed corners swapped for their copies. Each
                // undirected edge between two copied fixed vertices adds one quad joining the
                // originals to their copies, and grafted stores the smaller index in the high 32
                // bits so both directions of an edge share one key.
                var grafted = new HashSet<long>();
                for (int t = 0; t < tris.Length; t += 3)
                    for (int k = 0; k < 3; k++)
                    {
                        int pv = tris[t + k], nx = tris[t + (k + 1) % 3];
                        keep.Add(copyOf.TryGetValue(pv, out var c) ? c : pv);
                        if (!info.Fixed[pv] || !info.Fixed[nx] || !copyOf.ContainsKey(pv) || !copyOf.ContainsKey(nx))
                            continue;
                        if (!grafted.Add(pv < nx ? ((long)pv << 32) | (uint)nx : ((long)nx << 32) | (uint)pv)) continue;
                        work.Add(new[] { pv, nx, copyOf[nx], copyOf[pv] });
                    }
            }
            // With nothing to rework, this skin keeps its original lid.
            if (work.Count == 0) return null;

            // Corner 0 and the edges to corners 3 and 1 of the head's world quad form the basis;
            // the head UVs in hu are indexed the same way, which lets a point's coordinates (a, b)
            // in this basis map straight to a UV.
            Slot headSlot = sk.Slots.Items[head.Index];
            float[] wv = new float[8];
            headAtt.ComputeWorldVertices(headSlot, headAtt.GetOffsets(headSlot.AppliedPose), wv, 0, 2);
            float[] hu = headAtt.Sequence.GetUVs(0);
            // Analytic uv -> local-coordinate mapping over the head quad.
            float pux = wv[6] - wv[0], puy = wv[7] - wv[1];
            float pvx = wv[2] - wv[0], pvy = wv[3] - wv[1];
            float det = pux * pvy - puy * pvx;
            // A near-zero determinant means the head quad has collapsed to a line, so no point can
            // be expressed in it.
            if (Math.Abs(det) < 1e-12f) return null;

            // Both cards travel in a common direction; their mean displacement is the retraction.
            float retractX = 0, retractY = 0;
            for (int i = 0; i < n; i++) if (info.Moving[i]) { retractX += info.Low[i*2] - info.Rest[i*2]; retractY += info.Low[i*2+1] - info.Rest[i*2+1]; }
            float retractLength = (float)Math.Sqrt(retractX * retractX + retractY * retractY);
            // No net movement leaves no direction to retract along.
            if (retractLength <= 0f) return null;
            // Dividing by the length turns the summed displacement into a unit retraction
            // direction, and (tx, ty) is that direction turned a quarter turn, so the two form an
            // orthonormal tangent and retraction pair.
            float tx = -retractY / retractLength, ty = retractX / retractLength;
            // With a travel of 10 this is a push of 0.4 units along the retraction direction.
            float sx = retractX / retractLength * info.Travel * Overlap, sy = retractY / retractLength * info.Travel * Overlap;
            // These sentinel extremes make Clip return polygons untouched when there is no white
            // to bound them.
            float travelMin = float.MinValue, travelMax = float.MaxValue;
            var quads = new List<float[]>();
            MeshAttachment whiteMesh = null;
            if (whiteAtt != null)
            {
                Slot whiteSlot = sk.Slots.Items[white.Index];
                var whiteWv = new float[8];
                whiteAtt.ComputeWorldVertices(whiteSlot, whiteAtt.GetOffsets(whiteSlot.AppliedPose), whiteWv, 0, 2);
                // With a white, the clip range starts as the white quad's extent along the tangent
                // in reference-bone space.
                travelMin = float.MaxValue; travelMax = float.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    float lx, ly; refPose.WorldToLocal(whiteWv[i * 2], whiteWv[i * 2 + 1], out lx, out ly);
                    float proj = lx * tx + ly * ty;
                    travelMin = Math.Min(travelMin, proj);
                    travelMax = Math.Max(travelMax, proj);
                }
                // basis and apex span the fixed vertices along the tangent at rest.
                float basis = float.MaxValue, apex = float.MinValue;
                for (int i = 0; i < n; i++)
                    if (info.Fixed[i])
                    {
                        float proj = vs[i].Rx * tx + vs[i].Ry * ty;
                        basis = Math.Min(basis, proj); apex = Math.Max(apex, proj);
                    }
                float texelStep = 0f;
                AtlasRegion lidRegion = original.Sequence.GetRegion(0) as AtlasRegion;
                // Only the sliding build samples the visible white, and texelStep comes back as
                // local units per white texel.
                var whiteGroups = slide ? VisibleWhite(sd, skin, sk, refPose, white, whiteAtt, whiteWv, tx, ty,
                    lidRegion, out texelStep, log) : null;
                if (whiteGroups != null && apex > basis)
                {
                    float mx = retractX / retractLength;
                    float my = retractY / retractLength;
                    float clipStart = float.MaxValue, clipEnd = float.MinValue;
                    var strips = new List<float>();
                    // whiteGroups alternates between each group's opaque white points and the
                    // subset of them not covered by eye art drawn above.
                    for (int k = 0; k < whiteGroups.Count; k += 2)
                    {
                        List<float> pts = whiteGroups[k], still = whiteGroups[k + 1];
                        if (still.Count == 0) continue;
                        float groupStart = float.MaxValue, groupEnd = float.MinValue, groupApex = float.MinValue;
                        for (int i = 0; i < still.Count; i += 2)
                        {
                            float s = still[i] * tx + still[i + 1] * ty;
                            groupStart = Math.Min(groupStart, s); groupEnd = Math.Max(groupEnd, s);
                        }
                        for (int i = 0; i < pts.Count; i += 2)
                            groupApex = Math.Max(groupApex, pts[i] * mx + pts[i + 1] * my);
                        foreach (var st in Strips(still, tx, ty, mx, my, texelStep * TopMargin, texelStep * SideMargin))
                        {
                            // Each strip becomes a quad that runs from its lid edge (entries 11
                            // and 12, at the band ends 9 and 10) out to 1.5 texels past the
                            // group's farthest point along the retraction direction; these quads
                            // make up the trimmed white.
                            float f = st[9], fx = st[10], g = groupApex + texelStep * 1.5f;
                            strips.AddRange(new[] { f * tx + st[11] * mx, f * ty + st[11] * my,
                                fx * tx + st[12] * mx, fx * ty + st[12] * my,
                                fx * tx + g * mx, fx * ty + g * my,
                                f * tx + g * mx, f * ty + g * my });
                        }
                        // A group is used for clipping only when at least 30% of its tangent span
                        // lies within the fixed vertices' span. For example, a group spanning 0 to
                        // 10 against fixed vertices at 8 to 20 overlaps by 2, short of the 3 it
                        // needs, so it is skipped.
                        float overlap = Math.Min(groupEnd, apex) - Math.Max(groupStart, basis);
                        if (overlap < (groupEnd - groupStart) * 0.3f) continue;
                        clipStart = Math.Min(clipStart, groupStart); clipEnd = Math.Max(clipEnd, groupEnd);
                        // The clip point set adds the opaque texels of region attachments in slots
                        // drawn between the white and the lid. Their points are added only when
                        // their mean tangent position falls inside the group, and each is moved
                        // one texel against the retraction direction.
                        var copy = new List<float>(still);
                        for (int ri = white.Index + 1; ri < slot.Index; ri++)
                        {
                            var sl = sd.Slots.Items[ri];
                            if (String.IsNullOrEmpty(sl.AttachmentName)) continue;
                            var att = skin.GetAttachment(ri, sl.AttachmentName) as RegionAttachment;
                            if (att == null) continue;
                            Slot clip = sk.Slots.Items[ri];
                            var clipWv = new float[8];
                            att.ComputeWorldVertices(clip, att.GetOffsets(clip.AppliedPose), clipWv, 0, 2);
                            float mean = 0;
                            var cut = OpaquePoints(att, clipWv, refPose, lidRegion, 128, out _, log);
                            if (cut == null) continue;
                            // Each pair adds its projection times 2 / Count, which sums to the
                            // mean over the Count / 2 points.
                            for (int i = 0; i < cut.Count; i += 2) mean += (cut[i]*tx + cut[i+1]*ty) * 2f / cut.Count;
                            if (mean < groupStart || mean > groupEnd) continue;
                            for (int i = 0; i < cut.Count; i += 2)
                            {
                                copy.Add(cut[i] - mx*texelStep);
                                copy.Add(cut[i + 1] - my*texelStep);
                            }
                        }
                        // These strips, with margins 0.1 texel wider, become the clip regions for
                        // the reworked polygons.
                        quads.AddRange(Strips(copy, tx, ty, mx, my,
                            texelStep * (TopMargin + 0.1f), texelStep * (SideMargin + 0.1f)));
                    }
                    // The clip range narrows to the union of the groups that passed the overlap
                    // test.
                    if (clipEnd > clipStart) { travelMin = clipStart; travelMax = clipEnd; }
                    if (strips.Count > 0) whiteMesh = TrimmedWhite(sk, refPose, white, whiteAtt, whiteWv, strips);
                }
                // Strip quads widen the range by the side margin in texels; without them the range
                // grows by TrimMargin of its own span.
                float widen = quads.Count > 0 ? texelStep * (SideMargin + 0.1f) : (travelMax - travelMin) * TrimMargin;
                travelMin -= widen; travelMax += widen;

                // When the clip range reaches past the lowest or highest copied fixed vertex along
                // the tangent, that end gets one extra quad. The quad joins a pinned clone of the
                // extreme vertex, moved to the range edge, with a copy of its copy moved the same
                // way and parented to the clone, so the cover reaches the edge.
                if (slide && copyOf != null && copyOf.Count > 0)
                {
                    int lowest = -1, highest = -1;
                    float projLow = float.MaxValue, projHigh = float.MinValue;
                    foreach (var kv in copyOf)
                    {
                        float proj = vs[kv.Key].Rx * tx + vs[kv.Key].Ry * ty;
                        if (proj < projLow) { projLow = proj; lowest = kv.Key; }
                        if (proj > projHigh) { projHigh = proj; highest = kv.Key; }
                    }
                    foreach (var mv in new[] { new KeyValuePair<int, float>(lowest, travelMin - projLow),
                                               new KeyValuePair<int, float>(highest, travelMax - projHigh) })
                    {
                        int s = mv.Key;
                        float d = mv.Value;
                        // At the low end only a negative d extends the range, and at the high end
                        // only a positive one.
                        if (s < 0 || (s == lowest ? d >= 0f : d <= 0f)) continue;
                        int clone = Add(vs, Shifted(sk, refPose, vs[s], tx * d, ty * d));
                        int graft = Add(vs, Shifted(sk, refPose, vs[copyOf[s]], tx * d, ty * d));
                        pinned.Add(clone);
                        cloneOf[clone] = s;
                        parent[graft] = clone;
                        work.Add(new[] { clone, s, copyOf[s], graft });
                    }
                }
            }

            Dictionary<int, float> thick = null;
            // Thicknesses are measured only for the sliding build, on the lid's own page, with the
            // clones inheriting their source vertex's value.
            if (slide && copyOf != null && copyOf.Count > 0)
            {
                var gpx = PagePixels((AtlasRegion)original.Sequence.GetRegion(0), out int cw, out int ch, log);
                if (gpx != null) thick = ArcThickness(vs, n, copyOf, gpx, cw, ch, tx, ty,
                    retractX / retractLength, retractY / retractLength);
                if (thick != null)
                {
                    foreach (var kv in cloneOf) thick[kv.Key] = thick[kv.Value];
                    // Once thicknesses are known, the kept triangles are discarded and only the
                    // reworked geometry remains.
                    keep.Clear();
                }
            }

            var newTri = new List<int>();
            var cornered = new Dictionary<int, int>();
            int windows = 0;
            // Each reworked polygon corner gets one new vertex, cached in cornered so polygons
            // that share a corner share it. The polygon is then clipped and fan-triangulated.
            for (int t = 0; t < work.Count; t++)
            {
                int[] tri = work[t];
                var pl = new List<int>();
                foreach (int p in tri)
                {
                    int m;
                    if (!cornered.TryGetValue(p, out m))
                    {
                        // Original fixed vertices and pinned clones stay at rest, and unparented
                        // vertices take the Overlap push. Copies move along the retraction by
                        // their parent's thickness when it was measured; otherwise they are
                        // extrapolated 15% past the copy, away from the parent.
                        bool atRest = p < n && info.Fixed[p] || pinned.Contains(p);
                        Vertex v = atRest ? Shifted(sk, refPose, vs[p], 0f, 0f)
                            : !parent.TryGetValue(p, out int par) ? Shifted(sk, refPose, vs[p], sx, sy)
                            : thick != null ? Shifted(sk, refPose, vs[p],
                                retractX / retractLength * thick[par], retractY / retractLength * thick[par])
                            : Blend(vs[par], vs[p], 1.15f);
                        float wx, wy;
                        // Rest vertices sample the head at their rest point and the others at
                        // their lowest-frame point. For example, a = 0.5 and b = 0 lands halfway
                        // along edge 0 to 3, giving U = hu[0] + 0.5 * (hu[6] - hu[0]).
                        refPose.LocalToWorld(atRest ? v.Rx : v.Lx, atRest ? v.Ry : v.Ly, out wx, out wy);
                        float ox = wx - wv[0], oy = wy - wv[1];
                        float a = (ox * pvy - oy * pvx) / det, b = (pux * oy - puy * ox) / det;
                        v.U = hu[0] + a * (hu[6] - hu[0]) + b * (hu[2] - hu[0]);
                        v.FlippedV = 1f - (hu[1] + a * (hu[7] - hu[1]) + b * (hu[3] - hu[1]));
                        m = Add(vs, v);
                        cornered[p] = m;
                    }
                    pl.Add(m);
                }
                // Clip works on lowest-frame positions and keeps only what lies between travelMin
                // and travelMax along the tangent.
                pl = Clip(vs, pl, tx, ty, travelMin, true);
                pl = Clip(vs, pl, tx, ty, travelMax, false);
                if (quads.Count == 0)
                {
                    for (int k = 2; k < pl.Count; k++)
                    { newTri.Add(pl[0]); newTri.Add(pl[k - 1]); newTri.Add(pl[k]); windows++; }
                    continue;
                }
                // With strip quads, each quad's three half-planes clip the polygon separately, so
                // one polygon can yield pieces in several bands.
                foreach (float[] q in quads)
                {
                    var pc = pl;
                    for (int k = 0; k < 9 && pc.Count >= 3; k += 3)
                        pc = Clip(vs, pc, q[k], q[k + 1], q[k + 2], true);
                    for (int k = 2; k < pc.Count; k++)
                    { newTri.Add(pc[0]); newTri.Add(pc[k - 1]); newTri.Add(pc[k]); windows++; }
                }
            }
            if (windows == 0)
            {
                return null;
            }
            // The kept triangles follow the reworked ones in the index list.
            newTri.AddRange(keep);

            int lines = 0;
            int dropped = stillTris.Count / 3;
            if (stillTris.Count > 0)
            {
                Color32[] apx = PagePixels((AtlasRegion)original.Sequence.GetRegion(0), out int w, out int h, log);
                // DarkLines appends its quads to newTri, after the kept triangles.
                if (apx != null) lines = DarkLines(sk, refPose, vs, stillTris, apx, w, h, newTri);
            }

            // Original vertices keep their indices even when no triangle uses them. Each appended
            // vertex gets the next index in order of its first use in newTri, and appended
            // vertices that no triangle uses are dropped.
            var remap = new int[vs.Count];
            for (int i = 0; i < remap.Length; i++) remap[i] = i < n ? i : -1;
            int len = n;
            foreach (int t in newTri) if (remap[t] < 0) remap[t] = len++;
            var compact = new Vertex[len];
            for (int i = 0; i < vs.Count; i++) if (remap[i] >= 0) compact[remap[i]] = vs[i];
            var nb = new List<int>();
            var dat = new List<float>();
            var uvs = new float[len * 2];
            for (int i = 0; i < len; i++)
            {
                nb.Add(compact[i].Bones.Count);
                nb.AddRange(compact[i].Bones);
                dat.AddRange(compact[i].Data);
                uvs[i * 2] = compact[i].U;
                // RegionUVs receive FlippedV, that is 1 minus the page v, paired with the
                // PageRegion set below; TrimmedWhite writes its UVs the same way.
                uvs[i * 2 + 1] = compact[i].FlippedV;
            }

            MeshAttachment mesh = EyelidRig.CloneMesh(original);
            mesh.Sequence.Regions[0] = EyelidRig.PageRegion((AtlasRegion)mesh.Sequence.GetRegion(0));
            mesh.Bones = nb.ToArray();
            mesh.Vertices = dat.ToArray();
            mesh.RegionUVs = uvs;
            var indices = new int[newTri.Count];
            for (int i = 0; i < indices.Length; i++) indices[i] = remap[newTri[i]];
            mesh.Triangles = indices;
            mesh.WorldVerticesLength = len * 2;
            // UpdateSequence derives the mesh's final UVs from RegionUVs and the replaced region.
            mesh.UpdateSequence();
            return new Plan { Skin = skin, Slot = slot.Index, Key = slot.AttachmentName, Mesh = mesh,
                Windows = windows, Lines = lines, Dropped = dropped, WhiteSlot = white != null ? white.Index : -1,
                WhiteKey = white != null ? white.AttachmentName : null, WhiteMesh = whiteMesh };
        }

        /// <summary>
        /// Appends the vertex and returns its index, which is how every created vertex gets its
        /// place after the n originals.
        /// </summary>
        private static int Add(List<Vertex> vs, Vertex v) { vs.Add(v); return vs.Count - 1; }

        /// <summary>
        /// Creates the copy of fixed vertex pv: donor's weights shifted so that its rest point
        /// equals pv's rest point, while its lowest-frame point keeps the donor's motion. It takes
        /// pv's UV and records pv as its parent.
        /// </summary>
        private static int AddCopy(Skeleton sk, BonePose refPose, List<Vertex> vs, int pv, int donor,
            Dictionary<int, int> parent)
        {
            Vertex c = Shifted(sk, refPose, vs[donor], vs[pv].Rx - vs[donor].Rx, vs[pv].Ry - vs[donor].Ry);
            c.U = vs[pv].U; c.FlippedV = vs[pv].FlippedV;
            int m = Add(vs, c);
            parent[m] = pv;
            return m;
        }

        /// <summary>
        /// Returns a copy moved by (sx, sy) in reference-bone space. The move becomes a world
        /// delta, and each bone's offset gets that delta through the inverse of the bone's 2x2
        /// matrix. When the weights sum to one, the skinned point in the current pose moves by
        /// exactly the delta; poses where the bones turn differently move it otherwise.
        /// </summary>
        private static Vertex Shifted(Skeleton sk, BonePose refPose, Vertex from, float sx, float sy)
        {
            Vertex c = new Vertex { U = from.U, FlippedV = from.FlippedV };
            c.Rx = from.Rx + sx; c.Ry = from.Ry + sy;
            c.Lx = from.Lx + sx; c.Ly = from.Ly + sy;
            float ox, oy; refPose.LocalToWorld(from.Rx, from.Ry, out ox, out oy);
            float nx, ny; refPose.LocalToWorld(c.Rx, c.Ry, out nx, out ny);
            float dx = nx - ox, dy = ny - oy;
            for (int i = 0; i < from.Bones.Count; i++)
            {
                BonePose bp = sk.Bones.Items[from.Bones[i]].AppliedPose;
                float det = bp.A * bp.D - bp.B * bp.C;
                c.Bones.Add(from.Bones[i]);
                c.Data.Add(from.Data[i * 3] + (bp.D * dx - bp.B * dy) / det);
                c.Data.Add(from.Data[i * 3 + 1] + (-bp.C * dx + bp.A * dy) / det);
                c.Data.Add(from.Data[i * 3 + 2]);
            }
            return c;
        }

        /// <summary>
        /// Clips a polygon to one half-plane, one Sutherland–Hodgman pass on lowest-frame
        /// positions. A vertex is inside when its projection on (ax, ay) minus limit is at least
        /// zero, or at most zero when keepAbove is false, and vertices on the line stay. Each
        /// crossing adds a blended vertex to vs.
        /// </summary>
        private static List<int> Clip(List<Vertex> vs, List<int> poly, float ax, float ay,
            float limit, bool keepAbove)
        {
            // A sentinel limit means that side is unbounded.
            if (limit == float.MinValue || limit == float.MaxValue) return poly;
            var res = new List<int>();
            for (int i = 0; i < poly.Count; i++)
            {
                int a = poly[i], b = poly[(i + 1) % poly.Count];
                float da = vs[a].Lx * ax + vs[a].Ly * ay - limit;
                float db = vs[b].Lx * ax + vs[b].Ly * ay - limit;
                if (!keepAbove) { da = -da; db = -db; }
                if (da >= 0f) res.Add(a);
                // The crossing lies at t = da / (da - db) along the edge; da = 2 and db = -6 give
                // t = 0.25.
                if ((da >= 0f) != (db >= 0f)) res.Add(Add(vs, Blend(vs[a], vs[b], da / (da - db))));
            }
            return res;
        }

        /// <summary>
        /// Interpolates positions and UVs, and merges bone influences with weights scaled by 1 - t
        /// and t. A shared bone with positive weight on both sides keeps a weight-averaged offset,
        /// so its world contribution stays exact.
        /// </summary>
        private static Vertex Blend(Vertex a, Vertex b, float t)
        {
            var v = new Vertex { Rx = a.Rx + (b.Rx - a.Rx) * t, Ry = a.Ry + (b.Ry - a.Ry) * t,
                Lx = a.Lx + (b.Lx - a.Lx) * t, Ly = a.Ly + (b.Ly - a.Ly) * t,
                U = a.U + (b.U - a.U) * t, FlippedV = a.FlippedV + (b.FlippedV - a.FlippedV) * t };
            for (int src = 0; src < 2; src++)
            {
                Vertex p = src == 0 ? a : b;
                float w = src == 0 ? 1f - t : t;
                for (int i = 0; i < p.Bones.Count; i++)
                {
                    // For t above 1, as in the 1.15 extrapolation, a's weights turn negative. They
                    // are never merged and stay as separate entries, so the total weight is
                    // unchanged and the point extrapolates.
                    float bw = p.Data[i * 3 + 2] * w;
                    int found = -1;
                    for (int j = 0; j < v.Bones.Count; j++)
                        if (v.Bones[j] == p.Bones[i] && v.Data[j * 3 + 2] > 0f && bw > 0f)
                        { found = j; break; }
                    if (found < 0) { v.Bones.Add(p.Bones[i]); v.Data.Add(p.Data[i * 3]);
                        v.Data.Add(p.Data[i * 3 + 1]); v.Data.Add(bw); }
                    else
                    {
                        float t0 = v.Data[found * 3 + 2], t1 = t0 + bw;
                        v.Data[found * 3] = (v.Data[found * 3] * t0 + p.Data[i * 3] * bw) / t1;
                        v.Data[found * 3 + 1] = (v.Data[found * 3 + 1] * t0 + p.Data[i * 3 + 1] * bw) / t1;
                        v.Data[found * 3 + 2] = t1;
                    }
                }
            }
            return v;
        }

        /// <summary>
        /// Lists, in reference-bone space, the center of every texel of the region's page rectangle
        /// with alpha at least minAlpha. Each texel is mapped through the region's UV basis onto
        /// its world quad. It returns null when the page differs from meshRegion's, the pixels
        /// can't be read, the UV quad is degenerate, or no texel qualifies.
        /// </summary>
        private static List<float> OpaquePoints(RegionAttachment att, float[] wv, BonePose refPose,
            AtlasRegion meshRegion, int minAlpha, out float texel, ManualLogSource log)
        {
            texel = 0f;
            var region = att.Sequence.GetRegion(0) as AtlasRegion;
            if (region == null || region.page != meshRegion.page) return null;
            Color32[] px = PagePixels(region, out int w, out int h, log);
            if (px == null) return null;
            float[] u = att.Sequence.GetUVs(0);
            // The UV corners are scaled to pixels, with corner 0 as the origin and corners 3 and 1
            // as the two edges, matching the world quad's indexing.
            float u0 = u[0] * w, v0 = u[1] * h, pux = u[6] * w - u0, puy = u[7] * h - v0;
            float pvx = u[2] * w - u0, pvy = u[3] * h - v0, det = pux * pvy - puy * pvx;
            if (Math.Abs(det) < 1e-9f) return null;
            float xmin = float.MaxValue, xmax = float.MinValue, ymin = float.MaxValue, ymax = float.MinValue;
            for (int k = 0; k < 8; k += 2)
            {
                xmin = Math.Min(xmin, u[k] * w); xmax = Math.Max(xmax, u[k] * w);
                ymin = Math.Min(ymin, u[k + 1] * h); ymax = Math.Max(ymax, u[k + 1] * h);
            }
            var pts = new List<float>();
            for (int y = Math.Max(0, (int)Math.Floor(ymin)); y < Math.Min(h, (int)Math.Ceiling(ymax)); y++)
                for (int x = Math.Max(0, (int)Math.Floor(xmin));
                    x < Math.Min(w, (int)Math.Ceiling(xmax)); x++)
                {
                    if (px[y * w + x].a < minAlpha) continue;
                    float ox = x + .5f - u0, oy = y + .5f - v0;
                    float a = (ox * pvy - oy * pvx) / det, b = (pux * oy - puy * ox) / det;
                    float wx = wv[0] + a * (wv[6] - wv[0]) + b * (wv[2] - wv[0]);
                    float wy = wv[1] + a * (wv[7] - wv[1]) + b * (wv[3] - wv[1]);
                    float lx, ly; refPose.WorldToLocal(wx, wy, out lx, out ly);
                    pts.Add(lx); pts.Add(ly);
                }
            float px0, py0, px1, py1;
            refPose.WorldToLocal(wv[0], wv[1], out px0, out py0);
            refPose.WorldToLocal(wv[6], wv[7], out px1, out py1);
            // The texel size is the local length of edge 0 to 3 divided by its length in pixels,
            // which gives local units per texel.
            texel = (float)Math.Sqrt((px1 - px0) * (px1 - px0) + (py1 - py0) * (py1 - py0)) /
                Math.Max(1f, (float)Math.Sqrt(pux * pux + puy * puy));
            return pts.Count > 0 ? pts : null;
        }

        /// <summary>
        /// Returns alternating lists for each group of the white's opaque points: all of the
        /// group's points, then only those that eye meshes drawn later in the same group don't
        /// cover. Points are sorted along (ax, ay) and split into groups at gaps, and the results
        /// are cached with their texel size.
        /// </summary>
        private static List<List<float>> VisibleWhite(SkeletonData sd, Skin skin, Skeleton sk,
            BonePose refPose, SlotData white, RegionAttachment whiteAtt, float[] wv,
            float ax, float ay, AtlasRegion meshRegion, out float texel, ManualLogSource log)
        {
            // The key holds the white's slot, the axis and the reference pose, because the points
            // are grouped along the axis in that pose's space.
            string key = sd.Hash + "/" + skin.Name + "/" + white.Name + "/" + whiteAtt.Name + "/" + ax + "/" + ay +
                "/" + refPose.A + "/" + refPose.B + "/" + refPose.C + "/" + refPose.D + "/" + refPose.WorldX + "/" + refPose.WorldY;
            List<List<float>> cached;
            if (WhiteCache.TryGetValue(key, out cached)) { texel = TexelCache[key]; return cached; }
            List<float> pts = OpaquePoints(whiteAtt, wv, refPose, meshRegion, 8, out texel, log);
            if (pts == null) return null;
            Color32[] canvas = PagePixels(meshRegion, out int cw, out int ch, log);
            string group = white.Name.Substring(0, white.Name.LastIndexOf('/') + 1);
            var eyeTris = new List<float[]>();
            // Covering meshes come from later slots whose names start with the group plus "eye"
            // and whose regions share the page. Each triangle stores, per corner, its local x and
            // y and then its texel u and v.
            for (int ri = white.Index + 1; ri < sd.Slots.Count; ri++)
            {
                SlotData sl = sd.Slots.Items[ri];
                if (!sl.Name.StartsWith(group + "eye", StringComparison.Ordinal) ||
                    String.IsNullOrEmpty(sl.AttachmentName)) continue;
                var eye = skin.GetAttachment(ri, sl.AttachmentName) as MeshAttachment;
                if (eye == null) continue;
                var er = eye.Sequence.GetRegion(0) as AtlasRegion;
                if (er == null || er.page != meshRegion.page) continue;
                var lw = new float[eye.WorldVerticesLength];
                eye.ComputeWorldVertices(sk, sk.Slots.Items[ri], 0, lw.Length, lw, 0, 2);
                var uv = eye.Sequence.GetUVs(0);
                int[] tris = eye.Triangles;
                for (int t = 0; t < tris.Length; t += 3)
                {
                    var tri = new float[12];
                    for (int j = 0; j < 3; j++)
                    {
                        int p = tris[t + j];
                        refPose.WorldToLocal(lw[p * 2], lw[p * 2 + 1], out tri[j * 4], out tri[j * 4 + 1]);
                        tri[j * 4 + 2] = uv[p * 2] * cw; tri[j * 4 + 3] = uv[p * 2 + 1] * ch;
                    }
                    eyeTris.Add(tri);
                }
            }
            var samples = new List<float[]>();
            for (int p = 0; p < pts.Count; p += 2)
            {
                float x = pts[p], y = pts[p + 1];
                // A point is covered where an eye triangle holds it and that triangle's texel there
                // has alpha 230 or more.
                bool covered = false;
                foreach (float[] tr in eyeTris)
                {
                    // Barycentric weights: ta goes to corner 0, tb to corner 1 and tc to corner 2,
                    // and all three must be non-negative for the point to be inside.
                    float den = (tr[5] - tr[9]) * (tr[0] - tr[8]) + (tr[8] - tr[4]) * (tr[1] - tr[9]);
                    if (Math.Abs(den) < 1e-12f) continue;
                    float ta = ((tr[5] - tr[9]) * (x - tr[8]) + (tr[8] - tr[4]) * (y - tr[9])) / den;
                    float tb = ((tr[9] - tr[1]) * (x - tr[8]) + (tr[0] - tr[8]) * (y - tr[9])) / den;
                    float tc = 1f - ta - tb;
                    if (ta < 0 || tb < 0 || tc < 0) continue;
                    int texX = (int)(tr[2] * ta + tr[6] * tb + tr[10] * tc);
                    int texY = (int)(tr[3] * ta + tr[7] * tb + tr[11] * tc);
                    if (texX < 0 || texY < 0 || texX >= cw || texY >= ch) continue;
                    if (canvas[texY * cw + texX].a < 230) continue;
                    covered = true;
                    break;
                }
                // Each sample holds its projection on the axis, its local x and y, and 1 when
                // uncovered or 0 when covered.
                samples.Add(new float[] { x * ax + y * ay, x, y, covered ? 0f : 1f });
            }
            samples.Sort((p, q) => p[0].CompareTo(q[0]));
            var result = new List<List<float>>();
            var all = new List<float>(); var still = new List<float>();
            // The sorted samples start a new group wherever the gap to the previous one exceeds three
            // texels.
            float prev = samples[0][0];
            foreach (float[] s in samples)
            {
                if (s[0] - prev > texel * 3f)
                { result.Add(all); result.Add(still); all = new List<float>(); still = new List<float>(); }
                all.Add(s[1]); all.Add(s[2]);
                if (s[3] > 0f) { still.Add(s[1]); still.Add(s[2]); }
                prev = s[0];
            }
            // The last group is added after the loop, so the result always holds whole pairs and
            // at least one of them.
            result.Add(all); result.Add(still);
            WhiteCache[key] = result;
            TexelCache[key] = texel;
            return result;
        }

        /// <summary>
        /// Turns quad corners given in reference-bone space into an unweighted mesh on the white's
        /// bone. Each corner is expressed in the white quad's basis and clamped to 0..1, so trimmed
        /// corners never leave the original rectangle. UVs come from the same coordinates, and the
        /// region's color is copied.
        /// </summary>
        private static MeshAttachment TrimmedWhite(Skeleton sk, BonePose refPose, SlotData white,
            RegionAttachment whiteAtt, float[] wv, List<float> quads)
        {
            var region = whiteAtt.Sequence.GetRegion(0) as AtlasRegion;
            if (region == null) return null;
            float[] wu = whiteAtt.Sequence.GetUVs(0);
            BonePose bonePose = sk.Slots.Items[white.Index].Bone.AppliedPose;
            float pux = wv[6] - wv[0], puy = wv[7] - wv[1];
            float pvx = wv[2] - wv[0], pvy = wv[3] - wv[1];
            float det = pux * pvy - puy * pvx;
            if (Math.Abs(det) < 1e-12f) return null;
            int count = quads.Count / 2;
            var verts = new float[count * 2];
            var uvs = new float[count * 2];
            var tris = new List<int>();
            for (int i = 0; i < count; i++)
            {
                float wx, wy;
                refPose.LocalToWorld(quads[i * 2], quads[i * 2 + 1], out wx, out wy);
                float ox = wx - wv[0], oy = wy - wv[1];
                float a = Math.Min(1f, Math.Max(0f, (ox * pvy - oy * pvx) / det));
                float b = Math.Min(1f, Math.Max(0f, (pux * oy - puy * ox) / det));
                bonePose.WorldToLocal(wv[0] + a * pux + b * pvx, wv[1] + a * puy + b * pvy,
                    out verts[i * 2], out verts[i * 2 + 1]);
                uvs[i * 2] = wu[0] + a * (wu[6] - wu[0]) + b * (wu[2] - wu[0]);
                uvs[i * 2 + 1] = 1f - (wu[1] + a * (wu[7] - wu[1]) + b * (wu[3] - wu[1]));
                // Each group of four corners closes into two triangles that share the diagonal
                // from its first to its third corner.
                if (i % 4 == 3) tris.AddRange(new[] { i - 3, i - 2, i - 1, i - 3, i - 1, i });
            }
            var sequence = new Sequence(whiteAtt.Sequence);
            sequence.Regions[0] = EyelidRig.PageRegion(region);
            var mesh = new MeshAttachment(whiteAtt.Name, sequence);
            mesh.Vertices = verts;
            mesh.WorldVerticesLength = verts.Length;
            mesh.RegionUVs = uvs;
            mesh.Triangles = tris.ToArray();
            mesh.HullLength = 0;
            mesh.SetColor(whiteAtt.GetColor());
            mesh.UpdateSequence();
            return mesh;
        }

        /// <summary>
        /// Cuts the points' span along (ax, ay) into StripCount bands and returns, for each band
        /// holding points, 13 floats. The first nine are three half-planes as axis and limit:
        /// tangent at least qu0, tangent at most qu1, and retraction coordinate above the band's
        /// lid line less the margin. The rest are the band's widened ends and the lid line at each
        /// end. (ax, ay) and (mx, my) must be orthonormal, so the dot products act as coordinates.
        /// </summary>
        private static List<float[]> Strips(List<float> pts, float ax, float ay, float mx, float my,
            float margin, float side)
        {
            int n = pts.Count / 2;
            var dr = new float[n];
            var dm = new float[n];
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                dr[i] = pts[i * 2] * ax + pts[i * 2 + 1] * ay;
                dm[i] = pts[i * 2] * mx + pts[i * 2 + 1] * my;
                lo = Math.Min(lo, dr[i]); hi = Math.Max(hi, dr[i]);
            }
            var strips = new List<float[]>();
            // For example, a span of 0 to 12 gives bands 2 wide, with edges at 0, 2, 4 and so on
            // up to 12.
            float f = (hi - lo) / StripCount;
            if (f <= 0f) return strips;
            // Lid-edge envelope: shared by all six bands to keep the cover a single
            // straight edge (no zigzag from bands stopping at slightly different points).
            var envM = new float[StripCount + 1];
            for (int k = 0; k <= StripCount; k++)
            {
                float g = lo + k * f; float lowest = float.NaN;
                for (int i = 0; i < n; i++)
                    if (Math.Abs(dr[i] - g) <= f * 0.25f && !(lowest <= dm[i])) lowest = dm[i];
                envM[k] = lowest;
            }
            for (int b = 0; b < StripCount; b++)
            {
                float u0 = lo + b * f, u1 = u0 + f;
                float mmin = float.MaxValue; bool hit = false;
                for (int i = 0; i < n; i++)
                    if (dr[i] >= u0 && dr[i] <= u1) { hit = true; mmin = Math.Min(mmin, dm[i]); }
                if (!hit) continue;
                // A NaN boundary falls back to the band's own lowest point.
                float m0 = float.IsNaN(envM[b]) ? mmin : envM[b], m1 = float.IsNaN(envM[b + 1]) ? mmin : envM[b + 1];
                // Piecewise-linear lid envelope:
                // keeps the two sides straight while following the curved lid edge.
                float slope = (m1 - m0) / f;
                float sh = 0f;
                for (int i = 0; i < n; i++)
                    if (dr[i] >= u0 && dr[i] <= u1) sh = Math.Min(sh, dm[i] - (m0 + slope * (dr[i] - u0)));
                m0 += sh;
                // g normalises the edge normal (-slope, 1): slope 0.75 gives g 1.25.
                float g = (float)Math.Sqrt(1 + slope * slope);

                // Only the first and last bands are widened by side, which keeps the outer ends
                // covered.
                float qu0 = b == 0 ? u0 - side : u0, qu1 = b == StripCount - 1 ? u1 + side : u1;
                // The third plane keeps points where (m - slope * t) / g reaches (m0 - slope * u0)
                // / g - margin, which is m at least m0 + slope * (t - u0) - margin * g.
                strips.Add(new[] { ax, ay, qu0, -ax, -ay, -qu1, (-slope*ax+mx)/g, (-slope*ay+my)/g,
                    (m0-slope*u0)/g - margin, qu0, qu1, m0+slope*(qu0-u0)-margin*g, m0+slope*(qu1-u0)-margin*g });
            }
            return strips;
        }

        /// <summary>
        /// Measures, for each copied fixed vertex, how far the lid art stays opaque along the
        /// retraction direction. A least-squares affine map from rest positions to page texels is
        /// fitted over the n original vertices. Three rays, at -0.6, 0 and +0.6 texels along the
        /// tangent, march in quarter-texel steps up to 14 texels. It returns null when the fit is
        /// singular or degenerate.
        /// </summary>
        private static Dictionary<int, float> ArcThickness(List<Vertex> vs, int n, Dictionary<int, int> copyOf,
            Color32[] px, int w, int h, float ax, float ay, float mx, float my)
        {
            // Least-squares affine map from local coordinates to texels.
            double sxx = 0, sxy = 0, syy = 0, sumX = 0, sumY = 0, cnt = 0;
            double sux = 0, suy = 0, su = 0, svx = 0, svy = 0, sv = 0;
            for (int i = 0; i < n; i++)
            {
                double x = vs[i].Rx, y = vs[i].Ry, pu = vs[i].U * w, pv = (1f - vs[i].FlippedV) * h;
                sxx += x * x; sxy += x * y; syy += y * y; sumX += x; sumY += y; cnt++;
                sux += pu * x; suy += pu * y; su += pu;
                svx += pv * x; svy += pv * y; sv += pv;
            }
            double det = sxx * (syy * cnt - sumY * sumY) - sxy * (sxy * cnt - sumY * sumX) + sumX * (sxy * sumY - syy * sumX);
            if (Math.Abs(det) < 1e-9) return null;
            double[] ca = Solve3(sxx, sxy, sumX, sxy, syy, sumY, sumX, sumY, cnt, sux, suy, su, det);
            double[] cb = Solve3(sxx, sxy, sumX, sxy, syy, sumY, sumX, sumY, cnt, svx, svy, sv, det);
            // The determinant of the map's linear part gives texels squared per local unit
            // squared; its inverse square root gives local units per texel.
            double areaScale = Math.Abs(ca[0] * cb[1] - ca[1] * cb[0]);
            if (areaScale < 1e-12) return null;
            float scale = (float)(1 / Math.Sqrt(areaScale));
            var th = new Dictionary<int, float>();
            var depths = new float[3];
            foreach (var kv in copyOf)
            {
                Vertex v = vs[kv.Key];
                for (int c = 0; c < 3; c++)
                {
                    float sx = v.Rx + ax * (c - 1) * scale * .6f, sy = v.Ry + ay * (c - 1) * scale * .6f;
                    bool opaque = false; float depth = 0f;
                    // A ray's depth is the end of its first opaque run, at alpha 128 or more, and
                    // it stops at the first clear texel after that run. A ray that never hits
                    // stays at depth 0.
                    for (float m = 0; m <= scale * 14f; m += scale * .25f)
                    {
                        float e = sx + mx * m, f = sy + my * m;
                        int a = (int)Math.Floor(ca[0] * e + ca[1] * f + ca[2]);
                        int b = (int)Math.Floor(cb[0] * e + cb[1] * f + cb[2]);
                        bool ok = a >= 0 && b >= 0 && a < w && b < h && px[b * w + a].a >= 128;
                        if (ok) { opaque = true; depth = m + scale * .25f; }
                        else if (opaque) break;
                    }
                    depths[c] = depth;
                }
                // The median of the three rays' depths is kept.
                Array.Sort(depths);
                // For example, depths of 2, 3.5 and 0 sort to 0, 2 and 3.5, so 2 is kept.
                th[kv.Key] = depths[1];
            }
            return th;
        }

        /// <summary>
        /// Reads a page's pixels through the DevPagePixels hook when set, or else through the
        /// material's main texture. Any exception is logged as a warning and turns into null.
        /// </summary>
        private static Color32[] PagePixels(AtlasRegion region, out int w, out int h, ManualLogSource log)
        {
            w = h = 0;
            try
            {
                if (DevPagePixels != null)
                {
                    w = region.page.width; h = region.page.height;
                    return DevPagePixels(region.page);
                }
                var mat = region.page.rendererObject as Material;
                if (mat == null || mat.mainTexture == null) return null;
                w = mat.mainTexture.width; h = mat.mainTexture.height;
                return LashTexture.ReadPage(mat.mainTexture);
            }
            catch (Exception e) { log.LogWarning("[tex] page pixels: " + e.GetType().Name + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Redraws dark line work from the lid art over the all-fixed triangles. It collects texels
        /// inside their UV triangles, groups them into 8-connected components, and adds one
        /// rest-positioned quad per component of three or more texels, textured from those texels.
        /// The return value is the number of quads added.
        /// </summary>
        private static int DarkLines(Skeleton sk, BonePose refPose, List<Vertex> vs, List<int> stillTris, Color32[] px, int w, int h, List<int> tris)
        {
            var darkTexels = new HashSet<long>();
            for (int i = 0; i < stillTris.Count; i += 3)
            {
                Vertex a = vs[stillTris[i]], b = vs[stillTris[i + 1]], c = vs[stillTris[i + 2]];
                float au = a.U * w, av = (1 - a.FlippedV) * h, bu = b.U * w, bv = (1 - b.FlippedV) * h;
                float cu = c.U * w, cv = (1 - c.FlippedV) * h;
                float den = (bv - cv) * (au - cu) + (cu - bu) * (av - cv);
                if (Math.Abs(den) < 1e-9f) continue;
                int x0 = (int)Math.Floor(Math.Min(au, Math.Min(bu, cu))), x1 = (int)Math.Ceiling(Math.Max(au, Math.Max(bu, cu)));
                int y0 = (int)Math.Floor(Math.Min(av, Math.Min(bv, cv))), y1 = (int)Math.Ceiling(Math.Max(av, Math.Max(bv, cv)));
                for (int y = Math.Max(0, y0); y <= Math.Min(h - 1, y1); y++)
                    for (int x = Math.Max(0, x0); x <= Math.Min(w - 1, x1); x++)
                    {
                        float pu = x + .5f, pv = y + .5f;
                        float wa = ((bv - cv) * (pu - cu) + (cu - bu) * (pv - cv)) / den;
                        float wb = ((cv - av) * (pu - cu) + (au - cu) * (pv - cv)) / den;
                        if (wa < 0f || wb < 0f || (1f - wa - wb) < 0f) continue;
                        Color32 p = px[y * w + x];
                        // A dark texel has alpha of at least 128 and no channel above 45% of that
                        // alpha; alpha 200 allows channels up to 90.
                        if (p.a < 128 || Math.Max(p.r, Math.Max(p.g, p.b)) > p.a * 0.45f) continue;
                        darkTexels.Add(((long)y << 32) | (uint)x);
                    }
            }
            if (darkTexels.Count == 0) return 0;
            // Least-squares affine map from texels back to local coordinates.
            double suu = 0, suv = 0, svv = 0, sumU = 0, sumV = 0, cnt = 0;
            double sxu = 0, sxv = 0, sumX = 0, syu = 0, syv = 0, sumY = 0;
            var seen = new HashSet<int>();
            // The fit from texels back to local rest positions uses each distinct still vertex
            // once.
            foreach (int i in stillTris) if (seen.Add(i))
            {
                double a = vs[i].U * w, b = (1 - vs[i].FlippedV) * h;
                suu += a * a; suv += a * b; svv += b * b; sumU += a; sumV += b; cnt++;
                sxu += vs[i].Rx * a; sxv += vs[i].Rx * b; sumX += vs[i].Rx;
                syu += vs[i].Ry * a; syv += vs[i].Ry * b; sumY += vs[i].Ry;
            }
            double det = suu * (svv * cnt - sumV * sumV) - suv * (suv * cnt - sumV * sumU) + sumU * (suv * sumV - svv * sumU);
            if (Math.Abs(det) < 1e-9) return 0;
            double[] toX = Solve3(suu, suv, sumU, suv, svv, sumV, sumU, sumV, cnt, sxu, sxv, sumX, det);
            double[] toY = Solve3(suu, suv, sumU, suv, svv, sumV, sumU, sumV, cnt, syu, syv, sumY, det);
            Vertex source = vs[stillTris[0]];
            int edits = 0;
            var stack = new Stack<long>();
            while (darkTexels.Count > 0)
            {
                // Seeds the flood fill with any remaining texel, and each texel is removed from
                // the set as it is reached. A neighbour at -1 packs to a key that never occurs in
                // the set.
                long seed = 0; foreach (long p in darkTexels) { seed = p; break; }
                darkTexels.Remove(seed); stack.Push(seed);
                int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue, count = 0;
                while (stack.Count > 0)
                {
                    long p = stack.Pop();
                    int x = (int)(p & 0xffffffff), y = (int)(p >> 32);
                    count++;
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                    for (int oy = -1; oy <= 1; oy++)
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            long q = ((long)(y + oy) << 32) | (uint)(x + ox);
                            if (darkTexels.Remove(q)) stack.Push(q);
                        }
                }
                if (count < 3) continue;
                // Texel x spans x to x + 1, so the quad reaches half a texel past the box; a
                // component over x 10 to 12 gives U from 9.5 to 13.5.
                float[] quadU = { x0 - .5f, x1 + 1.5f, x1 + 1.5f, x0 - .5f };
                float[] quadV = { y0 - .5f, y0 - .5f, y1 + 1.5f, y1 + 1.5f };
                var nv = new int[4];
                for (int k = 0; k < 4; k++)
                {
                    float rx = (float)(toX[0] * quadU[k] + toX[1] * quadV[k] + toX[2]);
                    float ry = (float)(toY[0] * quadU[k] + toY[1] * quadV[k] + toY[2]);
                    // All four corners copy the first still vertex's bones, shifted to their
                    // mapped positions.
                    Vertex added = Shifted(sk, refPose, source, rx - source.Rx, ry - source.Ry);
                    added.U = quadU[k] / w; added.FlippedV = 1 - quadV[k] / h;
                    nv[k] = Add(vs, added);
                }
                tris.Add(nv[0]); tris.Add(nv[1]); tris.Add(nv[2]);
                tris.Add(nv[0]); tris.Add(nv[2]); tris.Add(nv[3]);
                edits++;
            }
            return edits;
        }

        /// <summary>
        /// Solves the 3x3 system by Cramer's rule, with det being the matrix determinant already
        /// computed by the caller by cofactor expansion along the first row.
        /// </summary>
        private static double[] Solve3(double a11, double a12, double a13, double a21, double a22, double a23,
            double a31, double a32, double a33, double b1, double b2, double b3, double det)
        {
            double p = (b1*(a22*a33-a23*a32) - a12*(b2*a33-a23*b3) + a13*(b2*a32-a22*b3)) / det;
            double q = (a11*(b2*a33-a23*b3) - b1*(a21*a33-a23*a31) + a13*(a21*b3-b2*a31)) / det;
            double r = (a11*(a22*b3-b2*a32) - a12*(a21*b3-b2*a31) + b1*(a21*a32-a22*a31)) / det;
            return new[] { p, q, r };
        }

        /// <summary>
        /// Finds each lid vertex's rest position and its position in the single most displaced
        /// frame. Frames are sampled at 30 per second over every animation not named with the skip
        /// key, each from setup pose, and total absolute coordinate change decides which frame is
        /// most displaced. Vertices are then marked fixed or moving relative to the largest
        /// per-vertex distance. It returns null when no frame moves the mesh.
        /// </summary>
        private static Info Analyze(SkeletonData sd, Skeleton sk, int slotIndex, MeshAttachment m)
        {
            sk.SetupPose();
            sk.UpdateWorldTransform(Spine.Physics.Pose);
            float[] rest = EyelidRig.LocalVerts(sk, slotIndex, m);
            int n = rest.Length / 2;
            float[] low = null;
            float lowMove = 0f;
            foreach (Spine.Animation a in sd.Animations)
            {
                if (a.Name.IndexOf(EyelidRig.SkipAnimationKey, StringComparison.Ordinal) >= 0) continue;
                // The small addition absorbs float error, so a 1 second animation gives 30 and
                // samples 31 frames including its end.
                int frames = (int)Math.Floor(a.Duration * 30f + 0.0001f);
                for (int f = 0; f <= frames; f++)
                {
                    sk.SetupPose();
                    a.Apply(sk, 0f, f / 30f, true, null, 1f, Spine.MixFrom.Current, false, false, false);
                    sk.UpdateWorldTransform(Spine.Physics.Pose);
                    float[] cur = EyelidRig.LocalVerts(sk, slotIndex, m);
                    float d = 0f;
                    for (int i = 0; i < cur.Length; i++) d += Math.Abs(cur[i] - rest[i]);
                    if (d > lowMove) { lowMove = d; low = cur; }
                }
            }
            if (low == null) return null;

            var disp = new float[n];
            float travel = 0f;
            for (int i = 0; i < n; i++)
            {
                float dx = low[i * 2] - rest[i * 2], dy = low[i * 2 + 1] - rest[i * 2 + 1];
                disp[i] = (float)Math.Sqrt(dx * dx + dy * dy);
                if (disp[i] > travel) travel = disp[i];
            }
            if (travel <= 0f) return null;
            var fixd = new bool[n];
            var moving = new bool[n];
            for (int i = 0; i < n; i++)
            {
                fixd[i] = disp[i] < travel * FixedThreshold;
                moving[i] = disp[i] > travel * 0.6f;
            }
            return new Info { Rest = rest, Low = low, Fixed = fixd, Moving = moving, Travel = travel };
        }

        /// <summary>
        /// Analysis of one lid mesh: flat x, y pairs for the rest and lowest-frame positions,
        /// per-vertex flags, and the largest per-vertex displacement as Travel.
        /// </summary>
        private sealed class Info
        {
            public float[] Rest, Low;
            public bool[] Fixed, Moving;
            public float Travel;
        }
    }
}
