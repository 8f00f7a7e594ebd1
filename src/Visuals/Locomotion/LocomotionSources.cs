using UnityEngine;

namespace RiskOfInvincible.Visuals.Locomotion;

/// <summary>
/// A measured stride: weights mix the four direction cycles, phase runs 0..1 over one cycle.
/// </summary>
public interface ILocomotionStrideSource
{
    bool IsReady { get; }
    int LegCount { get; }
    float Distance(Vector4 weights);
    float Pelvis(float phase, Vector4 weights);
    Vector2 FootAngles(int leg, float phase, Vector4 weights);
    Vector3 Foot(int leg, float phase, Vector4 weights, out float contact);
}

public interface ILocomotionJointSource
{
    void Directions(int leg, float phase, Vector4 weights, out Vector3 thigh, out Vector3 shin);
}
