/*
 * Looks up float values in string-keyed stat dictionaries when the stored key may differ from the
 * requested one by a leading "$" or by localization. Aliases builds an ordered, de-duplicated list
 * of candidate keys. TryGetValue tries the exact key, then each alias, then scans every entry
 * comparing localized forms. SafeLocalize wraps the game's Localization, so a missing instance, an
 * empty result or a thrown exception just gives back the input.
 */
using System;
using System.Collections.Generic;

namespace AchievementProgress.Core
{
    /// <summary>
    /// Búsqueda tolerante de claves en los diccionarios de PlayerStats.
    /// </summary>
    internal static class DictKeyUtil
    {
        /// <summary>
        /// Formas de clave a probar para <paramref name="key"/>: la clave tal cual, con y sin prefijo "$",
        /// y sus versiones localizadas.
        /// </summary>
        public static IEnumerable<string> Aliases(string key)
        {
            if (string.IsNullOrEmpty(key)) yield break;

            // The set ignores case, so "$Foo" and "$foo" count once, while the list keeps
            // insertion order so the raw key is always yielded first.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            void Add(string value)
            {
                if (string.IsNullOrEmpty(value)) return;
                if (seen.Add(value)) list.Add(value);
            }

            Add(key);
            if (key.StartsWith("$", StringComparison.Ordinal))
                Add(key.Substring(1));
            else
                Add("$" + key);

            // SafeLocalize adds "$" when it is missing. For a key such as "troll", both localize
            // calls therefore resolve "$troll", and the second result is dropped as a duplicate.
            var localized = SafeLocalize(key);
            Add(localized);
            if (key.StartsWith("$", StringComparison.Ordinal))
                Add(SafeLocalize(key.Substring(1)));
            else
                Add(SafeLocalize("$" + key));

            // Because this is an iterator, none of the localization above runs until the caller
            // starts enumerating.
            foreach (var a in list) yield return a;
        }

        public static bool TryGetValue(Dictionary<string, float> dict, string key, out float value)
        {
            value = 0f;
            if (dict == null || string.IsNullOrEmpty(key)) return false;

            if (dict.TryGetValue(key, out value)) return true;

            foreach (var alias in Aliases(key))
            {
                if (dict.TryGetValue(alias, out value)) return true;
            }

            var localized = SafeLocalize(key);
            if (string.IsNullOrEmpty(localized)) return false;

            // This last resort localizes every key in the dictionary, so its cost grows with the
            // dictionary size, and the first match in enumeration order wins.
            foreach (var kv in dict)
            {
                if (string.Equals(kv.Key, localized, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(SafeLocalize(kv.Key), localized, StringComparison.OrdinalIgnoreCase))
                {
                    value = kv.Value;
                    return true;
                }
            }

            return false;
        }

        private static string SafeLocalize(string token)
        {
            if (string.IsNullOrEmpty(token)) return token;
            try
            {
                if (Localization.instance == null) return token;
                var t = Localization.instance.Localize(token.StartsWith("$", StringComparison.Ordinal) ? token : "$" + token);
                return string.IsNullOrEmpty(t) ? token : t;
            }
            catch
            {
                return token;
            }
        }
    }
}
