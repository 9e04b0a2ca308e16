/*
 * Declares the mod's settings as static BepInEx entries and binds them all in Bind. Bind must run
 * once with the plug-in's config file before any field is read, because every entry is null until
 * then. Each Bind call takes the value saved in the file under that section and key, or else the
 * default given here. Save writes through the file kept from Bind. A change to the pinned ids, for
 * example when the file is reloaded, is passed on to PinnedAchievements. IsAchievementDisabled
 * turns the separated disabled list into a yes or no for one id.
 */
using System;
using BepInEx.Configuration;
using AchievementProgress.Core;

namespace AchievementProgress.Config
{
    /// <summary>Ajustes del mod, enlazados al .cfg de BepInEx.</summary>
    public static class ModConfig
    {
        /// <summary>
        /// Kept only for Save. It is null before Bind, so Save does nothing then.
        /// </summary>
        private static ConfigFile _config;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> EnableDebugLogs;

        public static ConfigEntry<bool> EnableNotifications;
        public static ConfigEntry<bool> EnableCounterToasts;
        public static ConfigEntry<bool> EnableCollectionToasts;
        public static ConfigEntry<bool> EnableMetaToasts;
        public static ConfigEntry<bool> EnableBinaryUnlockToasts;
        public static ConfigEntry<bool> RevealSecretsInToasts;
        public static ConfigEntry<bool> HideCompletedRequirements;
        public static ConfigEntry<float> SpamCooldownSeconds;
        public static ConfigEntry<float> SailCooldownSeconds;
        public static ConfigEntry<bool> ShowPlusDelta;
        public static ConfigEntry<bool> ShowTotal;
        public static ConfigEntry<bool> ReplaceUnlockLogBanner;
        public static ConfigEntry<string> ProgressBannerText;
        /// <summary>
        /// Read again on every IsAchievementDisabled call, so a changed list takes effect on the
        /// next check.
        /// </summary>
        public static ConfigEntry<string> DisabledAchievementIds;

        public static ConfigEntry<bool> RevealHiddenRequirements;

        public static ConfigEntry<bool> EnableDirectionalIndicator;
        public static ConfigEntry<bool> IndicatorAutoHideOverlays;
        public static ConfigEntry<float> IndicatorWidth;
        public static ConfigEntry<string> IndicatorAnchor;
        public static ConfigEntry<float> IndicatorOffsetX;
        public static ConfigEntry<float> IndicatorOffsetY;
        public static ConfigEntry<bool> IndicatorUseCustomPosition;
        public static ConfigEntry<float> IndicatorCustomNormX;
        public static ConfigEntry<float> IndicatorCustomNormY;
        public static ConfigEntry<string> PinnedAchievementIds;

        /// <summary>
        /// The section and key strings are what the .cfg stores values under. Renaming either one
        /// leaves the saved value unused and puts the entry back at its default.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _config = config;

            Enabled = config.Bind("General", "Enabled", true, "Activa el mod.");
            EnableDebugLogs = config.Bind("General", "EnableDebugLogs", false, "Escribe líneas [DEBUG] en el log.");

            EnableNotifications = config.Bind("Avisos", "EnableNotifications", true, "Muestra avisos de progreso de logros.");
            EnableCounterToasts = config.Bind("Avisos", "EnableCounterToasts", true, "Avisos de logros contadores (saltos, árboles, distancia...).");
            EnableCollectionToasts = config.Bind("Avisos", "EnableCollectionToasts", true, "Avisos de logros de colección (enemigos, objetos, comidas...).");
            EnableMetaToasts = config.Bind("Avisos", "EnableMetaToasts", true, "Avisos de logros que dependen de otros logros.");
            EnableBinaryUnlockToasts = config.Bind("Avisos", "EnableBinaryUnlockToasts", false, "Aviso 1 / 1 al desbloquear un logro de un solo evento.");
            RevealSecretsInToasts = config.Bind("Avisos", "RevealSecretsInToasts", false, "Muestra el nombre de los logros secretos en los avisos (si no, \"???\").");
            HideCompletedRequirements = config.Bind("Avisos", "HideCompletedRequirements", true, "No avisa de requisitos que ya estaban cumplidos.");
            SpamCooldownSeconds = config.Bind("Avisos", "SpamCooldownSeconds", 3f, "Segundos para agrupar subidas seguidas en un solo aviso (mín. 0.1).");
            SailCooldownSeconds = config.Bind("Avisos", "SailCooldownSeconds", 10f, "Segundos para agrupar el progreso de navegación (mín. 1).");
            ShowPlusDelta = config.Bind("Avisos", "ShowPlusDelta", true, "Muestra el aumento (+N) en el aviso.");
            ShowTotal = config.Bind("Avisos", "ShowTotal", true, "Muestra actual / total en el aviso.");
            ReplaceUnlockLogBanner = config.Bind("Avisos", "ReplaceUnlockLogBanner", true, "Reemplaza el cartel del registro de mensajes por ProgressBannerText.");
            ProgressBannerText = config.Bind("Avisos", "ProgressBannerText", "Nuevo progreso de logro: {name}", "Texto del cartel; {name} es el nombre del logro.");
            DisabledAchievementIds = config.Bind("Avisos", "DisabledAchievementIds", "", "Ids de logros sin avisos ni seguimiento, separados por comas.");

