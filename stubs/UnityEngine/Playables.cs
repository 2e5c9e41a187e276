// Stand-in for Unity's Playables API as the animation code drives it (Unity engine): a graph that, while it plays,
// moves each clip playable on by the frame's game time (times its speed) and samples the clip on its output's animator;
// a graph in Manual update mode moves only when the code evaluates it.
using System.Collections.Generic;
using StandIn;
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public struct PlayableGraph
    {
        internal sealed class Data
        {
            public bool playing;
            public bool stepping;
            public bool destroyed;
            public DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
            public readonly List<AnimationPlayableOutput.Data> outputs = new List<AnimationPlayableOutput.Data>();

            /// <summary>One frame of the graph: false once it no longer plays (the frame step ends).</summary>
            public bool Step()
            {
                if (!playing || destroyed) return stepping = false;
                if (updateMode != DirectorUpdateMode.Manual) Advance(Time.deltaTime);
                return true;
            }

            /// <summary>Moves each clip on by that time (times its speed) and samples it on its output's animator.</summary>
            public void Advance(float deltaTime)
            {
                foreach (var output in outputs)
                {
                    var node = output.source.node;
                    if (node == null) continue;
                    node.time += deltaTime * node.speed;
                    if (output.animator != null && output.animator.isActiveAndEnabled)
                    {
                        node.clip.SampleAnimation(output.animator.gameObject, (float)node.time);
                    }
                }
            }
        }

        internal Data data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data() };

        public bool IsValid() => data != null && !data.destroyed;

        /// <summary>Plays the graph from the next frame on.</summary>
        public void Play()
        {
            data.playing = true;
            if (data.stepping) return;
            data.stepping = true;
            Engine.AddFrameStep(data.Step);
        }

        public void Stop() => data.playing = false;

        public bool IsPlaying() => data.playing;

        public void SetTimeUpdateMode(DirectorUpdateMode value) => data.updateMode = value;

        public DirectorUpdateMode GetTimeUpdateMode() => data.updateMode;

        /// <summary>Moves the graph on by that time at once, playing or not.</summary>
        public void Evaluate(float deltaTime) => data.Advance(deltaTime);

        public void Destroy() => data.destroyed = true;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal sealed class Node
        {
            public PlayableGraph.Data graph;
            public AnimationClip clip;
            public double time;
            public double speed = 1.0;
            public double duration;
        }

        internal Node node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) =>
            new AnimationClipPlayable { node = new Node { graph = graph.data, clip = clip, duration = clip.length } };

        /// <summary>Null before Create and once its graph is destroyed.</summary>
        public bool IsNull() => node == null || node.graph.destroyed;

        public double GetTime() => node.time;
        public void SetTime(double value) => node.time = value;
        public void SetSpeed(double value) => node.speed = value;
        public double GetSpeed() => node.speed;
        public double GetDuration() => node.duration;
        public void SetDuration(double value) => node.duration = value;

        /// <summary>Resumes the playable: nothing pauses one here, so it always plays with its graph.</summary>
        public void Play() { }

        /// <summary>Foot IK: there is no IK pass, so nothing reads it.</summary>
        public void SetApplyFootIK(bool value) { }

        /// <summary>Playable IK: there is no IK pass, so nothing reads it.</summary>
        public void SetApplyPlayableIK(bool value) { }
    }

    public struct AnimationPlayableOutput
    {
        internal sealed class Data
        {
            public Animator animator;
            public AnimationClipPlayable source;
        }

        private Data data;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var output = new AnimationPlayableOutput { data = new Data { animator = target } };
            graph.data.outputs.Add(output.data);
            return output;
        }

        public void SetSourcePlayable(AnimationClipPlayable source) => data.source = source;
    }
}
