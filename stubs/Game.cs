// Stand-in for the game's own types, with the fields src/ reads (src/R.cs reads many of them by
// reflection under these names and types). The host sets their state; the directors and managers set
// their static instance in Awake, and an enemy parent counts its respawn timer down and spawns again at 0.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public string steamID;
}

public static class SemiFunc
{
    public static bool Multiplayer;
    public static PlayerAvatar LocalPlayer;
    public static int LevelsCompleted;

    public static bool IsMultiplayer() => Multiplayer;
    public static PlayerAvatar PlayerAvatarLocal() => LocalPlayer;
    public static string PlayerGetSteamID(PlayerAvatar player) => player != null ? player.steamID : null;
    public static int RunGetLevelsCompleted() => LevelsCompleted;

    internal static void Reset() { Multiplayer = false; LocalPlayer = null; LevelsCompleted = 0; }
}

public enum EnemyState { Spawn, Idle, Roaming, Investigate, ChaseBegin, Chase, ChaseSlow, ChaseEnd, Stunned, Despawn }

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
    public bool dead;
}

public class EnemyOnScreen : MonoBehaviour
{
    public bool OnScreenAny, OnScreenLocal;
}

public class Enemy : MonoBehaviour
{
    public bool HasHealth, HasOnScreen;
    public EnemyHealth Health;
    public EnemyOnScreen OnScreen;
    public EnemyState CurrentState = EnemyState.Idle;
    public Transform CenterTransform;
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName;
    public Difficulty difficulty;
    public bool Spawned = true;
    public bool playerVeryClose;
    public float DespawnedTimer;
    public Enemy Enemy;
    public PhotonView photonView;

    void Update()
    {
        if (Spawned) return;
        DespawnedTimer -= Time.deltaTime;
        if (DespawnedTimer > 0f) return;
        DespawnedTimer = 0f;
        Spawned = true;
        if (Enemy != null && Enemy.Health != null) { Enemy.Health.healthCurrent = Enemy.Health.health; Enemy.Health.dead = false; }
    }
}

public class EnemyCeilingEye : MonoBehaviour
{
    public enum State { Idle, Chase, Stun }
    public State currentState;
    public PlayerAvatar targetPlayer;
}

public class EnemyShadow : MonoBehaviour
{
    public enum State { Idle, Sneak, Attack, Finish }
    public State currentState;
    public PlayerAvatar playerTarget, actualPlayerTarget;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inExtractionPoint;
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet;
    public RoomVolumeCheck roomVolumeCheck;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();
    void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>(), playerUpgradeStamina = new Dictionary<string, int>(),
        playerUpgradeStrength = new Dictionary<string, int>(), playerUpgradeRange = new Dictionary<string, int>(),
        playerUpgradeSpeed = new Dictionary<string, int>(), playerUpgradeExtraJump = new Dictionary<string, int>(),
        playerUpgradeLaunch = new Dictionary<string, int>(), playerUpgradeTumbleWings = new Dictionary<string, int>(),
        playerUpgradeTumbleClimb = new Dictionary<string, int>(), playerUpgradeCrouchRest = new Dictionary<string, int>(),
        playerUpgradeMapPlayerCount = new Dictionary<string, int>(), playerUpgradeDeathHeadBattery = new Dictionary<string, int>();
    void Awake() => instance = this;
}

public class HealthUI : MonoBehaviour
{
    public static HealthUI instance;
    public TextMeshProUGUI Text;
    void Awake() => instance = this;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    void Awake() => Instance = this;
}

public enum InputKey { Jump, Movement, Crouch, Sprint, Interact, Grab, Rotate, Inventory1, Inventory2, Inventory3, Map, Menu, Chat }

/// <summary>Each call records until when it holds (game time).</summary>
public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockedUntil;
    void Awake() => instance = this;
    public void Unlock(float time) => unlockedUntil = Time.time + time;
    // The game locks the cursor again once the unlock has lapsed.
    void Update()
    {
        if (Time.time < unlockedUntil) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float movementDisabledUntil, aimingDisabledUntil, controlsDisabledUntil;
    void Awake() => instance = this;
    public void DisableMovement(float time) => movementDisabledUntil = Time.time + time;
    public void DisableAiming(float time) => aimingDisabledUntil = Time.time + time;
    public void DisableControlsExcept(float time, List<InputKey> exceptions) => controlsDisabledUntil = Time.time + time;
}
