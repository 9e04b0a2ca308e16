/*
 * Shows a progress toast for a tracked achievement through the game's unlock-message queue. Show
 * gets the name and icon through the catalog, so secret achievements stay masked. It builds the
 * body text and stores the banner text with an 8-second expiry in UnlockToastGate. It raises
 * FromMod only around QueueUnlockMsg, so the MessageHud prefix queues the toast itself, and then
 * it can show the banner at the top left. Without a MessageHud it only writes a debug log line.
 */
using AchievementProgress.Config;
using AchievementProgress.Core;
using UnityEngine;

namespace AchievementProgress.UI
{
    /// <summary>
    /// Muestra el aviso en la misma zona del unlock vanilla (parte superior-izquierda).
    /// El toast se encola con QueueUnlockMsg marcado como propio del mod mediante UnlockToastGate.
    /// </summary>
    public static class ToastNotifier
    {
        public static void Show(TrackedAchievement tracked, float delta, float current, float total)
        {
            if (tracked?.Source == null) return;
            if (!ModConfig.EnableNotifications.Value) return;

            string name = AchievementCatalog.LocalizeName(tracked.Source);
            Sprite icon = AchievementCatalog.GetIcon(tracked.Source);
            string desc = BuildBody(delta, current, total);

            if (MessageHud.instance != null)
            {
                try
                {
                    // The configured template has {name} replaced with the localized name, with a
                    // built-in default when the setting is null; it is stored before queuing so
                    // the ShowMessage prefix can pick it up.
                    UnlockToastGate.BannerText =
                        (ModConfig.ProgressBannerText.Value ?? "Nuevo progreso de logro: {name}")
                            .Replace("{name}", name);
                    UnlockToastGate.BannerExpireTime = Time.unscaledTime + 8f;

                    // The finally block lowers the flag even if queuing throws, so later unlocks
                    // from the game are not diverted into the mod's path.
                    UnlockToastGate.FromMod = true;
                    try
                    {
                        MessageHud.instance.QueueUnlockMsg(icon, name, desc);
                    }
                    finally
                    {
                        UnlockToastGate.FromMod = false;
                    }

                    // The banner is shown directly here; the stored text also stays available for
                    // the ShowMessage prefix to use if a matching notice follows within the expiry
                    // window.
                    if (ModConfig.ReplaceUnlockLogBanner.Value &&
                        !string.IsNullOrEmpty(UnlockToastGate.BannerText))
                    {
                        MessageHud.instance.ShowMessage(
                            MessageHud.MessageType.TopLeft,
                            UnlockToastGate.BannerText, 0, null, false, true);
                    }

                    Plugin.LogDebug($"Toast: {tracked.Id} | {name} | {desc}");
                }
                catch (System.Exception ex)
                {
                    Plugin.LogDebug($"Toast falló (ignorado): {ex.Message}");
                }
                return;
            }

            Plugin.LogDebug($"Toast (sin MessageHud): {name} {desc}");
        }

        /// <summary>
        /// The delta is rounded and floored at 1. With delta 0.4, current 7.6 and total 20, the
        /// output is "+1  ·  8 / 20" with both flags on, "+1" with only ShowPlusDelta, "8 / 20"
        /// with only ShowTotal, and "8" with neither.
        /// </summary>
        private static string BuildBody(float delta, float current, float total)
        {
            int d = Mathf.Max(1, Mathf.RoundToInt(delta));
            int c = Mathf.RoundToInt(current);
            int t = Mathf.RoundToInt(total);
            bool plus = ModConfig.ShowPlusDelta.Value;
            bool showTotal = ModConfig.ShowTotal.Value;

            if (plus && showTotal)
                return $"+{d}  ·  {c} / {t}";
            if (plus)
                return $"+{d}";
            if (showTotal)
                return $"{c} / {t}";
            return $"{c}";
        }
    }
}
