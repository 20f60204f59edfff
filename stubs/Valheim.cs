// Stand-in for Valheim (assembly_valheim): the game's parts that Odin's Knot calls or patches,
// plain enough to let it run. A game session holds the menu, HUD, popup and the local player; the
// character (position, biome, bed, bag, custom data) is kept in a plain text file between runs.
// Valheim can't be had here. What the player sees is printed: HUD messages, the popup, logouts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }

    private static readonly List<Character> Characters = new List<Character>();

    public Faction m_faction;
    public float m_health = 25f;

    private void Awake()
    {
        Characters.Add(this);
    }

    private void OnDestroy()
    {
        Characters.Remove(this);
    }

    public static List<Character> GetAllCharacters()
    {
        return Characters;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    /// <summary>
    /// This takes a plain amount and only lowers health here; Valheim's ApplyDamage takes HitData.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage)
    {
        m_health -= damage;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Heightmap.Biome m_currentBiome;
    private readonly Inventory _inventory = new Inventory();

    /// <summary>
    /// This is an instance number here, new for each login in a run; Valheim's player ID stays with
    /// the character.
    /// </summary>
    public long GetPlayerID()
    {
        return GetInstanceID();
    }

    // No valkyrie brings anyone in here.
    public bool InIntro()
    {
        return false;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        return m_currentBiome;
    }

    public Inventory GetInventory()
    {
        return _inventory;
    }

    // The game's spawn effects would run here; Odin's Knot listens after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }

    // One line of the save file: "position x y z", "biome Swamp", "item <stack> <weight of one>
    // <name>" or "data <key> <value>".
    public void Load(string key, string value)
    {
        string[] f = value.Split(' ', key == "item" ? 3 : 2);
        if (key == "position") transform.position = PlayerProfile.ParseVector(value);
        if (key == "biome") m_currentBiome = Enum.Parse<Heightmap.Biome>(value);
        if (key == "data") m_customData[f[0]] = f[1];
        if (key == "item")
            _inventory.GetAllItems().Add(new ItemDrop.ItemData
            {
                m_stack = int.Parse(f[0]),
                m_shared = { m_weight = float.Parse(f[1], CultureInfo.InvariantCulture), m_name = f[2] }
            });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(TextWriter writer)
    {
        writer.WriteLine("position " + PlayerProfile.FormatVector(transform.position));
        writer.WriteLine("biome " + m_currentBiome);
        foreach (ItemDrop.ItemData i in _inventory.GetAllItems())
            writer.WriteLine(FormattableString.Invariant($"item {i.m_stack} {i.m_shared.m_weight} {i.m_shared.m_name}"));
        foreach (KeyValuePair<string, string> kv in m_customData) writer.WriteLine("data " + kv.Key + " " + kv.Value);
    }
}

public class BaseAI
{
    public static bool IsEnemy(Character a, Character b)
    {
        return a.m_faction != b.m_faction;
    }
}

/// <summary>
/// One game session. Login builds it and spawns the character from its save file; Logout
/// saves the character and ends it.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    private PlayerProfile _profile;
    private bool _shuttingDown;

    private void Awake()
    {
        instance = this;
    }

    public static void Login(string saveFile)
    {
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<Menu>();
        main.AddComponent<Hud>();
        main.AddComponent<MessageHud>();
        main.AddComponent<TextInput>();
        Game game = main.AddComponent<Game>();
        game._profile = new PlayerProfile(saveFile);

        GameObject body = new GameObject("Player");
        body.transform.SetParent(main.transform, false);
        Player player = Player.m_localPlayer = body.AddComponent<Player>();
        game._profile.LoadPlayerData(player);
        player.OnSpawned();
    }

    public bool IsShuttingDown()
    {
        return _shuttingDown;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return _profile;
    }

    public void Logout()
    {
        _shuttingDown = true;
        _profile.SavePlayerData(Player.m_localPlayer);
        Player.m_localPlayer = null;
        Destroy(gameObject);
        System.Console.WriteLine("[Game] Logged out; character saved.");
    }
}

/// <summary>
/// The profile is kept as lines of text here; Valheim keeps it in a binary .fch file.
/// </summary>
public class PlayerProfile
{
    private readonly string _fileName;
    private Vector3? _bed;

    public PlayerProfile(string fileName)
    {
        _fileName = fileName;
    }

    public bool HaveCustomSpawnPoint()
    {
        return _bed != null;
    }

    public Vector3 GetCustomSpawnPoint()
    {
        return _bed.Value;
    }

    // The save file: "bed x y z" for the bed, and the character's own lines (Player.Load).
    public void LoadPlayerData(Player player)
    {
        if (!File.Exists(_fileName)) return;
        foreach (string line in File.ReadAllLines(_fileName).Where(l => l.Contains(' ')))
        {
            string[] f = line.Split(' ', 2);
            if (f[0] == "bed") _bed = ParseVector(f[1]);
            else player.Load(f[0], f[1]);
        }
    }

    public void SavePlayerData(Player player)
    {
        using (StreamWriter writer = new StreamWriter(_fileName))
        {
            if (_bed != null) writer.WriteLine("bed " + FormatVector(_bed.Value));
            player.Save(writer);
        }
    }

    internal static Vector3 ParseVector(string text)
    {
        float[] v = text.Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(v[0], v[1], v[2]);
    }

    internal static string FormatVector(Vector3 v)
    {
        return FormattableString.Invariant($"{v.x} {v.y} {v.z}");
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return _items;
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public class SharedData
        {
            public string m_name;
            public float m_weight;
        }
    }
}

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

/// <summary>
/// The game's English text for "$token"s; an unknown token comes back as "[token]".
/// </summary>
public class Localization
{
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>
    {
        { "biome_meadows", "Meadows" }, { "biome_blackforest", "Black Forest" }, { "biome_swamp", "Swamp" },
        { "biome_mountain", "Mountain" }, { "biome_plains", "Plains" }, { "biome_mistlands", "Mistlands" },
        { "biome_ashlands", "Ashlands" }, { "biome_deepnorth", "Deep North" }, { "biome_ocean", "Ocean" }
    };

    public static Localization instance { get; } = new Localization();

    public string Localize(string text)
    {
        string word;
        return Regex.Replace(text, @"\$(\w+)", m => _words.TryGetValue(m.Groups[1].Value, out word) ? word : "[" + m.Groups[1].Value + "]");
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    private bool _visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance._visible;
    }

    public void Show()
    {
        _visible = true;
    }

    public void Hide()
    {
        _visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        Hide();
        Game.instance.Logout();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void QuitGame()
    {
        Game.instance.Logout();
        Application.Quit();
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>
/// The game's text popup: Return hands the field to whoever asked, Escape closes it.
/// </summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public string m_topic;
    public string m_text;
    private TextReceiver _receiver;
    private int _charLimit;

    private void Awake()
    {
        instance = this;
        m_panel = new GameObject("TextInput");
        m_panel.transform.SetParent(transform, false);
        m_panel.SetActive(false);
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_panel.activeSelf;
    }

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        _receiver = sender;
        _charLimit = charLimit;
        m_topic = topic;
        Type(sender.GetText());
        m_panel.SetActive(true);
        System.Console.WriteLine("[Popup] " + topic + " [" + m_text + "]");
    }

    // What the player types replaces the field, up to its limit.
    public void Type(string text)
    {
        m_text = text.Length > _charLimit ? text.Substring(0, _charLimit) : text;
    }

    private void Update()
    {
        if (!m_panel.activeSelf) return;
        if (ZInput.GetKeyDown(KeyCode.Return, false)) _receiver.SetText(m_text);
        else if (!ZInput.GetKeyDown(KeyCode.Escape, false)) return;
        m_panel.SetActive(false);
        System.Console.WriteLine("[Popup closed]");
    }
}

/// <summary>
/// What the player holds this frame; the host fills it before a frame and clears it after.
/// </summary>
public class ZInput
{
    public static readonly HashSet<KeyCode> m_keys = new HashSet<KeyCode>();
    public static readonly HashSet<string> m_buttons = new HashSet<string>();
    public static Vector2 m_leftStick;

    /// <summary>
    /// GetKeyDown and GetKey read the same set and ignore logWarning. In Valheim GetKeyDown is true
    /// only in the frame the key goes down; here that comes only from the host clearing the set
    /// after each frame.
    /// </summary>
    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return m_keys.Contains(key);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return m_keys.Contains(key);
    }

    public static bool GetButton(string name)
    {
        return m_buttons.Contains(name);
    }

    /// <summary>
    /// GetButtonDown and GetButton also read the same set, unlike the game, where only the first
    /// frame of a press counts as down.
    /// </summary>
    public static bool GetButtonDown(string name)
    {
        return m_buttons.Contains(name);
    }

    public static Vector2 GetJoyLeftStick()
    {
        return m_leftStick;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public TMP_Text m_messageCenterText;

    private void Awake()
    {
        instance = this;
        m_messageCenterText = gameObject.AddComponent<TextMeshProUGUI>();
        m_messageCenterText.font = new TMP_FontAsset();
    }

    public void ShowMessage(MessageType type, string text)
    {
        System.Console.WriteLine("[HUD " + type + "] " + text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public bool m_userHidden;
    public bool m_pieceSelection;

    private void Awake()
    {
        instance = this;
    }

    public bool IsVisible()
    {
        return gameObject.activeSelf;
    }

    public static bool IsUserHidden()
    {
        return instance != null && instance.m_userHidden;
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelection;
    }
}

public class InventoryGui
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public class Minimap
{
    public static bool m_open;

    public static bool IsOpen()
    {
        return m_open;
    }
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public class Chat
{
    public static Chat instance;

    public bool m_focus;

    public bool HasFocus()
    {
        return m_focus;
    }
}

public class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public class GuiScaler
{
    public static float m_largeGuiScale = 1f;
}
