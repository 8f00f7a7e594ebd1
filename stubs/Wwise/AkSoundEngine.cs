// Stand-in for the Wwise Unity integration's sound engine API (not Audiokinetic's code): it keeps the
// banks, posted events, stops, seeks, positions and bus volumes it is given in public collections.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps every engine effect as static state that callers can read back. Banks are parsed only for
/// their header id and event ids, and PostEvent hands out rising playing ids only for events found
/// in a loaded bank, registering the emitter on the way. Stop, pause, seek, volume and RTPC calls
/// only mark those entries or fill those maps. ResetStandIn alone clears all of it and restarts the
/// id counter at 1.
/// </summary>
public enum AKRESULT
{
    AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2, AK_PartialSuccess = 3, AK_NotCompatible = 4, AK_AlreadyConnected = 5,
    AK_InvalidFile = 7, AK_InvalidID = 14, AK_IDNotFound = 15, AK_InvalidInstanceID = 16, AK_InvalidParameter = 31,
    AK_UnknownBankID = 54, AK_BankReadError = 56, AK_WrongBankVersion = 64, AK_FileNotFound = 66, AK_BankAlreadyLoaded = 69
}

public enum AkActionOnEventType { AkActionOnEventType_Stop = 0, AkActionOnEventType_Pause = 1, AkActionOnEventType_Resume = 2, AkActionOnEventType_Break = 3, AkActionOnEventType_ReleaseEnvelope = 4 }

public enum AkCurveInterpolation
{
    AkCurveInterpolation_Log3 = 0, AkCurveInterpolation_Sine = 1, AkCurveInterpolation_Log1 = 2, AkCurveInterpolation_InvSCurve = 3,
    AkCurveInterpolation_Linear = 4, AkCurveInterpolation_SCurve = 5, AkCurveInterpolation_Exp1 = 6, AkCurveInterpolation_SineRecip = 7,
    AkCurveInterpolation_Exp3 = 8, AkCurveInterpolation_Constant = 9
}

public static class AkSoundEngine
{
    public const uint AK_INVALID_PLAYING_ID = 0;

    // A posted event instance and what was done to it.
    public sealed class PlayingEvent
    {
        public uint playingId, eventId;
        public GameObject emitter;
        public float postedAt;
        public bool stopped, paused;
        public string stopCause;
        public int stopTransitionMs;
        public AkCurveInterpolation stopCurve;
        public readonly List<int> seeksMs = new();
        public readonly List<float> seeksPercent = new();
        /// <summary>
        /// Nothing here plays audio, so an instance stays playing until a stop call marks it; in
        /// Wwise a non-looping event ends by itself when its sounds finish.
        /// </summary>
        public bool isPlaying => !stopped;
    }

    public sealed class BankRecord { public uint id; public byte[] bytes; public uint version; public uint[] eventIds; }

    public static bool Initialized = true;
    public static readonly Dictionary<uint, BankRecord> LoadedBanks = new();
    public static readonly List<PlayingEvent> PostedEvents = new();
    public static readonly Dictionary<(GameObject emitter, GameObject listener), float> BusVolumes = new();
    public static readonly Dictionary<(GameObject gameObject, string rtpc), float> RtpcValues = new();
    public static readonly Dictionary<GameObject, string> RegisteredObjects = new();
    public static readonly Dictionary<GameObject, Vector3> ObjectPositions = new();
    public static readonly List<GameObject> DefaultListeners = new();
    static uint nextPlayingId = 1;

    // Clears everything the engine keeps, for a fresh host.
    public static void ResetStandIn()
    {
        LoadedBanks.Clear(); PostedEvents.Clear(); BusVolumes.Clear(); RtpcValues.Clear();
        RegisteredObjects.Clear(); ObjectPositions.Clear(); DefaultListeners.Clear(); nextPlayingId = 1; Initialized = true;
    }

    public static bool IsInitialized() => Initialized;

    // Wwise's short ids: 32-bit FNV-1 of the lower-cased name.
    public static uint GetIDFromString(string in_pszString)
    {
        uint hash = 2166136261u;
        foreach (byte b in Encoding.UTF8.GetBytes((in_pszString ?? "").ToLowerInvariant())) { hash *= 16777619u; hash ^= b; }
        return hash;
    }

