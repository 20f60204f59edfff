/*
 * Runs the example program end to end and checks what it prints and the files it leaves. Each test
 * writes a save and a .cfg into a new temporary folder, feeds a script of actions to Program.Main
 * through Console input, and captures Console output. Screen size, GUI scale, the console and the
 * plug-in's settings are static and shared, so tests run one at a time and J7 puts back the values
 * it changes.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using OdinsKnot.Example;
using UnityEngine;
using Xunit;

// The host's world and the plug-in's settings are shared statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinsKnot.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The .cfg is read back from the current folder to check which values were bound,
        /// defaulted or clamped.
        /// </summary>
        private const string Cfg = "talvira.valheim.odinsknot.cfg";
        /// <summary>
        /// A scroll line starts with this prefix, so finding it shows that the login scroll was
        /// drawn.
        /// </summary>
        private const string Scroll = "[Scroll] ";

        /// <summary>
        /// Each call makes a new temporary subfolder and makes it current, so a relative
        /// character.txt or .cfg from an earlier test is never seen.
        /// </summary>
        private static void NewFolder()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("odinsknot").FullName);
        }

        // Runs the example on these actions in a new folder holding this save and .cfg; gives
        // back what it printed.
        private static string Play(string actions, string save = null, string cfg = null)
        {
            // With no save text there is no character.txt.
            NewFolder();
            if (save != null) File.WriteAllText("character.txt", save);
            // The "[General]" header is added here, so callers pass only "key = value" lines.
            if (cfg != null) File.WriteAllText(Cfg, "[General]\n" + cfg);
            StringWriter output = new StringWriter();
            // The old writer is restored in finally, even if Main throws. Console.In is not
            // restored; each Play sets it again.
            TextWriter before = System.Console.Out;
            System.Console.SetIn(new StringReader(actions));
            System.Console.SetOut(output);
            try { Program.Main(); }
            finally { System.Console.SetOut(before); }
            return output.ToString();
        }

        /// <summary>
        /// The save always has position 0 0 0 and biome Swamp. A negative minutesAway writes no
        /// LastSeen stamp; 125 writes a stamp from 125 minutes ago, which J4 expects as "2 hours, 5
        /// minutes".
        /// </summary>
        private static string Save(string note = null, double minutesAway = -1, string bed = null, bool bag = false)
        {
            return "position 0 0 0\nbiome Swamp\n"
                + (bed != null ? "bed " + bed + "\n" : "")
                + (bag ? "item 10 10 Copper ore\nitem 20 2 Stone\nitem 30 1 Wood\nitem 5 0.3 Resin\n" : "")
                + (note != null ? "data OdinsKnot.Note " + note + "\n" : "")
                + (minutesAway >= 0 ? "data OdinsKnot.LastSeen " + DateTime.UtcNow.AddMinutes(-minutesAway).Ticks + "\n" : "");
        }

        /// <summary>
        /// Splitting on the text gives one more piece than there are matches: "a,b,a" split on "a"
        /// gives 3 pieces, so 2.
        /// </summary>
        private static int Count(string output, string text)
        {
            return output.Split(text).Length - 1;
        }

        [Fact]
        public void J1_loading_binds_the_settings_and_patches_until_destroyed()
        {
            NewFolder();
            // The .cfg is written to the current temporary folder.
            Paths.ConfigPath = ".";
            GameObject host = new GameObject("BepInEx_Manager");
            host.AddComponent<Plugin>();
            // Adding the component must patch under Plugin.Guid at once, and destroying its host
            // must remove every patch.
            Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
            UnityEngine.Object.Destroy(host);
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));

            string cfg = File.ReadAllText(Cfg);
            // The range line belongs to the setting that the next test clamps from 50 down to 30.
            foreach (string line in new[] { "Enabled = true", "KnotKey = Quote", "AskOnLogout = true", "ShowRecap = true",
                "RecapSeconds = 12", "SafeRadius = 30", "TextScale = 1", "# Acceptable value range: From 4 to 30" })
                Assert.Contains(line, cfg);
        }

        [Fact]
        public void J1_values_in_the_cfg_are_read_clamped_and_Enabled_false_turns_all_off()
        {
            // Even with a knot and a stamp an hour old, Enabled = false leaves only the load line:
            // no popup and no scroll.
            string output = Play("login\npress Quote\nwait 4\nlogout", Save("Smelting copper", 60),
                "Enabled = false\nRecapSeconds = 50\nSafeRadius = 5\nKnotKey = K + LeftControl");
            Assert.Contains("Odin's Knot 0.1.3 loaded. Tie a knot before you go.", output);
            Assert.DoesNotContain("[Popup]", output);
            Assert.DoesNotContain(Scroll, output);
            string cfg = File.ReadAllText(Cfg);
            // Out-of-range RecapSeconds is stored as 30, while the other values are kept as
            // written.
            foreach (string line in new[] { "Enabled = false", "RecapSeconds = 30", "SafeRadius = 5", "KnotKey = K + LeftControl" })
                Assert.Contains(line, cfg);
        }

        [Fact]
        public void J2_the_knot_key_ties_the_knot_and_shows_it_again()
        {
            // The second knot popup opens holding the knot already tied. Escape throws away
            // "Something else", and Escape at the logout prompt keeps the earlier knot in the
            // save.
            string output = Play("login\npress Quote\ntype Bring copper to the forge\npress Return\n"
                + "press Quote\ntype Something else\npress Escape\nlogout\npress Escape");
            Assert.Contains("[Popup] Odin's Knot: what are you doing? []", output);
            Assert.Contains("[HUD TopLeft] Knot tied: Bring copper to the forge", output);
            Assert.Contains("[Popup] Odin's Knot: what are you doing? [Bring copper to the forge]", output);
            string save = File.ReadAllText("character.txt");
            Assert.DoesNotContain("Something else", save);
            Assert.Contains("data OdinsKnot.Note Bring copper to the forge", save);
        }

        [Fact]
        public void J2_text_is_cleaned_emptied_unties_and_the_key_is_blocked_or_needs_its_modifier()
        {
            string x130 = new string('x', 130);
            // An open menu or inventory blocks the key, and plain K without its modifier opens
            // nothing. Tabs become spaces and the ends are trimmed, whitespace-only text unties
            // the knot, and 130 letters are cut to 120. After "hit 100" the key opens nothing.
            string output = Play("login\nmenu\npress K+LeftControl\nmenu\ninventory\npress K+LeftControl\ninventory\npress K\n"
                + "press LeftControl+K\ntype \tFish\tand chips \npress Return\n"
                + "press LeftControl+K\ntype    \npress Return\n"
                + "press LeftControl+K\ntype " + x130 + "\npress Return\n"
                + "hit 100\npress LeftControl+K", Save("Old"), "KnotKey = K + LeftControl");
            // The three popups come from Fish, the blank text and the long text.
            Assert.Equal(3, Count(output, "[Popup] Odin's Knot"));
            Assert.Contains("[Popup] Odin's Knot: what are you doing? [Old]", output);
            Assert.Contains("Knot tied: Fish and chips\n", output);
            Assert.Contains("Knot untied.", output);
            Assert.Contains("Knot tied: " + new string('x', 120) + "\n", output);
        }

        [Fact]
        public void J3_logging_out_asks_first_then_saves_the_knot_and_the_stamp()
        {
            string output = Play("login\nlogout\nlook\ntype Clearing the swamp crypt\npress Return\nwait 0.1");
            int asked = output.IndexOf("[Popup] Odin asks: what were you doing? []");
            int tied = output.IndexOf("Knot tied for next time.");
            // The prompt appears before the look that shows it still open, and that look comes
            // before "Knot tied", which comes before the logout. "wait 0.1" lets the logout
            // finish.
            Assert.InRange(asked, 0, output.IndexOf("Popup: Odin asks"));
            Assert.InRange(output.IndexOf("[Game] Logged out"), tied, int.MaxValue);
            Assert.InRange(output.IndexOf("Popup: Odin asks"), 0, tied);

            string save = File.ReadAllText("character.txt");
            Assert.Contains("data OdinsKnot.Note Clearing the swamp crypt", save);
            long stamp = long.Parse(save.Split("data OdinsKnot.LastSeen ")[1].Trim());
            // The stamp must be UTC ticks taken no more than a minute ago.
            Assert.InRange(DateTime.UtcNow.Ticks - stamp, 0, TimeSpan.TicksPerMinute);
        }

        [Fact]
        public void J3_Escape_and_quit_leave_without_a_knot_and_AskOnLogout_false_leaves_at_once()
        {
            // Quit also asks. Escape answers "no knot", and the later look finds no popup.
            string output = Play("login\nquit\npress Escape\nlook");
            Assert.Contains("Left without a knot.", output);
            Assert.Contains("[Game] Logged out", output);
            Assert.DoesNotContain("Popup: ", output);

            output = Play("login\nlogout", null, "AskOnLogout = false");
            Assert.DoesNotContain("[Popup]", output);
            Assert.Contains("[Game] Logged out", output);
            // Even without asking, logout still writes the stamp.
            Assert.Contains("data OdinsKnot.LastSeen ", File.ReadAllText("character.txt"));
        }

        [Fact]
        public void J4_the_login_scroll_tells_the_knot_and_the_recap_then_goes()
        {
            // At 2.5 s the scroll is not drawn yet; at 4 s it is at full alpha. The weights are
            // count times weight each (10×10, 20×2, 30×1), and the bed is 300 m away. After 12
            // more seconds (the default RecapSeconds) it is gone.
            string output = Play("login\nwait 2.5\nlook\nwait 1.5\nlook\nwait 12", Save("Smelting copper", 125, "300 0 0", true));
            Assert.Contains("Scroll: none", output);
            Assert.Contains("Scroll (alpha 1.00)", output);
            Assert.Contains(Scroll + "<size=21><color=#E8C27A>Odin's Knot</color></size>\n<size=19>“Smelting copper”</size>\n\n"
                + "<size=15>You're in the Swamp, 300 m from your bed.\n"
                + "In your bag: Copper ore ×10 <color=#BFAE8E>(100 weight)</color>, Stone ×20 <color=#BFAE8E>(40 weight)</color>, "
                + "Wood ×30 <color=#BFAE8E>(30 weight)</color>.\nYou've been away 2 hours, 5 minutes.</size>\n", output);
            Assert.Contains("[Scroll gone]", output);
        }

        [Fact]
        public void J4_the_recap_words_its_branches_and_needs_a_knot_or_a_stamp()
        {
            // Three days, four hours and one minute away shows only days and hours.
            string output = Play("login\nwait 4", Save(null, 3 * 24 * 60 + 4 * 60 + 1));
            Assert.Contains("You tied no knot last time.", output);
            Assert.Contains("You're in the Swamp. You have no bed in this world.\nYour bag is light.\nYou've been away 3 days, 4 hours.", output);

            // A bed 1500 m away is shown in km, and 7.5 minutes is shown as 7.
            output = Play("login\nwait 4", Save("Far", 7.5, "1500 0 0"));
            Assert.Contains("1.5 km from your bed.", output);
            Assert.Contains("You've been away 7 minutes.", output);

            // With no knot and no stamp there is no scroll, even with a bed and a bag.
            Assert.DoesNotContain(Scroll, Play("login\nwait 4", Save(null, -1, "10 0 0", true)));
            Assert.DoesNotContain(Scroll, Play("login\nwait 4", Save("Hidden", 60), "ShowRecap = false"));
        }

        [Fact]
        public void J5_an_enemy_near_holds_the_scroll_until_it_has_been_gone_3_seconds()
        {
            // The enemy at 10 m is inside the default SafeRadius of 30. At 2.5 s after it leaves
            // there is still no scroll; by 3.5 s there is.
            string output = Play("login\nenemy 10\nwait 4\nenemy none\nwait 2.5\nlook\nwait 1", Save("Smelting copper"));
            Assert.Contains("Enemies near at login; the scroll will wait until it's safe.", output);
            Assert.InRange(output.IndexOf("Scroll: none"), 0, output.IndexOf(Scroll));
        }

        [Fact]
        public void J5_an_enemy_that_stays_drops_the_scroll_and_SafeRadius_0_ignores_it()
        {
            // If the enemy never leaves within 610 s, the scroll is dropped.
            string output = Play("login\nenemy 10\nwait 610", Save("Smelting copper"));
            Assert.Contains("Enemies stayed near; the login scroll was dropped.", output);
            Assert.DoesNotContain(Scroll, output);

            output = Play("login\nenemy 10\nwait 4", Save("Smelting copper"), "SafeRadius = 0");
            Assert.DoesNotContain("Enemies near", output);
            Assert.Contains(Scroll, output);
        }

        [Fact]
        public void J6_moving_being_hit_a_menu_and_the_knot_key_get_the_scroll_out_of_the_way()
        {
            // Three logins each show the scroll. A menu hides it and brings it back, while moving,
            // being hit or the knot key each remove it. The key also opens the popup with the
            // saved knot.
            string output = Play("login\nwait 4\nmenu\nlook\nmenu\nlook\nmove\nwait 0.3\nlook\nlogout\npress Escape\n"
                + "login\nwait 4\nhit 5\nwait 0.3\nlook\nlogout\npress Escape\nlogin\nwait 4\npress Quote\nlook",
                Save("Smelting copper"));
            Assert.Contains("Scroll (alpha 0.00)", output);
            Assert.Contains("Scroll (alpha 1.00)", output);
            Assert.Equal(3, Count(output, "Scroll: none"));
            Assert.Equal(3, Count(output, "[Scroll gone]"));
            Assert.Contains("Popup: Odin's Knot: what are you doing? [Smelting copper]", output);
        }

        [Fact]
        public void J7_the_scroll_layer_follows_the_screen_the_GUI_scale_and_TextScale()
        {
            // These statics are shared by all tests, so finally puts back 1920 and 1.
            Screen.width = 3840;
            GuiScaler.m_largeGuiScale = 1.25f;
            try
            {
                string output = Play("login\nwait 4\nlook", Save("Smelting copper"), "TextScale = 3");
                // TextScale 3 is reported as 2, and the layer uses the combined scale of 2.5.
                Assert.Contains("Text scale 2.5: screen 3840x1080, game GUI scale 1.25, TextScale 2.", output);
                Assert.Contains("Scroll layer scale: 2.5", output);
            }
            finally
            {
                Screen.width = 1920;
                GuiScaler.m_largeGuiScale = 1f;
            }
        }
    }
}
