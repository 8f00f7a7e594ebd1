/*
 * Draws a condensation cone and optional plasma arcs trailing a flying body. Start builds a child
 * object with a tube mesh of 18 rings by 96 sectors, and adds four line arcs only when a charge
 * presentation exists. LateUpdate fades intensity in with speed above 8 up to cruise, and hides
 * the object once it has faded. While visible it aims the cone along velocity from the vapor
 * anchor, reshapes the vertices with Perlin noise every frame, and colors them toward blue as
 * charge readiness rises. Reaching high in the top speed band sets off a short flash.
 */
using UnityEngine;
namespace RiskOfInvincible.Flight;

[DefaultExecutionOrder(200)]
public sealed class FlightVaporEffect : MonoBehaviour
{
    const int Sectors = 96;
    const int Rows = 18;
    /// <summary>
    /// Four arcs, spaced a quarter turn apart when drawn.
    /// </summary>
    readonly LineRenderer[] plasmaArcs = new LineRenderer[4];
    readonly Vector3[] vertices = new Vector3[Rows * Sectors];
    readonly Color[] colors = new Color[Rows * Sectors];
    Mesh mesh;
    RoR2.CharacterBody body;
    FlightController flight;
    IFlightPresentation visual;
    GameObject vapor;
    IFlightChargePresentation charge;
    float intensity;
    float plasma;
    float sonicFlash;
    bool supersonic;

    void Start()
    {
        body = GetComponent<RoR2.CharacterBody>();
        flight = GetComponent<FlightController>();
        visual = RiskOfInvincible.Core.ComponentPolicies.Find<IFlightPresentation>(gameObject);
        vapor = new GameObject("ROI_BodyCondensation");
        vapor.transform.SetParent(transform, false);
        charge = RiskOfInvincible.Core.ComponentPolicies.Find<IFlightChargePresentation>(gameObject);
        if (charge != null)
            for (int i = 0; i < plasmaArcs.Length; i++)
            {
                var arc = new GameObject("ROI_ReadyPlasmaArc");
                arc.transform.SetParent(vapor.transform, false);
                var line = arc.AddComponent<LineRenderer>();
                line.sharedMaterial = RiskOfInvincible.Combat.CombatEffects.Material;
                line.useWorldSpace = false; line.positionCount = 9; line.widthMultiplier = .035f; line.enabled = false;
                line.startColor = new Color(.15f, .6f, 1, .9f); line.endColor = new Color(.35f, .9f, 1, .15f);
                plasmaArcs[i] = line;
            }
        mesh = new() { name = "ROI_SoftCondensationShell" };
        mesh.MarkDynamic();
        vapor.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = vapor.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = RiskOfInvincible.Combat.CombatEffects.Material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // Each of the 17 ring gaps has 96 quads of two triangles each: 17·96·6 = 9792 indices.
        var triangles = new int[(Rows - 1) * Sectors * 6];
        int cursor = 0;
        for (int row = 0; row < Rows - 1; row++)
            for (int sector = 0; sector < Sectors; sector++)
            {
                // The modulo joins the last sector back to the first; c is the same sector on the
                // next ring.
                int a = row * Sectors + sector, b = row * Sectors + (sector + 1) % Sectors, c = a + Sectors;
                triangles[cursor++] = a; triangles[cursor++] = b; triangles[cursor++] = c;
                triangles[cursor++] = b; triangles[cursor++] = b + Sectors; triangles[cursor++] = c;
            }
        // The vertex array is still all zeros here; real positions are written in LateUpdate
        // before the object is shown.
        mesh.vertices = vertices; mesh.triangles = triangles;
        vapor.SetActive(false);
    }

