// The start: a console host that does BepInEx's and Valheim's part for Odin's Knot. It loads the
// plug-in as BepInEx's loader would, then takes the player's actions one a line from standard
// input, runs the game's frames between them and prints what the player would see.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsKnot.Example
{
    public static class Program
    {
        private const float FrameTime = 0.05f;
        private const string SaveFile = "character.txt";
        private static readonly string[] InGame = { "type", "hit", "enemy", "menu", "logout" };

        public static void Main()
        {
            // BepInEx's loader: the plug-in's [BepInPlugin] class on a new GameObject.
            Paths.ConfigPath = Directory.GetCurrentDirectory();
            // Paths.ConfigPath must be set first, because adding the component runs
            // BaseUnityPlugin's constructor, which puts the .cfg file there, and then runs Awake.
            // First throws if no type carries [BepInPlugin].
            Type plugin = Assembly.Load("OdinsKnot").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            new GameObject("BepInEx_Manager").AddComponent(plugin);

            bool quit = false;
            bool scrollShown = false;
            // A quit from inside the game ends both loops through this handler: Menu's QuitGame
            // raises Application.Quit, which invokes quitting.
            Action onQuit = () => quit = true;
            Application.quitting += onQuit;

            string line;
            while (!quit && (line = System.Console.ReadLine()) != null)
            {
                // Only the first space splits, so the rest stays whole. "type" keeps it untrimmed
                // so typed spaces survive: "type  hi " gives " hi ", while "wait 2 " gives "2". A
                // bare word gets "".
                string[] words = line.TrimStart().Split(' ', 2);
                string arg = words.Length < 2 ? "" : words[0] == "type" ? words[1] : words[1].Trim();
                float seconds = FrameTime;
                try
                {
                    // A refused action continues past the frame loop, so it costs no game time. An
                    // unreadable one goes to the catch and still runs its frame.
                    if (words[0] == "login" && Game.instance != null) { Say("Already in a game."); continue; }
                    if (InGame.Contains(words[0]) && Game.instance == null) { Say("Not in a game: login first."); continue; }
                    switch (words[0])
                    {
                        case "login": Game.Login(Path.GetFullPath(SaveFile)); break;
                        case "press": foreach (string key in arg.Split('+')) ZInput.m_keys.Add(Enum.Parse<KeyCode>(key.Trim())); break;
                        case "type": TextInput.instance.Type(arg); break;
                        case "move": ZInput.m_buttons.Add("Forward"); break;
                        case "hit": Player.m_localPlayer.ApplyDamage(Number(arg)); break;
                        case "enemy": Enemy(arg); break;
                        case "menu": if (Menu.IsVisible()) Menu.instance.Hide(); else Menu.instance.Show(); break;
                        case "inventory": InventoryGui.m_visible = !InventoryGui.m_visible; break;
                        case "logout": Menu.instance.Show(); Menu.instance.Logout(); break;
                        case "quit":
                            if (Game.instance == null) quit = true;
                            else { Menu.instance.Show(); Traverse.Create(Menu.instance).Method("QuitGame").GetValue(); }
                            break;
                        case "wait": seconds = Number(arg); break;
                        case "look": Look(); break;
                        default: Say("Unknown action: " + line); break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException)
                {
                    Say("Can't read: " + line);
                }

                // The frame count is seconds / 0.05 rounded, and at least one. "wait 1" runs 20
                // frames; "wait 0.01" rounds 0.2 to 0 and still runs 1.
                for (int frame = Math.Max(1, (int)Math.Round(seconds / FrameTime)); frame > 0 && !quit; frame--)
                {
                    Engine.RunFrame(FrameTime);
                    // Cleared after each frame, so pressed keys and the move button count for
                    // exactly one frame, like a single press.
                    ZInput.m_keys.Clear();
                    ZInput.m_buttons.Clear();
                    // Only a change is reported. Find sees active objects only, and scrollShown
                    // holds what was last said.
                    if ((GameObject.Find("OdinsKnot_Scroll") != null) == scrollShown) continue;
                    scrollShown = !scrollShown;
                    Say(scrollShown ? "[Scroll] " + ScrollText() : "[Scroll gone]");
                }
            }

            Application.quitting -= onQuit;
            Application.Quit();
        }

        // An enemy this many metres from the player, or none: the one before goes.
        private static void Enemy(string arg)
        {
            // The list is copied first, because destroying a character sends OnDestroy, which
            // removes it from the list GetAllCharacters returns.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != Player.m_localPlayer).ToList())
                UnityEngine.Object.Destroy(c.gameObject);
            if (arg == "none") return;

            Character enemy = new GameObject("Greyling").AddComponent<Character>();
            // The local player keeps the faction's default, Players, so this differing faction
            // makes BaseAI.IsEnemy pair them as enemies.
            enemy.m_faction = Character.Faction.ForestMonsters;
            enemy.transform.SetParent(Game.instance.transform, false);
            Vector3 p = Player.m_localPlayer.transform.position;
            // The enemy is offset along x only: a player at (10, 0, 5) with "enemy 3" gives (13,
            // 0, 5), 3 metres away.
            enemy.transform.position = new Vector3(p.x + Number(arg), p.y, p.z);
        }

        private static void Look()
        {
            Say("Popup: " + (TextInput.IsVisible() ? TextInput.instance.m_topic + " [" + TextInput.instance.m_text + "]" : "none"));
            GameObject scroll = GameObject.Find("OdinsKnot_Scroll");
            Say(scroll == null ? "Scroll: none" : FormattableString.Invariant(
                $"Scroll (alpha {scroll.GetComponent<CanvasGroup>().alpha:0.00}): {ScrollText()}"));
            GameObject layer = GameObject.Find("OdinsKnot_Canvas");
            Say("Scroll layer scale: " + (layer == null ? "none yet"
                : layer.GetComponent<CanvasScaler>().scaleFactor.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        private static string ScrollText()
        {
            return GameObject.Find("OdinsKnot_ScrollText").GetComponent<TMP_Text>().text;
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static void Say(string text)
        {
            System.Console.WriteLine(text);
        }
    }
}
