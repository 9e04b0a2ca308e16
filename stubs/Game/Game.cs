// Stand-in for the game the plug-in patches: its achievements, player profile and stats, message HUD,
// localization, achievements screen, player, HUD and menus, in the global namespace as the game has them.
// It holds only what the plug-in and the example host call, and keeps its state in plain fields the host sets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>
/// Achievements.AchievementEvent unlocks an achievement once and, with showPopup, passes its
/// localized name to MessageHud.QueueUnlockMsg, which logs a line at once and prints the toast on
/// MessageHud's next Update. PlayerProfile writes each stat change into both PlayerStats entries,
/// and AchievementsGui reads entry 1 when it rebuilds the details list, one row per requirement,
/// counting a missing key as zero. Constructors and Awake set the static instances the other
/// classes reach through, so a Game must exist before details open, and IsCleanNoMap returns false
/// until then.
/// </summary>
public enum PlayerStatType
{
    Deaths,
    Jumps,
    Builds,
    Crafts,
    EnemyKills,
    TreeChops,
    DistanceWalk,
    DistanceSail,
    ReachedNorth,
    ReachedSouth,
    ReachedEast,
    ReachedWest
}

public class Achievement
{
    public class StatRequirement
    {
        public PlayerStatType m_stat;
        public float m_amountAboveEquals;
    }

    public class EnemyStatRequirement
    {
        public string m_stat;
        public float m_amount;
    }

    public class DictStatRequirement
    {
        public string m_stat;
        public float m_amount;
    }

    public string m_id;
    public string m_name;
    public bool m_isSecret;
    public bool m_unlocked;
    public Sprite m_icon;
    public Sprite m_iconLocked;
    public List<StatRequirement> m_statTrigger = new List<StatRequirement>();
    public List<EnemyStatRequirement> m_enemyStatsTriggers = new List<EnemyStatRequirement>();
    public List<DictStatRequirement> m_itemPickupTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_itemCraftTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_foodEatenTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_pickableTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_piecePlacedTriggers = new List<DictStatRequirement>();
    public List<Achievement> m_otherAchievementTriggers = new List<Achievement>();
}

public class Achievements
{
    public class AchievementList
    {
        public List<Achievement> m_achievements = new List<Achievement>();
    }

    public static Achievements m_instance;
    public List<AchievementList> m_achievementLists = new List<AchievementList> { new AchievementList() };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() => m_instance = this;

    /// <summary>Unlocks the achievement; with showPopup the game queues its own unlock toast.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AchievementEvent(Achievement ach, bool showPopup)
    {
        if (ach.m_unlocked) return;
        ach.m_unlocked = true;
        if (showPopup)
            MessageHud.instance?.QueueUnlockMsg(ach.m_icon, Localization.instance.Localize(ach.m_name), "Achievement unlocked");
    }

    /// <summary>True when the world runs with the no-map modifier.</summary>
    public static bool IsCleanNoMap() => Game.instance != null && Game.instance.m_noMap;
}

public class PlayerProfile
{
    public class PlayerStats
    {
        private readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        /// <summary>Enemy kills, one dictionary per way of counting them; this stand-in counts in one.</summary>
        public List<Dictionary<string, float>> m_enemyStats = new List<Dictionary<string, float>> { new Dictionary<string, float>() };
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();

        public float this[PlayerStatType stat]
        {
            get => m_stats.TryGetValue(stat, out var v) ? v : 0f;
            set => m_stats[stat] = value;
        }
    }

    /// <summary>Index 0: this world's stats; index 1: the all-time record. Every change updates both.</summary>
    public PlayerStats[] m_playerStats = { new PlayerStats(), new PlayerStats() };