    void LateUpdate()
    {
        if (!vapor || !body || !flight) return;
        float speed = flight.Velocity.magnitude;
        bool active = body.healthComponent && body.healthComponent.alive && flight.IsFlying && speed > 8f;
        // With cruise 40 and speed 24, the target is (24-8)/32 = 0.5; intensity moves 4 per
        // second, and Max(9, cruise) keeps the range from collapsing when cruise is 8 or less.
        intensity = Mathf.MoveTowards(intensity, active ? Mathf.InverseLerp(8f, Mathf.Max(9f, flight.Settings.Cruise), speed) : 0f, Time.deltaTime * 4f);
        vapor.SetActive(intensity > .001f);
        // Clearing supersonic while hidden lets the flash fire again on the next visible
        // high-speed run.
        if (intensity <= .001f) { supersonic = false; return; }
        plasma = Mathf.MoveTowards(plasma, charge?.Ready == true ? 1 : 0, Time.deltaTime * 5);
        for (int a = 0; a < plasmaArcs.Length; a++)
        {
            var arc = plasmaArcs[a];
            if (!arc) continue;
            arc.enabled = plasma > .01f;
            if (!arc.enabled) continue;
            arc.widthMultiplier = .035f * plasma;
            // The seed changes only 24 times per second, so the arcs jump between shapes instead
            // of drifting.
            float noiseSeed = Mathf.Floor(Time.time * 24);
            for (int p = 0; p < 9; p++)
            {
                // Each arc sits at a·π/2 with up to ±0.4 rad of noise jitter, and runs from radius
                // 0.22 out to 1.1 over 2.7 units behind the anchor.
                float t = p / 8f, angle = a * Mathf.PI * .5f + (Mathf.PerlinNoise(noiseSeed + a * 7, p * 2.7f) - .5f) * .8f;
                float radius = Mathf.Lerp(.22f, 1.1f, t);
                arc.SetPosition(p, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, -2.7f * t));
            }
        }
        // With a maximum of 100 the ratio is 0 at speed 80 and 1 at 100, so the flash fires above
        // 98 and re-arms below 86.
        float ratio = Mathf.InverseLerp(flight.Settings.Maximum * .8f, flight.Settings.Maximum, speed);
        if (!supersonic && ratio > .9f) { sonicFlash = .24f; supersonic = true; }
        if (ratio < .3f) supersonic = false;
        // The flash lasts 0.24 s and decays linearly.
        sonicFlash = Mathf.Max(0, sonicFlash - Time.deltaTime);
        // Near-zero velocity falls back to the body's forward axis so the direction stays defined.
        var direction = speed > .1f ? flight.Velocity.normalized : transform.forward;
        var origin = visual?.FlightVaporAnchor ?? body.corePosition;
        // Switches the up hint to forward when the direction is close to vertical, where
        // LookRotation with world up would degenerate.
        vapor.transform.SetPositionAndRotation(origin + direction * .3f, Quaternion.LookRotation(direction, Mathf.Abs(direction.y) < .95f ? Vector3.up : Vector3.forward));
        float sonicLength = Mathf.Lerp(1.8f, 2.6f, ratio), sonicRadius = Mathf.Lerp(.7f, 1.08f, ratio);
        for (int ring = 0; ring < Rows; ring++)
        {
            // length runs from 0 at the anchor to 1 at the tail; cross = sin²(π·length) is zero at
            // both ends and peaks midway.
            float length = ring / (Rows - 1f), cross = Mathf.Pow(Mathf.Sin(length * Mathf.PI), 2f);
            // A Gaussian band centered 30% along the cone with width 0.11, used only for the
            // speed-ratio term below.
            float diamond = Mathf.Exp(-Mathf.Pow((length - .3f) / .11f, 2f));
            for (int sector = 0; sector < Sectors; sector++)
            {
                float angle = sector * Mathf.PI * 2 / Sectors;
                float noise = Mathf.PerlinNoise(Mathf.Cos(angle) * 1.7f + Time.time * .4f, Mathf.Sin(angle) * 1.7f + length * 4 - Time.time * 1.8f);
                // Noise at or below 0.3 gives no bulge; about 0.735 and above gives full bulge.
                float bulge = Mathf.Clamp01((noise - .3f) * 2.3f);
                // Radius widens from 0.22 to the speed-dependent radius along the cone, with a
                // ±2.25% noise wobble.
                float radius = Mathf.Lerp(.22f, sonicRadius, Mathf.Pow(length, .7f)) * (1 + .045f * (noise - .5f));
                int v = ring * Sectors + sector;
                vertices[v] = new(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, -sonicLength * length);
                // Alpha scales with intensity; the band term needs a nonzero speed ratio and is
                // boosted while the flash lasts.
                float strength = intensity * (cross * bulge * Mathf.Lerp(.035f, .085f, ratio) + diamond * ratio * (.035f + sonicFlash * .22f) * (.4f + bulge * .6f));
                float crackle = Mathf.Pow(Mathf.Clamp01(noise), 5) * (.3f + .7f * Mathf.Abs(Mathf.Sin(angle * 9 + Time.time * 38 + length * 18)));
                // Plasma blends the color from pale white toward blue and adds crackle to its
                // alpha.
                colors[v] = Color.Lerp(new(.92f, .96f, 1, strength), new(.12f, .55f + bulge * .3f, 1, strength * 2 + cross * crackle * .65f), plasma);
            }
        }
        // Bounds are recalculated because the vertices move every frame.
        mesh.vertices = vertices; mesh.colors = colors; mesh.RecalculateBounds();
    }
    void OnDestroy()
    {
        // Both the mesh and the vapor object were created in Start, so they are destroyed with
        // this component.
        if (mesh) Destroy(mesh);
        if (vapor) Destroy(vapor);
    }
}
