/*
 * Spawns a short-lived sonic-boom visual of two expanding rings facing a direction, and plays the
 * impact audio at the same point. Spawn creates the object and orients it, and Awake builds the
 * ring renderers and schedules destruction. Update grows and fades each ring over its own time
 * window.
 */
using RiskOfInvincible.Audio;
using RiskOfInvincible.Combat;
using UnityEngine;

namespace RiskOfInvincible.Flight;

public sealed class SonicBoomEffect : MonoBehaviour
{
    private readonly LineRenderer[] rings = new LineRenderer[2];
    private float age;

    public static void Spawn(Vector3 origin, Vector3 direction, bool local = false)
    {
        var gameObject = new GameObject("ROI_UtilitySonicBoom")
        {
            transform = { position = origin }
        };
        DistantImpactAudio.Utility(origin);
        // A near-zero direction falls back to world forward, because LookRotation needs a usable
        // vector.
        gameObject.transform.rotation = Quaternion.LookRotation(direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward);
        gameObject.AddComponent<SonicBoomEffect>();
    }

    private void Awake()
    {
        for (int i = 0; i < rings.Length; i++)
        {
            // Each ring is an 80-point closed loop in local space, so it follows the parent's
            // rotation. It starts disabled until Update places it.
            var child = new GameObject("PressureRing");
            child.transform.SetParent(transform, false);
            var line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = CombatEffects.Material;
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = 80;
            line.enabled = false;
            rings[i] = line;
        }

        // 0.55 seconds outlasts the second ring's window, which ends at 0.065 + 0.42 = 0.485
        // seconds.
        Destroy(gameObject, 0.55f);
    }

    private void Update()
    {
        age += Time.deltaTime;
        for (int ringIndex = 0; ringIndex < rings.Length; ringIndex++)
        {
            var line = rings[ringIndex];
            // Each ring starts 0.065 seconds after the previous one and lives for 0.42 seconds.
            float raw = (age - ringIndex * 0.065f) / 0.42f;
            line.enabled = raw >= 0f && raw < 1f;
            if (!line.enabled)
                continue;
            // Ease-out growth from 0.45 to 5.5 in radius, while the width thins and alpha fades
            // quadratically from 0.8.
            float eased = 1f - Mathf.Pow(1f - raw, 2f);
            float radius = Mathf.Lerp(0.45f, 5.5f, eased);
            line.widthMultiplier = Mathf.Lerp(0.17f, 0.015f, raw);
            var color = new Color(0.86f, 0.95f, 1f, (1f - raw) * (1f - raw) * 0.8f);
            line.startColor = line.endColor = color;
            for (int point = 0; point < line.positionCount; point++)
            {
                float angle = point * Mathf.PI * 2f / line.positionCount;
                // The rings lie in the local XY plane, facing the spawn direction, and each later
                // ring is set 0.35 units back along local Z.
                line.SetPosition(point, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, -ringIndex * 0.35f));
            }
        }
    }
}