    /// <summary>notify is not used by this stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStat(PlayerStatType stat, float amount = 1f, bool notify = true)
    {
        foreach (var s in m_playerStats) s[stat] += amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStat(PlayerStatType stat, float value)
    {
        foreach (var s in m_playerStats) s[stat] = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatEnemy(string name) => Count(s => s.m_enemyStats[0], name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatItemPickup(string name) => Count(s => s.m_itemPickupStats, name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatItemCraft(string name) => Count(s => s.m_itemCraftStats, name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatPickable(string name) => Count(s => s.m_pickableStats, name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatFoodEaten(string name) => Count(s => s.m_foodEatenStats, name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatBuildPiecePlaced(string name) => Count(s => s.m_piecesPlacedStats, name);

    private void Count(Func<PlayerStats, Dictionary<string, float>> dict, string name)
    {
        foreach (var s in m_playerStats)
        {
            var d = dict(s);
            d[name] = (d.TryGetValue(name, out var v) ? v : 0f) + 1f;
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }

    public class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    public static MessageHud instance;
    private readonly Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();

    private void Awake() => instance = this;

    /// <summary>Queues an unlock toast and adds its line to the message log.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Enqueue(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
        Console.WriteLine("LOG " + topic + ": " + description);
    }

    /// <summary>amount, icon, silent and important are not used by this stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool silent = false, bool important = false)
    {
        Console.WriteLine("MESSAGE " + text);
    }

    private void Update()
    {
        while (m_unlockMsgQueue.Count > 0)
        {
            var msg = m_unlockMsgQueue.Dequeue();
            Console.WriteLine("TOAST " + msg.m_topic + " | " + msg.m_description);
        }
    }
}

public class Localization
{
    private static readonly Regex Token = new Regex(@"\$(\w+)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    /// <summary>Replaces each $token it knows; the rest of the text is returned as it is.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
    }
}

public class AchievementDetailUnlockCondition : MonoBehaviour
{
    public TMP_Text StatName;
    public TMP_Text Progress;
}

/// <summary>The achievements screen: its details panel lists one row per requirement.</summary>
public class AchievementsGui : MonoBehaviour
{
    private AchievementDetailUnlockCondition m_achievementDetailsElementPrefab;
    private Transform m_achievementDetailsListRoot;

    private void Awake()
    {
        m_achievementDetailsListRoot = new GameObject("AchievementDetailsList").transform;
        var prefab = new GameObject("AchievementDetailRow");
        prefab.SetActive(false);
        m_achievementDetailsElementPrefab = prefab.AddComponent<AchievementDetailUnlockCondition>();
        m_achievementDetailsElementPrefab.StatName = prefab.AddComponent<TMP_Text>();
        m_achievementDetailsElementPrefab.Progress = prefab.AddComponent<TMP_Text>();
    }

    /// <summary>The rows the details panel shows now, read by the example host.</summary>
    public IEnumerable<AchievementDetailUnlockCondition> DetailRows
    {
        get
        {
            for (int i = 0; i < m_achievementDetailsListRoot.childCount; i++)
                yield return m_achievementDetailsListRoot.GetChild(i).GetComponent<AchievementDetailUnlockCondition>();
        }
    }

    /// <summary>Lists the requirements with the profile's amounts; a locked secret shows none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenAchievementDetails(Achievement achievement)
    {
        while (m_achievementDetailsListRoot.childCount > 0)
            Destroy(m_achievementDetailsListRoot.GetChild(0).gameObject);
        if (achievement.m_isSecret && !achievement.m_unlocked) return;

        var stats = Game.instance.GetPlayerProfile().m_playerStats[1];
        foreach (var r in achievement.m_statTrigger)
            CreateStatRow(r.m_stat.ToString(), stats[r.m_stat], r.m_amountAboveEquals);
        foreach (var r in achievement.m_enemyStatsTriggers)
            CreateStatRow(r.m_stat, Amount(stats.m_enemyStats[0], r.m_stat), r.m_amount);
        void Rows(List<Achievement.DictStatRequirement> reqs, Dictionary<string, float> dict)
        {
            foreach (var r in reqs) CreateStatRow(r.m_stat, Amount(dict, r.m_stat), r.m_amount);
        }
        Rows(achievement.m_itemPickupTriggers, stats.m_itemPickupStats);
        Rows(achievement.m_itemCraftTriggers, stats.m_itemCraftStats);
        Rows(achievement.m_foodEatenTriggers, stats.m_foodEatenStats);
        Rows(achievement.m_pickableTriggers, stats.m_pickableStats);
        Rows(achievement.m_piecePlacedTriggers, stats.m_piecesPlacedStats);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateStatRow(string statKey, float currentAmount, float totalAmount)
    {
        var row = Instantiate(m_achievementDetailsElementPrefab, m_achievementDetailsListRoot);
        row.gameObject.SetActive(true);
        row.StatName.text = statKey;
        row.Progress.text = currentAmount + " / " + totalAmount;
    }

    private static float Amount(Dictionary<string, float> dict, string key) => dict.TryGetValue(key, out var v) ? v : 0f;
}

public class Game
{
    public static Game instance;
    /// <summary>The world's no-map modifier.</summary>
    public bool m_noMap;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    public Game() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Creates the local player at spawnPoint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player");
        go.transform.position = spawnPoint;
        Player.m_localPlayer = go.AddComponent<Player>();
        return Player.m_localPlayer;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class Hud
{
    public static Hud instance;
    public bool m_userHidden;
    public GameObject m_actionBarRoot;

    public Hud() => instance = this;
}

public class HotkeyBar : MonoBehaviour { }

/// <summary>The pause menu.</summary>
public static class Menu
{
    public static bool Open;
    public static bool IsVisible() => Open;
}

public static class InventoryGui
{
    public static bool Open;
    public static bool IsVisible() => Open;
}

public static class TextInput
{
    public static bool Open;
    public static bool IsVisible() => Open;
}

public static class StoreGui
{
    public static bool Open;
    public static bool IsVisible() => Open;
}

public static class Minimap
{
    public static bool Open;
    public static bool IsOpen() => Open;
}

public class Chat
{
    public static Chat instance { get; } = new Chat();
    public bool Focused;
    public bool HasFocus() => Focused;
}
