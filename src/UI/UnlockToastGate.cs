namespace AchievementProgress.UI
{
    /// <summary>
    /// Estado compartido entre ToastNotifier y los parches de MessageHud: FromMod marca el toast del mod
    /// mientras se encola, y BannerText reemplaza el cartel del registro hasta BannerExpireTime (unscaled).
    /// </summary>
    public static class UnlockToastGate
    {
        public static bool FromMod;
        public static string BannerText;
        public static float BannerExpireTime;
    }
}
