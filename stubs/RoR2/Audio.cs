// Stand-in for the game's audio manager (RoR2.AudioManager; not the game's code): keeps the volume convars
// (percent text, "100" by default) in the private static fields the game uses; set them with
// Console.instance.SubmitCmd(null, "volume_sfx 50") or Console.instance.FindConVar("volume_sfx").SetString("50").
using System.Globalization;
using RoR2.ConVar;
using UnityEngine;

namespace RoR2
{
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager instance { get; private set; }

        static readonly VolumeConVar cvVolumeMaster = new("volume_master", ConVarFlags.Archive | ConVarFlags.Engine, "100", "The master volume of the game audio, from 0 to 100.", "Volume_Master");
        static readonly VolumeConVar cvVolumeSfx = new("volume_sfx", ConVarFlags.Archive | ConVarFlags.Engine, "100", "The volume of sound effects, from 0 to 100.", "Volume_SFX");
        static readonly VolumeConVar cvVolumeMsx = new("volume_msx", ConVarFlags.Archive | ConVarFlags.Engine, "100", "The music volume, from 0 to 100.", "Volume_MSX");

        void Awake() { if (!instance) instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        // A percent 0..100, stored as the text it was given after clamping; rtpcName is the sound-engine parameter it drives in the game.
        public class VolumeConVar : BaseConVar
        {
            public readonly string rtpcName;
            string fallbackString;

            public VolumeConVar(string name, ConVarFlags flags, string defaultValue, string helpText, string rtpcName) : base(name, flags, defaultValue, helpText)
            {
                this.rtpcName = rtpcName;
                SetString(defaultValue);
            }

            public override void SetString(string newValue)
            {
                if (!float.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) || float.IsNaN(percent)) return;
                fallbackString = Mathf.Clamp(percent, 0f, 100f).ToString(CultureInfo.InvariantCulture);
            }

            public override string GetString() => fallbackString;
        }
    }
}
