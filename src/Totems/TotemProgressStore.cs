/*
 * Keeps per-body kill totals for one profile in an XML file with a ".bak" twin, each carrying a
 * revision number and a SHA-256 of a canonical text form. Loading picks the newer copy that reads
 * and verifies. Game-side counts pass through ObserveNative and CreditNativeDelta, which add
 * growth to Total. Saving writes the primary first and the backup second. CreateWriteSnapshot
 * freezes a copy for writing elsewhere and advances the live revision to match what that copy will
 * save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RiskOfInvincible.Totems
{
    public sealed class TotemProgressStore
    {
        /// <summary>
        /// Total is the progress kept here; Native is the last game-side count seen; SessionSeen
        /// marks that the body has been observed since this object was loaded.
        /// </summary>
        private sealed class Counter
        {
            public ulong Total;
            public ulong Native;
            public bool SessionSeen;
        }

        private readonly Dictionary<string, Counter> counters = new Dictionary<string, Counter>(StringComparer.Ordinal);
        private readonly HashSet<string> resetHistory = new HashSet<string>(StringComparer.Ordinal);
        public string ResetToken { get; private set; } = "";
        public string RecoveryToken { get; private set; } = "";
        public readonly string ProfileId;
        public readonly string FilePath;
        public bool Dirty { get; private set; }
        public ulong Revision { get; private set; }
        public bool RecoveredBackup { get; private set; }

        /// <summary>
        /// Trims, turns backslashes into slashes, strips the directory and extension, and
        /// lowercases, so " Profiles\ABC.xml " becomes "abc".
        /// </summary>
        public static string NormalizeProfile(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Missing RoR2 profile ID.");
            return Path.GetFileNameWithoutExtension(id.Trim().Replace('\\', '/')).ToLowerInvariant();
        }

        public static string PathFor(string directory, string profile)
        {
            // The file is named by the hex SHA-256 of the normalized ID, so every spelling of the
            // same profile maps to one file.
            return Path.Combine(directory, Hash(NormalizeProfile(profile)) + ".xml");
        }

        public TotemProgressStore(string directory, string profile)
        {
            ProfileId = NormalizeProfile(profile);
            FilePath = PathFor(directory, profile);
            bool primaryPresent = File.Exists(FilePath);
            bool backupPresent = File.Exists(FilePath + ".bak");
            // A copy that is missing, malformed, for another profile or fails its hash reads as
            // null. The primary wins unless the backup has a strictly higher revision.
            TotemProgressStore primary = TryRead(FilePath), backup = TryRead(FilePath + ".bak");
            TotemProgressStore selected = primary != null
                && (backup == null || primary.Revision >= backup.Revision)
                ? primary : backup;
            if (selected == null)
            {
                // Existing but unreadable files cause a throw rather than an empty store, so a
                // later Save cannot overwrite them with zeros.
                if (primaryPresent | backupPresent)
                    throw new InvalidDataException(
                        "Both Totem progress copies are invalid. Preserving them; refusing to replace progress with zero: " + FilePath);
                return;
            }
            foreach (KeyValuePair<string, Counter> value in selected.counters)
                counters.Add(value.Key, value.Value);
            foreach (string token in selected.resetHistory)
                resetHistory.Add(token);
            ResetToken = selected.ResetToken;
            RecoveryToken = selected.RecoveryToken;
            Revision = selected.Revision;
            RecoveredBackup = ReferenceEquals(selected, backup);
            // Stays dirty when either copy is missing or the two copies differ, so the next Save
            // brings both files back to the same content.
            Dirty = primary == null || backup == null || primary.Revision != backup.Revision
                || primary.Payload(primary.Revision) != backup.Payload(backup.Revision);
        }

        private TotemProgressStore(string profile, string path, bool empty)
        {
            ProfileId = profile;
            FilePath = path;
        }

        public ulong Total(string body)
        {
            Counter counter;
            return counters.TryGetValue(body, out counter) ? counter.Total : 0UL;
        }

        public ulong Native(string body)
        {
            Counter counter;
            return counters.TryGetValue(body, out counter) ? counter.Native : 0UL;
        }

        public IReadOnlyCollection<string> Bodies { get { return counters.Keys; } }

        /// <summary>
        /// Saturates at ulong.MaxValue instead of wrapping around.
        /// </summary>
        private static ulong Add(ulong a, ulong b) { return a <= ulong.MaxValue - b ? a + b : ulong.MaxValue; }

        private static void ValidateBody(string body)
        {
            // Body IDs must be non-empty, start with "ROI_" and be at most 160 characters long.
            if (string.IsNullOrEmpty(body) || !body.StartsWith("ROI_", StringComparison.Ordinal) || body.Length > 160)
                throw new ArgumentException("Invalid Totem body ID.");
        }

        public ulong ObserveNative(string body, ulong native)
        {
            ValidateBody(body);
            Counter counter;
            if (!counters.TryGetValue(body, out counter))
            {
                // A body seen for the first time takes its whole current game-side count as its
                // starting total.
                counters.Add(body, counter = new Counter { Total = native, Native = native, SessionSeen = true });
                Dirty = true;
            }
            else
            {
                // On the first sighting of a body this session, growth since the saved Native is
                // credited, but only while no reset has ever happened. For example, saved Native
                // 100 and observed 108 add 8.
                if (!counter.SessionSeen && ResetToken.Length == 0 && native > counter.Native)
                {
                    counter.Total = Add(counter.Total, native - counter.Native);
                    Dirty = true;
                }
                counter.SessionSeen = true;
                if (counter.Native != native)
                {
                    counter.Native = native;
                    Dirty = true;
                }
            }
            return counter.Total;
        }

        public ulong CreditNativeDelta(string body, ulong delta, ulong nativeAfter)
        {
            Counter counter;
            if (!counters.TryGetValue(body, out counter) || !counter.SessionSeen)
                ObserveNative(body, nativeAfter >= delta ? nativeAfter - delta : 0);
            counter = counters[body];
            if (counter.Native != nativeAfter || delta > 0) Dirty = true;
            counter.Total = Add(counter.Total, delta);
            counter.Native = nativeAfter;
            counter.SessionSeen = true;
            return counter.Total;
        }

        public bool Reset(string token, IReadOnlyDictionary<string, ulong> native)
        {
            // Each token works once; a blank or previously used token returns false and changes
            // nothing.
            if (string.IsNullOrWhiteSpace(token) || resetHistory.Contains(token)) return false;
            // Current game-side counts are recorded before totals are cleared, and setting
            // ResetToken stops later catch-up credit. Together these keep older kills from flowing
            // back in after the reset.
            foreach (KeyValuePair<string, ulong> entry in native) ObserveNative(entry.Key, entry.Value);
            foreach (Counter counter in counters.Values) counter.Total = 0;
            ResetToken = token;
            resetHistory.Add(token);
            Dirty = true;
            return true;
        }

        public bool RecoverMissingHistory(string token, IReadOnlyDictionary<string, ulong> missing)
        {
            // Repeating the same recovery token is a no-op returning false. A different token
            // after any recovery or reset throws.
            if (string.IsNullOrWhiteSpace(token) || RecoveryToken == token) return false;
            if (RecoveryToken.Length != 0 || ResetToken.Length != 0)
                throw new InvalidOperationException(
                    "Progress already recovered or explicitly reset; refusing another automatic history import.");
            // Every body ID is checked before any total changes, so a rejected import adds nothing.
            foreach (string body in missing.Keys) ValidateBody(body);
            foreach (KeyValuePair<string, ulong> entry in missing)
            {
                Counter counter;
                // Imported bodies start with Native 0 and are not marked as seen, so ObserveNative
                // may later credit their game-side count on top of the import.
                if (!counters.TryGetValue(entry.Key, out counter)) counters.Add(entry.Key, counter = new Counter());
                counter.Total = Add(counter.Total, entry.Value);
            }
            RecoveryToken = token;
            Dirty = true;
            return true;
        }

        /// <summary>
        /// Canonical text that is hashed for the file: profile, revision, tokens, then reset tokens
        /// and counters, each sorted ordinally. Sorting gives equal states the same hash regardless
        /// of insertion order.
        /// </summary>
        private string Payload(ulong revision)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(ProfileId).Append('\n').Append(revision.ToString(CultureInfo.InvariantCulture)).Append('\n')
                .Append(ResetToken).Append('\n').Append(RecoveryToken).Append('\n');
            foreach (string token in resetHistory.OrderBy(t => t, StringComparer.Ordinal))
                builder.Append("reset:").Append(token).Append('\n');
            foreach (KeyValuePair<string, Counter> pair in counters.OrderBy(p => p.Key, StringComparer.Ordinal))
                builder.Append(pair.Key).Append('\t')
                    .Append(pair.Value.Total.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(pair.Value.Native.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return builder.ToString();
        }

        public TotemProgressStore CreateWriteSnapshot()
        {
            // Returns null when nothing has changed.
            if (!Dirty) return null;
            TotemProgressStore snapshot = new TotemProgressStore(ProfileId, FilePath, true)
            {
                Revision = Revision,
                Dirty = true,
                ResetToken = ResetToken,
                RecoveryToken = RecoveryToken,
            };
            foreach (KeyValuePair<string, Counter> value in counters)
                snapshot.counters.Add(value.Key, new Counter { Total = value.Value.Total, Native = value.Value.Native });
            foreach (string token in resetHistory) snapshot.resetHistory.Add(token);
            // The snapshot keeps the old revision and its Save writes Revision + 1, so advancing
            // the live revision here keeps it equal to what that snapshot will write.
            Revision = checked(Revision + 1);
            Dirty = false;
            return snapshot;
        }

        public void RetryWrite()
        {
            // Marks the state dirty again so a later snapshot or Save writes it once more.
            Dirty = true;
        }

        public void Save()
        {
            if (!Dirty) return;
            // checked throws on overflow instead of wrapping the revision to 0, which would lose
            // to an older copy on the next load.
            ulong next = checked(Revision + 1);
            XElement document = new XElement("TotemProgress",
                new XAttribute("version", 1), new XAttribute("profile", ProfileId),
                new XAttribute("revision", next), new XAttribute("resetToken", ResetToken),
                new XAttribute("recoveryToken", RecoveryToken),
                new XAttribute("sha256", Hash(Payload(next))),
                resetHistory.OrderBy(t => t, StringComparer.Ordinal).Select(t =>
                    new XElement("Reset", new XAttribute("token", t))),
                counters.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
                    new XElement("Character", new XAttribute("body", p.Key), new XAttribute("total", p.Value.Total), new XAttribute("native", p.Value.Native))));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string encoded = document.ToString(SaveOptions.DisableFormatting);
            // The primary is written before the backup. If writing stops between the two, the
            // primary has the higher revision and wins on load, and the mismatch marks the store
            // dirty.
            Replace(FilePath, encoded);
            Revision = next;
            Replace(FilePath + ".bak", encoded);
            Dirty = false;
        }

        private static void Replace(string path, string text)
        {
            string temp = path + ".tmp";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // Writes to a temporary file and flushes to disk before swapping it in, so the target
            // holds either its old or its new content.
            using (FileStream s = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            { s.Write(bytes, 0, bytes.Length); s.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        private TotemProgressStore TryRead(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                XElement root;
                // DTD processing is prohibited and no resolver is set, so loading the file cannot
                // pull in external content.
                using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    root = XElement.Load(reader);
                if (root.Name != "TotemProgress" || (int)root.Attribute("version") != 1 ||
                    (string)root.Attribute("profile") != ProfileId) return null;
                TotemProgressStore result = new TotemProgressStore(ProfileId, path, true)
                {
                    Revision = (ulong)root.Attribute("revision"),
                    ResetToken = (string)root.Attribute("resetToken") ?? "",
                    RecoveryToken = (string)root.Attribute("recoveryToken") ?? "",
                };
                foreach (XElement reset in root.Elements("Reset")) result.resetHistory.Add((string)reset.Attribute("token") ?? "");
                foreach (XElement item in root.Elements("Character"))
                {
                    string body = (string)item.Attribute("body");
                    // A bad body ID or a duplicate body throws an ArgumentException, which the
                    // catch below turns into null.
                    ValidateBody(body);
                    result.counters.Add(body, new Counter { Total = (ulong)item.Attribute("total"), Native = (ulong)item.Attribute("native") });
                }
                // The hash is recomputed from the parsed values, so any edited or truncated field
                // makes the copy unreadable. The comparison ignores case because Hash writes
                // uppercase hex.
                return string.Equals(Hash(result.Payload(result.Revision)), (string)root.Attribute("sha256"), StringComparison.OrdinalIgnoreCase)
                    ? result : null;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is ArgumentException || ex is FormatException || ex is OverflowException || ex is InvalidOperationException)
            { return null; }
        }

        private static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }
}
