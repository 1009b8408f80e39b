// Stand-in for the Spine runtime's animations: attachment, draw-order, translate and rotate
// timelines, applied to a skeleton at a time (linear between keys).
using System;

namespace Spine
{
    public enum MixFrom { Setup, Current }

    public class Event { }

    public abstract class Timeline
    {
        protected Timeline(int frameCount) { Frames = new float[frameCount]; }

        /// <summary>The time of each key.</summary>
        public float[] Frames { get; }

        internal abstract void Apply(Skeleton skeleton, float time, float alpha, MixFrom from);

        /// <summary>The last key at or before the time, or -1 before the first key.</summary>
        protected int Search(float time)
        {
            int i = -1;
            while (i + 1 < Frames.Length && Frames[i + 1] <= time) i++;
            return i;
        }

        /// <summary>Linear interpolation of values[] between the keys around the time.</summary>
        protected float Value(float[] values, float time)
        {
            int i = Search(time);
            if (i < 0) return values[0];
            if (i == Frames.Length - 1) return values[i];
            float t = (time - Frames[i]) / (Frames[i + 1] - Frames[i]);
            return values[i] + (values[i + 1] - values[i]) * t;
        }

        protected static float Mix(float current, float setup, float value, float alpha, MixFrom from)
        {
            float start = from == MixFrom.Setup ? setup : current;
            return start + (setup + value - start) * alpha;
        }
    }

    public class AttachmentTimeline : Timeline
    {
        public AttachmentTimeline(int frameCount, int slotIndex) : base(frameCount)
        {
            SlotIndex = slotIndex;
            AttachmentNames = new string[frameCount];
        }

        public int SlotIndex { get; }
        public string[] AttachmentNames { get; }

        public void SetFrame(int frame, float time, string attachmentName)
        {
            Frames[frame] = time;
            AttachmentNames[frame] = attachmentName;
        }

        internal override void Apply(Skeleton skeleton, float time, float alpha, MixFrom from)
        {
            var slot = skeleton.Slots.Items[SlotIndex];
            int i = Search(time);
            var name = i < 0 ? slot.Data.AttachmentName : AttachmentNames[i];
            if (i >= 0 || from == MixFrom.Setup) slot.AppliedPose.Attachment = skeleton.GetAttachment(SlotIndex, name);
        }
    }

    public class DrawOrderTimeline : Timeline
    {
        public DrawOrderTimeline(int frameCount) : base(frameCount) { DrawOrders = new int[frameCount][]; }

        /// <summary>Per key, the slot index drawn at each position; null keeps the setup order.</summary>
        public int[][] DrawOrders { get; }

        internal override void Apply(Skeleton skeleton, float time, float alpha, MixFrom from)
        {
            int i = Search(time);
            if (i < 0 && from != MixFrom.Setup) return;
            var order = i < 0 ? null : DrawOrders[i];
            var drawn = skeleton.DrawOrder.AppliedPose;
            for (int s = 0; s < skeleton.Slots.Count; s++)
                drawn.Items[s] = skeleton.Slots.Items[order == null ? s : order[s]];
        }
    }

    public class TranslateTimeline : Timeline
    {
        internal readonly float[] X, Y;
        readonly int _bone;

        public TranslateTimeline(int frameCount, int boneIndex) : base(frameCount)
        {
            _bone = boneIndex;
            X = new float[frameCount];
            Y = new float[frameCount];
        }

        internal override void Apply(Skeleton skeleton, float time, float alpha, MixFrom from)
        {
            var bone = skeleton.Bones.Items[_bone];
            var p = bone.AppliedPose;
            p.X = Mix(p.X, bone.Data.X, Value(X, time), alpha, from);
            p.Y = Mix(p.Y, bone.Data.Y, Value(Y, time), alpha, from);
        }
    }

    public class RotateTimeline : Timeline
    {
        internal readonly float[] Degrees;
        readonly int _bone;

        public RotateTimeline(int frameCount, int boneIndex) : base(frameCount)
        {
            _bone = boneIndex;
            Degrees = new float[frameCount];
        }

        internal override void Apply(Skeleton skeleton, float time, float alpha, MixFrom from)
        {
            var bone = skeleton.Bones.Items[_bone];
            bone.AppliedPose.Rotation = Mix(bone.AppliedPose.Rotation, bone.Data.Rotation, Value(Degrees, time), alpha, from);
        }
    }

    public class Animation
    {
        public Animation(string name, ExposedList<Timeline> timelines, float duration, int[] bones)
        {
            Name = name;
            Duration = duration;
            SetTimelines(timelines, bones);
        }

        public string Name { get; }
        public float Duration { get; }
        public ExposedList<Timeline> Timelines { get; private set; }
        /// <summary>The indices of the bones the timelines move.</summary>
        public int[] Bones { get; private set; }

        public void SetTimelines(ExposedList<Timeline> timelines, int[] bones)
        {
            Timelines = timelines;
            Bones = bones;
        }

        /// <summary>With loop, the time wraps at the duration.</summary>
        public void Apply(Skeleton skeleton, float lastTime, float time, bool loop, ExposedList<Event> events,
            float alpha, MixFrom from, bool add, bool out_, bool appliedPose)
        {
            if (loop && Duration != 0) time %= Duration;
            // Events are never added here, and lastTime, add, out_ and appliedPose are ignored;
            // the Spine runtime uses them to fire events and when mixing.
            foreach (var timeline in Timelines) timeline.Apply(skeleton, time, alpha, from);
        }
    }
}