            RevealHiddenRequirements = config.Bind("Detalles", "RevealHiddenRequirements", true, "Muestra los requisitos y el progreso en los detalles, también de logros secretos.");

            EnableDirectionalIndicator = config.Bind("Panel", "EnableDirectionalIndicator", true, "Muestra el panel de logros fijados.");
            IndicatorAutoHideOverlays = config.Bind("Panel", "IndicatorAutoHideOverlays", true, "Oculta el panel con el inventario, el mapa, el chat, la tienda o una entrada de texto abiertos.");
            IndicatorWidth = config.Bind("Panel", "IndicatorWidth", 300f, "Ancho del panel en píxeles.");
            IndicatorAnchor = config.Bind("Panel", "IndicatorAnchor", "BelowHotbar", "BelowHotbar, TopLeft, TopRight, BottomLeft o BottomRight (otro valor: centrado).");
            IndicatorOffsetX = config.Bind("Panel", "IndicatorOffsetX", 0f, "Desplazamiento horizontal desde el ancla.");
            IndicatorOffsetY = config.Bind("Panel", "IndicatorOffsetY", 8f, "Desplazamiento vertical desde el ancla.");
            IndicatorUseCustomPosition = config.Bind("Panel", "IndicatorUseCustomPosition", false, "Usa la posición guardada al arrastrar el panel.");
            // Both values are fractions of the screen, as their descriptions say, so 0.5 on a
            // 1920-pixel-wide screen means 960 pixels.
            IndicatorCustomNormX = config.Bind("Panel", "IndicatorCustomNormX", 0f, "Posición guardada X (0..1 del ancho de pantalla).");
            IndicatorCustomNormY = config.Bind("Panel", "IndicatorCustomNormY", 0f, "Posición guardada Y (0..1 del alto de pantalla).");
            // The handler below is attached only after this Bind, so loading the saved pins raises
            // nothing. Later it fires only when the text really differs, because the entry's
            // setter ignores an equal value.
            PinnedAchievementIds = config.Bind("Panel", "PinnedAchievementIds", "", "Ids de logros fijados (máx. 3), separados por comas.");

            // Al recargar el .cfg con otros pins, el panel los vuelve a leer.
            PinnedAchievementIds.SettingChanged += (_, _) => PinnedAchievements.OnConfigChanged();
        }

        public static void Save() => _config?.Save();

        /// <summary>Ids separados por comas, punto y coma o espacios; sin distinguir mayúsculas.</summary>
        public static bool IsAchievementDisabled(string id)
        {
            // An empty or null id is never disabled. Before Bind the list is null, so every id
            // counts as enabled instead of throwing.
            if (string.IsNullOrEmpty(id) || DisabledAchievementIds == null) return false;
            // For example, the value "Boss1; jump_ONE,x" splits into Boss1, jump_ONE and x, and
            // the id "jump_one" matches the second ignoring case, so the result is true. The text
            // is split again on every call.
            foreach (string part in DisabledAchievementIds.Value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Trim also removes tabs and other whitespace, since only the space character is a
                // separator.
                if (string.Equals(part.Trim(), id, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
