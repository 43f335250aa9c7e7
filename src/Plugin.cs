/*
 * BepInEx entry point. It binds every setting into a static ConfigEntry that the overlay reads on
 * each refresh, and creates the user icon folder. It then creates one hidden, persistent
 * GameObject that carries the Overlay and SettingsMenu components. The fields are static so other
 * classes read them without a reference, and they are null until Awake runs.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace EnemyTracker
{
    [BepInPlugin("renvomex.repo.enemytracker", "EnemyTracker", "2.6.2")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<bool> RevealAll;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<int> TilesPerRow;
        internal static ConfigEntry<string> FontName;
        internal static ConfigEntry<bool> HideUnusedUpgrades;
        internal static ConfigEntry<string> Language;

        internal static ConfigEntry<string> Position;
        internal static ConfigEntry<bool> GroupDuplicates;
        internal static ConfigEntry<bool> ShowMapValue;
        internal static ConfigEntry<KeyboardShortcut> MenuKey;
        internal static ConfigEntry<bool> HideWithMap;
        internal static ConfigEntry<bool> ShowHeader;
        internal static ConfigEntry<bool> ShowLevel;
        internal static ConfigEntry<bool> ShowTimer;
        internal static ConfigEntry<bool> ShowLoss;
        internal static ConfigEntry<bool> ShowUpgrades;
        internal static ConfigEntry<bool> ShowMobs;
        internal static ConfigEntry<bool> ShowUndiscovered;
        internal static ConfigEntry<bool> ShowStrength;
        internal static ConfigEntry<bool> ShowRespawnTimer;
        internal static ConfigEntry<bool> ShowClock;
        internal static ConfigEntry<bool> ShowGlow;
        internal static ConfigEntry<bool> ShowCount;
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;
        internal static ConfigEntry<float> Opacity;
        internal static ConfigEntry<float> MobScale;
        internal static ConfigEntry<int> UpgradesPerRow;
        /// <summary>
        /// One switch per UpKeys entry, filled in Awake under the "Upgrades" section.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<bool>> UpgradeOn = new Dictionary<string, ConfigEntry<bool>>();

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// This is &lt;config&gt;/EnemyTracker/icons; Gfx.Init loads PNGs from it and uses them to
        /// replace embedded mob icons with the same normalized name.
        /// </summary>
        internal static string IconDir;

        void Awake()
        {
            // The logger is assigned first so everything after it can log.
            Log = Logger;
            Instance = this;
            ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F10),
                "Клавиша, чтобы показать/скрыть оверлей");
            RevealAll = Config.Bind("General", "RevealAll", false,
                "Показывать всех мобов сразу (без механики обнаружения)");
            MenuKey = Config.Bind("General", "MenuKey", new KeyboardShortcut(KeyCode.F11),
                "Клавиша меню настроек мода");
            HideWithMap = Config.Bind("General", "HideWithMap", true,
                "Прятать оверлей, когда открыт планшет (карта)");

            // The acceptable range is attached to the entry. Draw also clamps Scale, Opacity and
            // MobScale to the same bounds.
            Scale = Config.Bind("Display", "Scale", 1f,
                new ConfigDescription("Масштаб всего оверлея", new AcceptableValueRange<float>(0.5f, 2.5f)));
            TilesPerRow = Config.Bind("Display", "MaxTilesPerRow", 14,
                new ConfigDescription("Сколько мобов в одном ряду", new AcceptableValueRange<int>(3, 20)));
            // Draw reads the "Top" prefix and the "Left"/"Right" suffix; plain "Top" and "Bottom"
            // mean centred.
            Position = Config.Bind("Display", "Position", "Top",
                new ConfigDescription("Где оверлей", new AcceptableValueList<string>(
                    "Top", "TopLeft", "TopRight", "Bottom", "BottomLeft", "BottomRight")));
            OffsetX = Config.Bind("Display", "OffsetX", 0f,
                new ConfigDescription("Сдвиг по горизонтали (вправо +)", new AcceptableValueRange<float>(-900f, 900f)));
            OffsetY = Config.Bind("Display", "OffsetY", 0f,
                new ConfigDescription("Сдвиг по вертикали (вверх +)", new AcceptableValueRange<float>(-500f, 500f)));
            Opacity = Config.Bind("Display", "Opacity", 1f,
                new ConfigDescription("Прозрачность оверлея", new AcceptableValueRange<float>(0.2f, 1f)));
            ShowHeader = Config.Bind("Header", "ShowHeader", true, "Показывать шапку (уровень, время, карта, апгрейды)");
            ShowLevel = Config.Bind("Header", "ShowLevel", true, "Номер уровня");
            ShowTimer = Config.Bind("Header", "ShowTimer", true, "Время на уровне");
            ShowLoss = Config.Bind("Header", "ShowLoss", true, "ПОТЕРЯ: сколько денег потеряно на уроне и разбитом луте");
            ShowUpgrades = Config.Bind("Header", "ShowUpgrades", true, "Показывать апгрейды");
            UpgradesPerRow = Config.Bind("Header", "UpgradesPerRow", 6,
                new ConfigDescription("Апгрейдов в одном ряду", new AcceptableValueRange<int>(2, 13)));
            ShowMobs = Config.Bind("Mobs", "ShowMobs", true, "Показывать квадратики мобов");
            ShowUndiscovered = Config.Bind("Mobs", "ShowUndiscovered", true, "Показывать ещё не найденных мобов как ?");
            ShowStrength = Config.Bind("Mobs", "ShowStrength", true, "Сколько силы нужно, чтобы поднять моба");
            ShowRespawnTimer = Config.Bind("Mobs", "ShowRespawnTimer", true, "Цифровой таймер до респавна");
            ShowClock = Config.Bind("Mobs", "ShowClock", true, "Затемнение картинки, которое светлеет до респавна");
            ShowGlow = Config.Bind("Mobs", "ShowGlow", true, "Свечение рамки по уровню моба");
            ShowCount = Config.Bind("Mobs", "ShowCount", true, "Число одинаковых мобов (x3)");
            MobScale = Config.Bind("Mobs", "MobScale", 1f,
                new ConfigDescription("Размер квадратиков мобов", new AcceptableValueRange<float>(0.6f, 1.8f)));
            GroupDuplicates = Config.Bind("Display", "GroupDuplicates", true,
                "Одинаковых мобов (гномы, тики, бэнгеры) показывать одним квадратиком с xN");
            ShowMapValue = Config.Bind("Display", "ShowMapValue", true,
                "Показывать ценность всего лута на карте");
            FontName = Config.Bind("Display", "FontName", "",
                "Пусто = встроенный шрифт Oswald Bold. Иначе имя TMP-шрифта игры (список в LogOutput.log)");
            // Draw treats only "en" as English; any other value selects the other labels.
            Language = Config.Bind("Display", "Language", "ru",
                new ConfigDescription("Overlay language / Язык оверлея", new AcceptableValueList<string>("ru", "en")));
            HideUnusedUpgrades = Config.Bind("Display", "HideUnusedUpgrades", true,
                "Не показывать апгрейды, которых 0");
            // Built from Overlay.UpKeys, so the config keys always match the chip order.
            foreach (var k in Overlay.UpKeys)
                UpgradeOn[k] = Config.Bind("Upgrades", k, true, "Показывать апгрейд " + k);

            IconDir = System.IO.Path.Combine(System.IO.Path.Combine(Paths.ConfigPath, "EnemyTracker"), "icons");
            // A failure here is ignored, and Gfx.Init's folder scan also tolerates a missing
            // folder.
            try { System.IO.Directory.CreateDirectory(IconDir); } catch { }

            var go = new GameObject("EnemyTrackerOverlay");
            // HideAndDontSave plus DontDestroyOnLoad keep the components alive across scene loads
            // and out of saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Overlay>();
            go.AddComponent<SettingsMenu>();
            // Automatic saving on each setting change is turned off. The single Save writes the
            // file once, including newly bound entries with their defaults.
            Config.SaveOnConfigSet = false;
            Config.Save();
            Log.LogInfo("EnemyTracker 2.6.2 загружен (F10 — показать/скрыть, F11 — настройки)");
        }
    }
}
