using System.Text;
using UnityEngine;

namespace AchievementProgress.Core
{
    /// <summary>
    /// Logros que exigen alejarse del punto de partida en cada dirección cardinal.
    /// La UI muestra N/S/E/W al no haber barra única.
    /// </summary>
    public static class DirectionalProgress
    {
        /// <summary>Distancia en metros sobre el eje que cuenta como 100 % hacia una dirección.</summary>
        public const float ExploreThresholdMeters = 10350f;

        /// <summary>true si el catálogo marca el logro como direccional.</summary>
        public static bool IsDirectionalAchievement(TrackedAchievement tracked)
        {
            return tracked != null && AchievementCatalog.IsDirectional(tracked.Id);
        }

        /// <summary>
        /// Direcciones aún no completadas vistas desde <paramref name="pos"/>.
        /// Cada N/S/E/W lleva su % aparte.
        /// </summary>
        public static string FormatIncompleteDirections(TrackedAchievement tracked, Vector3 pos)
        {
            if (tracked?.StatGoals == null || tracked.StatGoals.Count == 0)
                return "";

            var sb = new StringBuilder();
            for (int i = 0; i < tracked.StatGoals.Count; i++)
            {
                var sg = tracked.StatGoals[i];
                float cur = ProgressReader.GetStat(sg.Stat);
                // Reached directions are left out, so a fully reached achievement yields an empty
                // string.
                if (cur >= sg.Target) continue;

                string cardinal = CardinalLabel(sg.Stat.ToString());
                float pct = EstimateProgressToward(sg.Stat, pos);
                // Example: 0.695 gives 70, which is shown in gold.
                int pctInt = Mathf.RoundToInt(pct * 100f);
                // Dorado cerca de la meta, gris en otro caso
                string pctColor = pctInt >= 70 ? "#d4c48a" : "#8a7f6e";

                if (sb.Length > 0) sb.Append("  ");
                sb.Append("<color=").Append(pctColor).Append('>').Append(cardinal).Append(pctInt).Append("%</color>");
            }

            return sb.ToString();
        }

        /// <summary>0..1: avance hacia esa dirección tomando el eje Norte-Sur como z y Este-Oeste como x.</summary>
        public static float EstimateProgressToward(PlayerStatType stat, Vector3 pos)
        {
            // Direction comes from a substring of the enum name, tested north, south, east, west
            // in that order. A name containing two of them takes the first in that order.
            string lower = stat.ToString().ToLowerInvariant();
            float along;
            if (lower.Contains("north")) along = pos.z;
            else if (lower.Contains("south")) along = -pos.z;
            else if (lower.Contains("east")) along = pos.x;
            else if (lower.Contains("west")) along = -pos.x;
            else return 0f;

            // Example: z = 5175 toward north gives 0.5. Standing on the opposite side gives a
            // negative value, which is clamped to 0.
            return Mathf.Clamp01(along / ExploreThresholdMeters);
        }

        public static string CardinalLabel(string statName)
        {
            if (string.IsNullOrEmpty(statName)) return "?";
            string lower = statName.ToLowerInvariant();
            if (lower.Contains("north")) return "N";
            if (lower.Contains("south")) return "S";
            if (lower.Contains("east")) return "E";
            if (lower.Contains("west")) return "W";
            // Fallback label is the stat name's first letter in upper case.
            return statName.Substring(0, 1).ToUpperInvariant();
        }
    }
}
