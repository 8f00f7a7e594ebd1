// Stand-in for the Wwise Unity integration's components (not Audiokinetic's code): AkGameObj
// registers its object, AkAudioListener joins the default listeners, AkEvent posts on its triggers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// AkGameObj registers in Awake, sends a position only on frames where the transform moved, and
/// unregisters on destroy. Listener list overrides reach the engine only when the managed list
/// really changed, so a repeated enable or the removal of an absent listener sends nothing.
/// AkTriggerHandler calls HandleEvent(null) for each lifecycle trigger in its list, which holds
/// Start by default. AkEvent then posts on its own object and keeps the playing id that Stop and
/// the action option use.
/// </summary>
[DisallowMultipleComponent]
public class AkGameObj : MonoBehaviour
{
    Vector3 lastPosition;

    void Awake() { AkSoundEngine.RegisterGameObj(gameObject, gameObject.name); lastPosition = transform.position; }
    void Update()
    {
        if (transform.position == lastPosition) return;
        lastPosition = transform.position;
        AkSoundEngine.SetObjectPosition(gameObject, transform);
    }
    void OnDestroy() => AkSoundEngine.UnregisterGameObj(gameObject);
}

[RequireComponent(typeof(AkGameObj))]
public class AkAudioListener : MonoBehaviour
{
    public class BaseListenerList
    {
        readonly List<AkAudioListener> listenerList = new();
        public List<AkAudioListener> ListenerList => listenerList;
        public virtual bool Add(AkAudioListener listener)
        {
            if (!listener || listenerList.Contains(listener)) return false;
            listenerList.Add(listener);
            return true;
        }
        public virtual bool Remove(AkAudioListener listener) => listenerList.Remove(listener);
    }

    sealed class DefaultListenerList : BaseListenerList
    {
        public override bool Add(AkAudioListener listener)
        {
            bool added = base.Add(listener);
            if (added) AkSoundEngine.AddDefaultListener(listener.gameObject);
            return added;
        }
        public override bool Remove(AkAudioListener listener)
        {
            bool removed = base.Remove(listener);
            if (removed) AkSoundEngine.RemoveDefaultListener(listener.gameObject);
            return removed;
        }
    }

    static readonly DefaultListenerList defaultListeners = new();
    public static BaseListenerList DefaultListeners => defaultListeners;
    public bool isDefaultListener = true;

    public ulong GetAkGameObjectID() => AkSoundEngine.GetAkGameObjectID(gameObject);

    void OnEnable() { if (isDefaultListener) DefaultListeners.Add(this); }
    void OnDisable() { if (isDefaultListener) DefaultListeners.Remove(this); }
}

public abstract class AkTriggerHandler : MonoBehaviour
{
    public const int AWAKE_TRIGGER_ID = 1151176110;
    public const int START_TRIGGER_ID = 1281810935;
    public const int DESTROY_TRIGGER_ID = unchecked((int)3936390293u);
    public List<int> triggerList = new() { START_TRIGGER_ID };
    public bool useOtherObject;

    public abstract void HandleEvent(GameObject in_gameObject);
    protected virtual void Awake() { if (triggerList.Contains(AWAKE_TRIGGER_ID)) HandleEvent(null); }
    protected virtual void Start() { if (triggerList.Contains(START_TRIGGER_ID)) HandleEvent(null); }
    protected virtual void OnDestroy() { if (triggerList.Contains(DESTROY_TRIGGER_ID)) HandleEvent(null); }
}

public abstract class AkDragDropTriggerHandler : AkTriggerHandler { }

public class AkEvent : AkDragDropTriggerHandler
{
    public AK.Wwise.Event data = new();
    public uint playingId;
    public bool enableActionOnEvent;
    public AkActionOnEventType actionOnEventType = AkActionOnEventType.AkActionOnEventType_Stop;
    public AkCurveInterpolation curveInterpolation = AkCurveInterpolation.AkCurveInterpolation_Linear;
    public float transitionDuration;
    public GameObject soundEmitterObject;

    public override void HandleEvent(GameObject in_gameObject)
    {
        if (!enabled) return;
        var target = useOtherObject && in_gameObject ? in_gameObject : gameObject;
        soundEmitterObject = target;
        if (enableActionOnEvent) AkSoundEngine.ExecuteActionOnPlayingID(actionOnEventType, playingId, (int)(transitionDuration * 1000f), curveInterpolation);
        else if (data != null) playingId = data.Post(target);
    }
    public void Stop(int _transitionDuration, AkCurveInterpolation _curveInterpolation = AkCurveInterpolation.AkCurveInterpolation_Linear)
    {
        if (playingId != 0) AkSoundEngine.StopPlayingID(playingId, _transitionDuration, _curveInterpolation);
    }
}

namespace AK.Wwise
{
    public class Event
    {
        uint id;
        string name = "";
        public string Name { get => name; set { name = value ?? ""; id = AkSoundEngine.GetIDFromString(name); } }
        public uint Id { get => id; set => id = value; }
        public bool IsValid() => id != 0;
        public uint Post(GameObject gameObject) => IsValid() ? AkSoundEngine.PostEvent(id, gameObject) : AkSoundEngine.AK_INVALID_PLAYING_ID;
        public void Stop(GameObject gameObject, int transitionDuration = 0, AkCurveInterpolation curveInterpolation = AkCurveInterpolation.AkCurveInterpolation_Linear)
        {
            foreach (var p in AkSoundEngine.PostedEvents)
                if (!p.stopped && p.eventId == id && p.emitter == gameObject) AkSoundEngine.StopPlayingID(p.playingId, transitionDuration, curveInterpolation);
        }
    }
}
