// Stand-in for the game's run, run report, game ending and orb manager (not the game's code).
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class GameEndingDef : ScriptableObject
    {
        public int gameEndingIndex { get; internal set; } = -1;
    }

    // One run: Run.instance while it lives; its fixed time drives FixedTimeStamp.
    public class Run : MonoBehaviour
    {
        /// <summary>
        /// The game's Run is a networked object with synced state, while this stub is a plain
        /// MonoBehaviour that keeps its clocks locally and syncs nothing.
        /// </summary>
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public float fixedTime { get; private set; }
        public float time { get; private set; }

        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        void Start() { FixedTimeStamp.Update(); onRunStartGlobal?.Invoke(this); }
        void FixedUpdate() { fixedTime += Time.fixedDeltaTime; FixedTimeStamp.Update(); }
        void Update() => time += Time.deltaTime;
        void OnDestroy()
        {
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }

        public void OnClientGameOver(RunReport runReport) => onClientGameOverGlobal?.Invoke(this, runReport);

        [Serializable]
        public struct FixedTimeStamp : IEquatable<FixedTimeStamp>, IComparable<FixedTimeStamp>
        {
            public readonly float t;
            static float tNow;
            public FixedTimeStamp(float t) { this.t = t; }

            internal static void Update() => tNow = instance ? instance.fixedTime : Time.fixedTime;
            static float Now() { Update(); return tNow; }

            public static FixedTimeStamp now => new(Now());
            public static readonly FixedTimeStamp zero = new(0f);
            public static readonly FixedTimeStamp negativeInfinity = new(float.NegativeInfinity);

            public float timeSince => Now() - t;
            public bool isInfinity => float.IsInfinity(t);

            public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new(a.t + b);
            public static FixedTimeStamp operator -(FixedTimeStamp a, float b) => new(a.t - b);
            public static float operator -(FixedTimeStamp a, FixedTimeStamp b) => a.t - b.t;
            public static bool operator <(FixedTimeStamp a, FixedTimeStamp b) => a.t < b.t;
            public static bool operator >(FixedTimeStamp a, FixedTimeStamp b) => a.t > b.t;
            public static bool operator <=(FixedTimeStamp a, FixedTimeStamp b) => a.t <= b.t;
            public static bool operator >=(FixedTimeStamp a, FixedTimeStamp b) => a.t >= b.t;
            public static bool operator ==(FixedTimeStamp a, FixedTimeStamp b) => a.t.Equals(b.t);
            public static bool operator !=(FixedTimeStamp a, FixedTimeStamp b) => !a.t.Equals(b.t);
            public bool Equals(FixedTimeStamp other) => t.Equals(other.t);
            public override bool Equals(object obj) => obj is FixedTimeStamp other && Equals(other);
            public override int GetHashCode() => t.GetHashCode();
            public int CompareTo(FixedTimeStamp other) => t.CompareTo(other.t);
            public override string ToString() => "FixedTimeStamp{ t=" + t + " }";

            public static void Serialize(NetworkWriter writer, FixedTimeStamp timeStamp) => writer.Write(timeStamp.t);
            public static FixedTimeStamp Deserialize(NetworkReader reader) => new(reader.ReadSingle());
        }
    }

    /// <summary>
    /// This stub holds no data, unlike the game's RunReport, which records how the run ended and
    /// per-player results.
    /// </summary>
    public class RunReport { }
}

namespace RoR2.Orbs
{
    // The game's orb manager; src only imports its namespace.
    public class OrbManager : MonoBehaviour
    {
        /// <summary>
        /// Unlike the game's OrbManager, which holds queued orbs, moves them each fixed step and
        /// applies them on arrival, this stub holds no orbs and only tracks its instance.
        /// </summary>
        public static OrbManager instance { get; private set; }
        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }
}
