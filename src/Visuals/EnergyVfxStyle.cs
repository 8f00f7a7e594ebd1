using RoR2;using System.Linq;using UnityEngine;namespace RiskOfInvincible.Visuals;

/// <summary>The shared materials and palette for energy effects, with the
///          primitives that are built from them.</summary>
public sealed class EnergyVfxStyle
{
    public Color Highlight = Color.white;
    public Color Tint = Color.white;
    public Color Shadow = Color.white;
    public Color CoreTint = Color.white;
    public Color RibbonTint = Color.white;
    public Material? Core, Ribbon, Mote;
    public readonly EnergyPrimitives Primitives;

    /// <summary>
    /// Primitives read the palette and materials when each object is built, so later colour changes
    /// do not reach existing ones.
    /// </summary>
    public EnergyVfxStyle() => Primitives = new EnergyPrimitives(this);
}
