/*
 * Draws bracket cues over melee target candidates for the local user who controls this body,
 * alongside a pure combatant rule used by MeleeCombat.Combatant and dirty-flag helpers for network
 * serialization. Update refills the candidate list from the body's IMeleeTargetPresentation at
 * most every 0.1 s of unscaled time, and OnGUI draws one bracket per live candidate, coloured for
 * the selected one.
 */
using System.Collections.Generic;
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat
{
    // Avatar-local target cue drawn with Unity GUI; it is never serialized and cannot
    // become part of the simulation.
    public sealed class MeleeTargetIndicator : MonoBehaviour
    {
        /// <summary>
        /// Filled only by the profile, so any non-empty list implies the profile exists when OnGUI
        /// reads its colours.
        /// </summary>
        readonly List<CharacterBody> candidates = new List<CharacterBody>();
        CharacterBody body, selected;
        float nextScan;
        IMeleeTargetPresentation profile;
        /// <summary>
        /// Shared by all indicators and built on first draw.
        /// </summary>
        static Texture2D brackets;

        void Start()
        {
            body = GetComponent<CharacterBody>();
            profile = ComponentPolicies.Find<IMeleeTargetPresentation>(gameObject);
        }

        LocalUser Owner()
        {
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody == body) return user;
            return null;
        }

        void Update()
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.1f;
            // Cleared before the eligibility checks so cues disappear at once when the user is
            // UI-focused or the body dies.
            candidates.Clear(); selected = null;
            LocalUser user = Owner();
            if (user == null || user.isUIFocused || !body ||
                !body.healthComponent || !body.healthComponent.alive) return;
            profile?.CollectMeleeTargets(candidates, out selected);
        }

        /// <summary>
        /// Alpha is 1 within 0.6 pixels of radius 27 and falls to 0 at 1.6 pixels; 9-pixel bands on
        /// both axes are then cut out.
        /// </summary>
        static void MakeTexture()
        {
            brackets = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "ROI_SubtleMeleeBrackets", wrapMode = TextureWrapMode.Clamp
            };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float px = x - 31.5f, py = y - 31.5f;
                    // Four arcs occupy the corners; the center stays open for readability.
                    float ring = Mathf.Abs(Mathf.Sqrt(px * px + py * py) - 27f);
                    float alpha = Mathf.Clamp01(1.6f - ring);
                    if (Mathf.Abs(px) < 9f || Mathf.Abs(py) < 9f) alpha = 0f;
                    brackets.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            // Uploads without mipmaps and marks the texture no longer readable.
            brackets.Apply(false, true);
        }

        void OnGUI()
        {
            LocalUser user = Owner();
            if (user == null || user.isUIFocused || !user.cameraRigController || !body.healthComponent.alive) return;
            Camera cam = user.cameraRigController.sceneCam;
            if (!cam) return;
            if (!brackets) MakeTexture();
            Color old = GUI.color;
            foreach (CharacterBody candidate in candidates)
            {
                if (!candidate || !candidate.healthComponent.alive) continue;
                Vector3 anchor = cam.WorldToScreenPoint(candidate.corePosition);
                // Points behind the camera are skipped.
                if (anchor.z <= 0f) continue;
                // Project a camera-right point at the same actor distance. A wide horizontal
                // profile gets a larger cue than a tall one, without changing the range scale.
                Vector3 side = cam.WorldToScreenPoint(candidate.corePosition
                    + cam.transform.right * Mathf.Max(0.6f, candidate.radius));
                // Size is 2.4 times the projected half-width, clamped to 2.5–11% of screen height,
                // which is about 27 to 119 pixels at 1080 lines.
                float size = Mathf.Clamp(Mathf.Abs(side.x - anchor.x) * 2.4f,
                    Screen.height * 0.025f, Screen.height * 0.11f);
                GUI.color = candidate == selected ? profile.SelectedColor : profile.CandidateColor;
                // GUI space counts y from the top, so the screen y is flipped.
                GUI.DrawTexture(new Rect(anchor.x - size / 2f, Screen.height - anchor.y - size / 2f,
                    size, size), brackets);
            }
            GUI.color = old;
        }
    }

    // Testable policy for target eligibility.
    public static class MeleeTargetPolicy
    {
        /// <summary>
        /// Projectiles never qualify; otherwise any body with a master, or any boss, champion or
        /// player, does.
        /// </summary>
        public static bool Combatant(bool projectile, bool hasMaster, bool boss,
            bool champion, bool player) => !projectile && (hasMaster || boss || champion || player);
    }

    // Dirty-bit helpers for serialized state.
    public static class NetworkDelta
    {
        /// <summary>
        /// Initial state writes no flag and reports true; otherwise the flag is written and
        /// returned, so Read must be called with the same initialState.
        /// </summary>
        public static bool Write(NetworkWriter writer, bool initialState, bool dirty)
        {
            if (initialState) return true;
            writer.Write(dirty);
            return dirty;
        }

        public static bool Read(NetworkReader reader, bool initialState)
            => initialState || reader.ReadBoolean();
    }
}