    public static ulong GetAkGameObjectID(GameObject gameObject) => gameObject ? unchecked((ulong)gameObject.GetInstanceID()) : ulong.MaxValue;

    // Banks: chunks of 4-char tag + little-endian size; BKHD holds version and bank id, HIRC holds
    // the objects (type byte, size, id); type 4 objects are events.
    public static AKRESULT LoadBankMemoryCopy(IntPtr in_pInMemoryBankPtr, uint in_uInMemoryBankSize, out uint out_bankID)
    {
        out_bankID = 0;
        if (in_pInMemoryBankPtr == IntPtr.Zero || in_uInMemoryBankSize == 0) return AKRESULT.AK_InvalidParameter;
        var bytes = new byte[in_uInMemoryBankSize];
        Marshal.Copy(in_pInMemoryBankPtr, bytes, 0, bytes.Length);
        return LoadBank(bytes, out out_bankID);
    }

    public static AKRESULT LoadBank(byte[] bytes, out uint out_bankID)
    {
        out_bankID = 0;
        if (!Initialized) return AKRESULT.AK_Fail;
        // Only BKHD and HIRC are read and the version is never compared, so a bank of any version
        // loads here, while Wwise refuses a mismatched one with AK_WrongBankVersion.
        if (!TryParseBank(bytes, out var record)) return AKRESULT.AK_InvalidFile;
        out_bankID = record.id;
        if (LoadedBanks.ContainsKey(record.id)) return AKRESULT.AK_BankAlreadyLoaded;
        LoadedBanks[record.id] = record;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnloadBank(uint in_bankID, IntPtr in_pInMemoryBankPtr) => LoadedBanks.Remove(in_bankID) ? AKRESULT.AK_Success : AKRESULT.AK_UnknownBankID;
    public static AKRESULT UnloadBank(uint in_bankID, IntPtr in_pInMemoryBankPtr, out uint out_bankType) { out_bankType = 0; return UnloadBank(in_bankID, in_pInMemoryBankPtr); }

    static bool TryParseBank(byte[] bytes, out BankRecord record)
    {
        record = null;
        if (bytes == null || bytes.Length < 16) return false;
        var events = new List<uint>();
        uint id = 0, version = 0; bool header = false;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(bytes));
            while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
            {
                string tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
                uint size = reader.ReadUInt32();
                long end = reader.BaseStream.Position + size;
                if (end > reader.BaseStream.Length) return false;
                if (tag == "BKHD" && size >= 8) { version = reader.ReadUInt32(); id = reader.ReadUInt32(); header = true; }
                else if (tag == "HIRC" && size >= 4)
                {
                    uint count = reader.ReadUInt32();
                    for (uint i = 0; i < count && reader.BaseStream.Position + 9 <= end; i++)
                    {
                        byte type = reader.ReadByte();
                        uint objectSize = reader.ReadUInt32();
                        long objectEnd = reader.BaseStream.Position + objectSize;
                        if (objectSize >= 4 && objectEnd <= end) { uint objectId = reader.ReadUInt32(); if (type == 4) events.Add(objectId); }
                        reader.BaseStream.Position = objectEnd;
                    }
                }
                else if (!header) return false;
                reader.BaseStream.Position = end;
            }
        }
        catch (EndOfStreamException) { return false; }
        if (!header) return false;
        record = new BankRecord { id = id, version = version, bytes = bytes, eventIds = events.ToArray() };
        return true;
    }

    // Builds the bytes of a minimal bank holding the given events (for hosts and tests).
    public static byte[] BuildStandInBank(uint bankId, params uint[] eventIds)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("BKHD")); writer.Write(8u); writer.Write(134u); writer.Write(bankId);
        writer.Write(Encoding.ASCII.GetBytes("HIRC")); writer.Write((uint)(4 + eventIds.Length * 13)); writer.Write((uint)eventIds.Length);
        foreach (var e in eventIds) { writer.Write((byte)4); writer.Write(8u); writer.Write(e); writer.Write(0u); }
        writer.Flush();
        return stream.ToArray();
    }

    static bool EventLoaded(uint eventId) => LoadedBanks.Values.Any(b => b.eventIds.Contains(eventId));

    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID)
    {
        if (!Initialized || !in_gameObjectID || !EventLoaded(in_eventID)) return AK_INVALID_PLAYING_ID;
        if (!RegisteredObjects.ContainsKey(in_gameObjectID) && !in_gameObjectID.GetComponent<AkGameObj>()) in_gameObjectID.AddComponent<AkGameObj>();
        if (!RegisteredObjects.ContainsKey(in_gameObjectID)) RegisterGameObj(in_gameObjectID, in_gameObjectID.name);
        var playing = new PlayingEvent { playingId = nextPlayingId++, eventId = in_eventID, emitter = in_gameObjectID, postedAt = Time.time };
        PostedEvents.Add(playing);
        return playing.playingId;
    }
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => PostEvent(GetIDFromString(in_pszEventName), in_gameObjectID);

    public static PlayingEvent FindPlaying(uint playingId) => PostedEvents.FirstOrDefault(p => p.playingId == playingId);

    public static void StopPlayingID(uint in_playingID) => StopPlayingID(in_playingID, 0, AkCurveInterpolation.AkCurveInterpolation_Linear);
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration) => StopPlayingID(in_playingID, in_uTransitionDuration, AkCurveInterpolation.AkCurveInterpolation_Linear);
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration, AkCurveInterpolation in_eFadeCurve) =>
        ExecuteActionOnPlayingID(AkActionOnEventType.AkActionOnEventType_Stop, in_playingID, in_uTransitionDuration, in_eFadeCurve);

    public static void ExecuteActionOnPlayingID(AkActionOnEventType in_ActionType, uint in_playingID) =>
        ExecuteActionOnPlayingID(in_ActionType, in_playingID, 0, AkCurveInterpolation.AkCurveInterpolation_Linear);
    public static void ExecuteActionOnPlayingID(AkActionOnEventType in_ActionType, uint in_playingID, int in_uTransitionDuration) =>
        ExecuteActionOnPlayingID(in_ActionType, in_playingID, in_uTransitionDuration, AkCurveInterpolation.AkCurveInterpolation_Linear);
    public static void ExecuteActionOnPlayingID(AkActionOnEventType in_ActionType, uint in_playingID, int in_uTransitionDuration, AkCurveInterpolation in_eFadeCurve)
    {
        var p = FindPlaying(in_playingID);
        if (p == null || p.stopped) return;
        // ReleaseEnvelope matches no case and has no effect here, unlike Wwise, which releases the
        // envelopes of the instance's sounds.
        switch (in_ActionType)
        {
            // Break ends the instance at once here, as Stop does, while Wwise lets it play out its
            // current loop.
            case AkActionOnEventType.AkActionOnEventType_Stop: case AkActionOnEventType.AkActionOnEventType_Break:
                p.stopped = true; p.stopCause = "StopPlayingID"; p.stopTransitionMs = in_uTransitionDuration; p.stopCurve = in_eFadeCurve; break;
            case AkActionOnEventType.AkActionOnEventType_Pause: p.paused = true; break;
            case AkActionOnEventType.AkActionOnEventType_Resume: p.paused = false; break;
        }
    }

    public static void StopAll(GameObject in_gameObjectID)
    {
        foreach (var p in PostedEvents.Where(p => !p.stopped && p.emitter == in_gameObjectID)) { p.stopped = true; p.stopCause = "StopAll"; }
    }
    public static void StopAll() { foreach (var p in PostedEvents.Where(p => !p.stopped)) { p.stopped = true; p.stopCause = "StopAll"; } }

    /// <summary>
    /// The marker flag is ignored and the position is only recorded on the matching instances;
    /// Wwise can snap the seek to the nearest marker.
    /// </summary>
    public static AKRESULT SeekOnEvent(uint in_eventID, GameObject in_gameObjectID, int in_iPosition, bool in_bSeekToNearestMarker, uint in_PlayingID)
    {
        var targets = Seekable(in_eventID, in_gameObjectID, in_PlayingID);
        foreach (var p in targets) p.seeksMs.Add(in_iPosition);
        return targets.Count > 0 ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    }
    public static AKRESULT SeekOnEvent(uint in_eventID, GameObject in_gameObjectID, int in_iPosition, bool in_bSeekToNearestMarker) =>
        SeekOnEvent(in_eventID, in_gameObjectID, in_iPosition, in_bSeekToNearestMarker, AK_INVALID_PLAYING_ID);
    public static AKRESULT SeekOnEvent(uint in_eventID, GameObject in_gameObjectID, float in_fPercent, bool in_bSeekToNearestMarker, uint in_PlayingID)
    {
        var targets = Seekable(in_eventID, in_gameObjectID, in_PlayingID);
        foreach (var p in targets) p.seeksPercent.Add(in_fPercent);
        return targets.Count > 0 ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    }

    // A seek reaches the live instances of the event on that object (only the given one when an id is set).
    static List<PlayingEvent> Seekable(uint eventId, GameObject go, uint playingId) =>
        PostedEvents.Where(p => !p.stopped && p.eventId == eventId && p.emitter == go && (playingId == 0 || p.playingId == playingId)).ToList();

    public static AKRESULT SetGameObjectOutputBusVolume(GameObject in_emitterObjID, GameObject in_listenerObjID, float in_fControlValue)
    {
        if (!in_emitterObjID || !in_listenerObjID) return AKRESULT.AK_InvalidParameter;
        BusVolumes[(in_emitterObjID, in_listenerObjID)] = in_fControlValue;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetRTPCValue(string in_pszRtpcName, float in_value, GameObject in_gameObjectID = null) { RtpcValues[(in_gameObjectID, in_pszRtpcName)] = in_value; return AKRESULT.AK_Success; }
    /// <summary>
    /// A numeric id is stored under its decimal text, so it and the name that hashes to it land
    /// under separate keys, while in Wwise both address the same parameter.
    /// </summary>
    public static AKRESULT SetRTPCValue(uint in_rtpcID, float in_value, GameObject in_gameObjectID = null) => SetRTPCValue(in_rtpcID.ToString(), in_value, in_gameObjectID);

    public static AKRESULT RegisterGameObj(GameObject gameObject) => RegisterGameObj(gameObject, gameObject ? gameObject.name : "");
    public static AKRESULT RegisterGameObj(GameObject gameObject, string name)
    {
        if (!gameObject) return AKRESULT.AK_InvalidParameter;
        RegisteredObjects[gameObject] = name;
        ObjectPositions[gameObject] = gameObject.transform.position;
        return AKRESULT.AK_Success;
    }
    // Unregistering an object stops what it plays and forgets its volumes, as Wwise does.
    public static AKRESULT UnregisterGameObj(GameObject gameObject)
    {
        if (ReferenceEquals(gameObject, null) || !RegisteredObjects.Remove(gameObject)) return AKRESULT.AK_Fail;
        ObjectPositions.Remove(gameObject);
        foreach (var p in PostedEvents.Where(p => !p.stopped && ReferenceEquals(p.emitter, gameObject))) { p.stopped = true; p.stopCause = "UnregisterGameObj"; }
        foreach (var key in BusVolumes.Keys.Where(k => ReferenceEquals(k.emitter, gameObject) || ReferenceEquals(k.listener, gameObject)).ToList()) BusVolumes.Remove(key);
        DefaultListeners.RemoveAll(l => ReferenceEquals(l, gameObject));
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetObjectPosition(GameObject gameObject, Transform transform) => SetObjectPosition(gameObject, transform.position, transform.forward, transform.up);
    /// <summary>
    /// Only the position is kept; forward and up are dropped, though Wwise uses the orientation.
    /// </summary>
    public static AKRESULT SetObjectPosition(GameObject gameObject, Vector3 position, Vector3 forward, Vector3 up)
    {
        if (!gameObject || !RegisteredObjects.ContainsKey(gameObject)) return AKRESULT.AK_IDNotFound;
        ObjectPositions[gameObject] = position;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT AddDefaultListener(GameObject in_listenerGameObj)
    {
        if (!in_listenerGameObj) return AKRESULT.AK_InvalidParameter;
        if (!DefaultListeners.Contains(in_listenerGameObj)) DefaultListeners.Add(in_listenerGameObj);
        return AKRESULT.AK_Success;
    }
    public static AKRESULT RemoveDefaultListener(GameObject in_listenerGameObj) => DefaultListeners.Remove(in_listenerGameObj) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
}
