/*
 * Turns increases in player stats into progress toasts. Stat and dictionary increases arrive
 * through the Enqueue methods, which guard their queues with a lock. Update drains those queues
 * each frame, looks up the affected achievements in the catalog and runs Evaluate on each.
 * Evaluate reads real progress through ProgressReader and compares it with the last value shown
 * for that achievement: a first sighting only records a baseline, coalescing kinds wait in a
 * pending map until a cooldown passes, and all other kinds are shown at once. Without a baseline
 * from SeedProgressBaselines, the first increase for an achievement therefore produces no toast.
 */
using System;
using System.Collections.Generic;
using AchievementProgress.Config;
using AchievementProgress.UI;
using UnityEngine;

namespace AchievementProgress.Core
{
    /// <summary>Detecta aumentos en PlayerStats y muestra toasts.</summary>
    public sealed class ProgressWatcher : MonoBehaviour
    {
        /// <summary>
        /// Keyed by achievement id; holds the latest progress waiting for its deadline, and each
        /// newer increase overwrites it.
        /// </summary>
        private readonly Dictionary<string, PendingToast> _pending = new Dictionary<string, PendingToast>();
        /// <summary>
        /// Deadlines use unscaled time, so changes to the time scale do not stretch the cooldown.
        /// </summary>
        private readonly Dictionary<string, float> _coalesceDeadline = new Dictionary<string, float>();
        /// <summary>
        /// The last current value that was shown or seeded for each id; this is the reference for
        /// deciding whether progress grew.
        /// </summary>
        private readonly Dictionary<string, float> _lastShownCurrent = new Dictionary<string, float>();
        private readonly Queue<StatEvent> _statEvents = new Queue<StatEvent>();
        private readonly Queue<DictEvent> _dictEvents = new Queue<DictEvent>();
        /// <summary>
        /// The lock covers only the two event queues; the other dictionaries are not guarded by it.
        /// </summary>
        private readonly object _eventLock = new object();

        public static ProgressWatcher Instance { get; private set; }

        private void Awake()
        {
            // The most recently awakened instance wins; OnDestroy clears the reference only if it
            // still points at this one.
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (!ModConfig.Enabled.Value) return;

            // The catalog is rebuilt once the game's achievements instance exists; until then this
            // check repeats every frame.
            if (!AchievementCatalog.IsReady && Achievements.m_instance != null)
                AchievementCatalog.Rebuild();

            // Events are drained even with notifications off; ShouldProcess then drops them, so
            // they neither pile up nor replay later.
            DrainDeferredEvents();

            if (!ModConfig.EnableNotifications.Value)
                return;

            FlushReadyPending();
        }

        /// <summary>Encola un aumento de stat para procesarlo en el siguiente Update.</summary>
        public void EnqueueStatChange(PlayerStatType stat, float before, float after)
        {
            // Decreases, and increases of 0.001 or less, are never queued.
            if (after <= before + 0.001f) return;
            lock (_eventLock)
            {
                _statEvents.Enqueue(new StatEvent { Stat = stat, Before = before, After = after });
            }
        }

        /// <summary>Encola un aumento de diccionario para procesarlo en el siguiente Update.</summary>
        public void EnqueueDictChange(TrackedAchievement.DictChannel channel, string key, float before, float after)
        {
            if (string.IsNullOrEmpty(key) || after <= before + 0.001f) return;
            lock (_eventLock)
            {
                _dictEvents.Enqueue(new DictEvent { Channel = channel, Key = key, Before = before, After = after });
            }
        }

        private void DrainDeferredEvents()
        {
            List<StatEvent> statBatch = null;
            List<DictEvent> dictBatch = null;

            // Events are copied out under the lock and processed after it is released, so
            // producers are not blocked during evaluation. Anything enqueued meanwhile waits for
            // the next frame.
            lock (_eventLock)
            {
                if (_statEvents.Count > 0)
                {
                    statBatch = new List<StatEvent>(_statEvents.Count);
                    while (_statEvents.Count > 0)
                        statBatch.Add(_statEvents.Dequeue());
                }
                if (_dictEvents.Count > 0)
                {
                    dictBatch = new List<DictEvent>(_dictEvents.Count);
                    while (_dictEvents.Count > 0)
                        dictBatch.Add(_dictEvents.Dequeue());
                }
            }

            // All stat events are handled before any dictionary event, whatever order they arrived
            // in.
            if (statBatch != null)
            {
                foreach (var ev in statBatch)
                    ProcessStatChanged(ev.Stat, ev.Before, ev.After);
            }

            if (dictBatch != null)
            {
                foreach (var ev in dictBatch)
                    ProcessDictChanged(ev.Channel, ev.Key, ev.Before, ev.After);
            }
        }

