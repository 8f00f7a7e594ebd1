/*
 * Interfaces that combat code calls for presentation and rules without knowing their
 * implementations: dealing a hit with a coefficient and a stun flag, playing named skill clips and
 * impact pauses, placing a carried victim, gathering melee candidates, letting bystanders be
 * passed and showing confirmed impacts.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>
/// Marks a body that is already held or thrown, so it cannot be grabbed again.
/// </summary>
public interface IGrabOccupancy { }

public interface ICombatPresentation
{
    float MeleeMultiplier { get; }
    void Hit(CharacterBody target, float coefficient, bool stun);
    void PlaySkillClip(string name);
    void PauseImpact(float seconds);
}

public interface ICarryPresentation
{
    Quaternion CarryFrameRotation { get; }
    Vector3 CarryPosition(CharacterBody victim);
}

public interface IMeleeTargetPresentation
{
    /// <summary>
    /// Fills the caller's candidate list and hands back one chosen body through the out parameter.
    /// </summary>
    void CollectMeleeTargets(List<CharacterBody> candidates, out CharacterBody selected);
    Color SelectedColor { get; }
    Color CandidateColor { get; }
}

public interface ICollisionBypass { bool CanPassBystander(CharacterBody other); }

public interface IConfirmedMeleeImpact { void ShowConfirmedImpact(Vector3 point); }
