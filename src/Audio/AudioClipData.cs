/*
 * Serializable record of one audio clip's event id, duration, loop flag and names.
 */
using System;

namespace RiskOfInvincible.Audio;

[Serializable]
public sealed class AudioClipData
{
    public uint eventId;
    public float duration;
    public bool loop;
    public string file="";
    public string eventName="";
}
