// Stand-in for Unity's particle system modules and value types (not Unity's code): module structs that write through
// to their system's settings, MinMaxCurve / MinMaxGradient with Unity's modes and conversions, bursts, particles.
using System;

namespace UnityEngine;

public sealed partial class ParticleSystem
{
    public struct MinMaxCurve
    {
        ParticleSystemCurveMode m_Mode;
        float m_CurveMultiplier, m_ConstantMin, m_ConstantMax;
        AnimationCurve m_CurveMin, m_CurveMax;

        public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMax = constant; }
        public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }
        public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
        {
            m_Mode = ParticleSystemCurveMode.TwoCurves; m_CurveMultiplier = multiplier; m_CurveMin = min; m_CurveMax = max;
        }

        public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
        public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
        public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
        public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
        public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }

        // What Unity's "...Multiplier" module properties read and write: the constant, or the curve scale.
        internal float Multiplier
        {
            get => m_Mode is ParticleSystemCurveMode.Curve or ParticleSystemCurveMode.TwoCurves ? m_CurveMultiplier : m_ConstantMax;
            set { if (m_Mode is ParticleSystemCurveMode.Curve or ParticleSystemCurveMode.TwoCurves) m_CurveMultiplier = value; else m_ConstantMax = value; }
        }

        public float Evaluate(float time) => Evaluate(time, 1f);
        public float Evaluate(float time, float lerpFactor) => m_Mode switch
        {
            ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor),
            ParticleSystemCurveMode.Curve => (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier,
            ParticleSystemCurveMode.TwoCurves => Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier,
            _ => m_ConstantMax,
        };

        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    public struct MinMaxGradient
    {
        ParticleSystemGradientMode m_Mode;
        Gradient m_GradientMin, m_GradientMax;
        Color m_ColorMin, m_ColorMax;

        public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
        public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }
        public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
        public MinMaxGradient(Gradient min, Gradient max) : this() { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; }

        public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
        public Color color { get => m_ColorMax; set => m_ColorMax = value; }
        public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }

        public Color Evaluate(float time) => Evaluate(time, 1f);
        public Color Evaluate(float time, float lerpFactor) => m_Mode switch
        {
            ParticleSystemGradientMode.Gradient => m_GradientMax?.Evaluate(time) ?? Color.white,
            ParticleSystemGradientMode.TwoColors => Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor),
            ParticleSystemGradientMode.TwoGradients => Color.Lerp(m_GradientMin?.Evaluate(time) ?? Color.white, m_GradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
            ParticleSystemGradientMode.RandomColor => m_GradientMax?.Evaluate(lerpFactor) ?? Color.white,
            _ => m_ColorMax,
        };

        public static implicit operator MinMaxGradient(Color color) => new(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
    }

    public struct Burst
    {
        float m_Time, m_RepeatInterval, m_Probability;
        MinMaxCurve m_Count;
        int m_RepeatCount;

        public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count), 1, 0.01f) { }
        public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount), 1, 0.01f) { }
        public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, new MinMaxCurve(_minCount, _maxCount), _cycleCount, _repeatInterval) { }
        public Burst(float _time, MinMaxCurve _count) : this(_time, _count, 1, 0.01f) { }
        public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
        {
            m_Time = _time; m_Count = _count; m_RepeatCount = _cycleCount; m_RepeatInterval = _repeatInterval; m_Probability = 1f;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public MinMaxCurve count { get => m_Count; set => m_Count = value; }
        public short minCount { get => (short)(m_Count.mode == ParticleSystemCurveMode.TwoConstants ? m_Count.constantMin : m_Count.constantMax); set => m_Count = new MinMaxCurve(value, maxCount); }
        public short maxCount { get => (short)m_Count.constantMax; set => m_Count = new MinMaxCurve(minCount, value); }
        public int cycleCount { get => m_RepeatCount; set => m_RepeatCount = value; }
        public float repeatInterval { get => m_RepeatInterval; set => m_RepeatInterval = value; }
        public float probability { get => m_Probability; set => m_Probability = Mathf.Clamp01(value); }
    }

    public struct Particle
    {
        Vector3 m_Position, m_Velocity, m_AnimatedVelocity, m_StartSize, m_Rotation, m_AngularVelocity;
        float m_Lifetime, m_StartLifetime;
        Color32 m_StartColor;
        uint m_RandomSeed;

        public Vector3 position { get => m_Position; set => m_Position = value; }
        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 animatedVelocity { get => m_AnimatedVelocity; internal set => m_AnimatedVelocity = value; }
        public float remainingLifetime { get => m_Lifetime; set => m_Lifetime = value; }
        public float startLifetime { get => m_StartLifetime; set => m_StartLifetime = value; }
        public Color32 startColor { get => m_StartColor; set => m_StartColor = value; }
        public uint randomSeed { get => m_RandomSeed; set => m_RandomSeed = value; }
        public float startSize { get => m_StartSize.x; set => m_StartSize = new Vector3(value, value, value); }
        public Vector3 startSize3D { get => m_StartSize; set => m_StartSize = value; }
        public float rotation { get => m_Rotation.z; set => m_Rotation = new Vector3(0f, 0f, value); }
        public Vector3 rotation3D { get => m_Rotation; set => m_Rotation = value; }
        public float angularVelocity { get => m_AngularVelocity.z; set => m_AngularVelocity = new Vector3(0f, 0f, value); }
        public Vector3 angularVelocity3D { get => m_AngularVelocity; set => m_AngularVelocity = value; }

        // A per-particle random factor in 0..1 that stays the same over its life.
        internal float Random(int salt)
        {
            uint h = m_RandomSeed * 2654435761u + (uint)salt * 40503u;
            h ^= h >> 15; h *= 2246822519u; h ^= h >> 13;
            return (h & 0xFFFFFF) / (float)0xFFFFFF;
        }
        float Age => m_StartLifetime > 0f ? Mathf.Clamp01(1f - m_Lifetime / m_StartLifetime) : 1f;

        public float GetCurrentSize(ParticleSystem system) => GetCurrentSize3D(system).x;
        /// <summary>
        /// This stub applies only the size-over-lifetime curves to the start size; Unity's
        /// GetCurrentSize3D also applies the size-by-speed module.
        /// </summary>
        public Vector3 GetCurrentSize3D(ParticleSystem system)
        {
            var s = system.s;
            if (!s.sizeEnabled) return m_StartSize;
            float r = Random(2), x = s.size.Evaluate(Age, r);
            var scale = s.sizeSeparateAxes ? new Vector3(x, s.sizeY.Evaluate(Age, r), s.sizeZ.Evaluate(Age, r)) : new Vector3(x, x, x);
            return Vector3.Scale(m_StartSize, scale);
        }
    }

    public struct EmitParams
    {
        internal bool positionSet, velocitySet, startLifetimeSet, startSizeSet, startSize3DSet, startColorSet, randomSeedSet, rotationSet, angularVelocitySet;
        Vector3 m_Position, m_Velocity, m_StartSize3D;
        float m_StartLifetime, m_StartSize, m_Rotation, m_AngularVelocity;
        Color32 m_StartColor;
        uint m_RandomSeed;
        public bool applyShapeToPosition { get; set; }
        public Vector3 position { get => m_Position; set { m_Position = value; positionSet = true; } }
        public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; velocitySet = true; } }
        public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; startLifetimeSet = true; } }
        public float startSize { get => m_StartSize; set { m_StartSize = value; startSizeSet = true; } }
        public Vector3 startSize3D { get => m_StartSize3D; set { m_StartSize3D = value; startSize3DSet = true; } }
        public Color32 startColor { get => m_StartColor; set { m_StartColor = value; startColorSet = true; } }
        public uint randomSeed { get => m_RandomSeed; set { m_RandomSeed = value; randomSeedSet = true; } }
        public float rotation { get => m_Rotation; set { m_Rotation = value; rotationSet = true; } }
        public float angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; angularVelocitySet = true; } }
    }

    public struct MainModule
    {
        readonly ParticleSystem ps;
        internal MainModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;

        // Unity refuses a new duration while the system plays or still has particles.
        public float duration
        {
            get => s.duration;
            set
            {
                if (ps.playing || ps.particles.Count > 0)
                {
                    Debug.LogError("Setting the duration while system is still playing is not supported. Please wait until the system has stopped and all particles have expired or call Stop with ParticleSystemStopBehavior.StopEmittingAndClear to stop the system and clear all particles.");
                    return;
                }
                s.duration = Mathf.Max(0.05f, value);
            }
        }
        public bool loop { get => s.loop; set => s.loop = value; }
        public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
        public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
        public bool useUnscaledTime { get => s.useUnscaledTime; set => s.useUnscaledTime = value; }
        public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
        public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
        public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
        public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
        public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
        public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value; }
        public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value; }
        public MinMaxCurve startSizeZ { get => s.startSizeZ; set => s.startSizeZ = value; }
        public bool startRotation3D { get => s.startRotation3D; set => s.startRotation3D = value; }
        public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
        public MinMaxCurve startRotationX { get => s.startRotationX; set => s.startRotationX = value; }
        public MinMaxCurve startRotationY { get => s.startRotationY; set => s.startRotationY = value; }
        public MinMaxCurve startRotationZ { get => s.startRotationZ; set => s.startRotationZ = value; }
        public float flipRotation { get => s.flipRotation; set => s.flipRotation = value; }
        public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        public Transform customSimulationSpace { get => s.customSimulationSpace; set => s.customSimulationSpace = value; }
        public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
        public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        public int maxParticles { get => s.maxParticles; set => s.maxParticles = Math.Max(0, value); }
        public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
        public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
    }

    public struct EmissionModule
    {
        readonly ParticleSystem ps;
        internal EmissionModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;
        public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
        public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        public float rateOverTimeMultiplier { get => s.rateOverTime.Multiplier; set => s.rateOverTime.Multiplier = value; }
        public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
        public int burstCount { get => s.bursts.Length; set => Array.Resize(ref s.bursts, Math.Max(0, value)); }
        public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts?.Length ?? 0);
        public void SetBursts(Burst[] bursts, int size)
        {
            var copy = new Burst[Math.Min(size, bursts?.Length ?? 0)];
            if (copy.Length > 0) Array.Copy(bursts, copy, copy.Length);
            s.bursts = copy;
        }
        public Burst GetBurst(int index) => s.bursts[index];
    }

    public struct ShapeModule
    {
        readonly ParticleSystem ps;
        internal ShapeModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;
        public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
        public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
        public float radius { get => s.radius; set => s.radius = Mathf.Max(0f, value); }
        public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = Mathf.Clamp01(value); }
        public float angle { get => s.angle; set => s.angle = Mathf.Clamp(value, 0f, 90f); }
        public float arc { get => s.arc; set => s.arc = Mathf.Clamp(value, 0f, 360f); }
        public float length { get => s.length; set => s.length = value; }
        public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
        public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
        public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        public float randomDirectionAmount { get => s.randomDirectionAmount; set => s.randomDirectionAmount = value; }
        public float sphericalDirectionAmount { get => s.sphericalDirectionAmount; set => s.sphericalDirectionAmount = value; }
        public Mesh mesh { get => s.shapeMesh; set => s.shapeMesh = value; }
    }

    public struct VelocityOverLifetimeModule
    {
        readonly ParticleSystem ps;
        internal VelocityOverLifetimeModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;
        public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
        public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
        public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
        public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
        public MinMaxCurve orbitalX { get => s.orbitalX; set => s.orbitalX = value; }
        public MinMaxCurve orbitalY { get => s.orbitalY; set => s.orbitalY = value; }
        public MinMaxCurve orbitalZ { get => s.orbitalZ; set => s.orbitalZ = value; }
        public MinMaxCurve radial { get => s.radial; set => s.radial = value; }
        public MinMaxCurve speedModifier { get => s.speedModifier; set => s.speedModifier = value; }
        public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
    }

    public struct ColorOverLifetimeModule
    {
        readonly ParticleSystem ps;
        internal ColorOverLifetimeModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;
        public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
        public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
    }

    public struct SizeOverLifetimeModule
    {
        readonly ParticleSystem ps;
        internal SizeOverLifetimeModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;
        public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
        public MinMaxCurve size { get => s.size; set => s.size = value; }
        public MinMaxCurve x { get => s.size; set => s.size = value; }
        public MinMaxCurve y { get => s.sizeY; set => s.sizeY = value; }
        public MinMaxCurve z { get => s.sizeZ; set => s.sizeZ = value; }
    }

    public struct NoiseModule
    {
        readonly ParticleSystem ps;
        internal NoiseModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;
        public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
        public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
        public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
        public bool damping { get => s.noiseDamping; set => s.noiseDamping = value; }
        public ParticleSystemNoiseQuality quality { get => s.noiseQuality; set => s.noiseQuality = value; }
    }

    public struct TrailModule
    {
        readonly ParticleSystem ps;
        internal TrailModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;
        public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
        public ParticleSystemTrailMode mode { get => s.trailsMode; set => s.trailsMode = value; }
        public float ratio { get => s.trailsRatio; set => s.trailsRatio = value; }
        public MinMaxCurve lifetime { get => s.trailsLifetime; set => s.trailsLifetime = value; }
        public float minVertexDistance { get => s.trailsMinVertexDistance; set => s.trailsMinVertexDistance = value; }
        public MinMaxGradient colorOverLifetime { get => s.trailsColor; set => s.trailsColor = value; }
    }

    public struct TextureSheetAnimationModule
    {
        readonly ParticleSystem ps;
        internal TextureSheetAnimationModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;
        public bool enabled { get => s.sheetEnabled; set => s.sheetEnabled = value; }
        public int numTilesX { get => s.tilesX; set => s.tilesX = Math.Max(1, value); }
        public int numTilesY { get => s.tilesY; set => s.tilesY = Math.Max(1, value); }
        public ParticleSystemAnimationType animation { get => s.sheetAnimation; set => s.sheetAnimation = value; }
        public MinMaxCurve frameOverTime { get => s.frameOverTime; set => s.frameOverTime = value; }
        public MinMaxCurve startFrame { get => s.startFrame; set => s.startFrame = value; }
        public int cycleCount { get => s.sheetCycles; set => s.sheetCycles = value; }
    }

    public struct CollisionModule
    {
        readonly ParticleSystem ps;
        internal CollisionModule(ParticleSystem ps) => this.ps = ps;
        Settings s => ps.s;
        public bool enabled { get => s.collisionEnabled; set => s.collisionEnabled = value; }
        public ParticleSystemCollisionType type { get => s.collisionType; set => s.collisionType = value; }
        public ParticleSystemCollisionMode mode { get => s.collisionMode; set => s.collisionMode = value; }
        public MinMaxCurve dampen { get => s.dampen; set => s.dampen = value; }
        public MinMaxCurve bounce { get => s.bounce; set => s.bounce = value; }
        public MinMaxCurve lifetimeLoss { get => s.lifetimeLoss; set => s.lifetimeLoss = value; }
        public float radiusScale { get => s.radiusScale; set => s.radiusScale = value; }
        public float minKillSpeed { get => s.minKillSpeed; set => s.minKillSpeed = value; }
        public float maxKillSpeed { get => s.maxKillSpeed; set => s.maxKillSpeed = value; }
        public LayerMask collidesWith { get => s.collidesWith; set => s.collidesWith = value; }
        public bool sendCollisionMessages { get => s.sendCollisionMessages; set => s.sendCollisionMessages = value; }
    }
}
