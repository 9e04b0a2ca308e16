/*
 * Two Harmony prefixes on the achievements GUI, each active only while the mod and
 * RevealHiddenRequirements are both enabled. The first rebuilds each requirement row itself,
 * giving it a localized name and "current / total" text, and returns false so the game's row
 * builder is skipped. Whenever a field is missing or anything throws, it returns true and the
 * game's method runs instead. The second clears the secret flag of a locked secret achievement
 * while its details open, and its finalizer sets the flag back afterwards.
 */
using System;
using System.Reflection;
using AchievementProgress.Config;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace AchievementProgress.Patches
{
    /// <summary>
    /// Reimplementa CreateStatRow para mostrar la fila del requisito con su nombre localizado
    /// y el progreso recibido.
    /// </summary>
    [HarmonyPatch(typeof(AchievementsGui), "CreateStatRow")]
    internal static class AchievementsGui_CreateStatRow_Patch
    {
        /// <summary>
        /// Private GUI fields are read by reflection; if a lookup fails the field is null and the
        /// prefix lets the game's method run.
        /// </summary>
        private static readonly FieldInfo PrefabField =
            AccessTools.Field(typeof(AchievementsGui), "m_achievementDetailsElementPrefab");
        private static readonly FieldInfo RootField =
            AccessTools.Field(typeof(AchievementsGui), "m_achievementDetailsListRoot");

        /// <returns>true = ejecutar vanilla (solo si el patch personalizado falla).</returns>
        private static bool Prefix(AchievementsGui __instance, string statKey, float currentAmount, float totalAmount)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.RevealHiddenRequirements.Value)
                return true;

            try
            {
                var prefab = PrefabField?.GetValue(__instance) as AchievementDetailUnlockCondition;
                var root = RootField?.GetValue(__instance) as Transform;
                if (prefab == null || root == null)
                    return true;

                var row = UnityEngine.Object.Instantiate(prefab, root);
                row.gameObject.SetActive(true);

                var component = row.GetComponent<AchievementDetailUnlockCondition>() ?? row;

                var label = statKey;
                // Keys that parse as a PlayerStatType name are turned into a "$stat_" token before
                // localization, and any other key is localized as given.
                if (Enum.TryParse(statKey, out PlayerStatType _))
                    label = "$stat_" + statKey;

                var localized = label;
                try
                {
                    if (Localization.instance != null)
                        localized = Localization.instance.Localize(label);
                }
                catch { /* keep raw */ }

                // An empty localization result falls back to the unlocalized label so the row is
                // never blank.
                if (string.IsNullOrEmpty(localized))
                    localized = label;

                // The row turns green once the requirement is met, e.g. 3 / 3 is green while 2 / 3
                // stays beige.
                Color labelColor = currentAmount >= totalAmount ? Color.green : new Color(0.92f, 0.88f, 0.78f);

                SetLabel(component.StatName, localized, labelColor);
                SetLabel(component.Progress,
                    FormatAmount(currentAmount) + " / " + FormatAmount(totalAmount),
                    labelColor);

                Plugin.LogDebug($"Reveal row → {localized} | {FormatAmount(currentAmount)} / {FormatAmount(totalAmount)}");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.LogInfo($"CreateStatRow reveal falló, usando vanilla: {ex.Message}");
                return true;
            }
        }

        private static void SetLabel(TMP_Text label, string text, Color color)
        {
            if (label == null) return;
            label.text = text;
            label.color = color;
        }

        /// <summary>
        /// Values within 0.001 of a whole number print as integers, e.g. 2.9996 gives "3"; others
        /// keep one decimal, e.g. 2.46 gives "2.5", using the current culture's decimal separator.
        /// </summary>
        private static string FormatAmount(float value)
        {
            if (Mathf.Abs(value - Mathf.Round(value)) < 0.001f)
                return Mathf.RoundToInt(value).ToString();
            return value.ToString("0.#");
        }
    }

    /// <summary>Abre el panel con el objetivo real aunque el logro sea secreto.</summary>
    [HarmonyPatch(typeof(AchievementsGui), "OnOpenAchievementDetails")]
    internal static class AchievementsGui_OnOpenAchievementDetails_Patch
    {
        private static void Prefix(Achievement achievement, ref bool __state)
        {
            // __state records whether this call flipped the flag, so the finalizer restores only
            // what this prefix changed.
            __state = false;
            if (!ModConfig.Enabled.Value || !ModConfig.RevealHiddenRequirements.Value)
                return;
            if (achievement == null || !achievement.m_isSecret || achievement.m_unlocked)
                return;

            __state = true;
            achievement.m_isSecret = false;
        }

        /// <summary>
        /// A Harmony finalizer runs after the original method even when it throws, so the secret
        /// flag is put back in either case.
        /// </summary>
        private static void Finalizer(Achievement achievement, bool __state)
        {
            if (__state && achievement != null)
                achievement.m_isSecret = true;
        }
    }
}
