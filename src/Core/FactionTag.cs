using System;

namespace RiskOfInvincible.Core;

/// <summary>
/// Callers combine their own power-of-two flags; FactionIdentity.Has relies on that.
/// </summary>
[Flags]
public enum FactionTag
{
    None = 0,
}
