// Stand-in for Rewired's input API (not Rewired's code): players whose axes and buttons a host or test sets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Rewired
{
    public class Player
    {
        sealed class Button { public bool value, latched, previous; public int frame = -1; }
        readonly Dictionary<int, float> axes = new();
        readonly Dictionary<int, Button> buttons = new();
        public int id { get; }
        public string name { get; set; }
        public string descriptiveName { get; set; }
        public bool isPlaying { get; set; } = true;

        public Player(int id, string name) { this.id = id; this.name = name; descriptiveName = name; }

        // Stand-in input: the host sets action values; a button press counts as "down" for the next frame that reads it.
        public void SetAxis(int actionId, float value) => axes[actionId] = value;
        public void SetAxis(string actionName, float value) => SetAxis(ReInput.ActionId(actionName), value);
        public void SetButton(int actionId, bool value) => Get(actionId).value = value;
        public void SetButton(string actionName, bool value) => SetButton(ReInput.ActionId(actionName), value);
        public void ClearInput() { axes.Clear(); foreach (var b in buttons.Values) b.value = false; }

        public float GetAxis(int actionId) => axes.TryGetValue(actionId, out var v) ? v : Latch(actionId).latched ? 1f : 0f;
        public float GetAxis(string actionName) => GetAxis(ReInput.ActionId(actionName));
        /// <summary>
        /// Gives exactly what GetAxis gives; in Rewired, GetAxis can be shaped by the action's
        /// input behavior while GetAxisRaw is not.
        /// </summary>
        public float GetAxisRaw(int actionId) => GetAxis(actionId);
        public float GetAxisRaw(string actionName) => GetAxis(actionName);
        public bool GetButton(int actionId) => Latch(actionId).latched || axes.TryGetValue(actionId, out var v) && v != 0f;
        public bool GetButton(string actionName) => GetButton(ReInput.ActionId(actionName));
        public bool GetButtonDown(int actionId) { var b = Latch(actionId); return b.latched && !b.previous; }
        public bool GetButtonDown(string actionName) => GetButtonDown(ReInput.ActionId(actionName));
        public bool GetButtonUp(int actionId) { var b = Latch(actionId); return !b.latched && b.previous; }
        public bool GetButtonUp(string actionName) => GetButtonUp(ReInput.ActionId(actionName));

        Button Get(int id) => buttons.TryGetValue(id, out var b) ? b : buttons[id] = new Button();

        // Buttons are read once per frame, as Rewired updates at the start of a frame.
        Button Latch(int actionId)
        {
            var b = Get(actionId);
            if (b.frame != Time.frameCount) { b.previous = b.frame == -1 ? false : b.latched; b.latched = b.value; b.frame = Time.frameCount; }
            return b;
        }
    }

    public static class ReInput
    {
        public static bool isReady { get; set; } = true;
        public static readonly PlayerHelper players = new();

        public sealed class PlayerHelper
        {
            readonly List<Player> list = new();
            // Unknown ids get a fresh player, so a host need not register them first.
            public Player GetPlayer(int playerId) => list.FirstOrDefault(p => p.id == playerId) ?? Add(new Player(playerId, "Player" + playerId));
            public Player GetPlayer(string name) => list.FirstOrDefault(p => p.name == name);
            public Player Add(Player player) { list.Add(player); return player; }
            public void Clear() => list.Clear();
        }

        internal static int ActionId(string actionName)
        {
            var field = typeof(RewiredConsts.Action).GetField(actionName ?? "", BindingFlags.Public | BindingFlags.Static);
            // A name missing from RewiredConsts.Action gets a negative id built from its hash, so
            // setting and reading by that name still pair up; Rewired instead logs an error for an
            // unknown action.
            return field != null ? (int)field.GetValue(null) : -1 - Math.Abs((actionName ?? "").GetHashCode() % 100000);
        }
    }
}

namespace RewiredConsts
{
    public static class Action
    {
        public const int MoveHorizontal = 0;
        public const int MoveVertical = 1;
    }
}
