// Stand-in for the Spine runtime's skeleton model: setup data (bones, slots, skins, animations)
// and a posed skeleton whose bones give world matrices.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Spine
{
    public class ExposedList<T> : IEnumerable<T>
    {
        public T[] Items;
        public int Count;

        public ExposedList() : this(4) { }
        public ExposedList(int capacity) { Items = new T[Math.Max(1, capacity)]; }

        public void Add(T item)
        {
            if (Count == Items.Length) Array.Resize(ref Items, Items.Length * 2);
            Items[Count++] = item;
        }

        /// <summary>
        /// Only Count is reset here and the items stay in the array; the Spine runtime's Clear also
        /// clears the used part of the array unless told not to.
        /// </summary>
        public void Clear() { Count = 0; }

        public T[] ToArray()
        {
            var a = new T[Count];
            Array.Copy(Items, a, Count);
            return a;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return Items[i];
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public enum BlendMode { Normal, Additive, Multiply, Screen }
    public enum Physics { None, Reset, Update, Pose }

    public class BoneData
    {
        public int Index;
        public string Name;
        public BoneData Parent;
        public float X, Y, Rotation, ScaleX = 1, ScaleY = 1;
    }

    public class SlotData
    {
        public int Index { get; internal set; }
        public string Name { get; internal set; }
        public BoneData BoneData { get; internal set; }
        public string AttachmentName { get; set; }
        public BlendMode BlendMode { get; internal set; }
        internal Color Color = Color.white;
    }

    public class Skin
    {
        readonly Dictionary<(int, string), Attachment> _attachments = new Dictionary<(int, string), Attachment>();

        public Skin(string name) { Name = name; }

        public string Name { get; }

        public Attachment GetAttachment(int slotIndex, string name)
        {
            return _attachments.TryGetValue((slotIndex, name), out var a) ? a : null;
        }

        public void SetAttachment(int slotIndex, string name, Attachment attachment)
        {
            _attachments[(slotIndex, name)] = attachment;
        }
    }

    public class SkeletonData
    {
        public string Name { get; internal set; }
        public string Hash { get; internal set; }
        public ExposedList<BoneData> Bones { get; } = new ExposedList<BoneData>();
        public ExposedList<SlotData> Slots { get; } = new ExposedList<SlotData>();
        public ExposedList<Skin> Skins { get; } = new ExposedList<Skin>();
        public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();

        public BoneData FindBone(string name) { return Find(Bones, b => b.Name == name); }
        public SlotData FindSlot(string name) { return Find(Slots, s => s.Name == name); }
        public Skin FindSkin(string name) { return Find(Skins, s => s.Name == name); }
        public Animation FindAnimation(string name) { return Find(Animations, a => a.Name == name); }

        static T Find<T>(ExposedList<T> list, Func<T, bool> match) where T : class
        {
            foreach (var item in list) if (match(item)) return item;
            return null;
        }
    }

    /// <summary>A bone's local transform and the world matrix computed from it.</summary>
    public class BonePose
    {
        public float X, Y, Rotation, ScaleX, ScaleY;
        public float A, B, C, D, WorldX, WorldY;

        public void WorldToLocal(float worldX, float worldY, out float localX, out float localY)
        {
            float det = A * D - B * C, x = worldX - WorldX, y = worldY - WorldY;
            localX = (x * D - y * B) / det;
            localY = (y * A - x * C) / det;
        }

        public void LocalToWorld(float localX, float localY, out float worldX, out float worldY)
        {
            worldX = localX * A + localY * B + WorldX;
            worldY = localX * C + localY * D + WorldY;
        }
    }

    public class Bone
    {
        internal Bone(BoneData data, Bone parent) { Data = data; Parent = parent; }

        public BoneData Data { get; }
        public Bone Parent { get; }
        public BonePose AppliedPose { get; } = new BonePose();
        /// <summary>
        /// Always true here; in the Spine runtime a bone that requires a skin is inactive when the
        /// current skin lacks it.
        /// </summary>
        public bool Active => true;
    }

    public class SlotPose
    {
        internal Color Color;
        public Attachment Attachment { get; set; }
        public int SequenceIndex { get; set; } = -1;

        public Color GetColor() { return Color; }
    }

    public class Slot
    {
        internal Slot(SlotData data, Bone bone) { Data = data; Bone = bone; }

        public SlotData Data { get; }
        public Bone Bone { get; }
        public SlotPose AppliedPose { get; } = new SlotPose();
    }

    public class DrawOrder
    {
        public ExposedList<Slot> AppliedPose { get; } = new ExposedList<Slot>();
    }

    public class Skeleton
    {
        public Skeleton(SkeletonData data)
        {
            Data = data;
            foreach (var bd in data.Bones)
                Bones.Add(new Bone(bd, bd.Parent == null ? null : Bones.Items[bd.Parent.Index]));
            foreach (var sd in data.Slots)
                Slots.Add(new Slot(sd, Bones.Items[sd.BoneData.Index]));
            SetupPose();
        }

        public SkeletonData Data { get; }
        public ExposedList<Bone> Bones { get; } = new ExposedList<Bone>();
        public ExposedList<Slot> Slots { get; } = new ExposedList<Slot>();
        public DrawOrder DrawOrder { get; } = new DrawOrder();
        public Skin Skin { get; private set; }

        /// <summary>
        /// Always white here, with no way to set it; the Spine runtime's skeleton has a settable
        /// color that starts white.
        /// </summary>
        public Color GetColor() { return Color.white; }

        public Bone FindBone(string name)
        {
            foreach (var b in Bones) if (b.Data.Name == name) return b;
            return null;
        }

        public void SetSkin(string skinName)
        {
            SetSkin(Data.FindSkin(skinName) ?? throw new ArgumentException("Skin not found: " + skinName));
        }

        /// <summary>Shows the new skin's setup attachments.</summary>
        public void SetSkin(Skin newSkin)
        {
            Skin = newSkin;
            // Every slot is set here, to null where no skin has its setup attachment. The Spine
            // runtime leaves such slots unchanged, and when replacing a skin it swaps only the
            // attachments the old skin showed.
            foreach (var slot in Slots) slot.AppliedPose.Attachment = GetAttachment(slot.Data.Index, slot.Data.AttachmentName);
        }

        public Attachment GetAttachment(int slotIndex, string attachmentName)
        {
            if (attachmentName == null) return null;
            var a = Skin?.GetAttachment(slotIndex, attachmentName);
            var fallback = Data.FindSkin("default");
            return a ?? (fallback != null && fallback != Skin ? fallback.GetAttachment(slotIndex, attachmentName) : null);
        }

        public void SetupPose()
        {
            foreach (var bone in Bones)
            {
                var p = bone.AppliedPose;
                var d = bone.Data;
                p.X = d.X; p.Y = d.Y; p.Rotation = d.Rotation; p.ScaleX = d.ScaleX; p.ScaleY = d.ScaleY;
            }
            DrawOrder.AppliedPose.Clear();
            foreach (var slot in Slots)
            {
                slot.AppliedPose.Color = slot.Data.Color;
                slot.AppliedPose.SequenceIndex = -1;
                slot.AppliedPose.Attachment = GetAttachment(slot.Data.Index, slot.Data.AttachmentName);
                DrawOrder.AppliedPose.Add(slot);
            }
        }

        /// <summary>Parents come before children in the bone list, so one pass poses them all.</summary>
        public void UpdateWorldTransform(Physics physics)
        {
            // physics is ignored here, and shear, inherit modes and the skeleton's position and
            // scale are not applied, unlike the Spine runtime.
            foreach (var bone in Bones)
            {
                var p = bone.AppliedPose;
                double r = p.Rotation * Math.PI / 180;
                float cos = (float)Math.Cos(r), sin = (float)Math.Sin(r);
                float la = cos * p.ScaleX, lb = -sin * p.ScaleY, lc = sin * p.ScaleX, ld = cos * p.ScaleY;
                if (bone.Parent == null)
                {
                    p.A = la; p.B = lb; p.C = lc; p.D = ld; p.WorldX = p.X; p.WorldY = p.Y;
                    continue;
                }
                var q = bone.Parent.AppliedPose;
                p.WorldX = q.A * p.X + q.B * p.Y + q.WorldX;
                p.WorldY = q.C * p.X + q.D * p.Y + q.WorldY;
                p.A = q.A * la + q.B * lc; p.B = q.A * lb + q.B * ld;
                p.C = q.C * la + q.D * lc; p.D = q.C * lb + q.D * ld;
            }
        }
    }
}
