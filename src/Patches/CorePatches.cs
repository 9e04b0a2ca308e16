using AchievementProgress.Core;
using HarmonyLib;

namespace AchievementProgress.Patches
{
    /// <summary>
    /// Hooks al trofeo oficial: si el motor ya marcó m_unlocked, aquí decidimos qué avisar.
    /// </summary>
    [HarmonyPatch(typeof(Achievements))]
    internal static class AchievementsPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("AchievementEvent")]
        private static void AchievementEvent_Postfix(Achievement ach, bool showPopup)
        {
            // Only achievements the game has already marked unlocked are forwarded. Events for
            // locked ones are ignored here.
            if (ach == null || !ach.m_unlocked)
                return;

            ProgressWatcher.Instance?.OnAchievementUnlocked(ach);
        }

        [HarmonyPostfix]
        [HarmonyPatch("Initialize")]
        private static void Initialize_Postfix()
        {
            // Rebuild clears every index first, so repeated Initialize calls replace the catalog
            // instead of piling up entries.
            AchievementCatalog.Rebuild();
            ProgressWatcher.Instance?.ResetSession();
            ProgressWatcher.Instance?.SeedProgressBaselines();
            Plugin.LogInfo("Achievements.Initialize → catálogo reconstruido.");
        }
    }

    /// <summary>
    /// Algunos mundos cargan el player después de Achievements.Initialize;
    /// re-sembramos stats.
    /// </summary>
    [HarmonyPatch(typeof(Game))]
    internal static class GamePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("SpawnPlayer")]
        private static void SpawnPlayer_Postfix()
        {
            // Rebuild only if the earlier Initialize indexed nothing. Baselines are re-seeded on
            // every spawn either way.
            if (!AchievementCatalog.IsReady)
                AchievementCatalog.Rebuild();

            ProgressWatcher.Instance?.SeedProgressBaselines();
        }
    }
}
