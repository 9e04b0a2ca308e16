/*
 * Describes one game achievement as the mod tracks it: its id, its kind, a spam-cooldown flag and
 * three goal lists. The lists hold stat targets, dictionary targets per channel, and other
 * achievements for meta kinds. ProgressReader and the watcher read these lists to compute
 * progress. The lists are readonly fields, so the references never change, but their contents can.
 */
using System.Collections.Generic;

namespace AchievementProgress.Core
{
    public sealed class TrackedAchievement
    {
        public enum DictChannel
        {
            Enemy,
            ItemPickup,
            ItemCraft,
            FoodEaten,
            Pickable,
            PiecePlaced
        }

        public struct DictGoal
        {
            public DictChannel Channel;
            public string Key;
            public float Target;
        }

        public struct StatGoal
        {
            public PlayerStatType Stat;
            public float Target;
        }

        public Achievement Source;
        public string Id;
        public ProgressKind Kind;
        public bool UseSpamCooldown;
        public readonly List<StatGoal> StatGoals = new List<StatGoal>();
        public readonly List<DictGoal> DictGoals = new List<DictGoal>();
        public readonly List<Achievement> MetaGoals = new List<Achievement>();
    }
}
