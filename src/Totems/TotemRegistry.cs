/*
 * Holds the registered totems keyed by body name with ordinal comparison, one per name, and yields
 * them sorted by that name for a stable iteration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RiskOfInvincible.Totems
{
    public static class TotemRegistry
    {
        private static readonly Dictionary<string, TotemEntry> entries =
            new Dictionary<string, TotemEntry>(StringComparer.Ordinal);

        public static IEnumerable<TotemEntry> Entries
        {
            get { return entries.Values.OrderBy(e => e.BodyName, StringComparer.Ordinal); }
        }

        public static void Register(TotemEntry entry)
        {
            // A second registration for the same name throws instead of replacing the first.
            if (entry == null || string.IsNullOrWhiteSpace(entry.BodyName))
                throw new ArgumentException("A stable character body identifier is required.");
            if (entries.ContainsKey(entry.BodyName))
                throw new InvalidOperationException(
                    "Totem already registered: " + entry.BodyName);
            entries.Add(entry.BodyName, entry);
        }

        public static bool TryGet(string bodyName, out TotemEntry entry)
        {
            // A null name is looked up as the empty string, which Register never accepts, so the
            // lookup misses.
            return entries.TryGetValue(bodyName ?? "", out entry);
        }

        public static void Unregister(string bodyName)
        {
            // Unknown names are ignored.
            entries.Remove(bodyName);
        }
    }
}
