/*
 * Static table that maps enemy names and aliases, normalized to lowercase letters and digits, to
 * one shared record with a display name and a strength number. Find resolves a spawned enemy by
 * its enemy name, then by its object name, then by a substring match on the object name.
 */
using System.Collections.Generic;
using System.Text;

namespace EnemyTracker
{
    internal class MobInfo
    {
        public string Name;
        public int Strength;
        public MobInfo(string n, int s) { Name = n; Strength = s; }
    }

    internal static class MobDb
    {
        /// <summary>
        /// Each alias points to the same MobInfo instance. A later Add that produces the same
        /// normalized key overwrites the earlier entry.
        /// </summary>
        static void Add(string name, int strength, params string[] aliases)
        {
            var m = new MobInfo(name, strength);
            byKey[Norm(name)] = m;
            foreach (var a in aliases) byKey[Norm(a)] = m;
        }

        /// <summary>
        /// C# runs static field initializers before the static constructor body, so byKey already
        /// exists here even though it is declared below.
        /// </summary>
        static MobDb()
        {
            Add("Apex Predator", -1, "Duck");
            Add("Bella", 9);
            Add("Birthday Boy", 4, "Birthdayboy", "Balloon");
            Add("Elsa", -1);
            Add("Gnome", 0);
            Add("Peeper", -1, "Ceiling Eye");
            Add("Shadow Child", 9, "Thin Man");
            Add("Spewer", 4, "Slow Mouth");
            Add("Tick", 0);

            Add("Animal", 4);
            Add("Banger", 0, "Bang");
            Add("Bowtie", 7);
            Add("Chef", 9, "Tumbler");
            Add("Gambit", 9);
            Add("Headgrab", 4);
            Add("Heart Hugger", 9);
            Add("Hidden", 4);
            Add("Mentalist", 4, "Floater");
            Add("Oogly", 9);
            Add("Rugrat", 4, "Valuable Thrower");
            Add("Upscream", 4);

            Add("Cleanup Crew", 13);
            Add("Clown", 13, "Beamer");
            Add("Headman", 13, "Head");
            Add("Huntsman", 9, "Hunter");
            Add("Loom", 13);
            Add("Pony", 9, "Snatcher");
            Add("Reaper", 9, "Runner");
            Add("Robe", 13);
            Add("Trudge", 13, "Slow Walker");
        }

        static readonly Dictionary<string, MobInfo> byKey = new Dictionary<string, MobInfo>();

        /// <summary>
        /// Lowercases the text, removes "(clone)" and "enemy -"/"enemy-", then keeps only letters
        /// and digits. "Enemy - Birthday Boy(Clone)" becomes "birthdayboy", and null becomes "".
        /// </summary>
        public static string Norm(string s)
        {
            if (s == null) return "";
            s = s.ToLowerInvariant().Replace("(clone)", "").Replace("enemy -", "").Replace("enemy-", "");
            var sb = new StringBuilder();
            foreach (var ch in s) if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// The substring fallback ignores keys shorter than 4 characters, to limit accidental hits.
        /// The first key contained in the object name, in dictionary enumeration order, wins. Null
        /// means the enemy is unknown.
        /// </summary>
        public static MobInfo Find(string enemyName, string objName)
        {
            MobInfo m;
            if (byKey.TryGetValue(Norm(enemyName), out m)) return m;
            if (byKey.TryGetValue(Norm(objName), out m)) return m;
            var o = Norm(objName);
            foreach (var kv in byKey)
                if (kv.Key.Length >= 4 && o.Contains(kv.Key)) return kv.Value;
            return null;
        }
    }
}
