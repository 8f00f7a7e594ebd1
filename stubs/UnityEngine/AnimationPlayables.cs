// Stand-in for Unity's Playables and Animations playable API (not Unity's code): graphs of clip and
// mixer playables whose outputs pose an animator's transforms when evaluated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }
    public enum PlayState { Paused = 0, Playing = 1, Delayed = 2 }

    internal sealed class GraphData
    {
        public bool valid = true, playing;
        public DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> nodes = new();
        public readonly List<OutputData> outputs = new();
    }

    internal sealed class PlayableNode
    {
        public GraphData graph;
        public bool valid = true;
        public double time, duration = double.MaxValue, speed = 1.0;
        public PlayState state = PlayState.Playing;
        public AnimationClip clip;
        public bool footIK = true, playableIK;
        public readonly List<PlayableNode> inputs = new();
        public readonly List<float> weights = new();

        public void Advance(double dt)
        {
            if (state != PlayState.Playing) return;
            time += dt * speed;
            foreach (var input in inputs) input?.Advance(dt * speed);
        }

        // Poses root from this node; weight is this node's share of the pose.
        public void Apply(Transform root, float weight)
        {
            if (clip) { clip.Sample(root, ClipTime(), weight); return; }
            float sum = 0f;
            for (int i = 0; i < inputs.Count; i++)
            {
                float w = weights[i];
                if (inputs[i] == null || w <= 0f) continue;
                sum += w;
                // Running weighted average: each input takes its share of what has been mixed so far.
                inputs[i].Apply(root, sum <= w ? weight : weight * w / sum);
            }
        }

        float ClipTime()
        {
            float len = clip.length, t = (float)time;
            if (len <= 0f) return 0f;
            return clip.isLooping ? Mathf.Repeat(t, len) : Mathf.Clamp(t, 0f, len);
        }
    }

    internal sealed class OutputData
    {
        public string name;
        public Animator target;
        public PlayableNode source;
        public float weight = 1f;
    }

    public struct PlayableHandle
    {
        internal PlayableNode node;
        public bool IsValid() => node != null && node.valid && node.graph.valid;
        public static PlayableHandle Null => default;
    }

    public struct PlayableOutputHandle
    {
        internal OutputData output;
        internal GraphData graph;
        public bool IsValid() => output != null && graph.valid;
        public static PlayableOutputHandle Null => default;
    }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public struct PlayableGraph
    {
        internal GraphData data;
        static readonly List<GraphData> live = new();
        static bool hooked;

        public static PlayableGraph Create() => Create(null);
        /// <summary>
        /// The name argument is dropped in this stub, while Unity keeps it as the graph's editor
        /// name for its debugging tools.
        /// </summary>
        public static PlayableGraph Create(string name)
        {
            var graph = new PlayableGraph { data = new GraphData() };
            if (!hooked)
            {
                hooked = true;
                Engine.BeforeUpdate += () =>
                {
                    live.RemoveAll(g => !g.valid);
                    foreach (var g in live.ToArray())
                        if (g.playing && g.mode != DirectorUpdateMode.Manual)
                            new PlayableGraph { data = g }.Evaluate(g.mode == DirectorUpdateMode.GameTime ? Time.deltaTime : Time.unscaledDeltaTime);
                };
            }
            live.Add(graph.data);
            return graph;
        }

        public bool IsValid() => data != null && data.valid;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { Check(); data.mode = value; }
        public void Play() { Check(); data.playing = true; }
        public void Stop() { Check(); data.playing = false; }
        public bool IsDone() => IsValid() && data.nodes.All(n => n.time >= n.duration);

        public void Evaluate() => Evaluate(0f);
        // Advances the playing playables by deltaTime, then poses every output's animator from its source.
        public void Evaluate(float deltaTime)
        {
            Check();
            var roots = data.outputs.Where(o => o.source != null && o.source.valid).Select(o => o.source).Distinct().ToList();
            foreach (var root in roots) root.Advance(deltaTime);
            foreach (var o in data.outputs)
                if (o.target && o.source != null && o.source.valid && o.weight > 0f)
                    o.source.Apply(o.target.transform, o.weight);
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            Check();
            var s = source.GetHandle().node; var d = destination.GetHandle().node;
            if (s == null || d == null) return false;
            while (d.inputs.Count <= destinationInputPort) { d.inputs.Add(null); d.weights.Add(0f); }
            d.inputs[destinationInputPort] = s;
            return true;
        }
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            var d = input.GetHandle().node;
            if (d == null || inputPort >= d.inputs.Count || d.inputs[inputPort] == null) return;
            d.inputs[inputPort] = null;
        }
        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable { var n = playable.GetHandle().node; if (n != null) n.valid = false; }
        public void DestroyOutput<U>(U output) where U : struct, IPlayableOutput
        {
            var o = output.GetHandle().output;
            if (o == null || !data.outputs.Remove(o)) return;
            if (o.target) o.target.playableOutputs--;
        }

        public void Destroy()
        {
            Check();
            foreach (var o in data.outputs) if (o.target) o.target.playableOutputs--;
            data.outputs.Clear();
            foreach (var n in data.nodes) n.valid = false;
            data.valid = false;
        }

        void Check() { if (!IsValid()) throw new InvalidOperationException("This PlayableGraph is invalid."); }

        internal PlayableNode AddNode(AnimationClip clip)
        {
            Check();
            var node = new PlayableNode { graph = data, clip = clip };
            if (clip) node.duration = clip.length;
            data.nodes.Add(node);
            return node;
        }
        internal OutputData AddOutput(string name, Animator target)
        {
            Check();
            var output = new OutputData { name = name, target = target };
            if (target) target.playableOutputs++;
            data.outputs.Add(output);
            return output;
        }
    }

    public struct Playable : IPlayable
    {
        readonly PlayableHandle handle;
        internal Playable(PlayableHandle handle) => this.handle = handle;
        public static Playable Null => default;
        public static Playable Create(PlayableGraph graph, int inputCount = 0)
        {
            var node = graph.AddNode(null);
            for (int i = 0; i < inputCount; i++) { node.inputs.Add(null); node.weights.Add(0f); }
            return new Playable(new PlayableHandle { node = node });
        }
        public PlayableHandle GetHandle() => handle;
    }

    public struct PlayableOutput : IPlayableOutput
    {
        readonly PlayableOutputHandle handle;
        internal PlayableOutput(PlayableOutputHandle handle) => this.handle = handle;
        public static PlayableOutput Null => default;
        public PlayableOutputHandle GetHandle() => handle;
    }

    public static class PlayableExtensions
    {
        static PlayableNode Node<U>(U playable) where U : struct, IPlayable =>
            playable.GetHandle().node is { valid: true } n ? n : throw new InvalidOperationException("This Playable is invalid.");
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static bool IsNull<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().node == null;
        public static void Destroy<U>(this U playable) where U : struct, IPlayable => Node(playable).valid = false;
        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable => new PlayableGraph { data = Node(playable).graph };
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => Node(playable).time = value;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => Node(playable).time;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => Node(playable).speed = value;
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => Node(playable).speed;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable => Node(playable).duration = value;
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => Node(playable).duration;
        public static bool IsDone<U>(this U playable) where U : struct, IPlayable => Node(playable).time >= Node(playable).duration;
        public static void Play<U>(this U playable) where U : struct, IPlayable => Node(playable).state = PlayState.Playing;
        public static void Pause<U>(this U playable) where U : struct, IPlayable => Node(playable).state = PlayState.Paused;
        public static PlayState GetPlayState<U>(this U playable) where U : struct, IPlayable => Node(playable).state;
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => Node(playable).inputs.Count;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable
        {
            var n = Node(playable);
            while (n.inputs.Count < value) { n.inputs.Add(null); n.weights.Add(0f); }
            while (n.inputs.Count > value) { n.inputs.RemoveAt(n.inputs.Count - 1); n.weights.RemoveAt(n.weights.Count - 1); }
        }
        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable => new Playable(new PlayableHandle { node = Node(playable).inputs[inputPort] });
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable => Node(playable).weights[inputIndex] = weight;
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable => Node(playable).weights[inputIndex];
        public static int ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex, float weight = 0f) where U : struct, IPlayable where V : struct, IPlayable
        {
            playable.GetGraph().Connect(sourcePlayable, sourceOutputIndex, playable, inputIndex);
            Node(playable).weights[inputIndex] = weight;
            return inputIndex;
        }
        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f) where U : struct, IPlayable where V : struct, IPlayable =>
            playable.ConnectInput(Node(playable).inputs.Count, sourcePlayable, sourceOutputIndex, weight);
    }

    public static class PlayableOutputExtensions
    {
        public static bool IsOutputValid<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().IsValid();
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable => SetSourcePlayable(output, value, 0);
        /// <summary>
        /// The port argument is ignored, as sourceOutputPort is in Connect, so the output always
        /// takes the source node as a whole, while Unity uses it to pick which output port of the
        /// source feeds this output.
        /// </summary>
        public static void SetSourcePlayable<U, V>(this U output, V value, int port) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var o = output.GetHandle().output ?? throw new InvalidOperationException("This PlayableOutput is invalid.");
            o.source = value.GetHandle().node;
        }
        public static Playable GetSourcePlayable<U>(this U output) where U : struct, IPlayableOutput => new Playable(new PlayableHandle { node = output.GetHandle().output?.source });
        public static void SetWeight<U>(this U output, float value) where U : struct, IPlayableOutput => output.GetHandle().output.weight = value;
        public static float GetWeight<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().output.weight;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        readonly PlayableHandle handle;
        AnimationClipPlayable(PlayableHandle handle) => this.handle = handle;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new(new PlayableHandle { node = graph.AddNode(clip) });
        public PlayableHandle GetHandle() => handle;
        /// <summary>
        /// Both IK flags are only stored: Apply never reads them, so they change no pose here,
        /// unlike Unity, where they drive IK on humanoid rigs.
        /// </summary>
        public void SetApplyFootIK(bool value) => handle.node.footIK = value;
        public void SetApplyPlayableIK(bool value) => handle.node.playableIK = value;
        public static implicit operator Playable(AnimationClipPlayable playable) => new(playable.handle);
        public static explicit operator AnimationClipPlayable(Playable playable) => new(playable.GetHandle());
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        readonly PlayableHandle handle;
        AnimationMixerPlayable(PlayableHandle handle) => this.handle = handle;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new(Playable.Create(graph, inputCount).GetHandle());
        public PlayableHandle GetHandle() => handle;
        public static implicit operator Playable(AnimationMixerPlayable playable) => new(playable.handle);
        public static explicit operator AnimationMixerPlayable(Playable playable) => new(playable.GetHandle());
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        readonly PlayableOutputHandle handle;
        AnimationPlayableOutput(PlayableOutputHandle handle) => this.handle = handle;
        public static AnimationPlayableOutput Null => default;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) =>
            new(new PlayableOutputHandle { output = graph.AddOutput(name, target), graph = graph.data });
        public PlayableOutputHandle GetHandle() => handle;
        // Instance form so `output.SetSourcePlayable(playable)` reads as in Unity.
        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable => PlayableOutputExtensions.SetSourcePlayable(this, value, 0);
        public static implicit operator PlayableOutput(AnimationPlayableOutput output) => new(output.handle);
    }
}
