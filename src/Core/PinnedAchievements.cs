/*
 * Keeps up to three pinned achievement ids in a static list that mirrors a comma-separated config
 * string. The list is loaded lazily: every public accessor calls EnsureLoaded, which parses the
 * config once until OnConfigChanged forces a re-read. Pin, Unpin and PruneInvalid change the list
 * in memory and write it back through Persist. Every id comparison ignores case, so the list never
 * holds two ids that differ only in casing.
 */
using System;
using System.Collections.Generic;
using AchievementProgress.Config;

namespace AchievementProgress.Core
{
    /// <summary>Fijados en la pestaña Progress (máx. 3), guardados en config, visibles en mundo.</summary>
    public static class PinnedAchievements
    {
        public const int MaxPins = 3;
        private static readonly List<string> _ids = new List<string>(MaxPins);
        /// <summary>
        /// Stays false until the first parse; after that, only OnConfigChanged causes a re-read.
        /// </summary>
        private static bool _loaded;

        public static IReadOnlyList<string> Ids
        {
            get { EnsureLoaded(); return _ids; }
        }

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            ReloadFromConfig();
        }

        /// <summary>Refresca memoria tras editar el archivo de config en disco.</summary>
        public static void ReloadFromConfig()
        {
            _ids.Clear();
            // A null config entry is treated as empty. Commas, semicolons and spaces all separate
            // ids; for example, "A; a,B C D" loads A, B and C: "a" is a case-insensitive duplicate
            // and D is past the limit.
            string raw = ModConfig.PinnedAchievementIds?.Value ?? "";
            foreach (string part in raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string id = part.Trim();
                if (string.IsNullOrEmpty(id)) continue;
                if (_ids.Exists(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase))) continue;
                _ids.Add(id);
                // Ids beyond the limit are dropped only in memory; the config string still holds
                // them until the next Persist rewrites it.
                if (_ids.Count >= MaxPins) break;
            }
            _loaded = true;
        }

        public static bool IsPinned(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            EnsureLoaded();
            return _ids.Exists(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
        }

        public static bool CanPinMore()
        {
            EnsureLoaded();
            return _ids.Count < MaxPins;
        }

        /// <returns>true si se guardó, false si ya había 3 o id vacío.</returns>
        public static bool Pin(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            EnsureLoaded();
            // Pinning an id that is already pinned reports success without saving, so repeated
            // pins do not rewrite the config.
            if (IsPinned(id)) return true;
            if (_ids.Count >= MaxPins) return false;
            _ids.Add(id);
            Persist();
            return true;
        }

        /// <returns>true si había algo que quitar y se guardó.</returns>
        public static bool Unpin(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            EnsureLoaded();
            int removed = _ids.RemoveAll(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
            if (removed <= 0) return false;
            Persist();
            return true;
        }

        /// <summary>Quita ids inválidos; requiere catálogo listo. true si hubo cambios.</summary>
        public static bool PruneInvalid()
        {
            EnsureLoaded();
            // While the catalog is not ready, lookups would fail for every id, so the list is left
            // untouched instead of being emptied.
            if (!AchievementCatalog.IsReady) return false;
            int before = _ids.Count;
            _ids.RemoveAll(id =>
            {
                // An id is removed when the catalog does not know it, when the achievement is
                // already unlocked, or when it is disabled in config.
                if (!AchievementCatalog.TryGetById(id, out var t) || t?.Source == null)
                    return true;
                if (t.Source.m_unlocked)
                    return true;
                if (ModConfig.IsAchievementDisabled(id))
                    return true;
                return false;
            });
            if (_ids.Count == before) return false;
            Persist();
            return true;
        }

        public static IEnumerable<TrackedAchievement> GetPinnedTracked()
        {
            EnsureLoaded();
            foreach (string id in _ids)
            {
                // Ids the catalog cannot resolve are skipped here but stay in the list; results
                // follow pin order.
                if (AchievementCatalog.TryGetById(id, out var tracked) && tracked != null)
                    yield return tracked;
            }
        }

        /// <summary>Guarda los ids fijados en la config.</summary>
        private static void Persist()
        {
            // Without a config entry, changes live only in memory and are lost on the next reload.
            if (ModConfig.PinnedAchievementIds == null) return;
            ModConfig.PinnedAchievementIds.Value = string.Join(",", _ids);
            ModConfig.Save();
            Plugin.LogDebug("Pins guardados: " + ModConfig.PinnedAchievementIds.Value);
        }

        /// <summary>Llamar cuando el archivo de pins se recargó en disco.</summary>
        public static void OnConfigChanged()
        {
            // The reload runs unconditionally and replaces the in-memory list with whatever the
            // config now holds.
            _loaded = false;
            ReloadFromConfig();
        }
    }
}
