// Stand-in for the BepInEx loader's configuration (not BepInEx's code): typed entries kept in a plain .cfg file
// ([Section], "## description", "Key = value"), read back when the file is opened or edited and written after each change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        Section = Check(section, nameof(section));
        Key = Check(key, nameof(key));
    }
    public string Section { get; }
    public string Key { get; }
    static string Check(string text, string name)
    {
        if (string.IsNullOrWhiteSpace(text) || text != text.Trim() || text.IndexOfAny(new[] { '=', '\n', '\r', '[', ']', '"', '\'' }) >= 0)
            throw new ArgumentException($"Invalid config {name}: '{text}'.", name);
        return text;
    }
    public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section, Key).GetHashCode();
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        // A null description becomes an empty one here, whereas BepInEx's ConfigDescription throws
        // ArgumentNullException for a null description.
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? Array.Empty<object>();
    }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;
    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        // Only a minimum above the maximum throws here, so equal bounds are accepted; BepInEx's
        // AcceptableValueRange also throws when the two are equal.
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue.");
        MinValue = minValue;
        MaxValue = maxValue;
    }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigText.Write(MinValue)} to {ConfigText.Write(MaxValue)}";
}

public struct KeyboardShortcut
{
    readonly KeyCode[] keys;
    // The main key comes first in the text form, then its modifiers: "X + LeftControl".
    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        if (mainKey == KeyCode.None && modifiers.Length > 0) throw new ArgumentException("A shortcut with modifiers needs a main key.", nameof(mainKey));
        keys = new[] { mainKey }.Concat(modifiers.Where(m => m != mainKey && m != KeyCode.None).Distinct()).ToArray();
    }
    public static readonly KeyboardShortcut Empty = new(KeyCode.None);
    public KeyCode MainKey => keys is { Length: > 0 } ? keys[0] : KeyCode.None;
    public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

    /// <summary>
    /// An unknown key name throws FormatException here, which ConfigFile.Load catches so the old
    /// value stays; BepInEx's Deserialize catches the error itself, logs it and returns Empty.
    /// </summary>
    public static KeyboardShortcut Deserialize(string text)
    {
        var parts = text.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => Enum.TryParse<KeyCode>(part, true, out var key) && Enum.IsDefined(typeof(KeyCode), key) ? key : throw new FormatException($"Unknown key '{part}'."))
            .ToArray();
        return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
    }
    public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
    public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 397 ^ (int)key);
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        if (description?.AcceptableValues != null && description.AcceptableValues.ValueType != settingType)
            throw new ArgumentException($"The acceptable values of {definition} are for {description.AcceptableValues.ValueType.Name}, not {settingType.Name}.");
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    public string GetSerializedValue() => ConfigText.Write(BoxedValue);
    public void SetSerializedValue(string value) => BoxedValue = ConfigText.Read(value, SettingType);
    protected object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

    internal void WriteTo(StringBuilder text)
    {
        foreach (var line in Description.Description.Split('\n')) if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
        text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
        text.Append("# Default value: ").Append(ConfigText.Write(DefaultValue)).Append('\n');
        if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        else if (SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        text.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append("\n\n");
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;
    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description) => value = (T)Clamp(defaultValue);
    public event EventHandler SettingChanged;
    public new T DefaultValue => (T)base.DefaultValue;
    public T Value
    {
        get => value;
        set
        {
            var clamped = (T)Clamp(value);
            if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
            this.value = clamped;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class ConfigFile
{
    static readonly ManualLogSource log = new("BepInEx");
    readonly object sync = new();
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    readonly Dictionary<ConfigDefinition, string> orphans = new();
    readonly BepInPlugin owner;
    DateTime readStamp;
    bool reading;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Refresh();
        else if (saveOnInit) Save();
    }
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!ConfigText.CanConvert(typeof(T))) throw new ArgumentException($"Config values of type {typeof(T).Name} are not supported.");
        var definition = new ConfigDefinition(section, key);
        lock (sync)
        {
            // An edit made on disk is read in on every Bind here, whereas BepInEx's Bind reads
            // nothing from disk and leaves that to ConfigFile.Reload.
            Refresh();
            if (entries.TryGetValue(definition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}.");
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries.Add(definition, entry);
            if (orphans.TryGetValue(definition, out var text))
            {
                orphans.Remove(definition);
                reading = true;
                try { Load(entry, text); }
                finally { reading = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }

    public void Save()
    {
        lock (sync)
        {
            var text = new StringBuilder();
            if (owner != null) text.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var all = entries.Keys.Select(d => (d, (ConfigEntryBase)entries[d], (string)null))
                .Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var (definition, entry, orphan) in section.OrderBy(e => e.Item1.Key, StringComparer.Ordinal))
                    if (entry != null) entry.WriteTo(text);
                    else text.Append(definition.Key).Append(" = ").Append(orphan).Append("\n\n");
            }
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString());
            readStamp = File.GetLastWriteTimeUtc(ConfigFilePath);
        }
    }

    internal void OnSettingChanged()
    {
        if (SaveOnConfigSet && !reading) Save();
    }

    // Reads the file again when it changed on disk since it was last read or written here.
    void Refresh()
    {
        if (!File.Exists(ConfigFilePath) || File.GetLastWriteTimeUtc(ConfigFilePath) == readStamp) return;
        readStamp = File.GetLastWriteTimeUtc(ConfigFilePath);
        var section = "";
        reading = true;
        try
        {
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var split = line.IndexOf('=');
                if (split <= 0 || section.Length == 0) continue;
                ConfigDefinition definition;
                try { definition = new ConfigDefinition(section, line.Substring(0, split).Trim()); }
                catch (ArgumentException) { continue; }
                var text = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) Load(entry, text);
                else orphans[definition] = text;
            }
        }
        finally { reading = false; }
    }

    void Load(ConfigEntryBase entry, string text)
    {
        try { entry.SetSerializedValue(text); }
        catch (Exception error) when (error is FormatException or ArgumentException or OverflowException)
        {
            log.LogWarning($"Config value '{text}' of {entry.Definition} in {ConfigFilePath} is invalid; keeping {entry.GetSerializedValue()}. {error.Message}");
        }
    }
}

static class ConfigText
{
    /// <summary>
    /// Only string, bool, int, float, enums and KeyboardShortcut are accepted here, whereas
    /// BepInEx's TomlTypeConverter also converts other numeric types, such as long and double.
    /// </summary>
    public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum || type == typeof(KeyboardShortcut);

    public static string Write(object value) => value switch
    {
        null => "",
        string text => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
        bool flag => flag ? "true" : "false",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    public static object Read(string text, Type type)
    {
        if (type == typeof(string)) return Unescape(text);
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
        throw new ArgumentException($"Config values of type {type.Name} are not supported.");
    }

    static string Unescape(string text)
    {
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\\' || i + 1 == text.Length) { result.Append(text[i]); continue; }
            var next = text[++i];
            result.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
        }
        return result.ToString();
    }
}
