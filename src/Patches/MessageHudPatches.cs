/*
 * MessageHudPatches intercepts QueueUnlockMsg only while UnlockToastGate.FromMod is set: it builds
 * the game's private UnlockMsg by reflection and enqueues it directly, skipping the original
 * method. Its ShowMessage prefix swaps the first message that looks like the game's unlock-log
 * notice for the mod's pending banner text, as long as that text has not expired.
 * PlayerProfilePatches wraps each stat-changing method with a prefix that reads the value before
 * the call and a postfix that reads it after, and passes both to ProgressWatcher. Exceptions
 * inside these hooks are caught and logged.
 */
using System;
using System.Reflection;
using AchievementProgress.Config;
using AchievementProgress.Core;
using AchievementProgress.UI;
using HarmonyLib;
using UnityEngine;

namespace AchievementProgress.Patches
{
    /// <summary>
    /// Encola los toasts del mod y reemplaza el cartel del registro de mensajes por el texto del mod.
    /// </summary>
    [HarmonyPatch(typeof(MessageHud))]
    internal static class MessageHudPatches
    {
        /// <summary>
        /// Reflection handles for the private queue and nested message type; if either lookup fails
        /// the prefix returns true and the game's method handles the call.
        /// </summary>
        private static readonly FieldInfo UnlockQueueField =
            AccessTools.Field(typeof(MessageHud), "m_unlockMsgQueue");
        private static readonly Type UnlockMsgType =
            AccessTools.Inner(typeof(MessageHud), "UnlockMsg");

