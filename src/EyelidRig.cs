/*
 * Reworks the upper eyelash mesh of a Spine skeleton so that edges the animations stretch tear
 * apart instead of smearing. It also adds a clipping polygon on the eye-white slot and moves the
 * eye-white picture one slot later. Apply finds three slots by name suffix and checks their order
 * and the draw-order timelines. For each matching skin it builds a Plan: sample animations for
 * stretched edges (cached in EdgeCache), split a cloned mesh, build the clip, and repack the eye
 * white with the torn-off lash triangles. Only after every skin is planned does it swap
 * attachments, install rebuilt attachment timelines and run the lash texture step, so an exception
 * while planning leaves the skeleton data unchanged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Spine;

namespace LwfEyeDrops {
    /// <summary>
    /// Reworks the upper eyelid mesh of a skeleton: edges that the animations
    /// stretch are split, a clipping attachment is placed on the eye-white
    /// slot and the eye-white attachment state is moved to the following slot.
    /// Stretched edges are cached per skeleton data and mesh.
    /// </summary>
    static class EyelidRig {

        /// UV polylines of the two upper lash lines
        static readonly float[] LashLineA = {
            0.009f, 0.459f, 0.041f, 0.45f, 0.084f, 0.45f, 0.149f, 0.441f,
            0.213f, 0.441f, 0.278f, 0.455f, 0.321f, 0.473f, 0.357f, 0.482f,
            0.378f, 0.486f };
        /// <summary>
        /// Both lash lines are interleaved (u, v) pairs with u rising along the line; LineV depends
        /// on that order, and BuildClip traces each line backwards from its last pair.
        /// </summary>
        static readonly float[] LashLineB = {
            0.568f, 0.459f, 0.6f, 0.441f, 0.643f, 0.409f, 0.708f, 0.395f,
            0.772f, 0.391f, 0.837f, 0.4f, 0.901f, 0.409f, 0.944f, 0.423f,
            0.98f, 0.441f, 0.998f, 0.459f };
        /// <summary>
        /// FindSlot matches this and the next two keys as ordinal suffixes of slot names.
        /// </summary>
        const string LashSlotKey = "f_face_eyelash";
        const string WhiteSlotKey = "f_face_eyewhite";
        const string EqSlotKey = "f_face_==";
        /// <summary>
        /// Any animation whose name contains this text is left out of the stretch sampling.
        /// </summary>
        internal const string SkipAnimationKey = "spawn";
        /// animated length / setup length at or above this counts as stretched
        const float StretchThreshold = 1.5f;
        /// <summary>
        /// Animations are sampled every 1/30 time unit, from time zero through the duration.
        /// </summary>
        const float SampleStep = 1f / 30f;

        /// stretched edges, keyed by data hash, mesh name and mesh size
        static readonly Dictionary<string, int[]> EdgeCache =
            new Dictionary<string, int[]>();

        /// <summary>
        /// Per-skin result of the planning phase; nothing here is written into the skin until every
        /// skin has been planned.
        /// </summary>
        sealed class Plan {
            public Skin Skin;
            public MeshAttachment Mesh;
            public ClippingAttachment Clip;
            public Attachment White;
            /// <summary>
            /// Number of stretched vertex pairs found, including hull edges that Split leaves
            /// uncut.
            /// </summary>
            public int Edges;
        }

        /// <summary>
        /// Entry point. It returns without a warning only when no lash slot exists or no skin
        /// qualifies; malformed slots are logged and skipped, and a name clash or missing stretched
        /// edges throws.
        /// </summary>
        public static void Apply(SkeletonData sd, ManualLogSource log) {
            var lash = FindSlot(sd, LashSlotKey);
            var white = FindSlot(sd, WhiteSlotKey);
            var equal = FindSlot(sd, EqSlotKey);
            if (lash == null) return;
            // The clip sits on the white slot and ends at the slot before the lash. So equal must
            // follow white directly, come before the lash, and start empty, and no draw-order key
            // may break up the white..lash run.
            if (white == null || equal == null
                || equal.Index != white.Index + 1 || equal.Index >= lash.Index
                || !string.IsNullOrEmpty(equal.AttachmentName)
                || string.IsNullOrEmpty(white.AttachmentName)
                || string.IsNullOrEmpty(lash.AttachmentName)
                || DrawOrderTouches(sd, white.Index, lash.Index)) {
                log.LogWarning($"{sd.Name}: unexpected eye slots, skipped");
                return;
            }
            var whiteName = white.AttachmentName;
            var lashName = lash.AttachmentName;
            // End slot of the clip: the slot just before the lash, so the lash itself is drawn
            // unclipped.
            var endSlot = sd.Slots.Items[lash.Index - 1];

            var plans = new List<Plan>();
            foreach (var skin in sd.Skins) {
                var source = skin.GetAttachment(lash.Index, lashName) as MeshAttachment;
                var whiteAtt = skin.GetAttachment(white.Index, whiteName);
                // Skins without a weighted, non-linked lash mesh or without the eye-white
                // attachment are skipped, not rejected.
                if (source == null || source.Bones == null
                    || source.SourceMesh != null || whiteAtt == null) continue;
                // The moved eye white is stored under whiteName on the equal slot; an existing
                // entry there would be overwritten, so the run stops before any change.
                if (skin.GetAttachment(equal.Index, whiteName) != null)
                    throw new InvalidOperationException("name clash in " + skin.Name);
                var plan = Build(sd, skin, lash, source, endSlot, white, whiteAtt);
                plan.Skin = skin;
                plans.Add(plan);
            }
            if (plans.Count == 0) return;

            // Timelines are rebuilt here but only installed after the attachments are swapped.
            var bones = MoveWhiteTimelines(sd, white.Index, equal.Index, whiteName);
            foreach (var p in plans) {
                p.Skin.SetAttachment(lash.Index, lashName, p.Mesh);
                p.Skin.SetAttachment(white.Index, whiteName, p.Clip);
                p.Skin.SetAttachment(equal.Index, whiteName, p.White);
            }
            // In setup pose the white slot now resolves whiteName to the clip, and the equal slot
            // shows the eye white under the same name.
            equal.AttachmentName = whiteName;
            foreach (var kv in bones)
                kv.Key.SetTimelines(kv.Value, kv.Key.Bones);
            foreach (var p in plans) {
                // A texture failure is logged per mesh and does not stop the other plans or the
                // logging below.
                try {
                    LashTexture.Apply(p.Mesh, log);
                } catch (Exception e) {
                    log.LogWarning($"[tex] {p.Mesh.Name}: {e.GetType().Name}: {e.Message}");
                }
                log.LogInfo($"{sd.Name}: {p.Skin.Name}/{p.Mesh.Name} " +
                    $"split={p.Edges} clip={p.Clip.WorldVerticesLength / 2}");
            }
            log.LogInfo($"{sd.Name}: eye-white timelines moved in {bones.Count} animations");
        }

        /// <summary>
        /// Returns the single slot whose name ends with key; none or more than one match gives
        /// null.
        /// </summary>
        static SlotData FindSlot(SkeletonData sd, string key) {
            SlotData found = null;
            foreach (var s in sd.Slots) {
                if (s.Name.EndsWith(key, StringComparison.Ordinal)) {
                    if (found != null) return null;
                    found = s;
                }
            }
            return found;
        }

        /// true if any animation reorders the two slots apart
        static bool DrawOrderTouches(SkeletonData sd, int first, int last) {
            // Each draw-order frame maps draw position to slot index. Example: first 10, last 13
            // needs 10, 11, 12, 13 at consecutive positions; a frame missing 10, or with 12 before
            // 11, returns true.
            foreach (var a in sd.Animations) {
                foreach (var tl in a.Timelines) {
                    var draw = tl as DrawOrderTimeline;
                    if (draw == null) continue;
                    foreach (var frame in draw.DrawOrders) {
                        // A null frame means the setup order, which the slot checks in Apply
                        // already cover.
                        if (frame == null) continue;
                        int at = Array.IndexOf(frame, first);
                        if (at < 0 || at + (last - first) >= frame.Length) return true;
                        for (int i = 0; i <= last - first; i++)
                            if (frame[at + i] != first + i) return true;
                    }
                }
            }
            return false;
        }

        static Plan Build(SkeletonData sd, Skin skin, SlotData lash, MeshAttachment original,
                SlotData endSlot, SlotData white, Attachment whiteAtt) {
            // A fresh skeleton with this skin is used for all measuring, so no live pose is
            // touched.
            var setup = new Skeleton(sd);
            setup.SetSkin(skin);
            // Skins whose lash mesh has the same name and sizes reuse the first result for this
            // skeleton data.
            var key = sd.Hash + "/" + original.Name + "/"
                + original.WorldVerticesLength + "/" + original.Triangles.Length;
            int[] pairs;
            if (!EdgeCache.TryGetValue(key, out pairs)) {
                pairs = FindStretchedEdges(sd, setup, lash.Index, original);
                EdgeCache[key] = pairs;
            }
            // Throwing here aborts Apply before any attachment or timeline changes.
            if (pairs.Length == 0)
                throw new InvalidOperationException("no stretched edges in " + original.Name);
            // FindStretchedEdges leaves the skeleton at its last sampled frame; Split, BuildClip
            // and MoveDroop need setup-pose world positions.
            setup.SetupPose();
            setup.UpdateWorldTransform(Physics.Pose);

            var mesh = CloneMesh(original);
            // Edges starting on a hull vertex are not cut, and degenerate triangles are dropped
            // instead of collected.
            Split(setup, lash.Index, mesh, pairs, skipHullEdges: true, gapOut: null);
            var clip = BuildClip(setup, lash, mesh, endSlot);
            // Only a region eye white is repacked with the dropped lash triangles; any other
            // attachment type passes through unchanged.
            var moved = whiteAtt is RegionAttachment region
                ? MoveDroop(setup, lash, mesh, pairs, white, region) : whiteAtt;
            return new Plan { Mesh = mesh, Clip = clip, White = moved, Edges = pairs.Length / 2 };
        }

        // ------------------------------------------------------------------
        // mesh surgery
        // ------------------------------------------------------------------

        /// <summary>
        /// Vertex pairs of the edges that any animation stretches beyond the
        /// threshold, compared with the setup pose.
        /// </summary>
        internal static int[] FindStretchedEdges(SkeletonData sd, Skeleton sk,
                int slotIndex, MeshAttachment m) {
            // Setup positions are taken in the reference bone's local space, so motion of the
            // whole face does not count as stretching.
            sk.SetupPose();
            sk.UpdateWorldTransform(Physics.Pose);
            var setup = LocalVerts(sk, slotIndex, m);

            var bestRatio = new Dictionary<long, float>();
            var verts = new Dictionary<long, float[]>();
            var tris = m.Triangles;
            foreach (var anim in sd.Animations) {
                if (anim.Name.IndexOf(SkipAnimationKey, StringComparison.Ordinal) >= 0) continue;
                // The small epsilon keeps float error from losing the last frame. Example:
                // duration 1 gives floor(30 + 0.0001) = 30, so 31 samples at 0, 1/30, ..., 1.
                int frames = (int)Math.Floor(anim.Duration / SampleStep + 0.0001f);
                for (int f = 0; f <= frames; f++) {
                    sk.SetupPose();
                    // Each sample starts from the setup pose and applies the animation alone at
                    // full alpha, so earlier samples do not leak in.
                    anim.Apply(sk, 0, f * SampleStep, true, null, 1, MixFrom.Setup, false, false, false);
                    sk.UpdateWorldTransform(Physics.Pose);
                    float[] cur = null;
                    // Every triangle edge is visited; an edge shared by two triangles maps to one
                    // key, so it is recorded once.
                    for (int ti = 0; ti < tris.Length; ti += 3)
                    for (int e = 0; e < 3; e++) {
                        int a = tris[ti + e], b = tris[ti + (e + 1) % 3];
                        float s = Len(setup, a, b);
                        // Zero-length setup edges are skipped, since their ratio would divide by
                        // zero.
                        if (s <= 0) continue;
                        // Vertices are computed lazily, at most once per sampled frame.
                        if (cur == null) cur = LocalVerts(sk, slotIndex, m);
                        float ratio = Len(cur, a, b) / s;
                        // Example: setup length 10, animated length 16 gives 1.6, which counts; 14
                        // gives 1.4, which does not.
                        if (ratio < StretchThreshold) continue;
                        var k = Key(a, b);
                        float best;
                        // For each edge only the frame with the largest ratio is kept, and its
                        // vertex array decides the pair order below.
                        if (!bestRatio.TryGetValue(k, out best) || best < ratio) {
                            bestRatio[k] = ratio;
                            verts[k] = cur;
                        }
                    }
                }
            }
            // the vertex that moves less comes first
            var pairs = new List<int>();
            foreach (var kv in verts) {
                // Unpacks the key: the smaller index sits in the high 32 bits.
                int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xffffffffL);
                // The vertex that moved farther from its setup position in that worst frame goes
                // second, and Split copies its weights.
                if (Dist(setup, kv.Value, a) > Dist(setup, kv.Value, b)) {
                    pairs.Add(b); pairs.Add(a);
                } else {
                    pairs.Add(a); pairs.Add(b);
                }
            }
            return pairs.ToArray();
        }

        /// <summary>The "face" bone, or the slot's bone if there is none.</summary>
        internal static Bone RefBone(Skeleton sk, int slotIndex) {
            // Looked up by the literal name "face".
            var face = sk.FindBone("face");
            return face != null ? face : sk.Slots.Items[slotIndex].Bone;
        }

        /// <summary>
        /// Returns the mesh's current vertices as interleaved x, y in the reference bone's local
        /// space.
        /// </summary>
        internal static float[] LocalVerts(Skeleton sk, int slotIndex, MeshAttachment m) {
            var slot = sk.Slots.Items[slotIndex];
            var world = new float[m.WorldVerticesLength];
            // Fills world space first, then converts each pair in place.
            m.ComputeWorldVertices(sk, slot, 0, world.Length, world, 0, 2);
            var bp = RefBone(sk, slotIndex).AppliedPose;
            for (int i = 0; i < world.Length; i += 2)
                bp.WorldToLocal(world[i], world[i + 1], out world[i], out world[i + 1]);
            return world;
        }

        /// <summary>
        /// Copies the arrays, so splitting the clone leaves the attachment still held by the skin
        /// unchanged until Apply swaps it.
        /// </summary>
        internal static MeshAttachment CloneMesh(MeshAttachment m) {
            var c = new MeshAttachment(m.Name, new Sequence(m.Sequence));
            c.Bones = (int[])m.Bones.Clone();
            c.Vertices = (float[])m.Vertices.Clone();
            c.WorldVerticesLength = m.WorldVerticesLength;
            c.RegionUVs = (float[])m.RegionUVs.Clone();
            c.Triangles = (int[])m.Triangles.Clone();
            c.HullLength = m.HullLength;
            if (m.Edges != null) c.Edges = (int[])m.Edges.Clone();
            c.Width = m.Width; c.Height = m.Height; c.Path = m.Path;
            c.SetColor(m.GetColor());
            c.UpdateSequence();
            return c;
        }

        /// <summary>
        /// In-place split. Each cut edge gets a new vertex, weighted like the
        /// edge's second vertex but placed at the first one's position and
        /// carrying its UV; the triangles touching the edge are rebuilt.
        /// </summary>
        internal static void Split(Skeleton sk, int slotIndex, MeshAttachment m,
                int[] pairs, bool skipHullEdges, List<int> gapOut) {
            // Weighted layout: Bones holds, per vertex, a count then that many bone indices, and
            // Vertices holds x, y, weight per bone. start and voff index these per vertex.
            // Example: vertex 0 with two bones gives start[1] = 3, voff[1] = 6.
            int n0 = m.WorldVerticesLength / 2;
            var oldBones = m.Bones;
            var oldVerts = m.Vertices;
            var oldUV = m.RegionUVs;
            var start = new int[n0];
            var voff = new int[n0];
            for (int i = 0, b = 0, v = 0; i < n0; i++) {
                start[i] = b;
                voff[i] = v;
                int n = oldBones[b];
                b += 1 + n;
                v += n * 3;
            }
            var setup = new float[n0 * 2];
            // Positions must be the setup pose; Build sets it before calling.
            m.ComputeWorldVertices(sk, sk.Slots.Items[slotIndex], 0, setup.Length, setup, 0, 2);

            var bones = new List<int>(oldBones);
            var verts = new List<float>(oldVerts);
            var ru = new List<float>(oldUV);
            var cutOf = new Dictionary<long, int>();
            var newBy = new List<int>();
            int hull = m.HullLength / 2;
            for (int pi = 0; pi < pairs.Length; pi += 2) {
                int a = pairs[pi], b = pairs[pi + 1];
                long k = Key(a, b);
                // Repeated pairs and the reversed form of a pair map to one key and are cut once.
                if (cutOf.ContainsKey(k)) continue;
                // Hull vertices come first in the vertex list, so a < hull means the pair starts
                // on the hull; only the first vertex is checked.
                if (skipHullEdges && a < hull) continue;
                // The copy keeps b's bones and weights, but each bone-local offset is shifted by
                // the world delta (a − b) through the inverse of that bone's 2×2 matrix. Every
                // influence then lands at a's setup position, so the blend does too. Example: with
                // an identity bone, dx = 3, dy = −1 adds (3, −1).
                float dx = setup[a * 2] - setup[b * 2];
                float dy = setup[a * 2 + 1] - setup[b * 2 + 1];
                int n = oldBones[start[b]];
                bones.Add(n);
                for (int i = 0; i < n; i++) {
                    int bi = oldBones[start[b] + 1 + i];
                    var bp = sk.Bones.Items[bi].AppliedPose;
                    float det = bp.A * bp.D - bp.B * bp.C;
                    int p = voff[b] + i * 3;
                    bones.Add(bi);
                    verts.Add(oldVerts[p] + (bp.D * dx - bp.B * dy) / det);
                    verts.Add(oldVerts[p + 1] + (-bp.C * dx + bp.A * dy) / det);
                    verts.Add(oldVerts[p + 2]);
                }
                // Taking a's UV makes the copy show the same texel as a.
                ru.Add(oldUV[a * 2]);
                ru.Add(oldUV[a * 2 + 1]);
                // New vertices are appended after the n0 originals; newBy records which original
                // each one duplicates.
                cutOf[k] = n0 + newBy.Count;
                newBy.Add(a);
            }

            var tris = new List<int>();
            var old = m.Triangles;
            for (int t = 0; t < old.Length; t += 3) {
                int a = old[t], b = old[t + 1], c = old[t + 2];
                int w0 = Cut(cutOf, a, b), w1 = Cut(cutOf, b, c), w2 = Cut(cutOf, c, a);
                int cut = (w0 >= 0 ? 1 : 0) + (w1 >= 0 ? 1 : 0) + (w2 >= 0 ? 1 : 0);
                // In each case a triangle built from a corner and its own copy is degenerate and
                // Tri drops it. In effect a corner at the first vertex of a cut edge is replaced
                // by its copy, which moves with the other vertex, so the edge opens a gap rather
                // than stretching.
                if (cut == 0) { Tri(tris, gapOut, n0, newBy, a, b, c); continue; }
                if (cut == 3) {
                    Tri(tris, gapOut, n0, newBy, a, w0, w2);
                    Tri(tris, gapOut, n0, newBy, w0, b, w1);
                    Tri(tris, gapOut, n0, newBy, w2, w1, c);
                    Tri(tris, gapOut, n0, newBy, w0, w1, w2);
                    continue;
                }
                // rotate until the first edge is cut (and, for two cuts, the last too)
                int p = a, q = b, r = c, P = w0, Q = w1, R = w2;
                for (int i = 0; i < 3; i++) {
                    bool ok = cut == 1 ? P >= 0 : P >= 0 && R >= 0;
                    if (ok) break;
                    int tp = p; p = q; q = r; r = tp;
                    int tq = P; P = Q; Q = R; R = tq;
                }
                if (cut == 1) {
                    Tri(tris, gapOut, n0, newBy, p, P, r);
                    Tri(tris, gapOut, n0, newBy, P, q, r);
                } else {
                    Tri(tris, gapOut, n0, newBy, p, P, R);
                    Tri(tris, gapOut, n0, newBy, P, q, r);
                    Tri(tris, gapOut, n0, newBy, P, r, R);
                }
            }
            m.Bones = bones.ToArray();
            m.Vertices = verts.ToArray();
            m.RegionUVs = ru.ToArray();
            m.Triangles = tris.ToArray();
            // New vertices come after the hull, so HullLength stays valid.
            m.WorldVerticesLength = (n0 + newBy.Count) * 2;
            m.UpdateSequence();
        }

        /// <summary>
        /// Returns the copy vertex made for edge a–b in either direction, or −1 if that edge was
        /// not cut.
        /// </summary>
        static int Cut(Dictionary<long, int> cutOf, int a, int b) {
            int w;
            return cutOf.TryGetValue(Key(a, b), out w) ? w : -1;
        }
        /// <summary>
        /// Adds the triangle unless two of its corners stand for the same
        /// original vertex; such triangles go to gapOut instead.
        /// </summary>
        static void Tri(List<int> list, List<int> gapOut, int n0,
                List<int> newBy, int a, int b, int c) {
            // Maps copies back to the original they duplicate. Example: with n0 = 40 and newBy[0]
            // = 7, vertex 40 counts as 7, so triangle (7, 40, 12) is degenerate.
            int ra = a >= n0 ? newBy[a - n0] : a;
            int rb = b >= n0 ? newBy[b - n0] : b;
            int rc = c >= n0 ? newBy[c - n0] : c;
            if (ra == rb || rb == rc || rc == ra) {
                if (gapOut != null) { gapOut.Add(a); gapOut.Add(b); gapOut.Add(c); }
                return;
            }
            list.Add(a); list.Add(b); list.Add(c);
        }

        // ------------------------------------------------------------------
        // clip attachment
        // ------------------------------------------------------------------

        /// <summary>
        /// Clipping polygon: a padded box around the lash mesh with the two
        /// lash lines cut into it, ending at the given slot.
        /// </summary>
        static ClippingAttachment BuildClip(Skeleton sk, SlotData lash,
                MeshAttachment mesh, SlotData endSlot) {
            var slot = sk.Slots.Items[lash.Index];
            int n0 = mesh.WorldVerticesLength / 2;
            var setup = new float[n0 * 2];
            // Positions of the already split mesh, in the setup pose Build set.
            mesh.ComputeWorldVertices(sk, slot, 0, setup.Length, setup, 0, 2);
            var start = new int[n0];
            var voff = new int[n0];
            for (int i = 0, b = 0, v = 0; i < n0; i++) {
                start[i] = b; voff[i] = v;
                int n = mesh.Bones[b];
                b += 1 + n; v += n * 3;
            }
            var bones = new List<int>();
            var verts = new List<float>();
            int count = 0;

            float ax, ay;
            // Builds an orthonormal frame from three UV points. (ux, uy) runs from UV (0.2, 0.45)
            // toward (0.2, 0.15), and (vx, vy) is perpendicular to it, flipped to point toward UV
            // u = 0.8.
            UvToWorld(mesh, setup, 0.2f, 0.45f, out ax, out ay);
            float bx, by;
            UvToWorld(mesh, setup, 0.2f, 0.15f, out bx, out by);
            float cx, cy;
            UvToWorld(mesh, setup, 0.8f, 0.45f, out cx, out cy);
            float ux = bx - ax, uy = by - ay;
            float len = (float)Math.Sqrt(ux * ux + uy * uy);
            ux /= len; uy /= len;
            float vx = uy, vy = -ux;
            if ((cx - ax) * vx + (cy - ay) * vy < 0) { vx = -vx; vy = -vy; }
            // Bounds of all mesh vertices projected on both axes; projections use absolute world
            // coordinates, so a point is rebuilt as across·v + along·u.
            float vMin = float.MaxValue, vMax = float.MinValue, uMin = float.MaxValue, uMax = float.MinValue;
            for (int i = 0; i < n0; i++) {
                float alongV = setup[i * 2] * vx + setup[i * 2 + 1] * vy;
                float alongU = setup[i * 2] * ux + setup[i * 2 + 1] * uy;
                vMin = Math.Min(vMin, alongV); vMax = Math.Max(vMax, alongV);
                uMin = Math.Min(uMin, alongU); uMax = Math.Max(uMax, alongU);
            }
            // Example: across extent 0 to 100 and along extent 0 to 40 give pad 60, plo −60, phi
            // 160, ph 70 and pw −120.
            float pad = (vMax - vMin) * 0.6f;
            float plo = vMin - pad, phi = vMax + pad;
            float ph = uMax + pad * 0.5f;
            float pw = uMin - pad * 2f;
            var slotBone = slot.Bone;
            // The four box corners, as across and along coordinates, are fixed to the slot bone
            // with weight 1.
            AddFixed(bones, verts, slotBone, plo, ph, vx, vy, ux, uy); count++;
            AddFixed(bones, verts, slotBone, plo, pw, vx, vy, ux, uy); count++;
            AddFixed(bones, verts, slotBone, phi, pw, vx, vy, ux, uy); count++;
            AddFixed(bones, verts, slotBone, phi, ph, vx, vy, ux, uy); count++;
            // Each notch runs from the ph edge down to a lash line, along it backwards and back up
            // to ph, so the part between a lash line and the ph edge lies outside the polygon.
            foreach (var line in new[] { LashLineB, LashLineA }) {
                int n = line.Length / 2;
                float x0, y0;
                UvToWorld(mesh, setup, line[(n - 1) * 2], line[(n - 1) * 2 + 1], out x0, out y0);
                // Projecting the line end on the across axis puts the notch wall straight above it
                // on the ph edge.
                AddFixed(bones, verts, slotBone, x0 * vx + y0 * vy, ph, vx, vy, ux, uy); count++;
                // Line points are bound to the mesh, so the cut edge follows the lash as it
                // deforms, while the box corners follow only the slot bone.
                for (int i = n - 1; i >= 0; i--) {
                    AddOnMesh(bones, verts, mesh, start, voff,
                              line[i * 2], line[i * 2 + 1]);
                    count++;
                }
                UvToWorld(mesh, setup, line[0], line[1], out x0, out y0);
                AddFixed(bones, verts, slotBone, x0 * vx + y0 * vy, ph, vx, vy, ux, uy); count++;
            }
            var clip = new ClippingAttachment("lwf_eyelid_clip");
            clip.EndSlot = endSlot;
            clip.Bones = bones.ToArray();
            clip.Vertices = verts.ToArray();
            clip.WorldVerticesLength = count * 2;
            return clip;
        }

        /// <summary>
        /// The world point is rx times the (ux, uy) argument plus ry times the (vx, vy) argument;
        /// BuildClip passes its across axis first. It is stored as one bone influence of weight 1.
        /// </summary>
        static void AddFixed(List<int> bones, List<float> verts, Bone bone,
                float rx, float ry, float ux, float uy, float vx, float vy) {
            float bx, by;
            bone.AppliedPose.WorldToLocal(rx * ux + ry * vx, rx * uy + ry * vy, out bx, out by);
            bones.Add(1); bones.Add(bone.Data.Index);
            verts.Add(bx); verts.Add(by); verts.Add(1);
        }

        /// <summary>
        /// Binds a UV point to the mesh. It gathers the bone entries of the three triangle corners,
        /// each weight scaled by the corner's barycentric weight, so the point stays that blend of
        /// the deformed corners.
        /// </summary>
        static void AddOnMesh(List<int> bones, List<float> verts, MeshAttachment mesh,
                int[] start, int[] voff, float u, float v) {
            int t0, t1, t2; float w0, w1, w2;
            Locate(mesh, u, v, out t0, out t1, out t2, out w0, out w1, out w2);
            int headerAt = bones.Count;
            int kept = 0;
            // Placeholder count, patched at the end once the number of kept entries is known.
            bones.Add(0);
            int[] mt = new[] { t0, t1, t2 }; float[] wt = new[] { w0, w1, w2 };
            for (int q = 0; q < 3; q++) {
                // Corners with near-zero barycentric weight are left out; the same bone may still
                // appear several times.
                if (Math.Abs(wt[q]) < 1e-5f) continue;
                int boneCount = mesh.Bones[start[mt[q]]];
                for (int i = 0; i < boneCount; i++) {
                    int p = voff[mt[q]] + i * 3;
                    bones.Add(mesh.Bones[start[mt[q]] + 1 + i]);
                    verts.Add(mesh.Vertices[p]); verts.Add(mesh.Vertices[p + 1]);
                    verts.Add(mesh.Vertices[p + 2] * wt[q]);
                    kept++;
                }
            }
            bones[headerAt] = kept;
        }

        /// <summary>
        /// Barycentric interpolation of the given position array at a UV point.
        /// </summary>
        static void UvToWorld(MeshAttachment mesh, float[] world,
                float u, float v, out float x, out float y) {
            int t0, t1, t2; float w0, w1, w2;
            Locate(mesh, u, v, out t0, out t1, out t2, out w0, out w1, out w2);
            x = world[t0 * 2] * w0 + world[t1 * 2] * w1 + world[t2 * 2] * w2;
            y = world[t0 * 2 + 1] * w0 + world[t1 * 2 + 1] * w1 + world[t2 * 2 + 1] * w2;
        }

        /// <summary>
        /// Finds the UV triangle whose smallest barycentric weight is largest and stops at the
        /// first one containing the point. Example: the centroid gives weights of 1/3 each. A point
        /// outside every triangle gets some negative weights, and if every triangle is degenerate
        /// the weights stay zero.
        /// </summary>
        static void Locate(MeshAttachment mesh, float u, float v,
                out int i0, out int i1, out int i2, out float b0, out float b1, out float b2) {
            var uv = mesh.RegionUVs;
            var tris = mesh.Triangles;
            float best = float.MinValue;
            i0 = i1 = i2 = 0; b0 = b1 = b2 = 0;
            for (int t = 0; t < tris.Length; t += 3) {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                float u0 = uv[a * 2], v0 = uv[a * 2 + 1];
                float u1 = uv[b * 2], v1 = uv[b * 2 + 1];
                float u2 = uv[c * 2], v2 = uv[c * 2 + 1];
                float det = (v1 - v2) * (u0 - u2) + (u2 - u1) * (v0 - v2);
                if (Math.Abs(det) < 1e-9f) continue;
                float w0 = ((v1 - v2) * (u - u2) + (u2 - u1) * (v - v2)) / det;
                float w1 = ((v2 - v0) * (u - u2) + (u0 - u2) * (v - v2)) / det;
                float w2 = 1 - w0 - w1;
                float m = Math.Min(w0, Math.Min(w1, w2));
                if (m <= best) continue;
                best = m; i0 = a; i1 = b; i2 = c; b0 = w0; b1 = w1; b2 = w2;
                if (m >= 0) break;
            }
        }

        // ------------------------------------------------------------------
        // droop attachment
        // ------------------------------------------------------------------

        /// <summary>
        /// Moves the lash triangles above the lash line that are partly
        /// weighted to the cut bones into a new mesh, together with the
        /// eye-white region as a quad drawn from the whole atlas page.
        /// </summary>
        static Attachment MoveDroop(Skeleton sk, SlotData lash, MeshAttachment mesh,
                int[] pairs, SlotData white, RegionAttachment whiteAtt) {
            int n0 = mesh.WorldVerticesLength / 2;
            var start = new int[n0]; var voff = new int[n0];
            for (int i = 0, b = 0, v = 0; i < n0; i++) {
                start[i] = b; voff[i] = v;
                int n = mesh.Bones[b];
                b += 1 + n; v += n * 3;
            }
            var cutBones = new HashSet<int>();
            int hull = mesh.HullLength / 2;
            // Pairs starting on the hull were not cut (Split skips them). For the others, bones
            // carrying more than half of the second vertex's weight count as cut bones.
            for (int i = 1; i < pairs.Length; i += 2) {
                if (pairs[i - 1] < hull) continue;  // hull edges have no cut copy
                int p = pairs[i];
                for (int x = mesh.Bones[start[p]], q = 0; q < x; q++)
                    if (mesh.Vertices[voff[p] + q * 3 + 2] > 0.5f)
                        cutBones.Add(mesh.Bones[start[p] + 1 + q]);
            }

            var uv = mesh.RegionUVs;
            var lost = new bool[n0];
            var upper = new bool[n0];
            for (int i = 0; i < n0; i++) {
                float w = 0;
                for (int x = mesh.Bones[start[i]], q = 0; q < x; q++)
                    if (cutBones.Contains(mesh.Bones[start[i] + 1 + q]))
                        w += mesh.Vertices[voff[i] + q * 3 + 2];
                // A vertex is lost when 5–95% of its weight is on cut bones. It counts as upper
                // when its V is at least the lash line's V at its U minus 0.03. Example: at u =
                // 0.2 the line's V is 0.441, so v ≥ 0.411 is upper.
                lost[i] = w > 0.05f && w < 0.95f;
                upper[i] = uv[i * 2 + 1] >= LineV(uv[i * 2]) - 0.03f;
            }
            var keep = new List<int>();
            var drop = new List<int>();
            var tris = mesh.Triangles;
            for (int t = 0; t < tris.Length; t += 3) {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                // A triangle is dropped when any corner is lost and all three are upper.
                bool arch = (lost[a] || lost[b] || lost[c])
                    && upper[a] && upper[b] && upper[c];
                var list = arch ? drop : keep;
                list.Add(a); list.Add(b); list.Add(c);
            }
            if (drop.Count == 0) return whiteAtt;
            var region = whiteAtt.Sequence.GetRegion(0) as AtlasRegion;
            var host = mesh.Sequence.GetRegion(0) as AtlasRegion;
            // The new mesh shows both the eye white and the lash triangles with one texture, so
            // both regions must share an atlas page.
            if (region == null || host == null || region.page != host.page)
                return whiteAtt;
            var pageRegion = PageRegion(region);

            var nb = new List<int>();
            var nv = new List<float>();
            var nu = new List<float>();
            var ni = new List<int>();
            var slot = sk.Slots.Items[white.Index];
            var world = new float[8];
            // The four setup-pose corners of the white region become one-bone vertices on the
            // white slot's bone.
            whiteAtt.ComputeWorldVertices(slot,
                whiteAtt.GetOffsets(slot.AppliedPose), world, 0, 2);
            var whiteUVs = whiteAtt.Sequence.GetUVs(0);
            for (int i = 0; i < 4; i++) {
                float x, y;
                slot.Bone.AppliedPose.WorldToLocal(world[i * 2], world[i * 2 + 1], out x, out y);
                nb.Add(1); nb.Add(slot.Bone.Data.Index);
                nv.Add(x); nv.Add(y); nv.Add(1);
                nu.Add(whiteUVs[i * 2]);
                // V is stored as 1 − V because PageRegion sets v = 1 and v2 = 0, and the sequence
                // update maps it back to the page coordinate.
                nu.Add(1 - whiteUVs[i * 2 + 1]);
            }
            // Two triangles for the quad; dropped lash vertices follow from index 4.
            ni.AddRange(new[] { 0, 1, 2, 2, 3, 0 });
            var oldUV = mesh.Sequence.GetUVs(0);
            var kept = new Dictionary<int, int>();
            // Each dropped lash vertex is copied once, with its bone entries and weights verbatim;
            // kept maps old indices to new ones so shared corners are reused.
            foreach (int a in drop) {
                int at;
                if (!kept.TryGetValue(a, out at)) {
                    at = nu.Count / 2;
                    int n = mesh.Bones[start[a]];
                    for (int i = 0; i <= n; i++) nb.Add(mesh.Bones[start[a] + i]);
                    for (int i = 0; i < n * 3; i++) nv.Add(mesh.Vertices[voff[a] + i]);
                    nu.Add(oldUV[a * 2]); nu.Add(1 - oldUV[a * 2 + 1]);
                    kept[a] = at;
                }
                ni.Add(at);
            }
            var seq = new Sequence(mesh.Sequence);
            seq.Regions[0] = pageRegion;
            // Uses the eye white's name so Apply can store it under whiteName on the equal slot.
            var dropped = new MeshAttachment(whiteAtt.Name, seq);
            dropped.Bones = nb.ToArray();
            dropped.Vertices = nv.ToArray();
            dropped.WorldVerticesLength = nu.Count;
            dropped.RegionUVs = nu.ToArray();
            dropped.Triangles = ni.ToArray();
            dropped.HullLength = 0;
            dropped.SetColor(whiteAtt.GetColor());
            dropped.UpdateSequence();
            // The dropped triangles are removed from the lash mesh and now draw only in the new
            // attachment.
            mesh.Triangles = keep.ToArray();
            return dropped;
        }

        /// <summary>V of the lash line at the given U, interpolated along
        /// the polyline of the matching side.</summary>
        static float LineV(float u) {
            // 0.47 falls in the gap between the two lines (A ends at 0.378, B starts at 0.568).
            var line = u < 0.47f ? LashLineA : LashLineB;
            int n = line.Length / 2;
            // U beyond either end is clamped to that end's V. Example: u = 0.1 lies between 0.084
            // and 0.149, t ≈ 0.246, giving V ≈ 0.4478.
            if (u <= line[0]) return line[1];
            for (int i = 1; i < n; i++)
                if (u <= line[i * 2]) {
                    float t = (u - line[(i - 1) * 2]) / (line[i * 2] - line[(i - 1) * 2]);
                    return line[(i - 1) * 2 + 1]
                        + (line[i * 2 + 1] - line[(i - 1) * 2 + 1]) * t;
                }
            return line[(n - 1) * 2 + 1];
        }

        // ------------------------------------------------------------------
        // timelines
        // ------------------------------------------------------------------

        static Dictionary<Animation, ExposedList<Timeline>> MoveWhiteTimelines(
                SkeletonData sd, int whiteIndex, int eqIndex, string whiteKey) {
            // Builds a merged attachment timeline for the equal slot in each animation that keys
            // the white or the equal slot, returning the new lists without installing them.
            var result = new Dictionary<Animation, ExposedList<Timeline>>();
            foreach (var a in sd.Animations) {
                AttachmentTimeline tlWhite = null, tlEq = null;
                int eqAt = -1;
                // If a slot has several attachment timelines, the last one found is used.
                for (int i = 0; i < a.Timelines.Count; i++) {
                    var tl = a.Timelines.Items[i] as AttachmentTimeline;
                    if (tl == null) continue;
                    if (tl.SlotIndex == whiteIndex) tlWhite = tl;
                    if (tl.SlotIndex == eqIndex) { tlEq = tl; eqAt = i; }
                }
                if (tlWhite == null && tlEq == null) continue;
                var times = new List<float>();
                if (tlWhite != null) times.AddRange(tlWhite.Frames);
                if (tlEq != null) times.AddRange(tlEq.Frames);
                // Key times of both timelines, sorted; times within 1e-5 of the previous kept one
                // are merged.
                times.Sort();
                var frames = new List<float>();
                var names = new List<string>();
                foreach (float t in times) {
                    if (frames.Count > 0 && Math.Abs(frames[frames.Count - 1] - t) < 1e-5f) continue;
                    var white = StateAt(tlWhite, t, whiteKey);
                    var eq = StateAt(tlEq, t, null);
                    frames.Add(t);
                    // An explicit name keyed on the equal slot wins. Otherwise the equal slot
                    // shows the eye white whenever the white slot would show whiteKey, and nothing
                    // otherwise.
                    names.Add(eq ?? (white == whiteKey ? whiteKey : null));
                }
                var moved = new AttachmentTimeline(frames.Count, eqIndex);
                for (int i = 0; i < frames.Count; i++)
                    moved.SetFrame(i, frames[i], names[i]);

                // The white slot's own timeline stays, so its keys now switch the clip on and off.
                var timelines = new ExposedList<Timeline>(a.Timelines.Count + 1);
                foreach (var t in a.Timelines) timelines.Add(t);
                // Replaces the equal slot's timeline in place, or appends one if it had none.
                if (eqAt >= 0) timelines.Items[eqAt] = moved;
                else timelines.Add(moved);
                result[a] = timelines;
            }
            return result;
        }

        /// <summary>
        /// Returns the name from the last key at or before time, or setup before the first key.
        /// Example: keys at 0.5 "x" and 1.0 null give setup at 0.2, "x" at 0.7 and null at 1.2.
        /// </summary>
        static string StateAt(AttachmentTimeline tl, float time, string setup) {
            if (tl == null) return setup;
            string s = setup;
            for (int i = 0; i < tl.Frames.Length; i++)
                if (tl.Frames[i] <= time + 1e-5f) s = tl.AttachmentNames[i];
            return s;
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// Copy of the region that covers its whole atlas page, unrotated and
        /// without offsets.
        /// </summary>
        internal static AtlasRegion PageRegion(AtlasRegion region) {
            var c = region.Clone();
            // Maps the whole page with v running from 1 to 0; MoveDroop stores its V values
            // flipped to match.
            c.u = 0; c.u2 = 1; c.v = 1; c.v2 = 0;
            c.width = c.originalWidth = region.page.width;
            c.height = c.originalHeight = region.page.height;
            c.offsetX = 0; c.offsetY = 0;
            c.degrees = 0; c.rotate = false;
            return c;
        }

        static long Key(int a, int b) {
            // Order-independent edge key: smaller index high, larger low. The uint cast stops sign
            // extension. Example: Key(5, 2) == Key(2, 5) == (2 << 32) | 5.
            return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        }
        /// <summary>
        /// Distance between vertices a and b within one interleaved position array.
        /// </summary>
        static float Len(float[] v, int a, int b) {
            float dx = v[a * 2] - v[b * 2], dy = v[a * 2 + 1] - v[b * 2 + 1];
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Distance vertex a moved between two interleaved position arrays.
        /// </summary>
        static float Dist(float[] r, float[] w, int a) {
            float dx = r[a * 2] - w[a * 2], dy = r[a * 2 + 1] - w[a * 2 + 1];
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
