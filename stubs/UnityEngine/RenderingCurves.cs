// Stand-in for Unity's Gradient and AnimationCurve (not Unity's code): keys kept as given, evaluated by linear colour
// blending and cubic Hermite segments with the keys' tangents.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha;
    public float time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public class Gradient : IEquatable<Gradient>
{
    GradientColorKey[] colors = { new(Color.white, 0f), new(Color.white, 1f) };
    GradientAlphaKey[] alphas = { new(1f, 0f), new(1f, 1f) };

    public GradientMode mode { get; set; }
    public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = Checked(value, k => k.time); }
    public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = Checked(value, k => k.time); }

    static T[] Checked<T>(T[] keys, Func<T, float> time)
    {
        if (keys == null || keys.Length == 0) throw new ArgumentException("Gradient needs at least one key.");
        if (keys.Length > 8) throw new ArgumentException("Gradient can have at most 8 keys of each kind.");
        return keys.OrderBy(time).ToArray();
    }

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        colors = Checked(colorKeys, k => k.time);
        alphas = Checked(alphaKeys, k => k.time);
    }

    public Color Evaluate(float time)
    {
        time = Mathf.Clamp01(time);
        Color c = Pick(colors, time, k => k.time, k => k.color, Color.Lerp);
        float a = Pick(alphas, time, k => k.time, k => k.alpha, (x, y, t) => x + (y - x) * t);
        return new Color(c.r, c.g, c.b, a);
    }

    V Pick<T, V>(T[] keys, float time, Func<T, float> at, Func<T, V> value, Func<V, V, float, V> lerp)
    {
        if (time <= at(keys[0])) return value(keys[0]);
        for (int i = 1; i < keys.Length; i++)
        {
            if (time > at(keys[i])) continue;
            if (mode == GradientMode.Fixed) return value(keys[i]);
            float span = at(keys[i]) - at(keys[i - 1]);
            // PerceptualBlend takes the same straight per-channel blend as Blend here, whereas
            // Unity blends keys in that mode in a perceptual colour space.
            return lerp(value(keys[i - 1]), value(keys[i]), span > 0f ? (time - at(keys[i - 1])) / span : 1f);
        }
        return value(keys[keys.Length - 1]);
    }

    internal Gradient Copy() => new() { colors = colors, alphas = alphas, mode = mode };

    public bool Equals(Gradient other) => other != null && mode == other.mode && colors.SequenceEqual(other.colors) && alphas.SequenceEqual(other.alphas);
    public override bool Equals(object o) => o is Gradient g && Equals(g);
    public override int GetHashCode() => colors.Length ^ (alphas.Length << 4) ^ (int)mode;
}

public struct Keyframe
{
    float m_Time, m_Value, m_InTangent, m_OutTangent, m_InWeight, m_OutWeight;
    public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
    public Keyframe(float time, float value, float inTangent, float outTangent)
    {
        m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
        m_InWeight = m_OutWeight = 1f / 3f;
    }
    public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight) : this(time, value, inTangent, outTangent)
    {
        m_InWeight = inWeight; m_OutWeight = outWeight;
    }
    public float time { get => m_Time; set => m_Time = value; }
    public float value { get => m_Value; set => m_Value = value; }
    public float inTangent { get => m_InTangent; set => m_InTangent = value; }
    public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    public float inWeight { get => m_InWeight; set => m_InWeight = value; }
    public float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
}

// Keys sorted by time; evaluation holds the end values outside the keyed range.
public class AnimationCurve : IEquatable<AnimationCurve>
{
    List<Keyframe> list = new();

    public AnimationCurve() { }
    public AnimationCurve(params Keyframe[] keys) { if (keys != null) this.keys = keys; }

    public Keyframe[] keys
    {
        get => list.ToArray();
        set => list = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToList();
    }
    public int length => list.Count;
    public Keyframe this[int index] => list[index];

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
        float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
    }
    public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

    /// <summary>
    /// Outside the keyed range this always holds the end values, but Unity does that only under its
    /// default clamping wrap mode and otherwise follows the curve's preWrapMode and postWrapMode.
    /// </summary>
    public float Evaluate(float time)
    {
        if (list.Count == 0) return 0f;
        if (time <= list[0].time) return list[0].value;
        var last = list[list.Count - 1];
        if (time >= last.time) return last.value;
        int i = 1;
        while (list[i].time < time) i++;
        Keyframe k0 = list[i - 1], k1 = list[i];
        float dt = k1.time - k0.time;
        if (dt <= 0f) return k1.value;
        // An infinite tangent makes the segment a step, as in Unity.
        if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
        // The keys' inWeight and outWeight never enter this Hermite step, whereas Unity uses them
        // for keys whose weightedMode is set.
        float t = (time - k0.time) / dt, t2 = t * t, t3 = t2 * t;
        float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
        return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * m1;
    }

    public int AddKey(float time, float value)
    {
        if (list.Any(k => k.time == time)) return -1;
        var key = new Keyframe(time, value);
        int index = AddKey(key);
        SmoothTangents(index, 0f);
        if (index > 0) SmoothTangents(index - 1, 0f);
        if (index + 1 < list.Count) SmoothTangents(index + 1, 0f);
        return index;
    }
    public int AddKey(Keyframe key)
    {
        if (list.Any(k => k.time == key.time)) return -1;
        int index = list.FindIndex(k => k.time > key.time);
        if (index < 0) index = list.Count;
        list.Insert(index, key);
        return index;
    }

    // Tangents from the neighbouring keys' slope (flattened at the ends), blended toward flat by weight.
    public void SmoothTangents(int index, float weight)
    {
        var key = list[index];
        float slope;
        if (list.Count < 2) slope = 0f;
        else if (index == 0) slope = (list[1].value - key.value) / Mathf.Max(1e-6f, list[1].time - key.time);
        else if (index == list.Count - 1) slope = (key.value - list[index - 1].value) / Mathf.Max(1e-6f, key.time - list[index - 1].time);
        else slope = (list[index + 1].value - list[index - 1].value) / Mathf.Max(1e-6f, list[index + 1].time - list[index - 1].time);
        slope *= 1f - Mathf.Clamp01(weight);
        key.inTangent = key.outTangent = slope;
        list[index] = key;
    }

    public bool Equals(AnimationCurve other) => other != null && list.SequenceEqual(other.list);
    public override bool Equals(object o) => o is AnimationCurve c && Equals(c);
    public override int GetHashCode() => list.Count;
}
