/*
 * Component holding faction flags. Has requires every bit of the tag to be set and is false for
 * None.
 */
using UnityEngine;

namespace RiskOfInvincible.Core;

public sealed class FactionIdentity : MonoBehaviour
{
    [SerializeField] FactionTag tags;
    public FactionTag Tags => tags;
    public bool Has(FactionTag tag) => tag != FactionTag.None && (tags & tag) == tag;
    public void Configure(FactionTag value) => tags = value;
}
