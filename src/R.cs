/*
 * Caches reflection handles to game fields, public or not, so the overlay can read them without
 * compile-time access. Get reads one field with a fallback. A field that is not found leaves its
 * FieldInfo null, and Get then returns the default, so missing fields make readings fall back to
 * defaults instead of throwing.
 */
using System.Reflection;
using UnityEngine;

namespace EnemyTracker
{
    internal static class R
    {
        /// <summary>
        /// F finds instance fields and FS finds static ones. The static HealthUI instance is read
        /// with a null target.
        /// </summary>
        const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        const BindingFlags FS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        public static readonly FieldInfo ParentSpawned = typeof(EnemyParent).GetField("Spawned", F);
        public static readonly FieldInfo ParentEnemy = typeof(EnemyParent).GetField("Enemy", F);
        public static readonly FieldInfo ParentPlayerVeryClose = typeof(EnemyParent).GetField("playerVeryClose", F);

        public static readonly FieldInfo EnemyHasHealth = typeof(Enemy).GetField("HasHealth", F);
        public static readonly FieldInfo EnemyHealthF = typeof(Enemy).GetField("Health", F);
        public static readonly FieldInfo EnemyHasOnScreen = typeof(Enemy).GetField("HasOnScreen", F);
        public static readonly FieldInfo EnemyOnScreenF = typeof(Enemy).GetField("OnScreen", F);
        public static readonly FieldInfo HealthCurrent = typeof(EnemyHealth).GetField("healthCurrent", F);
        public static readonly FieldInfo HealthDead = typeof(EnemyHealth).GetField("dead", F);
        public static readonly FieldInfo OnScreenAny = typeof(EnemyOnScreen).GetField("OnScreenAny", F);
        public static readonly FieldInfo OnScreenLocal = typeof(EnemyOnScreen).GetField("OnScreenLocal", F);
        public static readonly FieldInfo EyeTarget = typeof(EnemyCeilingEye).GetField("targetPlayer", F);
        public static readonly FieldInfo ShadowTarget = typeof(EnemyShadow).GetField("playerTarget", F);
        public static readonly FieldInfo ShadowActualTarget = typeof(EnemyShadow).GetField("actualPlayerTarget", F);

        /// <summary>
        /// Loot value fields are read by ReadLoot.
        /// </summary>
        public static readonly FieldInfo ValuableDollar = typeof(ValuableObject).GetField("dollarValueCurrent", F);
        public static readonly FieldInfo ValuableOriginal = typeof(ValuableObject).GetField("dollarValueOriginal", F);
        public static readonly FieldInfo ValuableSet = typeof(ValuableObject).GetField("dollarValueSet", F);
        public static readonly FieldInfo ValuableRoomCheck = typeof(ValuableObject).GetField("roomVolumeCheck", F);
        public static readonly FieldInfo RoomInExtraction = typeof(RoomVolumeCheck).GetField("inExtractionPoint", F);

        public static readonly FieldInfo HealthUIInstance = typeof(HealthUI).GetField("instance", FS);
        public static readonly FieldInfo HealthUIText = typeof(HealthUI).GetField("Text", F);

        /// <summary>
        /// Returns def when the field was not found, when GetValue throws, or when the value is not
        /// a T; a null value also fails the `is` test. For example, R.Get(R.ParentSpawned, p,
        /// false) gives false if the field is missing.
        /// </summary>
        public static T Get<T>(FieldInfo f, object o, T def)
        {
            if (f == null) return def;
            try { var v = f.GetValue(o); return v is T ? (T)v : def; }
            catch { return def; }
        }
    }
}
