/*
 * Builds lookup indexes over every achievement held by the game's Achievements singleton, so other
 * code can find tracked achievements by player stat, by dictionary channel and key, by id, or as
 * the meta and directional groups. Rebuild clears all five collections and walks each achievement
 * list. It converts each entry through BuildTracked, which gathers stat, dictionary and meta goals
 * and then classifies the progress kind, and files the result into the indexes. The lookup methods
 * only read these static collections, so they find nothing until a Rebuild has indexed something.
 * The remaining helpers pick display names and icons, masking secret achievements according to
 * config flags.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AchievementProgress.Core
{
    /// <summary>
    /// Category that Classify derives from the number of goals and their targets.
    /// </summary>
    public enum ProgressKind
    {
        Counter,      // métrica medible por objetivo
        Collection,   // progreso por entradas únicas
        Meta,         // depende de otros trofeos
        Binary        // condición de evento
    }

    /// <summary>
    /// Construye y mantiene el índice desde el singleton vanilla Achievements.m_instance.
    /// </summary>
    public static class AchievementCatalog
    {
        /// <summary>
        /// Reset to false at the start of every Rebuild and set true only if that pass indexed at
        /// least one achievement; the SpawnPlayer hook uses it to retry a rebuild.
        /// </summary>
        public static bool IsReady { get; private set; }

        /// <summary>
        /// These expose the same list objects that Rebuild clears and refills, so a reference held
        /// by a caller reflects later rebuilds.
        /// </summary>
        public static IReadOnlyList<TrackedAchievement> All => _all;
        public static IReadOnlyList<TrackedAchievement> Directional => _directional;

        public static void Rebuild()
        {
            // Clearing every index first means calling Rebuild again, as both Initialize and
            // SpawnPlayer can, never leaves stale or duplicated entries.
            _all.Clear();
            _byStat.Clear();
            _byDictKey.Clear();
            _meta.Clear();
            _directional.Clear();
            IsReady = false;

            // With no singleton the catalog stays empty and IsReady stays false, so a later caller
            // can retry.
            if (Achievements.m_instance == null)
            {
                Plugin.LogDebug("Catalog: Achievements.m_instance es null.");
                return;
            }

            foreach (var list in Achievements.m_instance.m_achievementLists)
            {
                // Null lists, lists without an achievements array, null achievements and
                // achievements with an empty id are skipped without logging.
                if (list?.m_achievements == null) continue;
                foreach (var ach in list.m_achievements)
                {
                    if (ach == null || string.IsNullOrEmpty(ach.m_id)) continue;

                    var tracked = BuildTracked(ach);
                    _all.Add(tracked);
                    if (DirectionalIds.Contains(tracked.Id))
                        _directional.Add(tracked);

                    if (tracked.Kind == ProgressKind.Meta)
                        _meta.Add(tracked);

                    // Each stat goal registers the achievement under its stat; the Contains check
                    // keeps a single entry when the same stat appears twice in one achievement's
                    // triggers.
                    foreach (var goal in tracked.StatGoals)
                    {
                        if (!_byStat.TryGetValue(goal.Stat, out var withStat))
                        {
                            withStat = new List<TrackedAchievement>();
                            _byStat[goal.Stat] = withStat;
                        }
                        if (!withStat.Contains(tracked)) withStat.Add(tracked);
                    }

                    foreach (var dg in tracked.DictGoals)
                    {
                        // The composite key joins channel and key, for example "Enemy:X", so equal
                        // key names on different channels stay separate; the dictionary compares
                        // keys case-insensitively.
                        string k = DictMapKey(dg.Channel, dg.Key);
                        if (!_byDictKey.TryGetValue(k, out var withKey))
                        {
                            withKey = new List<TrackedAchievement>();
                            _byDictKey[k] = withKey;
                        }
                        if (!withKey.Contains(tracked)) withKey.Add(tracked);
                    }
                }
            }

            // Set only after all indexes are filled, so readers that check IsReady never see a
            // half-built catalog from this pass.
            IsReady = _all.Count > 0;
            Plugin.LogInfo($"Catalog: {_all.Count} logros indexados " +
                           $"(counters={_all.Count(t => t.Kind == ProgressKind.Counter)}, " +
                           $"collections={_all.Count(t => t.Kind == ProgressKind.Collection)}, " +
                           $"meta={_meta.Count}, binary={_all.Count(t => t.Kind == ProgressKind.Binary)}).");
        }

        /// <summary>
        /// Hands back the internal list itself, so modifying it changes the index for every other
        /// caller.
        /// </summary>
        public static bool TryGetByStat(PlayerStatType stat, out List<TrackedAchievement> list) =>
            _byStat.TryGetValue(stat, out list);

        /// <summary>
        /// Uses the same composite key as Rebuild, so the lookup ignores case in both the channel
        /// name and the key.
        /// </summary>
        public static bool TryGetByDict(TrackedAchievement.DictChannel channel, string key, out List<TrackedAchievement> list) =>
            _byDictKey.TryGetValue(DictMapKey(channel, key), out list);

        /// <summary>
        /// Linear case-insensitive scan over all entries; a null or empty id returns false with
        /// tracked set to null, and when ids repeat the first one indexed wins.
        /// </summary>
        public static bool TryGetById(string id, out TrackedAchievement tracked)
        {
            tracked = null;
            if (string.IsNullOrEmpty(id)) return false;
            for (int i = 0; i < _all.Count; i++)
            {
                if (string.Equals(_all[i].Id, id, System.StringComparison.OrdinalIgnoreCase))
                {
                    tracked = _all[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the fixed id set rather than the indexed list, so it answers the same before any
        /// Rebuild.
        /// </summary>
        public static bool IsDirectional(string id) =>
            !string.IsNullOrEmpty(id) && DirectionalIds.Contains(id);

        public static IEnumerable<TrackedAchievement> MetaAchievements() => _meta;

        private static string DictMapKey(TrackedAchievement.DictChannel channel, string key) =>
            $"{channel}:{key}";

        /// <summary>
        /// UseSpamCooldown first comes from the id list. Stat triggers, the six dictionary channels
        /// and the non-null other-achievement triggers are then copied in, and the flag is
        /// revisited once the kind is known.
        /// </summary>
        private static TrackedAchievement BuildTracked(Achievement ach)
        {
            var t = new TrackedAchievement
            {
                Source = ach,
                Id = ach.m_id,
                UseSpamCooldown = SpamIds.Contains(ach.m_id)
            };

            if (ach.m_statTrigger != null)
            {
                foreach (var req in ach.m_statTrigger)
                {
                    t.StatGoals.Add(new TrackedAchievement.StatGoal
                    {
                        Stat = req.m_stat,
                        Target = req.m_amountAboveEquals
                    });
                }
            }

            AddDict(t, TrackedAchievement.DictChannel.Enemy, ach.m_enemyStatsTriggers);
            AddDict(t, TrackedAchievement.DictChannel.ItemPickup, ach.m_itemPickupTriggers);
            AddDict(t, TrackedAchievement.DictChannel.ItemCraft, ach.m_itemCraftTriggers);
            AddDict(t, TrackedAchievement.DictChannel.FoodEaten, ach.m_foodEatenTriggers);
            AddDict(t, TrackedAchievement.DictChannel.Pickable, ach.m_pickableTriggers);
            AddDict(t, TrackedAchievement.DictChannel.PiecePlaced, ach.m_piecePlacedTriggers);

            if (ach.m_otherAchievementTriggers != null)
            {
                foreach (var other in ach.m_otherAchievementTriggers)
                {
                    if (other != null) t.MetaGoals.Add(other);
                }
            }

            t.Kind = Classify(t);
            // Only Counter and Collection kinds are revisited. A Collection gets the cooldown if
            // its id is listed or it has more than 8 dictionary goals, so an unlisted collection
            // with 9 goals gets it and one with 8 does not; a Counter is touched only when listed,
            // and then stays true.
            if (t.Kind == ProgressKind.Collection || t.Kind == ProgressKind.Counter)
            {
                if (SpamIds.Contains(t.Id) || t.Kind == ProgressKind.Collection)
                    t.UseSpamCooldown = SpamIds.Contains(t.Id) || t.DictGoals.Count > 8;
            }

            return t;
        }

        /// <summary>
        /// Both overloads do the same work for different requirement types: entries with an empty
        /// key are dropped and the target is raised to at least 1, so an amount of 0 becomes a
        /// target of 1.
        /// </summary>
        private static void AddDict(TrackedAchievement tracked, TrackedAchievement.DictChannel channel,
            List<Achievement.EnemyStatRequirement> reqs)
        {
            if (reqs == null) return;
            foreach (var r in reqs)
            {
                if (string.IsNullOrEmpty(r.m_stat)) continue;
                tracked.DictGoals.Add(new TrackedAchievement.DictGoal
                {
                    Channel = channel,
                    Key = r.m_stat,
                    Target = Mathf.Max(1f, r.m_amount)
                });
            }
        }

        private static void AddDict(TrackedAchievement tracked, TrackedAchievement.DictChannel channel,
            List<Achievement.DictStatRequirement> reqs)
        {
            if (reqs == null) return;
            foreach (var r in reqs)
            {
                if (string.IsNullOrEmpty(r.m_stat)) continue;
                tracked.DictGoals.Add(new TrackedAchievement.DictGoal
                {
                    Channel = channel,
                    Key = r.m_stat,
                    Target = Mathf.Max(1f, r.m_amount)
                });
            }
        }

        /// <summary>
        /// Rules are tried in order and the first match wins. Meta goals with no stat or dictionary
        /// goals give Meta, and two or more dictionary goals give Collection. Stat goals with
        /// targets 1, 1, 1 and no dictionary goals give Collection. One stat goal of 100, or stat
        /// goals of 1 and 50, give Counter. One stat goal of 50 plus one dictionary goal skips
        /// Counter and gives Binary, and an achievement with no goals at all also gives Binary.
        /// </summary>
        private static ProgressKind Classify(TrackedAchievement t)
        {
            if (t.MetaGoals.Count > 0 && t.StatGoals.Count == 0 && t.DictGoals.Count == 0)
                return ProgressKind.Meta;

            if (t.DictGoals.Count >= 2)
                return ProgressKind.Collection;

            if (t.StatGoals.Count >= 2)
            {
                // The 1.01 tolerance treats a target of exactly 1 as a one-off condition rather
                // than a count.
                bool allOne = t.StatGoals.All(g => g.Target <= 1.01f);
                if (allOne && t.DictGoals.Count == 0)
                    return ProgressKind.Collection;
            }

            if (t.StatGoals.Count >= 1)
            {
                // Counter si existe algún objetivo >1 y no es puro multi-binary
                bool hasMeasurable = t.StatGoals.Exists(g => g.Target > 1.01f);
                if (hasMeasurable && t.DictGoals.Count == 0) return ProgressKind.Counter;
            }

            if (t.StatGoals.Count == 1 || t.DictGoals.Count == 1)
                return ProgressKind.Binary;

            if (t.DictGoals.Count > 0 || t.StatGoals.Count > 0)
                return ProgressKind.Collection;

            return ProgressKind.Binary;
        }

        /// <summary>
        /// Returns "???" only when the achievement is secret, still locked and
        /// RevealSecretsInToasts is off; a null achievement gives "?".
        /// </summary>
        public static string LocalizeName(Achievement ach)
        {
            if (ach == null) return "?";
            bool hideSecret = ach.m_isSecret && !ach.m_unlocked && !Config.ModConfig.RevealSecretsInToasts.Value;
            if (hideSecret) return "???";
            return LocalizeNameAlways(ach);
        }

        public static string LocalizeNameAlways(Achievement ach)
        {
            if (ach == null) return "?";
            try
            {
                if (Localization.instance != null)
                    return Localization.instance.Localize(ach.m_name);
            }
            catch { /* raw */ }
            if (!string.IsNullOrEmpty(ach.m_name))
                return ach.m_name;
            return ach.m_id;
        }

        public static Sprite GetIcon(Achievement ach)
        {
            if (ach == null) return null;
            // Any one of the four conditions reveals the unlocked icon. The revealed branch
            // prefers m_icon and the hidden branch prefers m_iconLocked, and each falls back to
            // the other when its choice is null.
            bool reveal = ach.m_unlocked || Config.ModConfig.RevealSecretsInToasts.Value ||
                          !ach.m_isSecret || Config.ModConfig.RevealHiddenRequirements.Value;
            if (reveal)
                return ach.m_icon != null ? ach.m_icon : ach.m_iconLocked;
            return ach.m_iconLocked != null ? ach.m_iconLocked : ach.m_icon;
        }

        /// <summary>
        /// With RevealHiddenRequirements on the tracker always gets the real name; otherwise it
        /// applies the same secret masking as toasts.
        /// </summary>
        public static string LocalizeNameForTracker(Achievement ach)
        {
            if (ach == null) return "?";
            if (Config.ModConfig.RevealHiddenRequirements.Value)
                return LocalizeNameAlways(ach);
            return LocalizeName(ach);
        }

        /// <summary>
        /// Ids are matched ignoring case; BuildTracked uses this set to decide UseSpamCooldown.
        /// </summary>
        private static readonly HashSet<string> SpamIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "GrindTrees", "GrindBuild", "GrindHarvest", "GrindHoney", "GrindEat",
            "GrindCook", "GrindForager", "GrindSail", "GrindSailHelm",
            "KillAllCreatures", "KillAllCreaturesHard"
        };

        /// <summary>
        /// Achievements with these ids are also added to the directional list, and IsDirectional
        /// checks this set directly.
        /// </summary>
        private static readonly HashSet<string> DirectionalIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "ExploreNSEW", "ExploreNSEWNoMap"
        };

        private static readonly List<TrackedAchievement> _all = new List<TrackedAchievement>();
        private static readonly Dictionary<PlayerStatType, List<TrackedAchievement>> _byStat =
            new Dictionary<PlayerStatType, List<TrackedAchievement>>();
        private static readonly Dictionary<string, List<TrackedAchievement>> _byDictKey =
            new Dictionary<string, List<TrackedAchievement>>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly List<TrackedAchievement> _meta = new List<TrackedAchievement>();
        private static readonly List<TrackedAchievement> _directional = new List<TrackedAchievement>();
    }
}