        /// <summary>
        /// Solo toasts del mod: encolar el mismo UnlockMsg vanilla pero sin su propio AddLog.
        /// Los logros reales del juego siguen usando QueueUnlockMsg original (con su línea en el log).
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(MessageHud.QueueUnlockMsg))]
        private static bool QueueUnlockMsg_Prefix(MessageHud __instance, Sprite icon, string topic, string description)
        {
            // ToastNotifier sets this flag only around its own QueueUnlockMsg call, so unlocks
            // from any other caller go straight to the game's method.
            if (!UnlockToastGate.FromMod)
                return true;

            try
            {
                var queue = UnlockQueueField?.GetValue(__instance);
                if (queue == null || UnlockMsgType == null)
                    return true;

                // Fields are set by name with null-conditional access, so a field that cannot be
                // found is left at its default rather than throwing.
                var msg = Activator.CreateInstance(UnlockMsgType);
                UnlockMsgType.GetField("m_icon")?.SetValue(msg, icon);

                // Localization happens here because the original method is skipped; if Localize
                // throws, the raw topic and description are used.
                var localizedTopic = topic;
                var localizedDesc = description;
                try
                {
                    if (Localization.instance != null)
                    {
                        localizedTopic = Localization.instance.Localize(topic);
                        localizedDesc = Localization.instance.Localize(description);
                    }
                }
                catch { /* raw */ }

                UnlockMsgType.GetField("m_topic")?.SetValue(msg, localizedTopic);
                UnlockMsgType.GetField("m_description")?.SetValue(msg, localizedDesc);

                // Prefers the Enqueue overload taking exactly UnlockMsg and otherwise looks up any
                // method named Enqueue. If that lookup finds several overloads it throws, which
                // the catch below turns into a fallback to the game's method.
                var enqueue = queue.GetType().GetMethod("Enqueue", new[] { UnlockMsgType })
                              ?? queue.GetType().GetMethod("Enqueue");
                if (enqueue == null)
                    return true;

                enqueue.Invoke(queue, new[] { msg });
                Plugin.LogDebug($"Unlock toast encolado sin AddLog: {localizedTopic}");
                // Returning false skips the original, so the message is queued only once, by this
                // code.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.LogInfo($"QueueUnlockMsg custom falló, usando vanilla: {ex.Message}");
                return true;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(MessageHud.ShowMessage))]
        private static void ShowMessage_Prefix(ref string text)
        {
            try
            {
                // Does nothing unless the mod is enabled and banner replacement is switched on.
                if (!ModConfig.Enabled.Value || !ModConfig.ReplaceUnlockLogBanner.Value)
                    return;

                if (string.IsNullOrEmpty(UnlockToastGate.BannerText))
                    return;
                // Stale text is discarded on the first ShowMessage call after it expires; text set
                // at time 100 with the 8-second window from ToastNotifier stops applying after
                // 108.
                if (Time.unscaledTime > UnlockToastGate.BannerExpireTime)
                {
                    UnlockToastGate.BannerText = null;
                    return;
                }
                if (!LooksLikeUnlockLogBanner(text))
                    return;

                // The banner text is consumed on use, so each toast rewrites at most one matching
                // message.
                text = UnlockToastGate.BannerText;
                UnlockToastGate.BannerText = null;
                Plugin.LogDebug($"Banner reemplazado → {text}");
            }
            catch (Exception ex)
            {
                Plugin.LogDebug($"ShowMessage prefix falló (ignorado): {ex.Message}");
            }
        }

        /// <summary>
        /// Lower-cases the text and checks for any of a fixed set of Spanish and English phrases;
        /// text containing any one of them counts as the unlock-log notice.
        /// </summary>
        private static bool LooksLikeUnlockLogBanner(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var t = text.ToLowerInvariant();
            if (t.Contains("registro de mensajes")) return true;
            if (t.Contains("message log")) return true;
            if (t.Contains("nuevos objetos")) return true;
            if (t.Contains("new items unlocked")) return true;
            if (t.Contains("new objects unlocked")) return true;
            if (t.Contains("desbloqueados en el registro")) return true;
            if (t.Contains("unlocked in the message")) return true;
            return false;
        }
    }

    /// <summary>Dispara notificación cuando un stat cruza umbrales de logros.</summary>
    [HarmonyPatch(typeof(PlayerProfile))]
    internal static class PlayerProfilePatches
    {
        /// <summary>
        /// Targets the IncrementStat overload taking (PlayerStatType, float, bool) explicitly by
        /// parameter types.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStat), typeof(PlayerStatType), typeof(float), typeof(bool))]
        private static void IncrementStat_Prefix(PlayerStatType stat, out float __state)
        {
            // Harmony passes __state from this prefix to the postfix of the same call, carrying
            // the value read before the increment.
            __state = SafeGetStat(stat);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStat), typeof(PlayerStatType), typeof(float), typeof(bool))]
        private static void IncrementStat_Postfix(PlayerStatType stat, float __state)
        {
            SafeEnqueueStat(stat, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerProfile.SetStat))]
        private static void SetStat_Prefix(PlayerStatType stat, out float __state)
        {
            __state = SafeGetStat(stat);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerProfile.SetStat))]
        private static void SetStat_Postfix(PlayerStatType stat, float __state)
        {
            SafeEnqueueStat(stat, __state);
        }

        /// <summary>
        /// Each dictionary hook reads the amount for the given name on its own channel, so before
        /// and after are compared for the same entry.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatEnemy))]
        private static void IncrementStatEnemy_Prefix(string name, out float __state)
        {
            __state = SafeGetDict(TrackedAchievement.DictChannel.Enemy, name);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatEnemy))]
        private static void IncrementStatEnemy_Postfix(string name, float __state)
        {
            SafeEnqueueDict(TrackedAchievement.DictChannel.Enemy, name, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatItemPickup))]
        private static void IncrementStatItemPickup_Prefix(string name, out float __state)
        {
            __state = SafeGetDict(TrackedAchievement.DictChannel.ItemPickup, name);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatItemPickup))]
        private static void IncrementStatItemPickup_Postfix(string name, float __state)
        {
            SafeEnqueueDict(TrackedAchievement.DictChannel.ItemPickup, name, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatItemCraft))]
        private static void IncrementStatItemCraft_Prefix(string name, out float __state)
        {
            __state = SafeGetDict(TrackedAchievement.DictChannel.ItemCraft, name);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatItemCraft))]
        private static void IncrementStatItemCraft_Postfix(string name, float __state)
        {
            SafeEnqueueDict(TrackedAchievement.DictChannel.ItemCraft, name, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatPickable))]
        private static void IncrementStatPickable_Prefix(string name, out float __state)
        {
            __state = SafeGetDict(TrackedAchievement.DictChannel.Pickable, name);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatPickable))]
        private static void IncrementStatPickable_Postfix(string name, float __state)
        {
            SafeEnqueueDict(TrackedAchievement.DictChannel.Pickable, name, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatFoodEaten))]
        private static void IncrementStatFoodEaten_Prefix(string name, out float __state)
        {
            __state = SafeGetDict(TrackedAchievement.DictChannel.FoodEaten, name);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatFoodEaten))]
        private static void IncrementStatFoodEaten_Postfix(string name, float __state)
        {
            SafeEnqueueDict(TrackedAchievement.DictChannel.FoodEaten, name, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatBuildPiecePlaced))]
        private static void IncrementStatBuildPiecePlaced_Prefix(string name, out float __state)
        {
            __state = SafeGetDict(TrackedAchievement.DictChannel.PiecePlaced, name);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerProfile.IncrementStatBuildPiecePlaced))]
        private static void IncrementStatBuildPiecePlaced_Postfix(string name, float __state)
        {
            SafeEnqueueDict(TrackedAchievement.DictChannel.PiecePlaced, name, __state);
        }

        /// <summary>
        /// A failed read counts as 0, so if the before value cannot be read a stat that ends at 5
        /// is reported as a change from 0 to 5.
        /// </summary>
        private static float SafeGetStat(PlayerStatType stat)
        {
            try
            { return ProgressReader.GetStat(stat); }
            catch { return 0f; }
        }

        private static float SafeGetDict(TrackedAchievement.DictChannel channel, string name)
        {
            try
            { return ProgressReader.GetDictAmount(channel, name); }
            catch { return 0f; }
        }

        /// <summary>
        /// The after value is read once the original method has run; if ProgressWatcher has no
        /// instance, the change is dropped.
        /// </summary>
        private static void SafeEnqueueStat(PlayerStatType stat, float before)
        {
            try
            {
                float after = ProgressReader.GetStat(stat);
                ProgressWatcher.Instance?.EnqueueStatChange(stat, before, after);
            }
            catch (Exception ex)
            {
                Plugin.LogDebug($"IncrementStat observe failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Same pattern as the stat path, keyed by channel and name so the watcher can match the
        /// composite dictionary index.
        /// </summary>
        private static void SafeEnqueueDict(TrackedAchievement.DictChannel channel, string name, float before)
        {
            try
            {
                float after = ProgressReader.GetDictAmount(channel, name);
                ProgressWatcher.Instance?.EnqueueDictChange(channel, name, before, after);
            }
            catch (Exception ex)
            {
                Plugin.LogDebug($"DictStat observe failed: {ex.Message}");
            }
        }
    }
}
