// Stand-in for Unity's particle system (not Unity's code): a component that keeps its module settings (module structs
// write through to the owning system, as in Unity), plays, stops, emits by rate and bursts from its shape, and moves
// its particles each frame by velocity, gravity and velocity over lifetime.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
public enum ParticleSystemShapeType
{
    Sphere = 0, SphereShell = 1, Hemisphere = 2, HemisphereShell = 3, Cone = 4, Box = 5, Mesh = 6, ConeShell = 7, ConeVolume = 8, ConeVolumeShell = 9,
    Circle = 10, CircleEdge = 11, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20,
}
public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }

[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed partial class ParticleSystem : Component
{
    // Every setting of every module, one object per system so module structs can write through to it.
    internal sealed class Settings
    {
        public float duration = 5f, simulationSpeed = 1f;
        /// <summary>
        /// The prewarm flag is stored, but PlayOne never simulates ahead with it, so a prewarmed
        /// looping system starts empty here. Unity starts such a system as if one full duration had
        /// already run.
        /// </summary>
        public bool loop = true, prewarm, playOnAwake = true, useUnscaledTime, startSize3D, startRotation3D;
        public MinMaxCurve startDelay = 0f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
        public MinMaxCurve startRotation = 0f, startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f, gravityModifier = 0f;
        public float flipRotation;
        public MinMaxGradient startColor = Color.white;
        public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        public Transform customSimulationSpace;
        public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        public int maxParticles = 1000;
        public ParticleSystemStopAction stopAction;
        public ParticleSystemCullingMode cullingMode;

        public bool emissionEnabled = true;
        public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
        public Burst[] bursts = Array.Empty<Burst>();

        public bool shapeEnabled = true;
        public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        public float radius = 1f, angle = 25f, arc = 360f, radiusThickness = 1f, length = 5f, randomDirectionAmount, sphericalDirectionAmount;
        public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
        public Mesh shapeMesh;

        public bool velocityEnabled;
        public MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f, speedModifier = 1f;
        public ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;

        public bool colorEnabled;
        public MinMaxGradient colorOverLifetime = new Gradient();

        public bool sizeEnabled, sizeSeparateAxes;
        public MinMaxCurve size = new(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f)), sizeY = 1f, sizeZ = 1f;

        /// <summary>
        /// The noise settings are only stored: UpdateParticles never reads them, so noise never
        /// moves a particle in this stub. Unity's noise module displaces particles by its strength
        /// and frequency.
        /// </summary>
        public bool noiseEnabled, noiseDamping = true, noiseSeparateAxes;
        public MinMaxCurve noiseStrength = 1f;
        public float noiseFrequency = 0.5f;
        public ParticleSystemNoiseQuality noiseQuality = ParticleSystemNoiseQuality.High;

        public bool trailsEnabled;
        public ParticleSystemTrailMode trailsMode;
        public float trailsRatio = 1f, trailsMinVertexDistance = 0.2f;
        public MinMaxCurve trailsLifetime = 1f;
        public MinMaxGradient trailsColor = Color.white;

        public bool sheetEnabled;
        public int tilesX = 1, tilesY = 1, sheetCycles = 1;
        public ParticleSystemAnimationType sheetAnimation;
        public MinMaxCurve frameOverTime = new(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f)), startFrame = 0f;

        /// <summary>
        /// The collision settings are only stored: UpdateParticles never tests particles against
        /// planes or colliders. So there is no dampen, bounce, lifetime loss, kill speed or
        /// collision message in this stub, though Unity applies all of these when the module is
        /// enabled.
        /// </summary>
        public bool collisionEnabled, sendCollisionMessages;
        public ParticleSystemCollisionType collisionType;
        public ParticleSystemCollisionMode collisionMode;
        public MinMaxCurve dampen = 0f, bounce = 1f, lifetimeLoss = 0f;
        public float radiusScale = 1f, minKillSpeed, maxKillSpeed = 10000f;
        public LayerMask collidesWith = -1;

        public Settings Copy() { var s = (Settings)MemberwiseClone(); s.bursts = (Burst[])bursts.Clone(); return s; }
    }

    static readonly List<ParticleSystem> live = new();
    /// <summary>
    /// Every system's generator is seeded from this one fixed seed, so runs repeat the same random
    /// values in the same creation order. Unity's automatic random seed differs from play to play.
    /// </summary>
    static readonly System.Random seeds = new(12345);
    static ParticleSystem() => Engine.BeforeUpdate += Tick;

    internal Settings s = new();
    List<Particle> particles = new();
    System.Random rng = new(seeds.Next());
    bool awoken, wasActive, playing, emitting, paused, everAlive;
    float playTime, delayLeft, pending;
    Vector3 lastEmitterPosition;

    ParticleSystem() => live.Add(this);

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public ShapeModule shape => new(this);
    public VelocityOverLifetimeModule velocityOverLifetime => new(this);
    public ColorOverLifetimeModule colorOverLifetime => new(this);
    public SizeOverLifetimeModule sizeOverLifetime => new(this);
    public NoiseModule noise => new(this);
    public TrailModule trails => new(this);
    public TextureSheetAnimationModule textureSheetAnimation => new(this);
    public CollisionModule collision => new(this);

    public bool isPlaying { get { EnsureAwake(); return playing; } }
    public int particleCount => particles.Count;
    public float time { get => playTime; set => playTime = Mathf.Clamp(value, 0f, s.duration); }
    public bool useAutoRandomSeed { get; set; } = true;
    uint seed;
    public uint randomSeed { get => seed; set { seed = value; rng = new System.Random((int)value); } }

    IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    // Play on awake happens the first time the system is on an active object (Unity does it when it is added or activated).
    void EnsureAwake()
    {
        if (awoken || gameObject == null || !gameObject.activeInHierarchy) return;
        awoken = wasActive = true;
        if (s.playOnAwake) PlayOne();
    }

    void PlayOne()
    {
        if (playing) return;
        if (paused) { paused = false; playing = true; return; }
        playing = emitting = everAlive = true;
        playTime = 0f; pending = 0f;
        delayLeft = s.startDelay.Evaluate(0f, Random01());
        if (gameObject) lastEmitterPosition = transform.position;
        if (!useAutoRandomSeed) rng = new System.Random((int)seed);
    }

    public void Play() => Play(true);
    public void Play(bool withChildren) { foreach (var ps in Family(withChildren)) { ps.EnsureAwake(); ps.PlayOne(); } }
    public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
    {
        foreach (var ps in Family(withChildren))
        {
            ps.EnsureAwake();
            ps.playing = ps.emitting = ps.paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles.Clear();
        }
    }
    public void Pause() => Pause(true);
    public void Pause(bool withChildren) { foreach (var ps in Family(withChildren)) { ps.EnsureAwake(); if (ps.playing) { ps.playing = false; ps.paused = true; } } }
    public void Clear() => Clear(true);
    public void Clear(bool withChildren) { foreach (var ps in Family(withChildren)) { ps.EnsureAwake(); ps.particles.Clear(); } }
    public bool IsAlive() => IsAlive(true);
    public bool IsAlive(bool withChildren) => Family(withChildren).Any(ps => { ps.EnsureAwake(); return ps.playing && (ps.emitting || ps.s.loop) || ps.particles.Count > 0; });

    // Advances the systems by t seconds and leaves them paused, as Unity does.
    public void Simulate(float t) => Simulate(t, true, true, true);
    public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
    public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
    public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
    {
        foreach (var ps in Family(withChildren))
        {
            ps.EnsureAwake();
            if (restart) { ps.particles.Clear(); ps.playing = ps.paused = false; }
            ps.PlayOne();
            ps.paused = false;
            // fixedTimeStep is ignored, and the time is always advanced in steps of 0.02 seconds.
            // Unity steps by the fixed delta time when the flag is true, and advances by t in a
            // single step when it is false.
            for (float left = t; left > 1e-6f; left -= 0.02f) ps.Advance(Mathf.Min(0.02f, left));
            ps.playing = false; ps.paused = true;
        }
    }

    public void Emit(int count)
    {
        EnsureAwake();
        for (int i = 0; i < count && particles.Count < s.maxParticles; i++) particles.Add(NewParticle());
        if (count > 0) everAlive = true;
    }

    public void Emit(EmitParams emitParams, int count)
    {
        EnsureAwake();
        for (int i = 0; i < count && particles.Count < s.maxParticles; i++)
        {
            var p = NewParticle();
            if (emitParams.positionSet) p.position = emitParams.applyShapeToPosition ? p.position + emitParams.position : emitParams.position;
            if (emitParams.velocitySet) p.velocity = emitParams.velocity;
            if (emitParams.startLifetimeSet) p.startLifetime = p.remainingLifetime = emitParams.startLifetime;
            if (emitParams.startSizeSet) p.startSize = emitParams.startSize;
            if (emitParams.startSize3DSet) p.startSize3D = emitParams.startSize3D;
            if (emitParams.startColorSet) p.startColor = emitParams.startColor;
            if (emitParams.randomSeedSet) p.randomSeed = emitParams.randomSeed;
            if (emitParams.rotationSet) p.rotation = emitParams.rotation;
            if (emitParams.angularVelocitySet) p.angularVelocity = emitParams.angularVelocity;
            particles.Add(p);
        }
        if (count > 0) everAlive = true;
    }

    public int GetParticles(Particle[] particles) => GetParticles(particles, -1, 0);
    public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
    public int GetParticles(Particle[] particles, int size, int offset)
    {
        if (particles == null) throw new ArgumentNullException(nameof(particles));
        int n = Math.Min(size < 0 ? particles.Length : Math.Min(size, particles.Length), Math.Max(0, this.particles.Count - offset));
        for (int i = 0; i < n; i++) particles[i] = this.particles[offset + i];
        return n;
    }

    public void SetParticles(Particle[] particles) => SetParticles(particles, -1, 0);
    public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
    // Writes particles over the ones from offset on; the count becomes offset + size, and dead ones go.
    public void SetParticles(Particle[] particles, int size, int offset)
    {
        if (particles == null) throw new ArgumentNullException(nameof(particles));
        if (size < 0) size = particles.Length;
        size = Math.Min(size, particles.Length);
        offset = Mathf.Clamp(offset, 0, this.particles.Count);
        var result = this.particles.Take(offset).ToList();
        result.AddRange(particles.Take(size));
        this.particles = result.Where(p => p.remainingLifetime > 0f).Take(s.maxParticles).ToList();
    }

    float Random01() => (float)rng.NextDouble();
    float SystemT => s.duration > 0f ? Mathf.Clamp01(playTime / s.duration) : 0f;

    Vector3 RandomDirection()
    {
        float z = Random01() * 2f - 1f, a = Random01() * Mathf.PI * 2f, r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
        return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
    }

    // A point and direction in the shape's frame, from the shape type, radius, angle and thickness.
    void ShapePoint(out Vector3 point, out Vector3 direction)
    {
        point = Vector3.zero; direction = Vector3.forward;
        if (!s.shapeEnabled) return;
        float thickness = Mathf.Clamp01(s.radiusThickness);
        float arc = Mathf.Clamp(s.arc, 0f, 360f) * Mathf.Deg2Rad;
        // Mesh, MeshRenderer, SkinnedMeshRenderer, Sprite and SpriteRenderer shapes match no case,
        // so their particles start at the shape position heading along the shape's forward axis.
        // Unity emits these from the mesh or sprite surface.
        switch (s.shapeType)
        {
            case ParticleSystemShapeType.Sphere: case ParticleSystemShapeType.SphereShell:
            case ParticleSystemShapeType.Hemisphere: case ParticleSystemShapeType.HemisphereShell:
            {
                direction = RandomDirection();
                if (s.shapeType is ParticleSystemShapeType.Hemisphere or ParticleSystemShapeType.HemisphereShell) direction.z = Mathf.Abs(direction.z);
                bool shell = s.shapeType is ParticleSystemShapeType.SphereShell or ParticleSystemShapeType.HemisphereShell;
                float reach = shell ? 1f : Mathf.Lerp(1f - thickness, 1f, Mathf.Pow(Random01(), 1f / 3f));
                point = direction * s.radius * reach;
                break;
            }
            case ParticleSystemShapeType.Cone: case ParticleSystemShapeType.ConeShell:
            case ParticleSystemShapeType.ConeVolume: case ParticleSystemShapeType.ConeVolumeShell:
            {
                float a = Random01() * arc, r = (s.shapeType is ParticleSystemShapeType.ConeShell or ParticleSystemShapeType.ConeVolumeShell ? 1f : Mathf.Lerp(1f - thickness, 1f, Mathf.Sqrt(Random01())));
                var radial = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                float spread = Mathf.Tan(Mathf.Clamp(s.angle, 0f, 90f) * Mathf.Deg2Rad);
                direction = (radial * (r * spread) + Vector3.forward).normalized;
                point = radial * (r * s.radius);
                if (s.shapeType is ParticleSystemShapeType.ConeVolume or ParticleSystemShapeType.ConeVolumeShell) point += direction * (Random01() * s.length);
                break;
            }
            case ParticleSystemShapeType.Box: case ParticleSystemShapeType.BoxShell: case ParticleSystemShapeType.BoxEdge:
                // Box, BoxShell and BoxEdge all pick a point inside the scaled unit box and keep
                // the forward direction. Unity's BoxShell emits from the box faces and BoxEdge
                // from its edges.
                point = new Vector3(Random01() - 0.5f, Random01() - 0.5f, Random01() - 0.5f);
                break;
            case ParticleSystemShapeType.Circle: case ParticleSystemShapeType.CircleEdge:
            {
                float a = Random01() * arc, r = s.shapeType == ParticleSystemShapeType.CircleEdge ? 1f : Mathf.Lerp(1f - thickness, 1f, Mathf.Sqrt(Random01()));
                direction = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                point = direction * (r * s.radius);
                break;
            }
            case ParticleSystemShapeType.SingleSidedEdge:
                point = new Vector3((Random01() * 2f - 1f) * s.radius, 0f, 0f); direction = Vector3.up;
                break;
            case ParticleSystemShapeType.Rectangle:
                point = new Vector3(Random01() - 0.5f, Random01() - 0.5f, 0f);
                break;
            case ParticleSystemShapeType.Donut:
            {
                float a = Random01() * arc;
                var ring = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                direction = RandomDirection();
                point = ring * s.radius + direction * 0.2f * Random01();
                break;
            }
        }
        if (s.randomDirectionAmount > 0f) direction = Vector3.Slerp(direction, RandomDirection(), Mathf.Clamp01(s.randomDirectionAmount));
        var rotation = Quaternion.Euler(s.shapeRotation);
        point = rotation * Vector3.Scale(point, s.shapeScale) + s.shapePosition;
        direction = (rotation * direction).normalized;
    }

    Matrix4x4 EmitterMatrix => s.scalingMode == ParticleSystemScalingMode.Local
        ? Matrix4x4.TRS(transform.position, transform.rotation, transform.localScale)
        : transform.localToWorldMatrix;

    Particle NewParticle()
    {
        float t = SystemT;
        ShapePoint(out var point, out var direction);
        float speed = s.startSpeed.Evaluate(t, Random01());
        var p = new Particle
        {
            randomSeed = (uint)rng.Next(),
            startLifetime = Mathf.Max(1e-4f, s.startLifetime.Evaluate(t, Random01())),
            startColor = s.startColor.Evaluate(t, Random01()),
        };
        p.remainingLifetime = p.startLifetime;
        float sizeRandom = Random01();
        p.startSize3D = s.startSize3D
            ? new Vector3(s.startSizeX.Evaluate(t, sizeRandom), s.startSizeY.Evaluate(t, sizeRandom), s.startSizeZ.Evaluate(t, sizeRandom))
            : Vector3.one * s.startSize.Evaluate(t, sizeRandom);
        float rotationRandom = Random01();
        p.rotation3D = (s.startRotation3D
            ? new Vector3(s.startRotationX.Evaluate(t, rotationRandom), s.startRotationY.Evaluate(t, rotationRandom), s.startRotationZ.Evaluate(t, rotationRandom))
            : new Vector3(0f, 0f, s.startRotation.Evaluate(t, rotationRandom))) * Mathf.Rad2Deg;
        if (s.simulationSpace == ParticleSystemSimulationSpace.World)
        {
            p.position = EmitterMatrix.MultiplyPoint3x4(point);
            p.velocity = transform.rotation * direction * speed;
        }
        else
        {
            p.position = point;
            p.velocity = direction * speed;
        }
        return p;
    }

    static void Tick()
    {
        live.RemoveAll(ps => !ps);
        foreach (var ps in live.ToArray())
        {
            if (!ps || ps.gameObject == null) continue;
            if (!ps.gameObject.activeInHierarchy) { ps.wasActive = false; continue; }
            if (!ps.awoken) ps.EnsureAwake();
            else if (!ps.wasActive) { ps.wasActive = true; if (ps.s.playOnAwake) { ps.playing = false; ps.PlayOne(); } }
            float dt = (ps.s.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) * ps.s.simulationSpeed;
            ps.Advance(dt);
        }
    }

    void Advance(float dt)
    {
        if (paused || dt <= 0f) return;
        UpdateParticles(dt);
        if (playing && emitting)
        {
            if (delayLeft > 0f) { delayLeft -= dt; if (delayLeft > 0f) return; dt = -delayLeft; delayLeft = 0f; }
            float previous = playTime;
            playTime += dt;
            if (s.emissionEnabled)
            {
                pending += s.rateOverTime.Evaluate(Mathf.Clamp01(previous / Mathf.Max(1e-5f, s.duration)), Random01()) * dt;
                var here = transform.position;
                pending += s.rateOverDistance.Evaluate(SystemT, Random01()) * (here - lastEmitterPosition).magnitude;
                int whole = Mathf.FloorToInt(pending);
                if (whole > 0) { pending -= whole; Emit(whole); }
                FireBursts(previous, Mathf.Min(playTime, s.duration), !s.loop && playTime >= s.duration);
            }
            if (playTime >= s.duration)
            {
                if (s.loop)
                {
                    while (playTime >= s.duration && s.duration > 0f) playTime -= s.duration;
                    if (s.emissionEnabled) FireBursts(0f, playTime, false);
                }
                else { playTime = s.duration; emitting = false; }
            }
        }
        if (gameObject) lastEmitterPosition = transform.position;
        if (playing && !emitting && particles.Count == 0) playing = false;
        if (!playing && !paused && everAlive && particles.Count == 0) Finished();
    }

    void FireBursts(float from, float to, bool inclusiveEnd)
    {
        foreach (var burst in s.bursts)
        {
            int cycles = burst.cycleCount <= 0 ? int.MaxValue : burst.cycleCount;
            for (int k = 0; k < cycles; k++)
            {
                float at = burst.time + k * burst.repeatInterval;
                if (at > to || (!inclusiveEnd && at >= to)) break;
                if (at >= from && Random01() <= burst.probability) Emit(Mathf.RoundToInt(burst.count.Evaluate(SystemT, Random01())));
                if (burst.repeatInterval <= 0f) break;
            }
        }
    }

    void Finished()
    {
        everAlive = false;
        switch (s.stopAction)
        {
            case ParticleSystemStopAction.Disable: gameObject.SetActive(false); break;
            case ParticleSystemStopAction.Destroy: Destroy(gameObject); break;
            case ParticleSystemStopAction.Callback: gameObject.SendMessage("OnParticleSystemStopped", null, SendMessageOptions.DontRequireReceiver); break;
        }
    }

    void UpdateParticles(float dt)
    {
        if (particles.Count == 0) return;
        bool world = s.simulationSpace == ParticleSystemSimulationSpace.World;
        var gravity = Physics.gravity;
        if (!world) gravity = transform.InverseTransformDirection(gravity);
        Vector3 center = world ? transform.position : Vector3.zero;
        float systemT = SystemT;
        for (int i = particles.Count - 1; i >= 0; i--)
        {
            var p = particles[i];
            p.remainingLifetime -= dt;
            if (p.remainingLifetime <= 0f) { particles.RemoveAt(i); continue; }
            float age = 1f - p.remainingLifetime / p.startLifetime, r = p.Random(1);
            p.velocity += gravity * s.gravityModifier.Evaluate(systemT, r) * dt;
            var animated = Vector3.zero;
            if (s.velocityEnabled)
            {
                animated = new Vector3(s.velocityX.Evaluate(age, r), s.velocityY.Evaluate(age, r), s.velocityZ.Evaluate(age, r));
                bool velocityWorld = s.velocitySpace == ParticleSystemSimulationSpace.World;
                if (velocityWorld != world) animated = velocityWorld ? transform.InverseTransformDirection(animated) : transform.TransformDirection(animated);
                var orbit = new Vector3(s.orbitalX.Evaluate(age, r), s.orbitalY.Evaluate(age, r), s.orbitalZ.Evaluate(age, r));
                var offset = p.position - center;
                if (orbit != Vector3.zero)
                {
                    var spin = Quaternion.Euler(orbit * (dt * Mathf.Rad2Deg));
                    if (world) spin = transform.rotation * spin * Quaternion.Inverse(transform.rotation);
                    p.position = center + spin * offset;
                    offset = p.position - center;
                }
                animated += offset.normalized * s.radial.Evaluate(age, r);
            }
            p.animatedVelocity = animated;
            p.position += (p.velocity * (s.velocityEnabled ? s.speedModifier.Evaluate(age, r) : 1f) + animated) * dt;
            p.rotation3D += p.angularVelocity3D * dt;
            particles[i] = p;
        }
    }

    internal override Component CloneComponent()
    {
        var copy = (ParticleSystem)base.CloneComponent();
        copy.s = s.Copy();
        copy.particles = new List<Particle>();
        copy.rng = new System.Random(seeds.Next());
        copy.awoken = copy.wasActive = copy.playing = copy.emitting = copy.paused = copy.everAlive = false;
        copy.playTime = copy.pending = copy.delayLeft = 0f;
        live.Add(copy);
        return copy;
    }

    internal Bounds ParticleBounds() =>
        Renderer.Enclosing(particles.Select(p => s.simulationSpace == ParticleSystemSimulationSpace.World ? p.position : transform.TransformPoint(p.position)), transform.position);
}

public class ParticleSystemRenderer : Renderer
{
    Mesh[] meshes = Array.Empty<Mesh>();
    public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
    public float velocityScale { get; set; }
    public float lengthScale { get; set; } = 2f;
    public Vector3 pivot { get; set; }
    public Mesh mesh { get => meshes.Length > 0 ? meshes[0] : null; set => meshes = value ? new[] { value } : Array.Empty<Mesh>(); }

    internal override Bounds WorldBounds() { var ps = GetComponent<ParticleSystem>(); return ps ? ps.ParticleBounds() : base.WorldBounds(); }
}
