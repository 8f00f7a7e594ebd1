/*
 * Hook that plays an impact sound at a world position, flagged local.
 */
using UnityEngine;

namespace RiskOfInvincible.Audio;

public interface IImpactAudioPresentation { void PlayImpact(Vector3 position, bool local); }