        private void ProcessStatChanged(PlayerStatType stat, float before, float after)
        {
            if (!ShouldProcess()) return;

            if (!AchievementCatalog.IsReady) AchievementCatalog.Rebuild();
            if (after <= before + 0.001f) return;

            if (!AchievementCatalog.TryGetByStat(stat, out var list))
                return;

            // For example, before 3 and after 5 gives 2; the value passed to Evaluate is never
            // below 0.01.
            float delta = after - before;

            foreach (var tracked in list)
            {
                // Si este goal ya estaba cumplido ANTES de esta acción, no hay nada nuevo que reportar.
                if (ModConfig.HideCompletedRequirements.Value &&
                    WasStatGoalAlreadyComplete(tracked, stat, before))
                    continue;

                // IncrementStat/SetStat ya aplicaron el valor; leemos el progreso real.
                Evaluate(tracked, Mathf.Max(0.01f, delta));
            }
        }

        private void ProcessDictChanged(TrackedAchievement.DictChannel channel, string key, float before, float after)
        {
            if (!ShouldProcess() || string.IsNullOrEmpty(key)) return;

            if (!AchievementCatalog.IsReady) AchievementCatalog.Rebuild();
            if (after <= before + 0.001f) return;

            if (!AchievementCatalog.TryGetByDict(channel, key, out var list))
                return;

            float delta = after - before;

            foreach (var tracked in list)
            {
                // Same strict check for dict goals.
                if (ModConfig.HideCompletedRequirements.Value &&
                    WasDictGoalAlreadyComplete(tracked, channel, key, before))
                    continue;

                Evaluate(tracked, Mathf.Max(0.01f, delta));
            }
        }

        /// <returns>True si el goal del dict (channel+key) ya estaba cumplido en este ajuste.</returns>
        private static bool WasDictGoalAlreadyComplete(TrackedAchievement tracked,
            TrackedAchievement.DictChannel channel, string key, float before)
        {
            if (tracked?.DictGoals == null) return false;
            foreach (var goal in tracked.DictGoals)
            {
                if (goal.Channel != channel) continue;
                if (!string.Equals(goal.Key, key, StringComparison.OrdinalIgnoreCase)) continue;
                // The first goal matching the channel and the key (ignoring case) decides; with no
                // match, the achievement is still evaluated.
                return before >= goal.Target;
            }
            return false;
        }

        /// <returns>True si el goal de stat ya estaba cumplido en este ajuste.</returns>
        private static bool WasStatGoalAlreadyComplete(TrackedAchievement tracked,
            PlayerStatType stat, float before)
        {
            if (tracked?.StatGoals == null) return false;
            foreach (var goal in tracked.StatGoals)
            {
                if (goal.Stat != stat) continue;
                return before >= goal.Target;
            }
            return false;
        }

        /// <summary>
        /// Sincroniza baseline sin toasts: registra el progreso actual de cada logro.
        /// </summary>
        public void SeedProgressBaselines()
        {
            // Calling this again overwrites existing baselines with current values, so any
            // progress since the last toast is absorbed without a toast.
            if (!AchievementCatalog.IsReady) return;

            foreach (var tracked in AchievementCatalog.All)
            {
                if (tracked?.Source == null) continue;
                ProgressReader.GetProgress(tracked, out float cur, out _, out _, out _);
                _lastShownCurrent[tracked.Id] = cur;
            }

            Plugin.LogDebug($"Baselines de progreso sembradas ({_lastShownCurrent.Count}).");
        }

        public void OnAchievementUnlocked(Achievement ach)
        {
            if (!ShouldProcess() || ach == null) return;

            // Meta achievements depend on collection/counter entries
            foreach (var tracked in AchievementCatalog.MetaAchievements())
            {
                // Any unlock re-evaluates every locked meta achievement, not just those that
                // include the unlocked one.
                if (tracked.Source != null && !tracked.Source.m_unlocked)
                    Evaluate(tracked, 1f);
            }

            if (!ModConfig.EnableBinaryUnlockToasts.Value)
                return;

            // This is a linear search over the catalog using exact id equality.
            var binary = FindById(ach.m_id);
            if (binary == null || binary.Kind != ProgressKind.Binary) return;
            if (ModConfig.IsAchievementDisabled(binary.Id)) return;

            // A binary unlock is shown as 1 of 1 with a gain of 1.
            ToastNotifier.Show(binary, 1f, 1f, 1f);
        }

        private TrackedAchievement FindById(string id)
        {
            foreach (var t in AchievementCatalog.All)
            {
                if (t.Id == id) return t;
            }
            return null;
        }

        private bool ShouldProcess()
        {
            return ModConfig.Enabled.Value
                && ModConfig.EnableNotifications.Value
                && Game.instance != null
                && Player.m_localPlayer != null;
        }

