// Stand-in for Unity's animation curves and clips and the legacy Animation component (Unity engine): a curve evaluates
// between its keys (linearly where a key's tangent is unset, Hermite with the tangents given), a clip samples its
// Transform curves onto the objects at their paths, and Animation.Sample applies its enabled states at their times.
// Nothing plays by itself: a state's time moves only when the code sets it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public struct Keyframe
    {
        internal float? inTangentValue;
        internal float? outTangentValue;

        public Keyframe(float time, float value) : this()
        {
            this.time = time;
            this.value = value;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent) : this(time, value)
        {
            inTangentValue = inTangent;
            outTangentValue = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }

        /// <summary>The same key for the opposite sign of its value (q and -q are one rotation).</summary>
        internal Keyframe Negated() =>
            new Keyframe(time, -value) { inTangentValue = -inTangentValue, outTangentValue = -outTangentValue };
    }

    public class AnimationCurve
    {
        internal readonly List<Keyframe> keyList = new List<Keyframe>();

        public int length => keyList.Count;

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        /// <summary>Adds the key in time order; -1 when a key already stands at that time.</summary>
        public int AddKey(Keyframe key)
        {
            var index = keyList.FindIndex(k => k.time >= key.time);
            if (index >= 0 && keyList[index].time == key.time) return -1;
            if (index < 0) index = keyList.Count;
            keyList.Insert(index, key);
            return index;
        }

        /// <summary>The value at that time, held at the first and last keys outside them. An unset tangent is the
        /// segment's slope, so a segment whose tangents are both unset is a straight line.</summary>
        public float Evaluate(float time)
        {
            if (keyList.Count == 0) return 0f;
            if (time <= keyList[0].time) return keyList[0].value;
            if (time >= keyList[^1].time) return keyList[^1].value;
            int lo = 0, hi = keyList.Count - 1;
            while (hi - lo > 1)
            {
                var mid = (lo + hi) / 2;
                if (keyList[mid].time <= time) lo = mid;
                else hi = mid;
            }
            Keyframe a = keyList[lo], b = keyList[hi];
            var dt = b.time - a.time;
            var slope = (b.value - a.value) / dt;
            var s = (time - a.time) / dt;
            float s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * (a.outTangentValue ?? slope)
                + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * (b.inTangentValue ?? slope);
        }
    }

    public class AnimationClip : Object
    {
        private readonly List<(string path, string property, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();

        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop;

        /// <summary>False: clips here animate transforms, not an avatar's muscles.</summary>
        public bool humanMotion => false;

        /// <summary>True when the clip animates nothing.</summary>
        public bool empty => curves.Count == 0;

        /// <summary>The time of the last key of its curves.</summary>
        public float length => curves.Select(c => c.curve.length > 0 ? c.curve.keyList[^1].time : 0f).DefaultIfEmpty(0f).Max();

        /// <summary>Sets (or with a null curve removes) the curve of one property of the object at that path;
        /// Transform properties are "localPosition.x", "localRotation.w", "localScale.z" (or "m_LocalPosition.x"...).</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == relativePath && c.property == propertyName);
            if (curve != null) curves.Add((relativePath, propertyName, curve));
        }

        /// <summary>Poses the objects under that root as the curves stand at that time (rotations normalised).</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var group in curves.GroupBy(c => c.path))
            {
                var target = group.Key.Length == 0 ? go.transform : go.transform.Find(group.Key);
                if (target == null) continue;
                float[] position = null, rotation = null, scale = null;
                foreach (var (_, property, curve) in group)
                {
                    var (channel, axis) = Parse(property);
                    var value = curve.Evaluate(time);
                    if (channel == "localPosition") (position ??= Components(target.localPosition))[axis] = value;
                    else if (channel == "localRotation") (rotation ??= Components(target.localRotation))[axis] = value;
                    else if (channel == "localScale") (scale ??= Components(target.localScale))[axis] = value;
                }
                if (position != null) target.localPosition = new Vector3(position[0], position[1], position[2]);
                if (rotation != null) target.localRotation = new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]).normalized;
                if (scale != null) target.localScale = new Vector3(scale[0], scale[1], scale[2]);
            }
        }

        /// <summary>Flips the sign of rotation keys so that each is in the same hemisphere as the one before
        /// (the shorter way round between keys).</summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (var group in curves.Where(c => Parse(c.property).channel == "localRotation").GroupBy(c => c.path))
            {
                var parts = group.Select(c => c.curve.keyList).ToList();
                if (parts.Count != 4 || parts.Any(p => p.Count != parts[0].Count)) continue;
                for (var k = 1; k < parts[0].Count; k++)
                {
                    if (parts.Sum(p => p[k - 1].value * p[k].value) >= 0f) continue;
                    foreach (var p in parts) p[k] = p[k].Negated();
                }
            }
        }

        private static (string channel, int axis) Parse(string property)
        {
            var dot = property.LastIndexOf('.');
            var channel = property.Substring(0, Math.Max(dot, 0));
            if (channel.StartsWith("m_")) channel = char.ToLowerInvariant(channel[2]) + channel.Substring(3);
            return (channel, "xyzw".IndexOf(property[dot + 1]));
        }

        private static float[] Components(Vector3 v) => new[] { v.x, v.y, v.z };
        private static float[] Components(Quaternion q) => new[] { q.x, q.y, q.z, q.w };
    }

    public class AnimationState
    {
        internal string name;

        public AnimationClip clip { get; internal set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;

        /// <summary>The time as a part of the clip's length (1 is one play through).</summary>
        public float normalizedTime
        {
            get => clip != null && clip.length > 0f ? time / clip.length : 0f;
            set => time = clip != null ? value * clip.length : 0f;
        }
    }

    /// <summary>The legacy animation component: named states over clips; Sample poses the object from the enabled ones
    /// (the later state wins where two animate the same property: there is no blending by weight).</summary>
    public class Animation : Behaviour, IEnumerable
    {
        private readonly List<AnimationState> states = new List<AnimationState>();

        public AnimationState this[string name] => states.Find(s => s.name == name);

        /// <summary>The default clip (what Play without a name would play).</summary>
        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool playAutomatically { get; set; } = true;

        public AnimationClip GetClip(string name) => this[name]?.clip;

        public void AddClip(AnimationClip clip, string newName)
        {
            RemoveClip(newName);
            states.Add(new AnimationState { name = newName, clip = clip });
        }

        public void RemoveClip(string clipName) => states.RemoveAll(s => s.name == clipName);

        /// <summary>Enables that state at full weight and disables the others.</summary>
        public bool Play(string animation)
        {
            var state = this[animation];
            if (state == null) return false;
            foreach (var s in states) s.enabled = s == state;
            state.weight = 1f;
            return true;
        }

        /// <summary>Disables every state and rewinds it.</summary>
        public void Stop()
        {
            foreach (var s in states)
            {
                s.enabled = false;
                s.time = 0f;
            }
        }

        public void Sample()
        {
            foreach (var s in states.Where(s => s.enabled && s.clip != null)) s.clip.SampleAnimation(gameObject, s.time);
        }

        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();
    }
}
