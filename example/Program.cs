// The example host: it loads the plug-in as the mod loader does and plays the game's side on the
// stand-ins in stubs/, reading commands (see README) from standard input. The game folder is the
// current directory, so the BepInEx folder (config, cache, icons) is ./BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EnemyTracker;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Run takes the reader and writer as arguments, and Main passes the console's, so the same command
/// loop can read from any text source.
/// </summary>
public static class Program
{
    public static void Main() => Run(Console.In, Console.Out);

    public static void Run(TextReader input, TextWriter output)
    {
        var game = new Game(output);
        // The loop stops at the end of input or at a line that reads "quit" once trimmed. Every
        // other line, blank ones included, goes to Game.Run, which skips blanks and lines starting
        // with #.
        for (string line; (line = input.ReadLine()) != null && line.Trim() != "quit";) game.Run(line);
    }
}

/// <summary>
/// Game builds the scene and loads the plug-in once. It then turns each command line into changes
/// to game state, into frames, or into printed state. Enemies and Loot keep what the commands made,
/// in the order made, so "kill 1" or "value 2" names one by a number counted from 1.
/// </summary>
public sealed class Game
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly TextWriter output;
    readonly StatsManager stats;
    public readonly List<EnemyParent> Enemies = new List<EnemyParent>();
    public readonly List<ValuableObject> Loot = new List<ValuableObject>();
    /// <summary>
    /// View IDs count up from 1001 for the whole run. The level command does not reset them, so no
    /// two enemies share one, even across levels.
    /// </summary>
    int nextViewId = 1001;

    /// <summary>The game as it is when a level is loaded, then the loader's load of the plug-in.</summary>
    public Game(TextWriter output)
    {
        this.output = output;
        var fonts = new[] { "Game Sans SDF", "Game Sans Bold SDF", "Game Mono SDF" }.Select(n => new TMP_FontAsset { name = n }).ToArray();
        // Everything the plug-in may look for is made first and the plug-in last. So when its
        // component is added, the player, the managers, the health text and the level already
        // exist.
        var player = Kept("Player").AddComponent<PlayerAvatar>();
        player.steamID = "76561190000000001";
        // The player's steamID is also the key that the upgrade command writes under.
        SemiFunc.LocalPlayer = player;
        stats = Kept("Stats Manager").AddComponent<StatsManager>();
        Kept("Cursor Manager").AddComponent<CursorManager>();
        Kept("Input Manager").AddComponent<InputManager>();
        var health = Kept("Health UI");
        health.AddComponent<HealthUI>().Text = health.AddComponent<TextMeshProUGUI>();
        HealthUI.instance.Text.font = fonts[1];
        BuildLevel();
        Kept("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>
    /// DontDestroyOnLoad keeps the object across a level load. The objects BuildLevel makes are not
    /// marked, and the level command builds them again.
    /// </summary>
    static GameObject Kept(string name)
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    static void BuildLevel()
    {
        // This runs again for every level. The new directors start with empty lists, which
        // AddEnemy and AddLoot fill.
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Generated = true;
        new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        new GameObject("Round Director").AddComponent<RoundDirector>();
        new GameObject("Map").AddComponent<Map>();
        new GameObject("Main Camera").AddComponent<Camera>();
    }

    public void Run(string line)
    {
        // Null separators split on any whitespace, and RemoveEmptyEntries drops the gaps from
        // repeated spaces, so "kill   2" gives two words.
        var a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        // Only the error types in the filter below are reported, and the loop goes on; any other
        // exception ends the run. A number past the list, as in "kill 5" with two enemies or "kill
        // 0", fails in the list indexer with ArgumentOutOfRangeException. That is an
        // ArgumentException, so it is reported.
        try
        {
            if (!Do(a, line.Trim())) output.WriteLine("unknown command: " + a[0]);
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is NullReferenceException)
        {
            output.WriteLine("cannot do \"" + line.Trim() + "\": " + e.Message);
        }
    }

    static int Int(string s) => int.Parse(s, Inv);
    static float Float(string s) => float.Parse(s, Inv);
    EnemyParent Enemy(string n) => Enemies[Int(n) - 1];
    ValuableObject Valuable(string n) => Loot[Int(n) - 1];

    bool Do(string[] a, string line)
    {
        switch (a[0])
        {
            case "enemy":
                // A name may have spaces: a number at the end is the difficulty.
                bool level = a.Length > 2 && int.TryParse(a[a.Length - 1], out _);
                // For "enemy Red Fox 2", a is [enemy, Red, Fox, 2]. The last word parses, so the
                // two words from index 1 join into "Red Fox" and the difficulty is 2. "enemy Red
                // Fox" gives difficulty 1. "enemy 3" has only two words, so its name is "3".
                AddEnemy(string.Join(" ", a, 1, a.Length - (level ? 2 : 1)), level ? Int(a[a.Length - 1]) : 1);
                break;
            case "near": Enemy(a[1]).playerVeryClose = true; break;
            case "kill":
                // Kill sets only the health state, and the enemy stays spawned. EnemyParent
                // restores full health only when a despawn's timer runs out.
                var health = Enemy(a[1]).Enemy.Health;
                health.healthCurrent = 0;
                health.dead = true;
                break;
            case "despawn":
                var parent = Enemy(a[1]);
                // The timer is in seconds. EnemyParent.Update counts it down each frame while
                // Spawned is false, then spawns the enemy again.
                parent.DespawnedTimer = Float(a[2]);
                parent.Spawned = false;
                break;
            case "loot": AddLoot(Float(a[1])); break;
            // This changes only the current value; the original value set by the loot command
            // stays as it was.
            case "value": Valuable(a[1]).dollarValueCurrent = Float(a[2]); break;
            case "destroy": Object.Destroy(Valuable(a[1]).gameObject); break;
            case "extract":
                var v = Valuable(a[1]);
                // Both marks are set: the valuable's room check says it is in an extraction point,
                // and the round director lists it in the haul.
                v.roomVolumeCheck.inExtractionPoint = true;
                RoundDirector.instance.dollarHaulList.Add(v.gameObject);
                break;
            case "upgrade":
                // "upgrade Health 3" looks up the public field playerUpgradeHealth and stores 3
                // under the local player's steamID. TumbleLaunch is the one name whose field drops
                // a word: playerUpgradeLaunch. A name with no such field throws an
                // ArgumentException, which Run reports.
                var field = typeof(StatsManager).GetField("playerUpgrade" + (a[1] == "TumbleLaunch" ? "Launch" : a[1]));
                if (field == null) throw new ArgumentException("no upgrade " + a[1]);
                ((Dictionary<string, int>)field.GetValue(stats))[SemiFunc.LocalPlayer.steamID] = Int(a[2]);
                break;
            case "level":
                // The count goes up before the load, so anything that runs during the load already
                // sees the new count. The lists are cleared after it, because their objects
                // belonged to the old level; BuildLevel then makes the new level's directors.
                SemiFunc.LevelsCompleted++;
                Host.LoadLevel();
                Enemies.Clear();
                Loot.Clear();
                BuildLevel();
                break;
            case "map": Map.Instance.Active = a[1] == "on"; break;
            case "multiplayer":
                SemiFunc.Multiplayer = a[1] != "off";
                // "on" and "master" keep the current room, or make one if there is none, so its
                // properties survive. "off" drops the room. Only "master" makes this client the
                // master client.
                PhotonNetwork.CurrentRoom = SemiFunc.Multiplayer ? PhotonNetwork.CurrentRoom ?? new Room() : null;
                PhotonNetwork.IsMasterClient = a[1] == "master";
                break;
            // This hands an event with code 177 and the given number as its data to the client's
            // event handler, as if another client had raised it.
            case "event": PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 177, CustomData = Int(a[1]) }); break;
            // Substring(5) drops the word "state" from the trimmed line and keeps the rest as
            // typed, inner spaces included. With no room, as outside multiplayer, this throws a
            // NullReferenceException, which Run reports.
            case "state": PhotonNetwork.CurrentRoom.CustomProperties["ET_state"] = line.Substring(5).Trim(); break;
            case "room":
                foreach (var kv in PhotonNetwork.CurrentRoom.CustomProperties) output.WriteLine("property " + kv.Key + " = " + kv.Value);
                // After the room's properties, this lists every event recorded as sent, with its
                // code, content and receivers.
                foreach (var e in PhotonNetwork.Sent) output.WriteLine("sent event " + e.Code + " (" + e.Content + ") to " + e.Receivers);
                break;
            // Keys, clicks and slides take a frame of no time: what they change shows after the next wait.
            case "key": Host.Frame(0f, (KeyCode)Enum.Parse(typeof(KeyCode), a[1], true)); break;
            case "click": Host.Click(Int(a[1])); Host.Frame(0f); break;
            case "slide": Host.Slide(Int(a[1]), Float(a[2])); Host.Frame(0f); break;
            case "wait": Host.Wait(Float(a[1])); break;
            case "show": Show(); break;
            default: return false;
        }
        return true;
    }

    void AddEnemy(string name, int difficulty)
    {
        // The three difficulties are typed as 1 to 3 and stored as the enum's 0 to 2.
        if (difficulty < 1 || difficulty > 3) throw new ArgumentException("difficulty is 1, 2 or 3");
        var go = new GameObject("Enemy - " + name + "(Clone)");
        var body = new GameObject("Enemy");
        body.transform.SetParent(go.transform, false);
        // Behind the camera, out of its sight.
        body.transform.position = new Vector3(3f * Enemies.Count, 0f, -20f);
        var enemy = body.AddComponent<Enemy>();
        // The body carries the health and on-screen components, and the flags say that it has
        // them.
        enemy.HasHealth = enemy.HasOnScreen = true;
        enemy.Health = body.AddComponent<EnemyHealth>();
        enemy.OnScreen = body.AddComponent<EnemyOnScreen>();
        var p = go.AddComponent<EnemyParent>();
        p.enemyName = name;
        p.difficulty = (EnemyParent.Difficulty)(difficulty - 1);
        p.Enemy = enemy;
        p.photonView = go.AddComponent<PhotonView>();
        p.photonView.ViewID = nextViewId++;
        // The enemy is registered with this level's director and added to Enemies. The count after
        // adding is the number that the commands use for it.
        EnemyDirector.instance.enemiesSpawned.Add(p);
        Enemies.Add(p);
        output.WriteLine("enemy " + Enemies.Count + ": " + name + ", view id " + p.photonView.ViewID);
    }

    void AddLoot(float dollars)
    {
        var go = new GameObject("Valuable");
        var v = go.AddComponent<ValuableObject>();
        // The original and the current value both start at the given amount.
        v.dollarValueOriginal = v.dollarValueCurrent = dollars;
        v.dollarValueSet = true;
        v.roomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        ValuableDirector.instance.valuableList.Add(v);
        Loot.Add(v);
        output.WriteLine("valuable " + Loot.Count + ": $" + dollars.ToString(Inv));
    }

    /// <summary>The overlay's active objects, then the menu's controls of the last frame.</summary>
    public void Show()
    {
        // The overlay is found by its canvas name. A missing canvas and an inactive one both print
        // as hidden.
        var canvas = Resources.FindObjectsOfTypeAll<Canvas>().FirstOrDefault(c => c.name == "EnemyTrackerCanvas");
        if (canvas == null || !canvas.gameObject.activeSelf) output.WriteLine("overlay: hidden");
        else
        {
            // The canvas's first child is taken as the overlay's root. Its anchor, position and
            // scale, plus the canvas group's alpha, describe the whole overlay.
            var root = (RectTransform)canvas.transform.GetChild(0);
            output.WriteLine("overlay: anchor " + root.anchorMin + " at " + root.anchoredPosition + ", scale "
                + root.localScale.x.ToString(Inv) + ", alpha " + canvas.GetComponent<CanvasGroup>().alpha.ToString(Inv));
            Print(root, 1);
        }
        // Host.Drawn holds the controls recorded in the last GUI pass, and its index is the number
        // that the click and slide commands take.
        if (Host.Drawn.Count == 0) output.WriteLine("menu: closed");
        else output.WriteLine("menu:");
        for (int i = 0; i < Host.Drawn.Count; i++) output.WriteLine("  [" + i + "] " + Host.Drawn[i]);
        // Controls count as disabled while the time they are disabled until is still ahead of the
        // game time.
        output.WriteLine("cursor: " + Cursor.lockState + (Cursor.visible ? ", visible" : ", hidden")
            + "; controls " + (InputManager.instance.controlsDisabledUntil > Time.time ? "disabled" : "enabled"));
    }

    void Print(Transform t, int depth)
    {
        // An inactive object is skipped together with its whole subtree, so only what is active is
        // printed.
        if (!t.gameObject.activeSelf) return;
        var line = new string(' ', 2 * depth) + t.name;
        var g = t.GetComponent<Graphic>();
        // A text shows its string and color. An image shows its color, its sprite if it has one,
        // and for a filled image its fill to two decimals, such as 0.50. A disabled graphic prints
        // only its name.
        if (g is TextMeshProUGUI text && text.enabled) line += " \"" + text.text + "\" " + text.color;
        else if (g is Image image && image.enabled)
            line += " " + image.color + (image.sprite != null ? " " + image.sprite : "")
                + (image.type == Image.Type.Filled ? " fill " + image.fillAmount.ToString("0.00", Inv) : "");
        output.WriteLine(line);
        for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), depth + 1);
    }
}
