/*
 * Replicates impact sounds from the server to clients through a sequence counter. Emit runs only
 * on the server: it stores the position, bumps the sequence, marks the object dirty and plays the
 * sound there at once. Clients play when a delta arrives carrying a sequence they have not played
 * yet. On the initial state a client takes the current sequence as already played, so an impact
 * from before it joined is not heard.
 */
using RiskOfInvincible.Combat;
using RiskOfInvincible.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Audio;

public sealed class ImpactAudioRelay : NetworkBehaviour
{
    uint sequence, lastPlayed;
    Vector3 impact;
    /// <summary>
    /// Requests network updates at most every 0.05 s.
    /// </summary>
    public override float GetNetworkSendInterval() => .05f;
    public void Emit(Vector3 position)
    {
        if (!NetworkServer.active) return;
        impact = position; sequence++; SetDirtyBit(1); PlayOnce();
    }
    void PlayOnce()
    {
        // Sequence comparison keeps each impact from playing twice on the same machine.
        if (lastPlayed == sequence) return;
        lastPlayed = sequence;
        bool local = false;
        // Marks the impact as local when this object is the body of any local user on this
        // machine.
        foreach (var user in RoR2.LocalUserManager.readOnlyLocalUsersList)
            if (user.cachedBody && user.cachedBody.gameObject == gameObject) { local = true; break; }
        ComponentPolicies.Find<IImpactAudioPresentation>(gameObject)?.PlayImpact(impact, local);
    }
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        // When NetworkDelta.Write returns false, the method returns false and nothing more is
        // written.
        if (!NetworkDelta.Write(writer, initialState, syncVarDirtyBits != 0)) return false;
        writer.Write(sequence); writer.Write(impact); return true;
    }
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (!NetworkDelta.Read(reader, initialState)) return;
        sequence = reader.ReadUInt32(); impact = reader.ReadVector3();
        // Initial state adopts the sequence silently; later deltas play it if it is new.
        if (initialState) lastPlayed = sequence; else PlayOnce();
    }
}
