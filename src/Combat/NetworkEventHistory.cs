/*
 * Keeps a short history of events, each stamped with an increasing sequence number, so that recent
 * events can be sent again and a receiver can tell which ones it has already handled. Add first
 * drops entries older than half a second, then caps the list at 128.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RiskOfInvincible.Audio;
using RoR2;

namespace RiskOfInvincible.Combat
{
    public sealed class NetworkEventHistory<T>
    {
        public readonly struct Entry
        {
            public readonly uint Sequence;
            public readonly float Time;
            public readonly T Value;
            public Entry(uint sequence, float time, T value)
            {
                Sequence = sequence;
                Time = time;
                Value = value;
            }
        }

        readonly List<Entry> entries = new List<Entry>();
        public uint Sequence { get; private set; }
        public IReadOnlyList<Entry> Entries => entries;

        public void Add(T value, float time)
        {
            Trim(time);
            if (entries.Count >= 128)
                entries.RemoveAt(0);
            entries.Add(new Entry(++Sequence, time, value));
        }

        public void Trim(float time) =>
            entries.RemoveAll(entry => time - entry.Time > 0.5f);

        /// <summary>
        /// The comparison uses a signed difference so that wraparound works. For example, sequence
        /// 1 after previous uint.MaxValue gives a difference of 2, so it counts as newer.
        /// </summary>
        public static bool Newer(uint sequence, uint previous) => unchecked((int)(sequence - previous)) > 0;
    }
}