        private void Evaluate(TrackedAchievement tracked, float estimateDelta)
        {
            if (tracked?.Source == null) return;
            // An unlocked or disabled achievement, a kind whose toasts are switched off, or a
            // Binary kind all stop here before progress is read.
            if (tracked.Source.m_unlocked) return;
            if (ModConfig.IsAchievementDisabled(tracked.Id)) return;

            switch (tracked.Kind)
            {
                case ProgressKind.Counter when !ModConfig.EnableCounterToasts.Value: return;
                case ProgressKind.Collection when !ModConfig.EnableCollectionToasts.Value: return;
                case ProgressKind.Meta when !ModConfig.EnableMetaToasts.Value: return;
                case ProgressKind.Binary: return;
            }

            ProgressReader.GetProgress(tracked, out var current, out var total, out _, out _);
            // A total of 0 means there is nothing to measure against, so no toast is shown.
            if (total <= 0) return;

            // The first sighting only records a baseline and shows no toast.
            if (!_lastShownCurrent.TryGetValue(tracked.Id, out var lastShown))
            {
                _lastShownCurrent[tracked.Id] = current;
                return;
            }

            // No real growth means no toast, which also ignores repeat events that leave progress
            // unchanged.
            if (current <= lastShown + 0.001f)
                return;

            if (UsesCoalesceDelay(tracked))
            {
                // Velas: subidas menores a 1 sin toast pendiente → ignorar.
                if (IsSailAchievement(tracked.Id) &&
                    current - lastShown < 1f &&
                    !_pending.ContainsKey(tracked.Id))
                    return;

                // Every call replaces the pending entry and pushes its deadline forward, so a
                // steady stream of increases delays the toast until they stop for the cooldown.
                // For sails with lastShown 10, reaching 10.4 with nothing pending is ignored;
                // reaching 11.2 schedules a toast.
                ScheduleFinalToast(tracked, current, total);
                return;
            }

            // The larger of the estimate and the measured growth is used; for example, an estimate
            // of 0.01 with lastShown 5 and current 7 gives 2.
            float delta = Mathf.Max(estimateDelta, current - lastShown);
            ShowNow(tracked, delta, current, total);
        }

        /// <summary>Logros de velas.</summary>
        private static bool IsSailAchievement(string id)
        {
            return id == "GrindSail" || id == "GrindSailHelm";
        }

        /// <summary>Contadores, velas y logros con UseSpamCooldown coalescen; el resto toast inmediato.</summary>
        private static bool UsesCoalesceDelay(TrackedAchievement tracked)
        {
            if (tracked == null) return false;
            return tracked.UseSpamCooldown ||
                   tracked.Kind == ProgressKind.Counter ||
                   IsSailAchievement(tracked.Id);
        }

        private float GetCooldownSeconds(TrackedAchievement tracked)
        {
            // Velas: un solo toast agrupado al parar (no tick-by-tick).
            if (tracked != null && IsSailAchievement(tracked.Id))
                return Mathf.Max(1f, ModConfig.SailCooldownSeconds.Value);
            // The sail cooldown is at least 1 second and other cooldowns at least 0.1, so a
            // configured 0 becomes 0.1.
            return Mathf.Max(0.1f, ModConfig.SpamCooldownSeconds.Value);
        }

        private void ScheduleFinalToast(TrackedAchievement tracked, float current, float total)
        {
            float cooldown = GetCooldownSeconds(tracked);
            _pending[tracked.Id] = new PendingToast
            {
                Tracked = tracked,
                Current = current,
                Total = total
            };
            _coalesceDeadline[tracked.Id] = Time.unscaledTime + cooldown;
        }

        private void FlushReadyPending()
        {
            if (_pending.Count == 0) return;

            float now = Time.unscaledTime;
            // Ready ids are gathered first, because removing entries from _pending while
            // enumerating it would throw.
            var ready = new List<string>();

            foreach (var kv in _pending)
            {
                // An entry without a deadline is skipped and stays pending.
                if (!_coalesceDeadline.TryGetValue(kv.Key, out float deadline))
                    continue;
                if (now < deadline) continue;
                ready.Add(kv.Key);
            }

            foreach (var id in ready)
            {
                var item = _pending[id];
                _pending.Remove(id);
                _coalesceDeadline.Remove(id);

                if (item.Tracked?.Source == null || item.Tracked.Source.m_unlocked) continue;

                // A missing baseline reads as 0, so the whole current value counts as the gain.
                _lastShownCurrent.TryGetValue(id, out float shown);
                float finalDelta = Mathf.Max(0f, item.Current - shown);
                if (finalDelta < 0.001f) continue;

                ShowNow(item.Tracked, finalDelta, item.Current, item.Total);
            }
        }

        private void ShowNow(TrackedAchievement tracked, float delta, float current, float total)
        {
            ToastNotifier.Show(tracked, delta, current, total);
            // The baseline moves only when a toast is actually shown.
            _lastShownCurrent[tracked.Id] = current;
        }

        public void ResetSession()
        {
            _pending.Clear();
            _coalesceDeadline.Clear();
            // With baselines cleared, each achievement's next evaluation only re-seeds until
            // SeedProgressBaselines runs again.
            _lastShownCurrent.Clear();
            lock (_eventLock)
            {
                _statEvents.Clear();
                _dictEvents.Clear();
            }
        }

        private struct PendingToast
        {
            public TrackedAchievement Tracked;
            public float Current;
            public float Total;
        }

        private struct StatEvent
        {
            public PlayerStatType Stat;
            public float Before;
            public float After;
        }

        private struct DictEvent
        {
            public TrackedAchievement.DictChannel Channel;
            public string Key;
            public float Before;
            public float After;
        }
    }
}
