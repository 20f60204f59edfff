/*
 * Loads as a BepInEx plugin. It binds the settings that the other classes read through static
 * fields, applies every Harmony patch in the assembly, and adds the Knot component to its own
 * GameObject. The entries are read through .Value at each use, so edits made while running take
 * effect without a reload. OnDestroy removes the patches and the component.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OdinsKnot
{
    [BepInPlugin(Guid, Name, BuildInfo.Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes exactly these patches.
        /// </summary>
        public const string Guid = "talvira.valheim.odinsknot";
        public const string Name = "Odin's Knot";
        public const string Version = BuildInfo.Version;

        /// <summary>
        /// Shared logger for Knot and RecapScroll, assigned before anything else in Awake.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Checked on every Update and on every leave; turning it off stops new recaps and
        /// questions but lets an open scroll finish.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> KnotKey;
        internal static ConfigEntry<bool> AskOnLogout;
        internal static ConfigEntry<bool> ShowRecap;
        internal static ConfigEntry<float> RecapSeconds;
        internal static ConfigEntry<float> SafeRadius;
        internal static ConfigEntry<float> TextScale;

        private Harmony _harmony;
        private Knot _knot;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Master switch.");
            KnotKey = Config.Bind("General", "KnotKey", new KeyboardShortcut(KeyCode.Quote),
                "Read or edit your knot at any time. Enter keeps the text, Esc leaves it as it was.");
            AskOnLogout = Config.Bind("General", "AskOnLogout", true,
                "When you log out or quit from the menu, Odin asks what you were doing. "
                + "Esc skips it and keeps your previous knot.");
            ShowRecap = Config.Bind("General", "ShowRecap", true,
                "Show the scroll when you log in: your knot, your biome, the distance to your "
                + "bed, the three heaviest stacks in your bag and how long you've been away.");
            // The range limits the scroll time to between 4 and 30 seconds, which Tick uses
            // directly as the display time.
            RecapSeconds = Config.Bind("General", "RecapSeconds", 12f,
                new ConfigDescription(
                    "How long the login scroll stays up.",
                    new AcceptableValueRange<float>(4f, 30f)));
            // The 10 minutes in the description matches Knot.GiveUpAfter, which is counted after
            // the three-second settling delay.
            SafeRadius = Config.Bind("General", "SafeRadius", 30f,
                new ConfigDescription(
                    "If an enemy is this close when you log in, in metres, the scroll "
                    + "waits until none has been near for a few seconds (for up to 10 "
                    + "minutes). 0 shows it straight away, enemies or not.",
                    new AcceptableValueRange<float>(0f, 100f)));
            TextScale = Config.Bind("General", "TextScale", 1f,
                new ConfigDescription(
                    "Size of the login scroll, 0.5 to 2. 1 = sized to match the game's own "
                    + "HUD, which already follows your screen height and the game's GUI scale "
                    + "setting.",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            // Patches go in before Knot exists, which is fine because every patch null-checks
            // Knot.Instance.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // The component lives on the plugin's own GameObject, so the scroll canvas ends up
            // parented under it too.
            _knot = gameObject.AddComponent<Knot>();
            Logger.LogInfo(Name + " " + BuildInfo.Version + " loaded. Tie a knot before you go.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            if (_knot != null) Destroy(_knot);
        }
    }
}
