// Stand-in for Unity's physics components (not Unity's code): colliders with world-space geometry, rigidbodies,
// physic materials and the collision records sent with OnCollisionEnter.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicMaterial sharedMaterial { get; set; }
    /// <summary>
    /// Unity's getter hands this collider its own copy of the shared material; here it returns
    /// sharedMaterial itself (creating one only when null), so edits through it reach every
    /// collider that shares it.
    /// </summary>
    public PhysicMaterial material { get => sharedMaterial ??= new PhysicMaterial(); set => sharedMaterial = value; }
    public Rigidbody attachedRigidbody => gameObject ? gameObject.GetComponentInParent<Rigidbody>() : null;
    /// <summary>
    /// Unity gives empty bounds for a disabled collider or an inactive object; here the shape's
    /// bounds come back regardless.
    /// </summary>
    public Bounds bounds => Shape.Bounds;

    // The world-space solid this collider stands for; plain colliders have none (a point).
    internal virtual Shape Shape => Shape.Sphere(transform.position, 0f);

    // Unity's rule: the point itself when inside, else the nearest point on the surface.
    public Vector3 ClosestPoint(Vector3 position) => Shape.ClosestPoint(position);

    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        return gameObject.activeInHierarchy && enabled && Physics.CastOne(this, Shape.Sphere(ray.origin, 0f), ray.direction, maxDistance, out hitInfo, out _);
    }

    internal static Vector3 Scale(Transform t) => Geo.Abs(t.lossyScale);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal override Shape Shape => Shape.Sphere(transform.TransformPoint(center), radius * Geo.MaxAbs(transform.lossyScale));
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Shape Shape => Shape.Box(transform.TransformPoint(center), transform.rotation, Vector3.Scale(size * 0.5f, Scale(transform)));
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    internal override Shape Shape
    {
        get
        {
            var s = Scale(transform);
            int axis = Mathf.Clamp(direction, 0, 2);
            float r = radius * Mathf.Max(s[(axis + 1) % 3], s[(axis + 2) % 3]);
            float h = height * s[axis];
            var local = Vector3.zero; local[axis] = 1f;
            var up = transform.rotation * local;
            var c = transform.TransformPoint(center);
            float half = Mathf.Max(h * 0.5f - r, 0f);
            return Shape.Capsule(c - up * half, c + up * half, r);
        }
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    /// <summary>
    /// convex is never read here, so convex and non-convex meshes collide alike.
    /// </summary>
    public bool convex { get; set; }
    // Stood in by the mesh's bounding box in the collider's space.
    internal override Shape Shape
    {
        get
        {
            var b = sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            return Shape.Box(transform.TransformPoint(b.center), transform.rotation, Vector3.Scale(b.extents, Scale(transform)));
        }
    }
}

public class PhysicMaterial : Object
{
    public PhysicMaterial() { }
    public PhysicMaterial(string name) { this.name = name; }
    public float dynamicFriction { get; set; } = 0.6f;
}

public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

[Flags]
public enum RigidbodyConstraints
{
    None = 0,
    FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
    FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
    FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
}

// Integrated each fixed step by the physics stand-in (PhysicsSimulation) when not kinematic.
public class Rigidbody : Component
{
    internal Vector3 force, acceleration, impulse, velocityChange;

    public Rigidbody() => PhysicsSimulation.Hook();

    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float angularDrag { get; set; } = 0.05f;
    public float maxAngularVelocity { get; set; } = 7f;
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public bool detectCollisions { get; set; } = true;
    public RigidbodyConstraints constraints { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        switch (mode)
        {
            case ForceMode.Force: this.force += force; break;
            case ForceMode.Acceleration: acceleration += force; break;
            case ForceMode.Impulse: impulse += force; break;
            default: velocityChange += force; break;
        }
    }
    public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
}

public struct ContactPoint
{
    internal Vector3 point_, normal_;
    public Vector3 point => point_;
    public Vector3 normal => normal_;
}

public class Collision
{
    internal Collider collider_;
    internal Vector3 relativeVelocity_, impulse_;
    internal ContactPoint[] contacts_ = Array.Empty<ContactPoint>();
    public Collider collider => collider_;
    public GameObject gameObject => collider_ ? collider_.gameObject : null;
    public Transform transform => collider_ ? collider_.transform : null;
    public Rigidbody rigidbody => collider_ ? collider_.attachedRigidbody : null;
    public Vector3 relativeVelocity => relativeVelocity_;
    public Vector3 impulse => impulse_;
    /// <summary>
    /// Unity builds a new array on each read of contacts; here every read returns the same stored
    /// array.
    /// </summary>
    public ContactPoint[] contacts => contacts_;
    public int contactCount => contacts_.Length;
    public ContactPoint GetContact(int index) => contacts_[index];
}
