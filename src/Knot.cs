/*
 * Keeps a one-line note per character in the player's custom data, asks for it when the player
 * leaves through the menu, and shows a recap scroll on the next spawn. The Harmony patches at the
 * bottom all feed the single Knot component. The Logout and QuitGame prefixes go through
 * BeforeLeave, which opens the game's text popup in a coroutine and replays the menu action once
 * the popup closes. The Save prefix stamps the current UTC ticks, and the spawn postfix reads that
 * stamp and schedules the recap. Update runs it all each frame: it ticks the scroll, opens the
 * editor on the configured key, and polls TryRecap until the area is safe or the wait runs out.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OdinsKnot
{
    internal sealed class Knot : MonoBehaviour
    {
        /// <summary>
        /// Key in Player.m_customData that holds the note. The key is absent when no knot is tied,
        /// because SetNote removes it for empty text.
        /// </summary>
        private const string NoteKey = "OdinsKnot.Note";
        /// <summary>
        /// Key that holds DateTime.UtcNow.Ticks as a decimal string. It is written whenever the
        /// local player saves and is read on spawn to work out the time away.
        /// </summary>
        private const string LastSeenKey = "OdinsKnot.LastSeen";
        /// <summary>
        /// The cap is applied twice: as the popup's character limit and again in SetNote.
        /// </summary>
        private const int MaxLength = 120;
        private const float RecapDelay = 3f;        // before anything: the scene needs time to settle
        private const float ClearFor = 3f;          // how long safety stays unbroken before we leave
        /// <summary>
        /// Counted from _recapAt, not from spawn, so the whole window is RecapDelay plus this: 603
        /// seconds after spawning.
        /// </summary>
        private const float GiveUpAfter = 600f;     // after which the login scroll is dropped
        private const float ScanInterval = 0.25f;   // how often while waiting for the coast to clear
        /// <summary>
        /// Compared squared against the stick's sqrMagnitude, so the threshold is 0.04.
        /// </summary>
        private const float StickDeadZone = 0.2f;   // the stick drifts at rest

        /// <summary>
        /// Created lazily by the first recap and reused after that; null until then.
        /// </summary>
        private RecapScroll _scroll;
        /// <summary>
        /// True while the logout question is on screen. It freezes Update's key handling and makes
        /// BeforeLeave swallow further leave requests.
        /// </summary>
        private bool _asking;
        /// <summary>
        /// True only for the duration of the replayed leave call, so the patched menu method that
        /// it re-enters is let through.
        /// </summary>
        private bool _leaving;
        private long _recapPlayerId;                // is this still the character we woke up as?
        /// <summary>
        /// Null when there is no readable stamp or the stamp is not in the past; otherwise the
        /// recap mentions it.
        /// </summary>
        private TimeSpan? _away;
        /// <summary>
        /// Instance id of the Game object that was last recapped. Deaths and respawns within one
        /// session keep the same id and are skipped.
        /// </summary>
        private int _recappedGame;

        /// <summary>
        /// -1 means no recap is pending. Otherwise it is the unscaled time from which TryRecap
        /// starts polling.
        /// </summary>
        private float _recapAt = -1f;
        private float _recapGiveUpAt;
        private float _nextScan;
        /// <summary>
        /// Set once an enemy has been seen. After that the area must stay clear for ClearFor
        /// seconds before the scroll shows.
        /// </summary>
        private bool _held;
        /// <summary>
        /// -1 until the first clear scan after a hold; an enemy sighting puts it back to -1.
        /// </summary>
        private float _clearSince = -1f;

        /// <summary>
        /// Assigned in Awake. OnDestroy clears it only if it still points at this component, and
        /// every patch null-checks it.
        /// </summary>
        internal static Knot Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (_scroll != null) _scroll.Hide();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Handled before the early return, so an open scroll keeps fading even when the mod is
            // switched off or no local player exists.
            if (_scroll != null)
            {
                // Any input other than looking fades it out, then keeps the thing out of the way.
                if (_scroll.IsOpen && MovePressed()) _scroll.Dismiss();
                // Blocked only zeroes the alpha; the scroll's clock keeps running underneath.
                _scroll.Tick(Blocked());
            }

            Player local = Player.m_localPlayer;
            // While the logout question is open, nothing below runs, so the key cannot stack a
            // second popup on top of it.
            if (!Plugin.Enabled.Value || local == null || _asking) return;

            if (Pressed(Plugin.KnotKey.Value) && CanOpen(local))
            {
                // Hide the scroll so it does not sit over the text popup.
                if (_scroll != null) _scroll.Hide();
                Edit(local);
                return;
            }

            // A pending recap fires only for the character it was scheduled for. A different local
            // player leaves it waiting.
            if (_recapAt >= 0f && Time.unscaledTime >= _recapAt && local.GetPlayerID() == _recapPlayerId)
                TryRecap(local);
        }

        internal void OnLocalDamaged()
        {
            if (_scroll != null) _scroll.Dismiss();
        }

        /// <summary>
        /// Example: spawn at t=100 sets _recapAt to 103 and the give-up time to 703. An enemy seen
        /// at 103 sets _held. If the first clear scan is at 110, _clearSince becomes 110 and the
        /// scroll shows on the first scan at or after 113. A scan where CanShowRecap fails returns
        /// before touching _clearSince, so a panel being open neither starts nor resets the clear
        /// timer.
        /// </summary>
        private void TryRecap(Player player)
        {
            float now = Time.unscaledTime;

            // Tested before the scan throttle, so the timeout applies even between scans.
            if (now >= _recapGiveUpAt)
            {
                _recapAt = -1f;
                Plugin.Log.LogInfo("Enemies stayed near; the login scroll was dropped. Press the knot key to read your knot.");
                return;
            }

            if (now < _nextScan) return;
            _nextScan = now + ScanInterval;

            if (EnemyNear(player, Plugin.SafeRadius.Value))
            {
                if (!_held) Plugin.Log.LogInfo("Enemies near at login; the scroll will wait until it's safe.");
                _held = true;
                _clearSince = -1f;
                return;
            }
            if (!CanShowRecap(player)) return;
            if (_held)
            {
                if (_clearSince < 0f) _clearSince = now;
                if (now - _clearSince < ClearFor) return;
            }

            _recapAt = -1f;
            ShowRecap(player);
        }

        /// <summary>
        /// Compares squared distances to avoid a square root. A radius of 0 or less disables the
        /// check, which is how SafeRadius 0 shows the scroll at once.
        /// </summary>
        private static bool EnemyNear(Player player, float radius)
        {
            if (radius <= 0f) return false;
            float r2 = radius * radius;
            Vector3 p = player.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == player || c.IsDead()) continue;
                if ((c.transform.position - p).sqrMagnitude > r2) continue;
                // Hostility is decided by BaseAI.IsEnemy, so characters in range that it does not
                // count as enemies do not hold the scroll.
                if (BaseAI.IsEnemy(player, c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Movement or jump input dismisses the scroll. Input is ignored while typing or while a
        /// panel is open, so typing letters into chat does not count. Example: a stick at (0.15,
        /// 0.15) has sqrMagnitude 0.045, which is above 0.04 and so counts.
        /// </summary>
        private static bool MovePressed()
        {
            if (Typing() || Blocked()) return false;
            if (ZInput.GetButton("Forward") || ZInput.GetButton("Backward") ||
                ZInput.GetButton("Left") || ZInput.GetButton("Right") ||
                ZInput.GetButton("Jump") || ZInput.GetButtonDown("JoyJump")) return true;
            return ZInput.GetJoyLeftStick().sqrMagnitude > StickDeadZone * StickDeadZone;
        }

        /// <summary>
        /// Returns "" for a null player or a missing key, so callers can test Length without a null
        /// check.
        /// </summary>
        internal static string GetNote(Player player)
        {
            string s;
            return player != null && player.m_customData.TryGetValue(NoteKey, out s) ? s : "";
        }

        /// <summary>
        /// Line breaks and tabs become spaces before trimming, so the note stays on one line.
        /// Example: "  hunting\ntrolls " is stored as "hunting trolls". Truncation to MaxLength
        /// happens after trimming, and an empty result removes the key instead of storing "".
        /// </summary>
        internal static void SetNote(Player player, string text)
        {
            if (player == null) return;
            string s = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            if (s.Length > MaxLength) s = s.Substring(0, MaxLength);
            if (s.Length == 0) player.m_customData.Remove(NoteKey);
            else player.m_customData[NoteKey] = s;
        }

        /// <summary>
        /// The Save prefix fires for every Player, so only the local player gets stamped.
        /// </summary>
        internal static void Stamp(Player player)
        {
            if (player != null && player == Player.m_localPlayer)
                player.m_customData[LastSeenKey] = DateTime.UtcNow.Ticks.ToString();
        }

        // ------------------------------------------------------------------
        // Writing the knot: the game's own popup, Enter keeps it, Esc leaves as it was.
        // ------------------------------------------------------------------

        private void Edit(Player player)
        {
            if (TextInput.instance == null) return;

            string before = GetNote(player);
            TextInput.instance.RequestText(
                new NoteReceiver(player, note =>
                {
                    if (note == before) return;
                    string msg = note.Length == 0 ? "Knot untied." : "Knot tied: " + note;
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, msg);
                }),
                "Odin's Knot: what are you doing?", MaxLength);
        }

        /// <summary>
        /// Bridges the game's text popup to the note. GetText pre-fills the popup, and SetText
        /// stores the text and then hands the stored, cleaned value to the callback, so Edit
        /// compares against what SetNote really kept.
        /// </summary>
        private sealed class NoteReceiver : TextReceiver
        {
            private readonly Player _player;
            private readonly Action<string> _onSet;

            public NoteReceiver(Player player, Action<string> onSet)
            {
                _player = player;
                _onSet = onSet;
            }

            public string GetText()
            {
                return GetNote(_player);
            }

            public void SetText(string text)
            {
                SetNote(_player, text);
                _onSet?.Invoke(GetNote(_player));
            }
        }

        // ------------------------------------------------------------------
        // Asking on the way out: before the world stops, because the save that
        // matters happens on the last frames of the session. If the question is
        // on screen it runs first and then carries on to the menu.
        // ------------------------------------------------------------------

        internal bool BeforeLeave(Action leave)
        {
            if (_leaving) return true;
            // A second Logout or Quit click while the question is open is dropped rather than run.
            if (_asking) return false;
            Player local = Player.m_localPlayer;
            if (!Plugin.Enabled.Value || !Plugin.AskOnLogout.Value || local == null) return true;
            if (TextInput.instance == null || Game.instance == null || Game.instance.IsShuttingDown()) return true;

            // The menu is hidden first so the popup is the only thing on screen to answer.
            Menu.instance?.Hide();
            if (_scroll != null) _scroll.Hide();
            StartCoroutine(AskThenLeave(local, leave));
            return false;
        }

        /// <summary>
        /// The receiver has no callback because the note is stored by SetText itself. Once the
        /// panel closes, leave() re-enters the patched menu method with _leaving set, so that call
        /// runs straight through.
        /// </summary>
        private IEnumerator AskThenLeave(Player player, Action leave)
        {
            _asking = true;

            TextInput.instance.RequestText(new NoteReceiver(player, null),
                "Odin asks: what were you doing?", MaxLength);

            // Let it appear, then wait for it to be answered or stepped away from.
            yield return null;
            while (TextInput.instance != null && TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeSelf)
                yield return null;

            _asking = false;
            Plugin.Log.LogInfo(GetNote(player).Length > 0 ? "Knot tied for next time." : "Left without a knot.");
            _leaving = true;
            // The finally block resets _leaving even if the menu action throws, so later leaves
            // are still intercepted.
            try { leave(); }
            finally { _leaving = false; }
        }

        // ------------------------------------------------------------------
        // Telling it on the way in.
        // ------------------------------------------------------------------

        internal void OnSpawned(Player player)
        {
            if (player == null || player != Player.m_localPlayer || Game.instance == null) return;

            // Respawning after death in the same session yields the same id and returns here, so
            // the recap is shown once per login.
            int game = Game.instance.GetInstanceID();
            if (game == _recappedGame) return;
            _recappedGame = game;
            _recapAt = -1f;
            _held = false;
            _clearSince = -1f;
            _away = null;

            string raw;
            long ticks;
            if (player.m_customData.TryGetValue(LastSeenKey, out raw) && long.TryParse(raw, out ticks))
            {
                // Example: a stamp written two hours ago gives a gap of 2:00:00. A zero or
                // negative gap, such as after the clock moved back, leaves _away null.
                TimeSpan gap = DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc);
                if (gap > TimeSpan.Zero) _away = gap;
            }

            if (!Plugin.Enabled.Value || !Plugin.ShowRecap.Value) return;
            if (GetNote(player).Length == 0 && _away == null) return;

            _recapPlayerId = player.GetPlayerID();
            // Unscaled time is used, so a paused or slowed game clock does not stretch the delay.
            _recapAt = Time.unscaledTime + RecapDelay;
            _recapGiveUpAt = _recapAt + GiveUpAfter;
        }

        /// <summary>
        /// If Create returns null (for example because the HUD font is not there yet), _recapAt is
        /// re-armed one second later. TryRecap cleared it just before calling, and the original
        /// give-up time still applies.
        /// </summary>
        private void ShowRecap(Player player)
        {
            if (_scroll == null) _scroll = RecapScroll.Create(transform);
            if (_scroll == null) { _recapAt = Time.unscaledTime + 1f; return; }
            _scroll.Show(BuildRecap(player), Plugin.RecapSeconds.Value);
        }

        /// <summary>
        /// Builds TMP rich text. The note and item names pass through Escape, and the trailing
        /// newline is trimmed so the panel has no empty last line.
        /// </summary>
        private string BuildRecap(Player player)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<size=21><color=#E8C27A>Odin's Knot</color></size>\n");

            string note = GetNote(player);
            if (note.Length > 0)
                sb.Append("<size=19>“").Append(Escape(note)).Append("”</size>\n\n");
            else
                sb.Append("<i>You tied no knot last time.</i>\n\n");

            sb.Append("<size=15>");
            sb.Append("You're in ").Append(BiomeName(player.GetCurrentBiome()));

            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null && profile.HaveCustomSpawnPoint())
                sb.Append(", ").Append(Distance(Vector3.Distance(
                    player.transform.position, profile.GetCustomSpawnPoint()))).Append(" from your bed.\n");
            else
                sb.Append(". You have no bed in this world.\n");

            Inventory inv = player.GetInventory();
            // Up to three items, heaviest first by GetWeight. Items reporting zero weight are left
            // out entirely.
            List<ItemDrop.ItemData> heavy = inv == null ? null : inv.GetAllItems()
                .Where(i => i != null && i.m_shared != null && i.GetWeight() > 0f)
                .OrderByDescending(i => i.GetWeight())
                .Take(3)
                .ToList();
            // Reached both for an empty bag and for a bag holding only weightless items.
            if (heavy != null && heavy.Count > 0)
                sb.Append("In your bag: ").Append(string.Join(", ", heavy.Select(Describe))).Append(".\n");
            else
                sb.Append("Your bag is light.\n");

            if (_away != null)
                sb.Append("You've been away ").Append(Duration(_away.Value)).Append('.');

            sb.Append("</size>");
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Example: a stack of 50 whose GetWeight is 25 reads "Wood ×50 (25 weight)". The format
        /// keeps at most one decimal, so 12.34 shows as 12.3.
        /// </summary>
        private static string Describe(ItemDrop.ItemData item)
        {
            string name = Escape(Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name);
            // The count is shown only for stacks larger than one.
            string stack = item.m_stack > 1 ? " ×" + item.m_stack : "";
            return string.Format("{0}{1} <color=#BFAE8E>({2:0.#} weight)</color>", name, stack, item.GetWeight());
        }

        /// <summary>
        /// Builds a localization key from the enum name, for example BlackForest becomes
        /// "$biome_blackforest". If the result still starts with "[" or "$", it is treated as
        /// unresolved and the raw enum name is used instead.
        /// </summary>
        private static string BiomeName(Heightmap.Biome biome)
        {
            if (biome == Heightmap.Biome.None) return "the wilds";
            string key = "$biome_" + biome.ToString().ToLowerInvariant();
            string s = Localization.instance != null ? Localization.instance.Localize(key) : key;
            return "the " + (s.StartsWith("[") || s.StartsWith("$") ? biome.ToString() : s);
        }

        /// <summary>
        /// Example: 850.4 becomes "850 m", and 1234 becomes "1.2 km".
        /// </summary>
        private static string Distance(float meters)
        {
            return meters < 1000f ? Mathf.RoundToInt(meters) + " m" : (meters / 1000f).ToString("0.0") + " km";
        }

        /// <summary>
        /// Shows at most two units, and the smaller one is dropped when it is zero. Examples: 45
        /// seconds reads "only a moment", 90 minutes reads "1 hour, 30 minutes", and 26 hours reads
        /// "1 day, 2 hours".
        /// </summary>
        private static string Duration(TimeSpan t)
        {
            if (t.TotalMinutes < 1) return "only a moment";
            if (t.TotalHours < 1) return Plural((int)t.TotalMinutes, "minute");
            if (t.TotalDays < 1) return Plural((int)t.TotalHours, "hour")
                + (t.Minutes > 0 ? ", " + Plural(t.Minutes, "minute") : "");
            return Plural((int)t.TotalDays, "day") + (t.Hours > 0 ? ", " + Plural(t.Hours, "hour") : "");
        }

        private static string Plural(int n, string word)
        {
            // Only adds "s", which is enough for the unit words passed in.
            return n == 1 ? "1 " + word : n + " " + word + "s";
        }

        private static string Escape(string s)
        {
            // Keep the player's own words from being half-parsed as tags.
            return s.Replace("<", "<noparse><</noparse>");
        }

        // ------------------------------------------------------------------
        // Context: input capture and the one question that decides everything.
        // ------------------------------------------------------------------

        private static bool Blocked()
        {
            return Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()
                || TextInput.IsVisible() || Console.IsVisible();
        }

        private static bool Typing()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible();
        }

        /// <summary>
        /// Stricter than Blocked: chat focus, the store and the build piece menu also prevent
        /// opening the editor.
        /// </summary>
        private static bool CanOpen(Player player)
        {
            return !player.IsDead() && !Blocked()
                && !(Chat.instance != null && Chat.instance.HasFocus())
                && !StoreGui.IsVisible() && !Hud.IsPieceSelectionVisible();
        }

        // The scene must be actually up: not mid-intro, no panel open,
        // and the HUD on screen.
        private static bool CanShowRecap(Player player)
        {
            // A HUD the user has hidden also holds the recap back.
            return !player.IsDead() && !player.InIntro() && !Blocked()
                && Hud.instance != null && Hud.instance.IsVisible() && !Hud.IsUserHidden();
        }

        /// <summary>
        /// Fires on the frame the main key goes down while every listed modifier is held. Keys held
        /// beyond the listed modifiers are not checked, and KeyCode.None disables the shortcut.
        /// </summary>
        private static bool Pressed(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey, false)) return false;
            foreach (KeyCode mod in key.Modifiers)
                if (!ZInput.GetKey(mod, false)) return false;
            return true;
        }
    }

    // ------------------------------------------------------------------
    // Offering it on the way out, whether by the menu's Log Out button or Quit.
    // The question is asked even with no knot tied yet: that is how one gets tied.
    // ------------------------------------------------------------------

    [HarmonyPatch(typeof(Menu), "Logout")]
    internal static class LogoutPatch
    {
        private static bool Prefix(Menu __instance)
        {
            // Returning false skips the game's Logout. The method group passed in re-enters this
            // prefix when replayed, and the _leaving flag lets that call through.
            return Knot.Instance == null || Knot.Instance.BeforeLeave(__instance.Logout);
        }
    }

    [HarmonyPatch(typeof(Menu), "QuitGame")]
    internal static class QuitPatch
    {
        private static bool Prefix(Menu __instance)
        {
            // Same pattern as Logout, but QuitGame is replayed through Traverse by reflection.
            return Knot.Instance == null || Knot.Instance.BeforeLeave(() =>
                Traverse.Create(__instance).Method("QuitGame").GetValue());
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class SpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            // Fires for any spawning Player; OnSpawned itself filters for the local one.
            if (Knot.Instance != null) Knot.Instance.OnSpawned(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class DamagePatch
    {
        private static void Postfix(Character __instance)
        {
            // Any damage applied to the local player fades out an open scroll.
            if (__instance != null && __instance == Player.m_localPlayer && Knot.Instance != null)
                Knot.Instance.OnLocalDamaged();
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    internal static class SavePatch
    {
        private static void Prefix(Player __instance)
        {
            // A prefix, so the stamp is already in the custom data when the save writes it.
            Knot.Stamp(__instance);
        }
    }
}
