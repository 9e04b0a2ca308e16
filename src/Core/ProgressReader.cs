/*
 * Reads achievement progress from the local player's profile stats without writing to them. The
 * stats object is element 1 of the profile's stats array. GetStat and GetDictAmount read single
 * values from it, and enemy amounts are summed across every enemy dictionary. GetProgress turns a
 * TrackedAchievement's goals into current and total numbers whose meaning depends on the kind.
 * GetIncompleteGoals and CountIncompleteGoals list or count what is still pending, and the private
 * helpers turn stat and dictionary keys into UI labels. With no game or profile, every read yields
 * zero.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AchievementProgress.Core
{
    /// <summary>Lee PlayerStats sin modificar el valor de Valheim.</summary>
    public static class ProgressReader
    {
        public static PlayerProfile.PlayerStats GetAchievementStats()
        {
            // Returns null when there is no game, no profile, or fewer than two stat entries;
            // every caller in this class treats null as zero progress.
            var profile = Game.instance?.GetPlayerProfile();
            if (profile?.m_playerStats == null || profile.m_playerStats.Length < 2)
                return null;

            return profile.m_playerStats[1];
        }

        public static float GetStat(PlayerStatType stat)
        {
            var stats = GetAchievementStats();
            if (stats == null) return 0f;
            return stats[stat];
        }

        /// <summary>
        /// Dictionary keys are matched exactly with the dictionary's own comparer; no alias or
        /// localization matching happens here.
        /// </summary>
        public static float GetDictAmount(TrackedAchievement.DictChannel channel, string key)
        {
            var stats = GetAchievementStats();
            if (stats == null || string.IsNullOrEmpty(key)) return 0f;

            Dictionary<string, float> dict = null;
            switch (channel)
            {
                case TrackedAchievement.DictChannel.Enemy:
                    return GetEnemyAmount(stats, key);
                case TrackedAchievement.DictChannel.ItemPickup:
                    dict = stats.m_itemPickupStats;
                    break;
                case TrackedAchievement.DictChannel.ItemCraft:
                    dict = stats.m_itemCraftStats;
                    break;
                case TrackedAchievement.DictChannel.FoodEaten:
                    dict = stats.m_foodEatenStats;
                    break;
                case TrackedAchievement.DictChannel.Pickable:
                    dict = stats.m_pickableStats;
                    break;
                case TrackedAchievement.DictChannel.PiecePlaced:
                    dict = stats.m_piecesPlacedStats;
                    break;
            }

            // A channel without a case above leaves dict null, which reads as 0.
            return dict != null && dict.TryGetValue(key, out var value) ? value : 0f;
        }

        private static float GetEnemyAmount(PlayerProfile.PlayerStats stats, string key)
        {
            if (stats.m_enemyStats == null) return 0f;

            float total = 0f;
            // The same key can appear in several enemy dictionaries; for example, 3 in one and 2
            // in another gives 5.
            foreach (var dict in stats.m_enemyStats)
            {
                if (dict == null) continue;
                if (!dict.TryGetValue(key, out var value)) continue;
                total += value;
            }
            return total;
        }

        public static void GetProgress(TrackedAchievement tracked, out float current, out float total, out int completedParts, out int totalParts)
        {
            current = 0f;
            total = 0f;
            completedParts = 0;
            totalParts = 0;

            if (tracked == null) return;

            if (tracked.Kind == ProgressKind.Meta)
            {
                // Null meta goals still count toward the total but never as completed. For
                // example, 4 goals with 3 unlocked gives current 3 and total 4.
                totalParts = tracked.MetaGoals.Count;
                foreach (var goal in tracked.MetaGoals)
                {
                    if (goal != null && goal.m_unlocked)
                        completedParts++;
                }
                current = completedParts;
                total = totalParts;
                return;
            }

            // Counter solo de stats: avance real acumulado, no pasos A/B.
            if (tracked.Kind == ProgressKind.Counter && tracked.StatGoals.Count >= 1 && tracked.DictGoals.Count == 0)
            {
                // Each stat is capped at its own target, so overshoot on one goal cannot fill
                // another. For example, targets 100 and 50 with values 150 and 20 give current
                // 120, total 150 and completedParts 1.
                float displayCurrent = 0f;
                float displayTarget = 0f;
                foreach (var sg in tracked.StatGoals)
                {
                    float cur = GetStat(sg.Stat);
                    displayCurrent += Mathf.Min(cur, sg.Target);
                    displayTarget += sg.Target;
                    if (cur >= sg.Target) completedParts++;
                }
                current = displayCurrent;
                total = displayTarget;
                totalParts = tracked.StatGoals.Count;
                return;
            }

            // Mixed goals use the same per-goal capping, with stat goals and dictionary goals
            // summed together.
            totalParts = tracked.StatGoals.Count + tracked.DictGoals.Count;
            float sumCurrent = 0f;
            float sumTarget = 0f;

            foreach (var sg in tracked.StatGoals)
            {
                float cur = GetStat(sg.Stat);
                sumCurrent += Mathf.Min(cur, sg.Target);
                sumTarget += sg.Target;
                if (cur >= sg.Target) completedParts++;
            }

            foreach (var dg in tracked.DictGoals)
            {
                float cur = GetDictAmount(dg.Channel, dg.Key);
                sumCurrent += Mathf.Min(cur, dg.Target);
                sumTarget += dg.Target;
                if (cur >= dg.Target) completedParts++;
            }

            // Collections report parts rather than amounts; for example, 5 goals with 2 met reads
            // as 2 of 5.
            if (tracked.Kind == ProgressKind.Collection)
            {
                current = completedParts;
                total = totalParts;
                return;
            }

            current = sumCurrent;
            // If every target is zero, the total falls back to the part count; with no goals at
            // all it stays 0, which callers such as Evaluate reject.
            total = sumTarget > 0 ? sumTarget : totalParts;
        }

        /// <summary>true si el goal de ese stat ya está cumplido.</summary>
        public static bool IsDirectionalComplete(TrackedAchievement tracked, PlayerStatType stat)
        {
            // The first goal for the stat decides the result; a stat with no goal counts as not
            // complete.
            foreach (var sg in tracked.StatGoals)
            {
                if (sg.Stat == stat)
                    return GetStat(stat) >= sg.Target;
            }
            return false;
        }

        /// <summary>Goals pendientes con sus valores A/B reales.</summary>
        public static void GetIncompleteGoals(TrackedAchievement tracked, Vector3 playerPos, List<IncompleteGoal> into, int maxRows = 8)
        {
            // The output list is cleared before the argument checks, so it ends up empty even when
            // tracked is null.
            into?.Clear();
            if (tracked == null || into == null || maxRows <= 0) return;

            // Directional achievements never get per-goal rows. Pending directions share one
            // rich-text line, optionally followed by the no-map requirement row.
            if (DirectionalProgress.IsDirectionalAchievement(tracked))
            {
                string dirLine = DirectionalProgress.FormatIncompleteDirections(tracked, playerPos);
                if (!string.IsNullOrEmpty(dirLine))
                    into.Add(new IncompleteGoal { Label = dirLine, Current = 0f, Total = 0f, RichLine = true });

                if (tracked.Id == "ExploreNSEWNoMap")
                {
                    bool cleanNoMap = false;
                    // A missing achievements instance or a thrown exception is treated as the
                    // no-map condition not being met, which adds the requirement row.
                    try { cleanNoMap = Achievements.m_instance != null && Achievements.IsCleanNoMap(); }
                    catch { cleanNoMap = false; }

                    if (!cleanNoMap)
                    {
                        into.Add(new IncompleteGoal
                        {
                            Label = "Requiere modificador: Sin mapa",
                            Current = 0f,
                            Total = 1f,
                            RichLine = false
                        });
                    }
                }
                return;
            }

            if (tracked.Kind == ProgressKind.Meta)
            {
                foreach (var goal in tracked.MetaGoals)
                {
                    if (goal == null || goal.m_unlocked) continue;
                    // The limit is checked after complete goals are skipped, so maxRows caps
                    // pending rows only.
                    if (into.Count >= maxRows) break;
                    into.Add(new IncompleteGoal
                    {
                        Label = AchievementCatalog.LocalizeName(goal),
                        Current = 0f,
                        Total = 1f,
                        RichLine = false
                    });
                }
                return;
            }

            // Stat rows come before dictionary rows, so when the limit is reached, dictionary
            // goals are the ones left out.
            foreach (var sg in tracked.StatGoals)
            {
                float cur = GetStat(sg.Stat);
                if (cur >= sg.Target) continue;
                if (into.Count >= maxRows) break;
                into.Add(new IncompleteGoal
                {
                    Label = LocalizeStatKey(sg.Stat.ToString()),
                    Current = cur,
                    Total = sg.Target,
                    RichLine = false
                });
            }

            foreach (var dg in tracked.DictGoals)
            {
                float cur = GetDictAmount(dg.Channel, dg.Key);
                if (cur >= dg.Target) continue;
                if (into.Count >= maxRows) break;
                into.Add(new IncompleteGoal
                {
                    Label = LocalizeDictKey(dg.Key),
                    Current = cur,
                    Total = dg.Target,
                    RichLine = false
                });
            }
        }

        /// <summary>Cuenta los goals pendientes, sin límite de filas.</summary>
        public static int CountIncompleteGoals(TrackedAchievement tracked)
        {
            if (tracked == null) return 0;
            if (DirectionalProgress.IsDirectionalAchievement(tracked))
            {
                // Pending directions share one line, so they count as one row. The no-map
                // modifier row is not counted, so this can be one lower than the rows
                // GetIncompleteGoals lists.
                int n = 0;
                foreach (var sg in tracked.StatGoals)
                    if (GetStat(sg.Stat) < sg.Target) n++;
                return Mathf.Min(n, 1);
            }

            if (tracked.Kind == ProgressKind.Meta)
            {
                int n = 0;
                foreach (var goal in tracked.MetaGoals)
                    if (goal != null && !goal.m_unlocked) n++;
                return n;
            }

            int count = 0;
            foreach (var sg in tracked.StatGoals)
                if (GetStat(sg.Stat) < sg.Target) count++;
            foreach (var dg in tracked.DictGoals)
                if (GetDictAmount(dg.Channel, dg.Key) < dg.Target) count++;
            return count;
        }

        /// <summary>Translate Valheim stat keys for UI labels.</summary>
        private static string LocalizeStatKey(string statKey)
        {
            // If Localize hands back the token unchanged, it is treated as untranslated and the
            // raw enum name is shown instead.
            string token = "$stat_" + statKey;
            try
            {
                if (Localization.instance != null)
                {
                    string t = Localization.instance.Localize(token);
                    if (!string.IsNullOrEmpty(t) && t != token) return t;
                }
            }
            catch
            {
            }
            return statKey;
        }

        private static string LocalizeDictKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "?";
            try
            {
                if (Localization.instance != null)
                {
                    // Unlike stat keys, dictionary keys are localized as given, and an unchanged
                    // result is accepted as the label.
                    string t = Localization.instance.Localize(key);
                    if (!string.IsNullOrEmpty(t)) return t;
                }
            }
            catch
            {
            }
            return key;
        }

        public static string FormatAmount(float value)
        {
            // Values within 0.001 of a whole number print as integers, for example 4.0004 gives
            // "4". Others keep one decimal in the current culture's format, for example 2.46 gives
            // "2.5".
            if (Mathf.Abs(value - Mathf.Round(value)) < 0.001f)
                return Mathf.RoundToInt(value).ToString();
            return value.ToString("0.#");
        }
    }
}
