/*
 * Mutable per-enemy record that Overlay.Refresh updates on each pass and Draw renders.
 * BuildDisplay reuses the type as an aggregated group record with Count above 1.
 */
namespace EnemyTracker
{
    internal class Track
    {
        public string Name;
        /// <summary>Identical mobs grouped under one tile (gnomes, ticks, ...).</summary>
        public int Count = 1;
        public MobInfo Info;
        public int Difficulty;
        public bool Discovered;
        public bool Spawned;
        public bool Killed;
        public int Hp;
        public float Respawn;
        public float RespawnTotal;
        /// <summary>
        /// Mark-and-sweep flag: it is cleared before each pass and set when the enemy or group is
        /// still present.
        /// </summary>
        public bool Seen;
        public int SortIndex;
        public bool CompsLooked;
        public EnemyCeilingEye Eye;
        public EnemyShadow Shadow;
        public float LosTime;
        public int ViewId;
        public bool LocalDiscovered;
        public bool Reported;
    }
}
