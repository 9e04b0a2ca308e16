/*
 * BepInEx entry point that binds the mod config and, when it is enabled, creates one persistent
 * GameObject hosting the progress watcher and tracker UI, then applies this assembly's Harmony
 * patches. Those patches are removed when the plugin is destroyed, and static helpers route
 * logging through the captured BepInEx logger.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using AchievementProgress.Config;

namespace AchievementProgress
{
    [BepInPlugin(PluginGUID, PluginName, "1.1.1")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.prideza.achievementprogress";
        public const string PluginName = "AchievementProgress";
        public const string PluginVersion = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Logger;

        private Harmony? _harmony;

        private void Awake()
        {
            Logger = base.Logger;
            // Binding must happen before the Enabled check, since that value comes from the bound
            // config.
            ModConfig.Bind(Config);

            if (!ModConfig.Enabled.Value)
            {
                Logger.LogInfo("[AchievementProgress] Deshabilitado en config.");
                // When disabled, no components or patches exist, so OnDestroy finds _harmony null
                // and skips unpatching.
                return;
            }

            // GameObject persistente para el watcher
            var go = new GameObject("AchievementProgressManager");
            // Keeps both components alive across scene loads.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Core.ProgressWatcher>();
            go.AddComponent<UI.AchievementTracker>();

            // Parches Harmony
            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll();

            Logger.LogInfo("[AchievementProgress] v1.1.1 cargado (solo cliente).");
        }

        private void OnDestroy()
        {
            // Removes only patches registered under this plugin's GUID.
            _harmony?.UnpatchAll(PluginGUID);
        }

        // ---- helpers estáticos ----

        /// <summary>Log informativo (siempre visible en BepInEx).</summary>
        public static void LogInfo(string message)
        {
            Logger?.LogInfo(message);
        }

        /// <summary>Log de debug (solo se emite si EnableDebugLogs = true).</summary>
        public static void LogDebug(string message)
        {
            if (Logger == null) return;
            // The null check covers calls made before Bind has run. Debug output goes out at Info
            // level with a "[DEBUG]" prefix.
            if (ModConfig.EnableDebugLogs == null || !ModConfig.EnableDebugLogs.Value) return;
            Logger.LogInfo("[DEBUG] " + message);
        }
    }
}
