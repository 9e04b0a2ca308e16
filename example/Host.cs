// The example host: plays the game, the Unity engine and the BepInEx loader for the plug-in, and no more.
// It reads a session script, one command a line ('#' starts a comment), and prints what the game shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class Host
{
    /// <summary>
    /// Each stepped frame advances the game by 0.05 seconds. The wait command turns seconds into
    /// frames with this value, so wait 1 runs 20 frames and wait 0.12 runs ceil(2.4) = 3.
    /// </summary>
    private const float FrameSeconds = 0.05f;
    /// <summary>
    /// Script numbers and panel output use the invariant culture, so "1.5" parses and prints the
    /// same on any machine, and "1,5" is a FormatException.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The loader starts each plug-in once per process, as BepInEx's chainloader does.</summary>
    private static BaseUnityPlugin _plugin;

    /// <summary>
    /// Constructing Game and Hud sets their static instance fields, so both exist as soon as a Host
    /// is created. Achievements.m_instance is set only when start calls Initialize.
    /// </summary>
    private readonly Game _game = new Game();
    private readonly Hud _hud = new Hud();
    private readonly Achievements _achievements = new Achievements();
    /// <summary>
    /// Ids are matched ignoring case, so "unlock FIRST" finds an achievement defined as "first". An
    /// unknown id throws KeyNotFoundException, which Run reports as an ERROR line.
    /// </summary>
    private readonly Dictionary<string, Achievement> _byId = new Dictionary<string, Achievement>(StringComparer.OrdinalIgnoreCase);
    private AchievementsGui _gui;
    private RectTransform _hotbar;
    private bool _started;

    public static void Main(string[] args)
    {
        var host = new Host();
        using (var reader = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
        {
            string line;
            while ((line = reader.ReadLine()) != null) host.Run(line);
        }
    }

    public void Run(string line)
    {
        // A '#' anywhere in the line ends the command, so banner text cannot contain one.
        int hash = line.IndexOf('#');
        // Only spaces separate words, and repeated spaces give no empty words. A blank line or a
        // comment-only line does nothing.
        var w = (hash >= 0 ? line.Substring(0, hash) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        // These exceptions cover bad numbers, unknown commands, stat names or overlays, missing
        // words and unknown ids. Each one prints ERROR with the trimmed line, and the session goes
        // on. For example, "stat Jumps" fails on w[2] with IndexOutOfRangeException. Any other
        // exception ends the run.
        try
        {
            if (!Command(w)) return;
            // A command that changes game state is followed by exactly one frame. Commands that
            // return false step their own frames or none.
            if (_started) FrameDriver.Step(FrameSeconds);
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is KeyNotFoundException)
        {
            Console.WriteLine("ERROR " + line.Trim() + ": " + ex.Message);
        }
    }

    /// <returns>true when the game runs one frame after the command.</returns>
    private bool Command(string[] w)
    {
        var profile = _game.GetPlayerProfile();
        string rest = string.Join(" ", w.Skip(1));
        switch (w[0])
        {
            case "achievement": AddAchievement(w); return false;
            // AddWord strips a leading '$' from the key, so "translate $ach_first First Steps"
            // makes the name $ach_first localize to "First Steps".
            case "translate": Localization.instance.AddWord(w[1], string.Join(" ", w.Skip(2))); return false;
            case "nomap": _game.m_noMap = true; return false;
            case "start": Start(); return false;
            case "stat": profile.IncrementStat(Stat(w[1]), Num(w[2])); return true;
            case "setstat": profile.SetStat(Stat(w[1]), Num(w[2])); return true;
            case "enemy": profile.IncrementStatEnemy(w[1]); return true;
            case "pickup": profile.IncrementStatItemPickup(w[1]); return true;
            case "craft": profile.IncrementStatItemCraft(w[1]); return true;
            case "eat": profile.IncrementStatFoodEaten(w[1]); return true;
            case "pickable": profile.IncrementStatPickable(w[1]); return true;
            case "piece": profile.IncrementStatBuildPiecePlaced(w[1]); return true;
            // Unlocking goes through the game's own popup, which queues a toast and prints a LOG
            // line. An achievement that is already unlocked is left as it is.
            case "unlock": _achievements.AchievementEvent(_byId[w[1]], true); return true;
            case "banner": MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, rest); return true;
            case "details": Details(_byId[w[1]]); return true;
            case "move": Player.m_localPlayer.transform.position = new Vector3(Num(w[1]), 0f, Num(w[2])); return true;
            case "pause": Menu.Open = OnOff(w[1], "on", "off"); return true;
            case "hud": _hud.m_userHidden = OnOff(w[1], "hidden", "shown"); return true;
            case "overlay": Overlay(w[1], OnOff(w[2], "on", "off")); return true;
            case "hotbar": Hotbar(Num(w[1]), Num(w[2]), Num(w[3]), Num(w[4])); return true;
            // Each Mouse call passes its event to FrameDriver.Step, so a click runs two frames and
            // a drag three. No extra frame follows.
            case "click":
                Mouse(EventType.MouseDown, Num(w[1]), Num(w[2]));
                Mouse(EventType.MouseUp, Num(w[1]), Num(w[2]));
                return false;
            case "drag":
                Mouse(EventType.MouseDown, Num(w[1]), Num(w[2]));
                Mouse(EventType.MouseDrag, Num(w[3]), Num(w[4]));
                Mouse(EventType.MouseUp, Num(w[3]), Num(w[4]));
                return false;
            case "wait":
                for (int i = (int)Math.Ceiling(Num(w[1]) / FrameSeconds); i > 0; i--) FrameDriver.Step(FrameSeconds);
                return false;
            // Reads the plug-in's .cfg again, so each entry whose text changed raises
            // SettingChanged before the frame runs.
            case "reload": _plugin.Config.Reload(); return true;
            // Prints what the latest frame drew without stepping a new frame, so the output
            // reflects the state left by the previous command.
            case "panel": PrintPanel(); return false;
            default: throw new ArgumentException("unknown command");
        }
    }

    /// <summary>The loader creates the plug-in, then the game loads the world: its HUD and screens, its
    /// achievements, and the local player.</summary>
    private void Start()
    {
        // The plug-in is held in a static field, so a second start in the same process reuses it
        // and only reloads the world.
        if (_plugin == null)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Takes the first type in the AchievementProgress assembly that derives from
            // BaseUnityPlugin and carries BepInPlugin. First throws when there is no such type.
            var type = Assembly.Load(new AssemblyName("AchievementProgress")).GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            _plugin = (BaseUnityPlugin)manager.AddComponent(type);
        }

        SceneManager.LoadScene("main");
        Menu.Open = InventoryGui.Open = TextInput.Open = StoreGui.Open = Minimap.Open = Chat.instance.Focused = false;
        new GameObject("MessageHud").AddComponent<MessageHud>();
        _gui = new GameObject("AchievementsGui").AddComponent<AchievementsGui>();
        // Initialize runs after the achievement commands given so far. Next the local player
        // spawns at the origin, then _started is set and a first frame runs.
        _achievements.Initialize();
        _game.SpawnPlayer(new Vector3(0f, 0f, 0f));
        _started = true;
        FrameDriver.Step(FrameSeconds);
    }

    /// <summary>
    /// The script form is: achievement id name [secret] kind:key[=amount]..., and the name is a
    /// single word, often a $token for translate. For example, "achievement hunter $ach_hunter
    /// secret enemy:Troll=3 stat:Jumps" makes a secret achievement that needs 3 Troll kills and at
    /// least 1 Jumps.
    /// </summary>
    private void AddAchievement(string[] w)
    {
        var ach = new Achievement { m_id = w[1], m_name = w[2] };
        foreach (var part in w.Skip(3))
        {
            if (part == "secret") { ach.m_isSecret = true; continue; }
            // Group 1 is the kind, group 2 is the key up to '=', and group 3 is the optional
            // amount, which defaults to 1 below.
            var m = Regex.Match(part, @"^(\w+):([^=]+)(?:=(.+))?$");
            if (!m.Success) throw new FormatException("bad requirement " + part);
            string key = m.Groups[2].Value;
            float n = m.Groups[3].Success ? Num(m.Groups[3].Value) : 1f;
            var dict = new Achievement.DictStatRequirement { m_stat = key, m_amount = n };
            switch (m.Groups[1].Value)
            {
                // Stat names parse ignoring case, so stat:jumps=10 works. An unknown name throws
                // ArgumentException.
                case "stat": ach.m_statTrigger.Add(new Achievement.StatRequirement { m_stat = Stat(key), m_amountAboveEquals = n }); break;
                case "enemy": ach.m_enemyStatsTriggers.Add(new Achievement.EnemyStatRequirement { m_stat = key, m_amount = n }); break;
                case "pickup": ach.m_itemPickupTriggers.Add(dict); break;
                case "craft": ach.m_itemCraftTriggers.Add(dict); break;
                case "eat": ach.m_foodEatenTriggers.Add(dict); break;
                case "pickable": ach.m_pickableTriggers.Add(dict); break;
                case "piece": ach.m_piecePlacedTriggers.Add(dict); break;
                case "meta": ach.m_otherAchievementTriggers.Add(_byId[key]); break;
                default: throw new FormatException("bad requirement " + part);
            }
        }
        _byId[ach.m_id] = ach;
        _achievements.m_achievementLists[0].m_achievements.Add(ach);
    }

    private void Details(Achievement ach)
    {
        _gui.OnOpenAchievementDetails(ach);
        Console.WriteLine("DETAILS " + ach.m_id + " (" + _gui.DetailRows.Count() + " rows)");
        foreach (var row in _gui.DetailRows)
        {
            var c = row.StatName.color;
            // The colour prints as #RRGGBB from the 0..1 channels. For example, r=1, g=0.5, b=0
            // gives 255, 127.5 rounded to even 128, and 0, which prints as #FF8000.
            Console.WriteLine($"ROW {row.StatName.text} | {row.Progress.text} | #{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2}");
        }
    }

    /// <summary>The bar's rect in GUI coordinates (top-left origin), placed in screen pixels (bottom-left).</summary>
    private void Hotbar(float x, float y, float width, float height)
    {
        if (_hotbar == null)
        {
            var go = new GameObject("HotkeyBar");
            _hotbar = go.AddComponent<RectTransform>();
            go.AddComponent<HotkeyBar>();
        }
        // Turns the top-left y into a bottom-left one. With Screen.height 1080, "hotbar 100 20 400
        // 60" sets y = 1080 − 20 − 60 = 1000.
        _hotbar.position = new Vector3(x, Screen.height - y - height, 0f);
        _hotbar.sizeDelta = new Vector2(width, height);
    }

    private static void Overlay(string which, bool open)
    {
        switch (which)
        {
            case "inventory": InventoryGui.Open = open; break;
            case "map": Minimap.Open = open; break;
            case "chat": Chat.instance.Focused = open; break;
            case "store": StoreGui.Open = open; break;
            case "text": TextInput.Open = open; break;
            default: throw new ArgumentException("unknown overlay " + which);
        }
    }

    private static void Mouse(EventType type, float x, float y) =>
        FrameDriver.Step(FrameSeconds, new UnityEngine.Event { type = type, button = 0, mousePosition = new Vector2(x, y) });

    private static void PrintPanel()
    {
        if (GUI.LastFrame.Count == 0) Console.WriteLine("PANEL (nothing drawn)");
        foreach (var d in GUI.LastFrame)
        {
            // Rich-text tags are dropped and line breaks become " | ", so "<b>Hunter</b>\n2 / 3"
            // prints as "Hunter | 2 / 3".
            string text = Regex.Replace(d.Text, "<[^>]+>", "").Replace("\n", " | ");
            // Coordinates print with at most one decimal, so 12.34 prints as 12.3 and 8 as 8.
            // TrimEnd removes the trailing space when the text is empty.
            Console.WriteLine(string.Format(Inv, "{0} {1:0.#},{2:0.#} {3:0.#}x{4:0.#} {5}", d.Kind, d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height, text).TrimEnd());
        }
    }

    private static PlayerStatType Stat(string name) => Enum.Parse<PlayerStatType>(name, true);
    private static float Num(string s) => float.Parse(s, Inv);

    private static bool OnOff(string word, string yes, string no) =>
        word == yes ? true : word == no ? false : throw new ArgumentException("expected " + yes + " or " + no);
}
