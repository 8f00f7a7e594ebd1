/*
 * Plays randomised punch and miss sounds and relays them from the server to clients. The server
 * calls Emit or Miss on PunchAudioRelay, which picks a clip with PunchAudio.Choose, plays it at
 * once, records it in a half-second NetworkEventHistory and marks the object dirty. Each
 * serialization sends the whole retained history with its sequence numbers. Clients play only
 * entries newer than the last one they played, so receiving an entry twice does no harm. Clip
 * bytes 0 to 3 are punches and 4 to 7 are misses.
 */
using RiskOfInvincible.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat
{
    public static class PunchAudio
    {
        static readonly PrivateOneShotAudio[] Punches =
        {
            new PrivateOneShotAudio("Punch1"), new PrivateOneShotAudio("Punch2"),
            new PrivateOneShotAudio("Punch3"), new PrivateOneShotAudio("Punch4"),
        };
        static readonly PrivateOneShotAudio[] Misses =
        {
            new PrivateOneShotAudio("MeleeMiss1"), new PrivateOneShotAudio("MeleeMiss2"),
            new PrivateOneShotAudio("MeleeMiss3"), new PrivateOneShotAudio("MeleeMiss4"),
        };

        public static void Load()
        {
            foreach (var clip in Punches)
                clip.Load();
            foreach (var clip in Misses)
                clip.Load();
        }

        public static void PlayMiss(int choice, Vector3 point, bool local, float gain)
        {
            if (!AudioMix.IsEnabled || choice < 0 || choice >= Misses.Length)
                return;
            // Volume is 0.65 scaled by gain. The relay passes 0.525 for rapid misses, which gives
            // about 0.34.
            Misses[choice].Play(point, 0.65f * gain, !local);
        }

        /// <summary>
        /// Never repeats the previous clip. With first = 0 and previous = 2, Range(0, 3) yields 0
        /// to 2, and results of 2 or more shift up by one, giving 0, 1 or 3. Restricted excludes
        /// clip 0. A previous value outside first..3 is not avoided, so restricted with previous 0
        /// draws from 1 to 3.
        /// </summary>
        public static int Choose(bool restricted, int previous)
        {
            int first = restricted ? 1 : 0;
            bool avoid = previous >= first && previous < Punches.Length;
            int choice = first + UnityEngine.Random.Range(0, Punches.Length - first - (avoid ? 1 : 0));
            return avoid && choice >= previous ? choice + 1 : choice;
        }

        public static void Play(int choice, Vector3 position, bool local, bool rapid)
        {
            if (!AudioMix.IsEnabled || choice < 0 || choice >= Punches.Length)
                return;
            Punches[choice].Play(position, rapid ? 0.42f : 0.85f, !local);
        }

        public static void Shutdown()
        {
            foreach (var clip in Punches)
                clip.Shutdown();
            foreach (var clip in Misses)
                clip.Shutdown();
        }
    }

    public sealed class PunchAudioRelay : NetworkBehaviour
    {
        NetworkEventHistory<Contact> pending = new NetworkEventHistory<Contact>();
        uint lastPlayed;

        struct Contact
        {
            public byte Clip;
            public bool Rapid;
            public bool Blitz;
            public Vector3 Point;
        }

        /// <summary>
        /// Last punch clip, kept so that Choose avoids repeating it; -1 means none yet. Misses
        /// track their own last clip in previousMiss.
        /// </summary>
        int previous = -1;
        public void Miss(Vector3 point, bool rapid = false)
        {
            // Only the server creates contacts; clients learn of them through OnDeserialize.
            if (!NetworkServer.active) return;
            previousMiss = PunchAudio.Choose(false, previousMiss);
            Queue(new Contact
            {
                Clip = (byte)(4 + previousMiss),
                Rapid = rapid,
                Point = point,
            });
        }
        int previousMiss = -1;

        public void Emit(Vector3 point, bool restricted = false, bool rapid = false, bool blitz = false)
        {
            if (!NetworkServer.active)
                return;
            previous = PunchAudio.Choose(restricted, previous);
            Queue(new Contact
            {
                Clip = (byte)previous,
                Rapid = rapid,
                Blitz = blitz,
                Point = point,
            });
        }

        void Queue(Contact contact)
        {
            // Plays on the server right away, because OnDeserialize skips playback whenever the
            // server is active.
            Play(contact);
            pending.Add(contact, Time.unscaledTime);
            SetDirtyBit(1u);
        }

        void FixedUpdate()
        {
            // Trimming here lets entries expire after half a second even when no new contact
            // arrives, so later sends shrink back to an empty list.
            if (NetworkServer.active)
                pending.Trim(Time.unscaledTime);
        }

        public override float GetNetworkSendInterval() => 0.05f;

        void Play(Contact contact)
        {
            if (contact.Blitz)
            {
                var state = RoR2.EntityStateMachine.FindByCustomName(gameObject, "Body")?.state as IConfirmedMeleeImpact;
                state?.ShowConfirmedImpact(contact.Point);
            }

            bool local = false;
            var users = RoR2.LocalUserManager.readOnlyLocalUsersList;
            for (int i = 0; i < users.Count; i++)
            {
                if (users[i].cachedBody && users[i].cachedBody.gameObject == gameObject)
                {
                    local = true;
                    break;
                }
            }
            // Bytes 4 to 7 are misses and go to PlayMiss at index Clip - 4. Any other value takes
            // the punch path, which ignores values of 8 and above.
            if (contact.Clip >= 4 && contact.Clip < 8)
                PunchAudio.PlayMiss(contact.Clip - 4, contact.Point, local, contact.Rapid ? 0.525f : 1f);
            else
                PunchAudio.Play(contact.Clip, contact.Point, local, contact.Rapid);
        }

        // UNET revisions repeat the unacknowledged tail. The monotonic sequence
        // makes delivery idempotent.
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!NetworkDelta.Write(writer, initialState, syncVarDirtyBits != 0u))
                return false;
            writer.Write(pending.Sequence);
            // The initial state sends only the current sequence with an empty list. A joining
            // client therefore starts from that point instead of replaying old contacts.
            writer.Write(initialState ? 0 : pending.Entries.Count);
            if (!initialState)
            {
                foreach (var entry in pending.Entries)
                {
                    var contact = entry.Value;
                    writer.Write(entry.Sequence);
                    writer.Write(contact.Clip);
                    writer.Write(contact.Rapid);
                    writer.Write(contact.Blitz);
                    writer.Write(contact.Point);
                }
            }
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!NetworkDelta.Read(reader, initialState))
                return;
            uint current = reader.ReadUInt32();
            int count = reader.ReadInt32();
            // Every entry is read, even one that will be skipped, to keep the reader aligned with
            // what OnSerialize wrote.
            for (int i = 0; i < count; i++)
            {
                uint sequence = reader.ReadUInt32();
                var contact = new Contact
                {
                    Clip = reader.ReadByte(),
                    Rapid = reader.ReadBoolean(),
                    Blitz = reader.ReadBoolean(),
                    Point = reader.ReadVector3(),
                };
                // Skips the host, which already played the contact in Queue, and skips entries at
                // or before lastPlayed. Entries arrive in ascending order, so lastPlayed only
                // moves forward.
                if (!initialState && !NetworkServer.active && NetworkEventHistory<Contact>.Newer(sequence, lastPlayed))
                {
                    Play(contact);
                    lastPlayed = sequence;
                }
            }
            // Treats everything up to the sender's current sequence as already played.
            if (initialState)
                lastPlayed = current;
        }
    }
}
