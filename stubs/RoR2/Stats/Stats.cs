// Stand-in for the game's statistics (RoR2.Stats; not the game's code): registered stat definitions, per-body
// stat definitions, and stat sheets that hold one value per definition and combine by the record type.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RoR2.Stats
{
    public enum StatRecordType { Sum, Max, Newest }

    public enum StatDataType { ULong, Double }

    public class StatDef
    {
        static readonly List<StatDef> definitions = new();
        static readonly Dictionary<string, StatDef> nameToDef = new();
        public static IReadOnlyList<StatDef> allStatDefs => definitions;
        public static int statDefCount => definitions.Count;

        public readonly int index;
        public readonly string name;
        public readonly StatRecordType recordType;
        public readonly StatDataType dataType;
        public readonly double pointValue;
        public string displayToken;

        StatDef(int index, string name, StatRecordType recordType, StatDataType dataType, double pointValue)
        {
            this.index = index; this.name = name; this.recordType = recordType; this.dataType = dataType; this.pointValue = pointValue;
            displayToken = "STATNAME_" + name.ToUpperInvariant();
        }

        public static StatDef Register(string name, StatRecordType recordType, StatDataType dataType, double pointValue = 0.0)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A stat needs a name.", nameof(name));
            if (nameToDef.TryGetValue(name, out var existing)) return existing;
            var def = new StatDef(definitions.Count, name, recordType, dataType, pointValue);
            definitions.Add(def);
            nameToDef[name] = def;
            return def;
        }

        public static StatDef Find(string statName) => statName != null && nameToDef.TryGetValue(statName, out var def) ? def : null;

        public override string ToString() => name;

        public static readonly StatDef totalKills = Register("totalKills", StatRecordType.Sum, StatDataType.ULong);
        public static readonly StatDef totalDeaths = Register("totalDeaths", StatRecordType.Sum, StatDataType.ULong);
        public static readonly StatDef totalDamageDealt = Register("totalDamageDealt", StatRecordType.Sum, StatDataType.ULong);
        public static readonly StatDef highestDamageDealt = Register("highestDamageDealt", StatRecordType.Max, StatDataType.ULong);
        public static readonly StatDef totalGamesPlayed = Register("totalGamesPlayed", StatRecordType.Sum, StatDataType.ULong);
    }

    // One stat per registered body, named "<prefix>.<bodyName>" (e.g. "killsAs.CommandoBody").
    public class PerBodyStatDef
    {
        static readonly List<PerBodyStatDef> instances = new();
        readonly Dictionary<string, StatDef> bodyNameToStatDef = new();
        readonly Dictionary<BodyIndex, StatDef> bodyIndexToStatDef = new();
        public readonly string prefix;
        public readonly StatRecordType recordType;
        public readonly StatDataType dataType;
        public readonly double pointValue;

        PerBodyStatDef(string prefix, StatRecordType recordType, StatDataType dataType, double pointValue)
        {
            this.prefix = prefix; this.recordType = recordType; this.dataType = dataType; this.pointValue = pointValue;
            instances.Add(this);
            Register();
        }

        public static readonly PerBodyStatDef killsAs = new("killsAs", StatRecordType.Sum, StatDataType.ULong, 0.0);
        public static readonly PerBodyStatDef killsAgainst = new("killsAgainst", StatRecordType.Sum, StatDataType.ULong, 0.0);
        public static readonly PerBodyStatDef deathsAs = new("deathsAs", StatRecordType.Sum, StatDataType.ULong, 0.0);
        public static readonly PerBodyStatDef deathsFrom = new("deathsFrom", StatRecordType.Sum, StatDataType.ULong, 0.0);
        public static readonly PerBodyStatDef damageDealtAs = new("damageDealtAs", StatRecordType.Sum, StatDataType.ULong, 0.0);
        public static readonly PerBodyStatDef totalTimeAlive = new("totalTimeAlive", StatRecordType.Sum, StatDataType.Double, 0.0);

        // BodyCatalog calls this whenever its bodies change; each body gets its stat once.
        internal static void RegisterBodies() { foreach (var def in instances) def.Register(); }

        void Register()
        {
            bodyIndexToStatDef.Clear();
            for (var i = 0; i < BodyCatalog.bodyCount; i++)
            {
                var bodyName = BodyCatalog.GetBodyName((BodyIndex)i);
                if (bodyName == null) continue;
                var def = StatDef.Register(prefix + "." + bodyName, recordType, dataType, pointValue);
                bodyNameToStatDef[bodyName] = def;
                bodyIndexToStatDef[(BodyIndex)i] = def;
            }
        }

        public StatDef FindStatDef(string bodyName) => bodyName != null && bodyNameToStatDef.TryGetValue(bodyName, out var def) ? def : null;
        public StatDef FindStatDef(BodyIndex bodyIndex) => bodyIndexToStatDef.TryGetValue(bodyIndex, out var def) ? def : null;
    }

    public struct StatField
    {
        public StatDef statDef;
        public ulong ulongValue;
        public double doubleValue;

        public StatRecordType recordType => statDef.recordType;
        public StatDataType dataType => statDef.dataType;

        public void PushStatValue(ulong value)
        {
            if (statDef.dataType == StatDataType.Double) { PushStatValue((double)value); return; }
            ulongValue = statDef.recordType switch
            {
                StatRecordType.Sum => ulongValue + value,
                StatRecordType.Max => Math.Max(ulongValue, value),
                _ => value,
            };
        }

        public void PushStatValue(double value)
        {
            if (statDef.dataType == StatDataType.ULong) { PushStatValue(value <= 0.0 ? 0ul : (ulong)value); return; }
            doubleValue = statDef.recordType switch
            {
                StatRecordType.Sum => doubleValue + value,
                StatRecordType.Max => Math.Max(doubleValue, value),
                _ => value,
            };
        }

        public void PushDelta(StatField delta)
        {
            if (statDef.dataType == StatDataType.ULong) PushStatValue(delta.ulongValue);
            else PushStatValue(delta.doubleValue);
        }

        public override string ToString() => statDef.dataType == StatDataType.ULong
            ? ulongValue.ToString(CultureInfo.InvariantCulture)
            : doubleValue.ToString("R", CultureInfo.InvariantCulture);
    }

    public class StatSheet
    {
        // One field per registered stat, by StatDef.index; grows when stats are registered after the sheet was made.
        public StatField[] fields = Array.Empty<StatField>();

        public static StatSheet New()
        {
            var sheet = new StatSheet();
            sheet.EnsureFields();
            return sheet;
        }

        void EnsureFields()
        {
            var count = StatDef.statDefCount;
            if (fields.Length >= count) return;
            var old = fields.Length;
            Array.Resize(ref fields, count);
            for (var i = old; i < count; i++) fields[i].statDef = StatDef.allStatDefs[i];
        }

        ref StatField Field(StatDef statDef)
        {
            if (statDef == null) throw new ArgumentNullException(nameof(statDef));
            EnsureFields();
            return ref fields[statDef.index];
        }

        public ulong GetStatValueULong(StatDef statDef)
        {
            ref var field = ref Field(statDef);
            return statDef.dataType == StatDataType.ULong ? field.ulongValue : (ulong)Math.Max(0.0, field.doubleValue);
        }

        public void PushStatValue(StatDef statDef, ulong statValue) => Field(statDef).PushStatValue(statValue);
        public void PushStatValue(StatDef statDef, double statValue) => Field(statDef).PushStatValue(statValue);
        public void PushStatValue(PerBodyStatDef perBodyStatDef, BodyIndex bodyIndex, ulong statValue)
        {
            var def = perBodyStatDef?.FindStatDef(bodyIndex);
            if (def != null) PushStatValue(def, statValue);
        }

        public static void ApplyDelta(StatSheet target, StatSheet delta)
        {
            if (target == null || delta == null) return;
            target.EnsureFields();
            delta.EnsureFields();
            for (var i = 0; i < delta.fields.Length; i++) target.fields[i].PushDelta(delta.fields[i]);
        }

        public void ApplyDelta(StatSheet deltaSheet) => ApplyDelta(this, deltaSheet);

        // Sum stats: newer minus older; Max/Newest: the newer value where it changed.
        public static void GetDelta(StatSheet result, StatSheet newerStats, StatSheet olderStats)
        {
            result.EnsureFields(); newerStats.EnsureFields(); olderStats.EnsureFields();
            for (var i = 0; i < result.fields.Length; i++)
            {
                var newer = newerStats.fields[i]; var older = olderStats.fields[i];
                ref var field = ref result.fields[i];
                if (field.statDef.recordType == StatRecordType.Sum)
                {
                    field.ulongValue = newer.ulongValue >= older.ulongValue ? newer.ulongValue - older.ulongValue : 0ul;
                    field.doubleValue = newer.doubleValue - older.doubleValue;
                }
                else
                {
                    var changed = newer.ulongValue != older.ulongValue || newer.doubleValue != older.doubleValue;
                    field.ulongValue = changed ? newer.ulongValue : 0ul;
                    field.doubleValue = changed ? newer.doubleValue : 0.0;
                }
            }
        }

        public static void Copy(StatSheet src, StatSheet dest)
        {
            src.EnsureFields(); dest.EnsureFields();
            Array.Copy(src.fields, dest.fields, src.fields.Length);
        }
    }
}
