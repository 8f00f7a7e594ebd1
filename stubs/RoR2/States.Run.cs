// Stand-in for the game's run, run report, game ending and orb manager (not the game's code).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class GameEndingDef : ScriptableObject
    {
        public string endingTextToken = "";
        public bool isWin;
        public bool showCredits;
        public int gameEndingIndex { get; internal set; } = -1;
    }

    // One run: Run.instance while it lives; its fixed time drives FixedTimeStamp.
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public int stageClearCount;
        public float fixedTime { get; private set; }
        public float time { get; private set; }
        public bool isGameOverServer { get; private set; }
        public GameEndingDef gameOverEnding { get; private set; }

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

        public float GetRunStopwatch() => fixedTime;

        public void AdvanceStage() { stageClearCount++; }

        // Ends the run on the server and reports it to the local client, as the game over controller does.
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer) return;
            isGameOverServer = true;
            gameOverEnding = gameEndingDef;
            onServerGameOver?.Invoke(this, gameEndingDef);
            OnClientGameOver(RunReport.Generate(this, gameEndingDef));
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
            public static readonly FixedTimeStamp positiveInfinity = new(float.PositiveInfinity);
            public static readonly FixedTimeStamp negativeInfinity = new(float.NegativeInfinity);

            public float timeUntil => t - Now();
            public float timeSince => Now() - t;
            public float timeUntilClamped => Mathf.Max(timeUntil, 0f);
            public float timeSinceClamped => Mathf.Max(timeSince, 0f);
            public bool hasPassed => t <= Now();
            public bool isInfinity => float.IsInfinity(t);
            public bool isPositiveInfinity => float.IsPositiveInfinity(t);
            public bool isNegativeInfinity => float.IsNegativeInfinity(t);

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

    public class RunReport
    {
        public GameEndingDef gameEnding;
        public float runStopwatchValue;
        public int stageClearCount;

        public static RunReport Generate(Run run, GameEndingDef gameEnding) => new()
        {
            gameEnding = gameEnding,
            runStopwatchValue = run ? run.GetRunStopwatch() : 0f,
            stageClearCount = run ? run.stageClearCount : 0,
        };
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        public float timeUntilArrival;
        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    // Flies orbs: each arrives after its duration (on the server).
    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance { get; private set; }
        List<Orb> orbs = new();
        internal override Component CloneComponent() { var copy = (OrbManager)base.CloneComponent(); copy.orbs = new List<Orb>(); return copy; }
        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orb.timeUntilArrival = orb.duration;
            orbs.Add(orb);
        }

        void FixedUpdate()
        {
            foreach (var orb in orbs.ToArray())
            {
                orb.timeUntilArrival -= Time.fixedDeltaTime;
                if (orb.timeUntilArrival > 0f) continue;
                orbs.Remove(orb);
                orb.OnArrival();
            }
        }
    }
}
