/*
 * Plays a one-shot whoosh for other local listeners when this flying player's body passes close to
 * them. Each LateUpdate first checks the run, audio, timescale and life state, and requires at
 * least two players including this body's master. It then visits each Wwise listener that neither
 * belongs to this player nor follows it with its camera. For each one it measures the flyer's
 * position and velocity relative to that listener's viewer and feeds them to a FlybyPassGate kept
 * for that listener. A reported crossing plays the sound only when no world geometry lies between
 * the listener and the crossing point, and gates for destroyed listeners are pruned at the end.
 */
using System.Collections.Generic;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
namespace RiskOfInvincible.Audio;

/// <summary>
/// Within each update phase this runs after components that have a lower execution order.
/// </summary>
[DefaultExecutionOrder(20_000)]
public sealed class FlightFlybyAudio : MonoBehaviour
{
    static readonly PrivateOneShotAudio Bank = new("FlightFlyby");
    /// <summary>
    /// Keeps one gate per listener object, so pass detection and rearm state are tracked separately
    /// for each listener.
    /// </summary>
    readonly Dictionary<GameObject, FlybyPassGate> listeners = new();
    /// <summary>
    /// Scratch list that is reused every frame, so destroyed keys can be removed after the
    /// dictionary loop has finished.
    /// </summary>
    readonly List<GameObject> stale = new();
    CharacterBody body;
    FlightController flight;
    void Awake()
    {
        body = GetComponent<CharacterBody>();
        flight = GetComponent<FlightController>();
    }
    public static void Shutdown() => Bank.Shutdown();
    void LateUpdate()
    {
        if (!Run.instance || Application.isBatchMode || Time.timeScale <= 0f || !AudioMix.IsEnabled ||
            !body || !flight || !body.healthComponent || !body.healthComponent.alive) { listeners.Clear(); return; }
        int players = 0; bool human = false;
        // Counts users that have a master, and sets human when one of those masters is this body's
        // master.
        foreach (var user in NetworkUser.readOnlyInstancesList)
            if (user && user.master) { players++; human |= user.master == body.master; }
        if (players < 2 || !human || !body.isPlayerControlled) { listeners.Clear(); return; }
        foreach (var listener in AkAudioListener.DefaultListeners.ListenerList)
        {
            if (!listener) continue;
            var rig = listener.GetComponentInParent<CameraRigController>();
            // A listener that is not under a camera rig falls back to the only local user, so with
            // several local users such listeners are skipped.
            var listenerUser = (rig ? rig.localUserViewer : null) ??
                (LocalUserManager.readOnlyLocalUsersList.Count == 1 ? LocalUserManager.readOnlyLocalUsersList[0] : null);
            if (listenerUser == null) continue;
            bool ownPlayer = listenerUser.cachedBody == body ||
                (listenerUser.currentNetworkUser && listenerUser.currentNetworkUser.master == body.master);
            bool followed = rig && rig.targetBody == body;
            // Drops any gate for a listener that is this player's own or is following it, so no
            // stale sample survives if that changes later.
            if (ownPlayer || followed) { listeners.Remove(listener.gameObject); continue; }
            var viewer = listenerUser.cachedBody ? listenerUser.cachedBody : (rig ? rig.targetBody : null);
            Vector3 listenerPosition = viewer ? viewer.corePosition : listener.transform.position;
            Vector3 viewerVelocity = viewer && viewer.characterMotor ? viewer.characterMotor.velocity : Vector3.zero;
            // Closing speed is measured against the viewer: a flyer at 40 forward passing a viewer
            // moving at 10 the same way gives 30.
            float relativeSpeed = (flight.Velocity - viewerVelocity).magnitude;
            bool eligible = FlightFlybyRules.Eligible(players, human, ownPlayer, followed, flight.IsFlying,
                flight.PresentationSprinting, flight.NormalizedSpeed, relativeSpeed);
            if (!listeners.TryGetValue(listener.gameObject, out var gate)) listeners.Add(listener.gameObject, gate = new FlybyPassGate());
            var relative = body.corePosition - listenerPosition;
            // The gate works in System.Numerics vectors relative to the listener, so the Unity
            // offset is copied into one.
            if (!gate.Step(new(relative.x, relative.y, relative.z), Time.time, eligible, relativeSpeed)) continue;
            Vector3 worldCrossing = listenerPosition + new Vector3(gate.Crossing.X, gate.Crossing.Y, gate.Crossing.Z);
            // Any world-layer hit on the line to the crossing point suppresses the sound.
            if (Physics.Linecast(listenerPosition, worldCrossing, LayerIndex.world.mask)) continue;
            // Posted non-spatial at 0.85 gain and routed to this listener's object only.
            Bank.Play(worldCrossing, 0.85f, false, false, listener.gameObject);
        }
        // Destroyed listeners compare as false in Unity, which is how they are found here.
        stale.Clear();
        foreach (var pair in listeners)
            if (!pair.Key) stale.Add(pair.Key);
        foreach (var staleListener in stale) listeners.Remove(staleListener);
    }
    void OnDisable() => listeners.Clear();
}
