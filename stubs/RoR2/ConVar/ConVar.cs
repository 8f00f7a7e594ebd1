// Stand-in for the game's console variables (RoR2.ConVar and RoR2.Console; not the game's code): named settings
// kept as text, found by name and set through the console like "volume_sfx 50".
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeServer = 2, Archive = 4, Cheat = 8, Engine = 16 }

    public class Console
    {
        public static Console instance { get; } = new Console();
        internal static readonly Dictionary<string, ConVar.BaseConVar> conVars = new(StringComparer.OrdinalIgnoreCase);

        // The game's convars live in static fields of their owners; make sure those are registered.
        static Console() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(AudioManager).TypeHandle);

        public ConVar.BaseConVar FindConVar(string name) => name != null && conVars.TryGetValue(name, out var conVar) ? conVar : null;

        // "name value" sets a convar; "name" alone just reads it. Other commands are not known here.
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return;
            foreach (var line in cmd.Split(';'))
            {
                var text = line.Trim();
                if (text.Length == 0) continue;
                var space = text.IndexOf(' ');
                var name = space < 0 ? text : text.Substring(0, space);
                var conVar = FindConVar(name);
                if (conVar == null) { UnityEngine.Debug.LogWarning("\"" + name + "\" is not a recognized ConCommand or ConVar."); continue; }
                // Flags are never checked here, so Cheat and ExecuteOnServer convars are set
                // locally like any other, unlike in the game's console. A name with no value
                // changes nothing and logs nothing, whereas the game prints the convar's current
                // value.
                if (space >= 0) conVar.AttemptSetString(text.Substring(space + 1).Trim().Trim('"'));
            }
        }
    }
}

namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
        public string name;
        public ConVarFlags flags;
        public string defaultValue;
        public string helpText;

        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
        {
            this.name = name ?? throw new ArgumentNullException(nameof(name));
            this.flags = flags; this.defaultValue = defaultValue; this.helpText = helpText;
            // Each convar registers itself here when it is constructed, and it replaces any
            // earlier convar with the same name. The game does this differently: it collects
            // convars by scanning static fields, so constructing an instance alone does not
            // register it there.
            Console.conVars[name] = this;
        }

        public void AttemptSetString(string newValue)
        {
            try { SetString(newValue); }
            catch (Exception e) { UnityEngine.Debug.LogError("Could not set " + name + ": " + e.Message); }
        }

        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public class FloatConVar : BaseConVar
    {
        public float value;
        public FloatConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText)
        { if (defaultValue != null) SetString(defaultValue); }
        public override void SetString(string newValue)
        {
            if (float.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && !float.IsNaN(parsed) && !float.IsInfinity(parsed)) value = parsed;
        }
        public override string GetString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public class IntConVar : BaseConVar
    {
        public int value;
        public IntConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText)
        { if (defaultValue != null) SetString(defaultValue); }
        public override void SetString(string newValue) { if (int.TryParse(newValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) value = parsed; }
        public override string GetString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public class BoolConVar : BaseConVar
    {
        public bool value;
        public BoolConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText)
        { if (defaultValue != null) SetString(defaultValue); }
        public override void SetString(string newValue)
        {
            if (int.TryParse(newValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) value = number != 0;
            else if (bool.TryParse(newValue, out var flag)) value = flag;
        }
        public override string GetString() => value ? "1" : "0";
    }

    public class StringConVar : BaseConVar
    {
        public string value { get; protected set; }
        public StringConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText)
        { value = defaultValue; }
        public override void SetString(string newValue) => value = newValue;
        public override string GetString() => value;
    }
}
