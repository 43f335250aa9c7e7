/*
 * MonoBehaviour that, about every 0.1 s of unscaled time, rebuilds a list of per-enemy Track
 * records from the enemy director and decides which enemies count as discovered. It also tallies
 * the money value of loot and of losses, reads the local player's upgrade counts, and then lays
 * out a screen-space canvas. In a Photon room, the master client publishes enemy flags and respawn
 * timers as a room property; other clients report their own discoveries to the master with an
 * event and adopt the published state. A new EnemyDirector instance is treated as a new level and
 * resets per-level state. EnsureCanvas builds the UI once a font is found, and Draw positions it
 * on each refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace EnemyTracker
{
    public class Overlay : MonoBehaviour
    {
        /// <summary>
        /// Toggled by the configured key; it hides the canvas without stopping data collection.
        /// </summary>
        bool visible = true;
        /// <summary>
        /// Tracks are keyed by EnemyParent instance ID and persist for the whole level. `order`
        /// holds only the tracks seen in the latest pass, sorted for display.
        /// </summary>
        readonly Dictionary<int, Track> tracks = new Dictionary<int, Track>();
        readonly List<Track> order = new List<Track>();
        // синхронизация между игроками
        double netLevelStart = -1.0;
        const string PropKey = "ET_state";
        /// <summary>
        /// Event code that clients use to send a discovered enemy's view ID to the master client.
        /// </summary>
        const byte EvDiscovered = 177;
        /// <summary>
        /// Filled only on the master, by OnPhotonEvent. Refresh marks a track discovered when its
        /// view ID appears here.
        /// </summary>
        readonly HashSet<int> pendingDiscover = new HashSet<int>();   // viewId, присланные клиентами
        /// <summary>
        /// Publish compares the flag-only part of its message with lastSentStruct to decide whether
        /// to send at once or wait for the 3-second resend.
        /// </summary>
        string lastSentStruct = "";
        float lastSendTime = -100f;
        /// <summary>
        /// One decoded entry of the master's published state. SentAt is the master's Photon time at
        /// publishing, used to age the respawn countdown on clients.
        /// </summary>
        class HostEntry
        {
            public bool Discovered, Spawned, Killed;
            public float Respawn, Total;
            public double SentAt;
        }
        /// <summary>
        /// Keyed by Photon view ID and rebuilt only when the raw property string changes.
        /// </summary>
        readonly Dictionary<int, HostEntry> hostState = new Dictionary<int, HostEntry>();
        double hostLevelStart = -1.0;
        string lastParsedRaw;
        /// <summary>
        /// Holds the director of the current level; a different instance starts a new level.
        /// </summary>
        EnemyDirector lastDirector;
        float levelStart;
        bool eventHooked;

        // стоимость лежащего лута
        readonly Dictionary<int, float> valOriginal = new Dictionary<int, float>();
        readonly Dictionary<int, ValuableObject> valObjects = new Dictionary<int, ValuableObject>();
        readonly HashSet<int> valInHaul = new HashSet<int>();      // что было в ящике на прошлом опросе
        readonly Dictionary<int, float> valDamage = new Dictionary<int, float>();   // потерянное (разбил, не донёс)
        /// <summary>
        /// Accumulates across loot polls within a level and is reset only on a level change.
        /// </summary>
        float lostDestroyed;                   // потерянное на уничтоженных предметах

        // группировка одинаковых мобов
        readonly Dictionary<string, Track> groups = new Dictionary<string, Track>();
        /// <summary>
        /// What Draw renders: either the tracks in `order` directly or the aggregated group tracks.
        /// </summary>
        readonly List<Track> display = new List<Track>();
        float refreshTimer;
        /// <summary>
        /// A value of -1 means unknown, for example when no valid loot was found, and Draw then
        /// hides both money boxes.
        /// </summary>
        float lootValue = -1f;
        float lossValue;
        float lootTimer;
        /// <summary>
        /// This order must match the dictionary array in ReadUpgrades and the chips built in
        /// EnsureCanvas. Index 2 ("Strength") is read by Draw as the player's strength. The names
        /// also key the "up." icons and the per-upgrade config entries.
        /// </summary>
        internal static readonly string[] UpKeys = {
            "Health", "Stamina", "Strength", "Range", "Speed",
            "ExtraJump", "TumbleLaunch", "TumbleWings", "TumbleClimb", "CrouchRest",
            "MapPlayerCount", "DeathHeadBattery" };
        readonly int[] upValues = new int[UpKeys.Length];
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // шапка: «УРОВЕНЬ N» и таймер, «КАРТА $» и «ПОТЕРЯ $», улучшения; ниже плитки мобов
        Canvas canvas;
        CanvasGroup group;
        RectTransform root, header, chipsRow, tilesRow;
        Image badgeBg, badgeBorder, badgeSep;
        StatBox mapBox, lossBox;
        readonly List<TileView> tiles = new List<TileView>();
        readonly List<ChipView> chips = new List<ChipView>();
        TextMeshProUGUI badgeText, timeText;
        bool loggedFonts;

        void Start()
        {
            // Sprites are built once here. A failure is logged, so the overlay still runs with
            // whatever sprites were made.
            try { Gfx.Init(); } catch (Exception ex) { Plugin.Log.LogError(ex); }
        }

        void Update()
        {
            try
            {
                // The key is checked every frame, before the throttle, so presses between
                // refreshes are not missed.
                if (Plugin.ToggleKey.Value.IsDown()) visible = !visible;
            }
            catch { }

            // Unscaled time keeps refreshing while the game's time scale is 0.
            refreshTimer -= Time.unscaledDeltaTime;
            if (refreshTimer > 0f) return;
            refreshTimer = 0.1f;

            try
            {
                Refresh();
                // The canvas is built only once there is something to show, and building waits
                // until a font is available.
                if (display.Count > 0 && EnsureCanvas()) Draw();

                bool mapActive = false;
                try { mapActive = Map.Instance != null && Map.Instance.Active; } catch { }

                // The canvas is shown only when the overlay is toggled on, the map is not open
                // (when HideWithMap is set), the display list is not empty and a font exists.
                if (canvas != null)
                    canvas.gameObject.SetActive(visible && !(mapActive && Plugin.HideWithMap.Value) && display.Count > 0 && UI.Font != null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(ex);
                // After an error the next refresh waits 2 seconds, so a repeating exception does
                // not flood the log every 0.1 s.
                refreshTimer = 2.0f;
            }
        }

        void Refresh()
        {
            EnemyDirector dir = EnemyDirector.instance;
            if (dir == null || dir.enemiesSpawned == null || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                // Outside a generated level, the lists are emptied so the canvas hides. Tracks
                // stay until the next director change.
                order.Clear(); display.Clear();
                return;
            }

            // Reference comparison with the stored director: a new instance clears tracks, groups,
            // sync state, the level timer and all loot bookkeeping.
            if (dir != lastDirector)
            {
                lastDirector = dir;
                tracks.Clear();
                order.Clear();
                levelStart = Time.time;
                netLevelStart = -1.0;
                pendingDiscover.Clear();
                lastSentStruct = "";
                groups.Clear();
                lootTimer = 0f;
                valOriginal.Clear();
                valObjects.Clear();
                valInHaul.Clear();
                valDamage.Clear();
                lostDestroyed = 0f;
                lossValue = 0f;
            }

            bool multi = false;
            bool isMaster = true;
            // Single player counts as master. If any Photon call throws, the defaults (not
            // multiplayer, master) remain.
            try { multi = SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom; isMaster = !multi || PhotonNetwork.IsMasterClient; } catch { }
            HookEvents();
            // Client mode needs published host state that parsed. Without it, a client falls back
            // to its own discovery.
            bool clientMode = multi && !isMaster && ReadHostState();

            // Mark-and-sweep: every track is unmarked here, re-marked when its enemy is still
            // listed, and removed from `order` after the loop. The track itself stays in `tracks`.
            foreach (Track t in order) t.Seen = false;

            foreach (EnemyParent p in dir.enemiesSpawned)
            {
                if (p == null) continue;
                int id = p.GetInstanceID();

                Track t;
                if (!tracks.TryGetValue(id, out t))
                {
                    t = new Track();
                    t.Info = MobDb.Find(p.enemyName, p.name);
                    // Falls back from the MobDb name to the game's enemy name, then to the object
                    // name with clone and prefix text removed.
                    t.Name = t.Info != null ? t.Info.Name :
                             (!string.IsNullOrEmpty(p.enemyName) ? p.enemyName :
                              p.name.Replace("(Clone)", "").Replace("Enemy - ", "").Trim());
                    t.Difficulty = (int)p.difficulty;
                    tracks[id] = t;
                    order.Add(t);
                    if (t.Info == null) Plugin.Log.LogInfo("Неизвестный моб (нет в вики-таблице): " + p.enemyName + " / " + p.name);
                }
                t.Seen = true;

                // The view ID may be missing at first, so it is fetched until non-zero. Network
                // sync skips tracks whose view ID is 0.
                if (t.ViewId == 0)
                {
                    try { if (p.photonView != null) t.ViewId = p.photonView.ViewID; } catch { }
                }

                // R.Get returns false if the field is missing, which makes the enemy look
                // despawned.
                bool spawned = R.Get(R.ParentSpawned, p, false);
                float remain = p.DespawnedTimer;

                // A newly respawned enemy is no longer counted as killed.
                if (spawned && !t.Spawned) t.Killed = false;
                if (!spawned)
                {
                    // только что исчез или таймер начался заново — запоминаем полное время
                    if (t.Spawned || t.RespawnTotal <= 0f || remain > t.RespawnTotal + 0.5f)
                        t.RespawnTotal = Mathf.Max(remain, 1f);
                }
                t.Spawned = spawned;
                t.Respawn = remain;

                Enemy e = R.Get<Enemy>(R.ParentEnemy, p, null);
                EnemyHealth hp = null;
                // Health is read only when the enemy reports having a health component; otherwise
                // Hp keeps its previous value.
                if (e != null && R.Get(R.EnemyHasHealth, e, false)) hp = R.Get<EnemyHealth>(R.EnemyHealthF, e, null);
                if (hp != null)
                {
                    t.Hp = R.Get(R.HealthCurrent, hp, 0);
                    // Dead is the game's dead flag, or current health at 0 or below while max
                    // health is positive, so an unset health of 0 does not mark a kill.
                    bool dead = R.Get(R.HealthDead, hp, false) || (t.Hp <= 0 && hp.health > 0);
                    if (dead) t.Killed = true;       // осталось тело — считаем убитым
                }
                // A spawned enemy with positive health overrides any earlier kill mark.
                if (t.Spawned && t.Hp > 0) t.Killed = false;
                if (t.Killed) t.Discovered = true;

                // встреченный игроком или убитый — засечён
                if (spawned && e != null && !t.LocalDiscovered && IsEncountered(p, e, t)) t.LocalDiscovered = true;
                if (t.Killed) t.LocalDiscovered = true;

                if (!multi || isMaster)
                {
                    // On the master, Discovered is only ever set here, never cleared, so it sticks
                    // for the rest of the level.
                    if (t.LocalDiscovered || (t.ViewId != 0 && pendingDiscover.Contains(t.ViewId))) t.Discovered = true;
                }
                else
                {
                    // Each enemy is reported once. Reported stays false when sending fails, so the
                    // next pass tries again.
                    if (t.LocalDiscovered && !t.Reported && t.ViewId != 0) t.Reported = SendDiscovered(t.ViewId);
                    HostEntry he;
                    if (clientMode && t.ViewId != 0 && hostState.TryGetValue(t.ViewId, out he))
                    {
                        // The host's spawn, kill and respawn data replace local readings.
                        // Discovery is the union of host and local, so a client never loses its
                        // own discovery.
                        t.Discovered = he.Discovered || t.LocalDiscovered;
                        t.Spawned = he.Spawned;
                        t.Killed = he.Killed;
                        t.RespawnTotal = he.Total;
                        // таймер хоста поправляем на время, прошедшее с его отправки
                        float dt = 0f;
                        try { dt = (float)(PhotonNetwork.Time - he.SentAt); } catch { }
                        // Clock differences below zero or above 600 s are taken as bogus and
                        // ignored.
                        if (dt < 0f || dt > 600f) dt = 0f;
                        // Example: the host sent Respawn 20 at time 100 and Photon time is now
                        // 103, so the tile shows 17. A spawned enemy's value is used unchanged.
                        t.Respawn = he.Spawned ? he.Respawn : Mathf.Max(0f, he.Respawn - dt);
                    }
                    else
                        t.Discovered = t.LocalDiscovered;
                }
            }

            order.RemoveAll(t => !t.Seen);

            // порядок отображения: по сложности, при равной — по порядку появления
            {
                // List.Sort is not stable, so each track's arrival index is stored and used as the
                // tie-breaker. Equal difficulties then keep arrival order.
                var byArrival = new List<Track>(order);
                for (int i = 0; i < byArrival.Count; i++) byArrival[i].SortIndex = i;
                byArrival.Sort((a, b) =>
                {
                    int c = a.Difficulty.CompareTo(b.Difficulty);
                    return c != 0 ? c : a.SortIndex.CompareTo(b.SortIndex);
                });
                order.Clear();
                order.AddRange(byArrival);
            }

            // синхронизация между игроками: master публикует, клиент принимает
            if (multi && isMaster)
            {
                if (netLevelStart < 0)
                {
                    // The master sets the shared level start once per level; it is reset to -1 on
                    // a director change.
                    try { netLevelStart = PhotonNetwork.Time; } catch { }
                }
                Publish();
            }
            else if (multi)
            {
                // Clients adopt the host's start, so every player sees the same timer.
                if (clientMode && hostLevelStart >= 0) netLevelStart = hostLevelStart;
            }

            ReadUpgrades();
            ReadLoot();

            BuildDisplay();
        }

        void ReadLoot()
        {
            // Self-throttled: each Refresh takes 0.1 off the timer, so the full poll runs roughly
            // every fifth pass.
            lootTimer -= 0.1f;
            if (lootTimer > 0f) return;
            lootTimer = 0.5f;
            try
            {
                ValuableDirector vd = ValuableDirector.instance;
                List<ValuableObject> all = null;
                // When the director's list is missing or empty, this falls back to a scene-wide
                // search for valuables.
                if (vd != null && vd.valuableList != null && vd.valuableList.Count > 0) all = vd.valuableList;
                else all = new List<ValuableObject>(UnityEngine.Object.FindObjectsOfType<ValuableObject>());

                // собранное в ящиках эвакуации
                HashSet<int> inHaul = new HashSet<int>();
                RoundDirector rd = RoundDirector.instance;
                if (rd != null && rd.dollarHaulList != null)
                {
                    foreach (GameObject go in rd.dollarHaulList)
                    {
                        if (go == null) continue;
                        ValuableObject vo = go.GetComponent<ValuableObject>();
                        if (vo != null) inHaul.Add(vo.GetInstanceID());
                    }
                }

                float sum = 0f;
                float dmg = 0f;
                int n = 0;
                HashSet<int> alive = new HashSet<int>();
                foreach (ValuableObject vo in all)
                {
                    if (vo == null) continue;
                    int id = vo.GetInstanceID();
                    float cur = R.Get(R.ValuableDollar, vo, 0f);
                    float orig = R.Get(R.ValuableOriginal, vo, 0f);
                    // Items without a set value, or with an original value of 0 or less, are
                    // skipped entirely and never counted in n.
                    if (!R.Get(R.ValuableSet, vo, true) || orig <= 0f) continue;
                    alive.Add(id);   // только настоящие предметы
                    // лут в зоне эвакуации запомним, чтобы потом отличить уничтоженный там от разбитого до неё
                    RoomVolumeCheck rvc = R.Get<RoomVolumeCheck>(R.ValuableRoomCheck, vo, null);
                    if (rvc != null && R.Get(R.RoomInExtraction, rvc, false)) inHaul.Add(id);
                    valOriginal[id] = orig;
                    valObjects[id] = vo;
                    sum += cur;
                    n++;
                    // Damage is the original value minus the current value, never negative, so
                    // gains do not offset losses.
                    float d = orig > cur ? orig - cur : 0f;
                    valDamage[id] = d;
                    dmg += d;
                }

                // предметы, пропавшие из списка
                List<int> removed = new List<int>();
                foreach (KeyValuePair<int, float> kv in valOriginal)
                    if (!alive.Contains(kv.Key)) removed.Add(kv.Key);
                float dropped = 0f;
                foreach (int id in removed)
                {
                    ValuableObject vo;
                    valObjects.TryGetValue(id, out vo);
                    float d;
                    valDamage.TryGetValue(id, out d);
                    bool gone = vo == null;
                    // Unity's == treats a destroyed object as null. An item that still exists but
                    // dropped out of the list adds its last damage as lost this poll and keeps its
                    // entry.
                    if (!gone) { dropped += d; continue; }
                    // уничтоженный в ящике — засчитываем только повреждение, вне ящика — всю стоимость
                    bool wasInHaul = valInHaul.Contains(id) || inHaul.Contains(id);
                    // Example: original 1000, current 700. Destroyed inside the haul, it adds 300;
                    // destroyed elsewhere, it adds the full 1000. A haul mark from the previous
                    // poll also counts.
                    lostDestroyed += wasInHaul ? d : valOriginal[id];
                    valOriginal.Remove(id);
                    valObjects.Remove(id);
                    valDamage.Remove(id);
                }

                valInHaul.Clear();
                foreach (int id in inHaul) valInHaul.Add(id);

                lootValue = n > 0 ? sum : -1f;
                // Loss combines destroyed value, current damage on items still on the map, and
                // damage on items that dropped out of the list.
                lossValue = lostDestroyed + dmg + dropped;
            }
            catch { lootValue = -1f; }
        }

        void BuildDisplay()
        {
            display.Clear();
            // Without grouping, each track is shown on its own with a count of 1.
            if (!Plugin.GroupDuplicates.Value)
            {
                foreach (Track t in order) { t.Count = 1; display.Add(t); }
                return;
            }
            foreach (Track g in groups.Values) g.Seen = false;
            foreach (Track t in order)
            {
                // Tracks are grouped only when both name and difficulty match, so the same mob at
                // two difficulty levels gets two tiles.
                string key = t.Name + "#" + t.Difficulty;
                Track g;
                if (!groups.TryGetValue(key, out g))
                {
                    g = new Track();
                    g.Name = t.Name;
                    g.Info = t.Info;
                    g.Difficulty = t.Difficulty;
                    groups[key] = g;
                }
                // The first member this pass resets the group and adds it to display. Groups with
                // no members this pass are left out but kept for reuse.
                if (!g.Seen)
                {
                    g.Seen = true;
                    g.Count = 0;
                    g.Discovered = false;
                    g.Spawned = false;
                    g.Killed = false;
                    g.Respawn = -1f;
                    g.RespawnTotal = 0f;
                    display.Add(g);
                }
                g.Count++;
                if (t.Discovered) g.Discovered = true;
                // A group counts as spawned if any member is alive. Otherwise it shows the soonest
                // respawn among its other members. Example: one gnome alive and one respawning in
                // 12 s gives Spawned true and Respawn 12.
                if (t.Spawned && !t.Killed) g.Spawned = true;
                else if (g.Respawn < 0f || t.Respawn < g.Respawn)
                {
                    g.Respawn = t.Respawn;
                    g.RespawnTotal = t.RespawnTotal;
                }
            }
        }

        void HookEvents()
        {
            // Subscribes only once. While the networking client is missing or the call throws, it
            // retries on the next Refresh.
            if (eventHooked) return;
            try
            {
                if (PhotonNetwork.NetworkingClient == null) return;
                PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
                eventHooked = true;
            }
            catch { }
        }

        void OnPhotonEvent(EventData ev)
        {
            try
            {
                // Only the master collects reports, and the payload must be a boxed int view ID.
                if (ev.Code != EvDiscovered || !PhotonNetwork.IsMasterClient) return;
                if (ev.CustomData is int) pendingDiscover.Add((int)ev.CustomData);
            }
            catch { }
        }

        bool SendDiscovered(int viewId)
        {
            try
            {
                RaiseEventOptions opts = new RaiseEventOptions();
                opts.Receivers = ReceiverGroup.MasterClient;
                // Sent reliably to the master only. RaiseEvent's result is returned, so the caller
                // can retry on false.
                return PhotonNetwork.RaiseEvent(EvDiscovered, viewId, opts, SendOptions.SendReliable);
            }
            catch { return false; }
        }

        void Publish()
        {
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null) return;
                var structSb = new System.Text.StringBuilder();
                var timeSb = new System.Text.StringBuilder();
                double now = PhotonNetwork.Time;
                // The message is "levelStart;now" followed by one "|viewId,flags,respawn,total"
                // per track with a view ID. Flag bits are 1 discovered, 2 spawned and 4 killed,
                // for example "12.5;40.25|1001,3,0.0,30.0". The "R" format lets the doubles parse
                // back exactly.
                timeSb.Append(netLevelStart.ToString("R", Inv)).Append(';').Append(now.ToString("R", Inv));
                foreach (Track t in order)
                {
                    if (t.ViewId == 0) continue;
                    int flags = (t.Discovered ? 1 : 0) | (t.Spawned ? 2 : 0) | (t.Killed ? 4 : 0);
                    structSb.Append(t.ViewId).Append(',').Append(flags).Append('|');
                    timeSb.Append('|').Append(t.ViewId).Append(',').Append(flags).Append(',')
                          .Append(t.Respawn.ToString("0.0", Inv)).Append(',').Append(t.RespawnTotal.ToString("0.0", Inv));
                }
                string structStr = structSb.ToString();
                // шлём сразу при изменении состояния, иначе не чаще раза в 3 с
                if (structStr == lastSentStruct && Time.unscaledTime - lastSendTime < 3f) return;
                lastSentStruct = structStr;
                lastSendTime = Time.unscaledTime;
                Hashtable props = new Hashtable();
                props[PropKey] = timeSb.ToString();
                room.SetCustomProperties(props);    // без expectedValues
            }
            catch (Exception ex) { Plugin.Log.LogDebug(ex); }
        }

        /// <summary>
        /// Returns true when usable host state exists. Parse errors return false through the catch.
        /// </summary>
        bool ReadHostState()
        {
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || room.CustomProperties == null) return false;
                object v;
                if (!room.CustomProperties.TryGetValue(PropKey, out v)) return false;
                string raw = v as string;
                if (string.IsNullOrEmpty(raw)) return false;

                // структуру разбираем только при изменении — каждые 0.1 с это мусорообразование
                if (raw == lastParsedRaw) return hostState.Count > 0 || hostLevelStart >= 0.0;
                lastParsedRaw = raw;
                hostState.Clear();
                string[] parts = raw.Split('|');
                string[] head = parts[0].Split(';');
                hostLevelStart = double.Parse(head[0], Inv);
                double sentAt = double.Parse(head[1], Inv);
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] f = parts[i].Split(',');
                    // Entries with fewer than four fields are skipped. Every entry takes the
                    // single sentAt from the header.
                    if (f.Length < 4) continue;
                    HostEntry he = new HostEntry();
                    int fl = int.Parse(f[1], Inv);
                    he.Discovered = (fl & 1) != 0;
                    he.Spawned = (fl & 2) != 0;
                    he.Killed = (fl & 4) != 0;
                    he.Respawn = float.Parse(f[2], Inv);
                    he.Total = float.Parse(f[3], Inv);
                    he.SentAt = sentAt;
                    hostState[int.Parse(f[0], Inv)] = he;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Cached layer mask; 0 means it has not been computed yet.
        /// </summary>
        int losMask;

        /// <summary>
        /// Returns true when the local player has plausibly met this enemy. The checks go from
        /// cheapest to costliest: proximity flag, on-screen flags, a state name containing "Chase",
        /// ceiling-eye and shadow targeting, then a camera line-of-sight test.
        /// </summary>
        bool IsEncountered(EnemyParent p, Enemy e, Track t)
        {
            // игрок совсем рядом
            if (R.Get(R.ParentPlayerVeryClose, p, false)) return true;

            EnemyOnScreen eos;
            if (R.Get(R.EnemyHasOnScreen, e, false))
            {
                eos = R.Get<EnemyOnScreen>(R.EnemyOnScreenF, e, null);
                if (eos != null && (R.Get(R.OnScreenAny, eos, false) || R.Get(R.OnScreenLocal, eos, false))) return true;
            }

            string st = e.CurrentState.ToString();
            if (st.Contains("Chase")) return true;

            if (!t.CompsLooked)
            {
                // Child components are looked up once per track, inactive ones included, and the
                // result, even when null, is kept.
                t.CompsLooked = true;
                t.Eye = p.GetComponentInChildren<EnemyCeilingEye>(true);
                t.Shadow = p.GetComponentInChildren<EnemyShadow>(true);
            }
            if (t.Eye != null && (t.Eye.currentState == EnemyCeilingEye.State.Chase
                || R.Get<PlayerAvatar>(R.EyeTarget, t.Eye, null) != null)) return true;
            if (t.Shadow != null && t.Shadow.currentState != EnemyShadow.State.Idle
                && t.Shadow.currentState != EnemyShadow.State.Finish)
            {
                if (R.Get<PlayerAvatar>(R.ShadowTarget, t.Shadow, null) != null
                    || R.Get<PlayerAvatar>(R.ShadowActualTarget, t.Shadow, null) != null) return true;
            }

            // в поле зрения и нет стены между камерой и телом
            Camera cam = Camera.main;
            if (cam != null)
            {
                Transform bodyT = e.CenterTransform != null ? e.CenterTransform : e.transform;
                Vector3 pos = bodyT.position;
                Vector3 view = cam.WorldToViewportPoint(pos);
                // The body must be 0.2 to 30 units in front of the camera and inside the viewport,
                // with a 2% margin.
                if (view.z > 0.2f && view.z < 30f && view.x > 0.02f && view.x < 0.98f && view.y > 0.02f && view.y < 0.98f)
                {
                    Vector3 from = cam.transform.position;
                    Vector3 dir = pos - from;
                    float dist = dir.magnitude;
                    RaycastHit hit;
                    // The ray stops 0.3 units short of the body, so the enemy's own collider does
                    // not count as a blocker.
                    if (!Physics.Raycast(from, dir / dist, out hit, dist - 0.3f, LosMask(), QueryTriggerInteraction.Ignore))
                    {
                        // Each clear pass adds 0.1, so about four consecutive clear refreshes
                        // (roughly 0.4 s) are needed.
                        t.LosTime += 0.1f;
                        if (t.LosTime >= 0.4f) return true;
                    }
                    else if (hit.transform != null && hit.transform.IsChildOf(p.transform))
                    {
                        return true;   // луч упёрся в самого моба — он виден
                    }
                    else t.LosTime = 0f;
                }
                else t.LosTime = 0f;
            }

            return false;
        }

        int LosMask()
        {
            if (losMask != 0) return losMask;
            // -1 - 4 sets every bit except layer 2.
            int mask = -1 - (1 << 2);     // всё кроме Ignore Raycast
            for (int l = 0; l < 32; l++)
            {
                string n = LayerMask.LayerToName(l);
                if (string.IsNullOrEmpty(n)) continue;
                string nl = n.ToLowerInvariant();
                // Named layers whose names suggest players, triggers, ignored objects, enemies,
                // water or UI are removed, so only solid geometry blocks the ray. Unnamed layers
                // stay in.
                if (nl.Contains("player") || nl.Contains("trigger") || nl.Contains("ignore") || nl.Contains("enemy") || nl.Contains("water") || nl == "ui") mask &= ~(1 << l);
            }
            losMask = mask;
            return mask;
        }

        void ReadUpgrades()
        {
            // Counts are cleared every pass, so a missing manager or ID shows zeros.
            for (int i = 0; i < upValues.Length; i++) upValues[i] = 0;
            StatsManager sm = StatsManager.instance;
            if (sm == null) return;
            string steam = null;
            try { steam = SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarLocal()); } catch { }

            // This order must match UpKeys index for index.
            Dictionary<string, int>[] dicts = {
                sm.playerUpgradeHealth, sm.playerUpgradeStamina, sm.playerUpgradeStrength,
                sm.playerUpgradeRange, sm.playerUpgradeSpeed, sm.playerUpgradeExtraJump,
                sm.playerUpgradeLaunch, sm.playerUpgradeTumbleWings, sm.playerUpgradeTumbleClimb,
                sm.playerUpgradeCrouchRest, sm.playerUpgradeMapPlayerCount, sm.playerUpgradeDeathHeadBattery };
            for (int u = 0; u < dicts.Length; u++)
            {
                Dictionary<string, int> d = dicts[u];
                if (d == null) continue;
                int v;
                // Values are looked up by the local player's ID. When the ID is unavailable and a
                // dictionary holds exactly one entry, that single value is used.
                if (steam != null && d.TryGetValue(steam, out v)) upValues[u] = v;
                else if (steam == null && d.Count == 1)
                    foreach (int x in d.Values) { upValues[u] = x; break; }
            }
        }

        // встроенный шрифт из ресурсов сборки
        static TMP_FontAsset LoadBuiltinFont()
        {
            // CreateFontAsset is called with a file path, so the embedded font is first written to
            // the BepInEx cache folder. The file is rewritten only when it is missing or its size
            // differs.
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream("font.Oswald-Bold.ttf"))
                {
                    if (s == null) return null;
                    string cache = Path.Combine(Paths.CachePath, "EnemyTracker");
                    Directory.CreateDirectory(cache);
                    string path = Path.Combine(cache, "Oswald-Bold.ttf");
                    byte[] buf = new byte[s.Length];
                    int read = 0;
                    while (read < buf.Length) { int n = s.Read(buf, read, buf.Length - read); if (n <= 0) break; read += n; }
                    if (!File.Exists(path) || new FileInfo(path).Length != buf.Length) File.WriteAllBytes(path, buf);
                    // Builds a dynamic SDF font from face 0 with sampling size 90, padding 9 and a
                    // 1024x1024 atlas.
                    TMP_FontAsset f = TMP_FontAsset.CreateFontAsset(path, 0, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024);
                    if (f != null) f.name = "EnemyTracker Oswald Bold";
                    return f;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Шрифт Oswald не загрузился: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries the configured name among loaded TMP fonts, then the embedded font, then the font
        /// of the game's health text, read by reflection. It logs the names of all loaded fonts
        /// once.
        /// </summary>
        TMP_FontAsset FindFont()
        {
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            if (!loggedFonts && all.Length > 0)
            {
                loggedFonts = true;
                var names = new List<string>();
                foreach (TMP_FontAsset f in all) names.Add(f.name);
                Plugin.Log.LogInfo("Доступные шрифты: " + string.Join(", ", names.ToArray()));
            }
            string want = Plugin.FontName.Value;
            if (!string.IsNullOrEmpty(want))
            {
                foreach (TMP_FontAsset f in all)
                    if (f.name == want) return f;
            }
            TMP_FontAsset own = LoadBuiltinFont();
            if (own != null) return own;

            // запасной вариант, если не вышло — шрифт здоровья игры
            object inst = R.HealthUIInstance != null ? R.HealthUIInstance.GetValue(null) : null;
            // When the instance or field is missing, R.Get returns null and the search ends with
            // no font.
            TextMeshProUGUI txt = R.Get<TextMeshProUGUI>(R.HealthUIText, inst, null);
            if (txt != null && txt.font != null) return txt.font;
            return null;
        }

        bool EnsureCanvas()
        {
            // Without a font, this returns false and is retried on the next refresh, and Update
            // keeps any canvas hidden.
            if (UI.Font == null)
            {
                UI.Font = FindFont();
                if (UI.Font == null) return false;
                Plugin.Log.LogInfo("Шрифт оверлея: " + UI.Font.name);
            }
            if (canvas != null) return true;

            GameObject go = new GameObject("EnemyTrackerCanvas");
            // The canvas survives scene loads, so it is built only once per session.
            UnityEngine.Object.DontDestroyOnLoad(go);

            canvas = go.AddComponent<Canvas>();
            group = go.AddComponent<CanvasGroup>();
            group.interactable = false;
            // The overlay never takes input or blocks clicks.
            group.blocksRaycasts = false;
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;

            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Layout units are pixels at 1920x1080, scaled by screen height only.
            scaler.matchWidthOrHeight = 1f;

            root = UI.Node("Root", go.transform);
            header = UI.Node("Header", root);
            chipsRow = UI.Node("Upgrades", root);
            tilesRow = UI.Node("Mobs", root);

            badgeBg = UI.Img("Badge", header, Gfx.Fill, new Color32(38, 24, 8, 235), true);
            badgeBg.pixelsPerUnitMultiplier = 2.2f;
            badgeBorder = UI.Img("BadgeBorder", badgeBg.transform, Gfx.Ring, new Color32(150, 96, 24, 200), true);
            badgeBorder.pixelsPerUnitMultiplier = 2.2f;
            UI.Stretch(badgeBorder.rectTransform, 0f);

            badgeText = UI.Text("BadgeText", badgeBg.transform, 25, Color.white, TextAlignmentOptions.Center);
            badgeText.enableVertexGradient = true;
            badgeText.colorGradient = new VertexGradient(
                new Color32(255, 214, 90, 255), new Color32(255, 214, 90, 255),
                new Color32(255, 140, 20, 255), new Color32(255, 140, 20, 255));
            badgeSep = UI.Img("Sep", badgeBg.transform, null, new Color32(150, 96, 24, 170), false);
            timeText = UI.Text("Time", badgeBg.transform, 29, Color.white, TextAlignmentOptions.Center);

            mapBox = new StatBox(header, new Color32(12, 42, 26, 235), new Color32(40, 120, 70, 120),
                new Color32(150, 255, 120, 255), new Color32(60, 200, 70, 255));
            lossBox = new StatBox(header, new Color32(52, 12, 16, 235), new Color32(150, 40, 50, 120),
                new Color32(255, 140, 140, 255), new Color32(235, 60, 70, 255));

            // Chips are placed under the header so hiding the header also hides them.
            chipsRow.SetParent(header, false);
            for (int i = 0; i < UpKeys.Length; i++)
            {
                Sprite sp;
                Gfx.Ups.TryGetValue(UpKeys[i], out sp);
                Color col;
                if (!Gfx.UpColors.TryGetValue(UpKeys[i], out col)) col = new Color(0.8f, 0.8f, 0.8f);
                // Chips are created in UpKeys order, so chips[i] matches upValues[i]. A missing
                // icon leaves the sprite null, and a missing color falls back to grey.
                chips.Add(new ChipView(chipsRow, sp, col));
            }
            return true;
        }

        void Draw()
        {
            string pos = Plugin.Position.Value;
            // Side is 0 for left, 1 for centre and 2 for right, from the position suffix;
            // "Top"/"Bottom" without a suffix means centred.
            int side = pos.EndsWith("Left") ? 0 : (pos.EndsWith("Right") ? 2 : 1);
            bool top = pos.StartsWith("Top");
            float sc = Mathf.Clamp(Plugin.Scale.Value, 0.5f, 2.5f);
            root.localScale = new Vector3(sc, sc, 1f);

            if (group != null) group.alpha = Mathf.Clamp(Plugin.Opacity.Value, 0.2f, 1f);

            int myStrength = upValues[2];
            bool reveal = Plugin.RevealAll.Value;
            bool en = Plugin.Language.Value == "en";
            // плитки: засечённые мобы, либо все, если так настроено
            var shown = new List<Track>();
            if (Plugin.ShowMobs.Value)
                foreach (Track t in display) if (Plugin.ShowUndiscovered.Value || t.Discovered || reveal) shown.Add(t);
            while (tiles.Count < shown.Count) tiles.Add(new TileView(tilesRow));
            for (int i = 0; i < tiles.Count; i++) tiles[i].Root.gameObject.SetActive(i < shown.Count);

            bool hdr = Plugin.ShowHeader.Value;
            header.gameObject.SetActive(hdr);

            // верхний ряд-шапка: «УРОВЕНЬ n», таймер, и справа коробки КАРТА $ / ПОТЕРЯ $
            float headerH = 0f;
            float chipRowsW = 0f;
            if (hdr)
            {
                // видимые улучшения
                var visChips = new List<int>();
                for (int i = 0; i < chips.Count; i++)
                {
                    // A chip needs ShowUpgrades, its own config switch (missing means on) and,
                    // when hiding unused upgrades, a non-zero count.
                    bool on = Plugin.ShowUpgrades.Value
                        && (!Plugin.UpgradeOn.ContainsKey(UpKeys[i]) || Plugin.UpgradeOn[UpKeys[i]].Value)
                        && (!Plugin.HideUnusedUpgrades.Value || upValues[i] != 0);
                    chips[i].Root.gameObject.SetActive(on);
                    if (on) visChips.Add(i);
                }
                int perRow = Mathf.Max(1, Plugin.UpgradesPerRow.Value);
                int chipRows = (visChips.Count + perRow - 1) / perRow;
                // Rows are balanced. With 7 chips and 6 per row there are 2 rows of ceil(7/2) = 4
                // columns, holding 4 and then 3 chips.
                int cols = chipRows > 0 ? (visChips.Count + chipRows - 1) / chipRows : 0;
                const float chipSize = ChipView.H, chipGap = 6f, chipStep = 60f;
                float chipsH = chipRows * chipSize + Mathf.Max(0, chipRows - 1) * chipGap;

                bool showLevel = Plugin.ShowLevel.Value;
                bool showTimer = Plugin.ShowTimer.Value;
                bool showMap = Plugin.ShowMapValue.Value && lootValue >= 0f;
                bool showLoss = Plugin.ShowLoss.Value && lootValue >= 0f;
                // Header height is the taller of the chip stack and the tallest visible box:
                // StatBox.H for the money boxes, 50 for the badge alone, otherwise 0.
                headerH = Mathf.Max(chipsH,
                    showMap || showLoss ? StatBox.H : ((showLevel || showTimer) ? 50f : 0f));
                const float hh = 50f;

                float x = 0f;
                badgeBg.gameObject.SetActive(showLevel || showTimer);
                if (showLevel || showTimer)
                {
                    int lvl = 1;
                    try { lvl = SemiFunc.RunGetLevelsCompleted() + 1; } catch { }
                    badgeText.text = (en ? "LEVEL" : "УРОВЕНЬ") + " <size=140%>" + lvl + "</size>";

                    float t = Time.time - levelStart;
                    if (netLevelStart >= 0)
                    {
                        // The shared network start overrides the local start, so every player sees
                        // the same elapsed time.
                        try { t = (float)(PhotonNetwork.Time - netLevelStart); } catch { }
                        if (t < 0f) t = 0f;
                    }
                    int ts = Mathf.FloorToInt(t);
                    // Minutes are not wrapped, so 3725 s shows as "62:05".
                    timeText.text = string.Format("{0:00}:{1:00}", ts / 60, ts % 60);

                    badgeText.gameObject.SetActive(showLevel);
                    timeText.gameObject.SetActive(showTimer);
                    badgeSep.gameObject.SetActive(showLevel && showTimer);

                    float levelW = showLevel ? badgeText.preferredWidth : 0f;
                    float timeW = showTimer ? timeText.preferredWidth : 0f;
                    // The badge width starts at 12 pixels of padding and grows by each visible
                    // part's preferred width plus 12. The separator adds a 2-pixel line with its
                    // spacing.
                    float w = 12f;
                    if (showLevel)
                    {
                        UI.Place(badgeText.rectTransform, w, 0, levelW + 2f, hh);
                        w += levelW + 12f;
                    }
                    if (showLevel && showTimer)
                    {
                        UI.Place(badgeSep.rectTransform, w, 9f, 2f, 32f);
                        w += 12f;
                    }
                    if (showTimer)
                    {
                        UI.Place(timeText.rectTransform, w, 0, timeW + 4f, hh);
                        w += timeW + 12f;
                    }
                    UI.Place(badgeBg.rectTransform, 0f, (headerH - hh) * 0.5f, w, hh);
                    x = w + 10f;
                }

                mapBox.Root.gameObject.SetActive(showMap);
                lossBox.Root.gameObject.SetActive(showLoss);
                if (showMap)
                {
                    mapBox.Label.text = en ? "MAP" : "КАРТА";
                    mapBox.Value.text = "$" + Mathf.RoundToInt(lootValue).ToString("N0", Inv);
                    // Layout returns the box width, and x moves past it with a 10-pixel gap.
                    x += mapBox.Layout(x, (headerH - StatBox.H) * 0.5f) + 10f;
                }
                if (showLoss)
                {
                    lossBox.Label.text = en ? "LOST" : "ПОТЕРЯ";
                    lossBox.Value.text = "$" + Mathf.RoundToInt(lossValue).ToString("N0", Inv);
                    x += lossBox.Layout(x, (headerH - StatBox.H) * 0.5f) + 10f;
                }

                // ряд улучшений правее плашек
                chipsRow.anchoredPosition = Vector2.zero;
                for (int i = 0; i < visChips.Count; i++)
                {
                    ChipView cv = chips[visChips[i]];
                    cv.Num.text = upValues[visChips[i]].ToString();
                    int row = i / cols, col = i % cols;
                    int inRow = Mathf.Min(cols, visChips.Count - row * cols);
                    float rowShift = (cols - inRow) * chipStep * 0.5f;
                    // cy puts the top chip row at the top of the chip block, which is centred
                    // vertically in the header.
                    float cy = (headerH + chipsH) * 0.5f - chipSize - row * (chipSize + chipGap);
                    // Short rows are shifted by half a step per missing chip; a row of 3 under 4
                    // columns moves 30 pixels.
                    cv.Root.anchoredPosition = new Vector2(x + rowShift + col * chipStep, cy);
                }
                // Total header width. Without chips it is x minus the trailing 10-pixel gap, and a
                // width of 0 hides the header.
                chipRowsW = visChips.Count > 0 ? x + cols * chipStep - chipGap : Mathf.Max(0f, x - 10f);
                if (chipRowsW <= 0f) { header.gameObject.SetActive(false); headerH = 0f; }
            }

            // сетки мобов
            float mscale = Mathf.Clamp(Plugin.MobScale.Value, 0.6f, 1.8f);
            tilesRow.localScale = new Vector3(mscale, mscale, 1f);
            int tper = Mathf.Max(1, Plugin.TilesPerRow.Value);
            int rows = (shown.Count + tper - 1) / tper;
            float tile = 77f;
            // Tiles are 77 pixels apart, and the last 11 pixels of spacing are dropped from the
            // row width. Rows are 89 pixels apart (77 + 12).
            float rowW = shown.Count > 0 ? Mathf.Min(shown.Count, tper) * tile - 11f : 0f;
            float tiH = shown.Count > 0 ? rows * tile + (rows - 1) * 12f : 0f;

            float barW = Mathf.Max(chipRowsW, rowW * mscale);
            for (int i = 0; i < shown.Count; i++)
            {
                int row = i / tper, col = i % tper;
                int inRow = Mathf.Min(tper, shown.Count - row * tper);
                float rw = inRow * tile - 11f;
                // Rows are aligned within the bar: side 0 aligns left, 1 centres and 2 aligns
                // right. barW is divided by mscale because tilesRow is scaled.
                float shift = (barW / mscale - rw) * (side / 2f);
                // Row 0 gets the highest y, so rows fill downward from the header.
                tiles[i].Root.anchoredPosition = new Vector2(shift + col * tile, (rows - 1 - row) * (tile + 12f));
                tiles[i].Set(shown[i], myStrength, reveal);
            }
            tilesRow.anchoredPosition = Vector2.zero;   // рамки ровно по краям, без смещения

            float gap = shown.Count > 0 && headerH > 0 ? 10f : 0f;
            // The header sits above the tiles, with a 10-pixel gap only when both are present, and
            // is aligned to the same side as the tiles.
            header.anchoredPosition = new Vector2((barW - chipRowsW) * (side / 2f), tiH * mscale + gap);
            root.sizeDelta = new Vector2(barW, tiH * mscale + gap + headerH);

            // Anchor and pivot are the same point, so the overlay grows away from the chosen
            // screen corner or edge.
            Vector2 anchor = new Vector2(side / 2f, top ? 1f : 0f);
            root.anchorMin = root.anchorMax = anchor;
            root.pivot = anchor;
            float margin = side == 0 ? 20f : (side == 2 ? -20f : 0f);
            // The overlay keeps 20 pixels from the edges, or 30 pixels from the top when centred,
            // before the user offsets are added.
            float ay = top ? (side == 1 ? -30f : -20f) : 20f;
            root.anchoredPosition = new Vector2(margin + Plugin.OffsetX.Value, ay + Plugin.OffsetY.Value);
        }
    }
}
