/*
 * Draws an in-game settings window with Unity's immediate-mode GUI and writes each control
 * straight into the plugin's BepInEx config entries. Update opens or closes it on the menu
 * shortcut and, while it is open, frees the cursor and repeats calls that disable game movement,
 * aiming and controls. OnGUI builds its styles once, handles key capture and Escape, then draws a
 * screen-scaled window with tab buttons and the active tab's rows. Each row helper calls Changed,
 * which arms a 1.5-second save countdown that Update runs down; closing the menu saves at once.
 * The reset buttons restore defaults through TabEntries, whose tab numbering must match the switch
 * in OnGUI.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace EnemyTracker;

public class SettingsMenu : MonoBehaviour
{
    /// <summary>
    /// Gates everything: Update's input blocking, LateUpdate's cursor handling and all drawing in
    /// OnGUI.
    /// </summary>
    private bool open;
    /// <summary>
    /// Index of the active tab, 0 to 4; OnGUI's switch and TabEntries both read it, and any value
    /// above 3 falls to the Upgrades branch.
    /// </summary>
    private int tab;
    /// <summary>
    /// Reset to zero when the tab changes, so a new tab always starts scrolled to the top.
    /// </summary>
    private Vector2 scroll;
    /// <summary>
    /// Entry waiting for a key press; while it is set, the menu shortcut and Escape-to-close are
    /// ignored so the next key goes to the binding.
    /// </summary>
    private ConfigEntry<KeyboardShortcut>? rebinding;
    /// <summary>
    /// Set by Changed and cleared by Save; together with saveTimer it groups quick edits into one
    /// config write.
    /// </summary>
    private bool dirty;
    private float saveTimer;

    /// <summary>
    /// Set at the start of InitStyles, so the styles are built at most once per component.
    /// </summary>
    private bool stylesReady;
    private GUIStyle sWin = null!;
    private GUIStyle sTitle = null!;
    private GUIStyle sSub = null!;
    private GUIStyle sTab = null!;
    private GUIStyle sTabOn = null!;
    private GUIStyle sLabel = null!;
    private GUIStyle sHint = null!;
    private GUIStyle sBtn = null!;
    private GUIStyle sBtnDanger = null!;
    private GUIStyle sOn = null!;
    private GUIStyle sOff = null!;
    private GUIStyle sSeg = null!;
    private GUIStyle sSegOn = null!;
    private GUIStyle sSection = null!;
    private GUIStyle sValue = null!;
    private GUIStyle sTrack = null!;
    private GUIStyle sThumb = null!;
    private GUIStyle sKey = null!;
    private GUIStyle sKeyWait = null!;
    private GUIStyle sRow = null!;
    private Texture2D tWhite = null!;
    /// <summary>
    /// Recomputed on every OnGUI from the screen height.
    /// </summary>
    private float uiScale = 1f;

    /// <summary>
    /// Any Language value other than "en" gives the Russian text.
    /// </summary>
    private static bool En => Plugin.Language.Value == "en";
    private static string L(string ru, string en) => En ? en : ru;

    private void Update()
    {
        // Exceptions from the shortcut check are swallowed so the blocking and save steps below
        // still run this frame.
        try
        {
            if (rebinding == null && Plugin.MenuKey.Value.IsDown())
                SetOpen(!open);
        }
        catch { }

        // меню открыто — игрок его читает, ни стрелять, ни двигаться как попало
        if (open)
        {
            // These calls repeat on every frame while the menu is open, each with a 0.2 argument;
            // closing the menu just stops repeating them, with no matching enable call here.
            try { if (CursorManager.instance != null) CursorManager.instance.Unlock(0.2f); } catch { }
            try
            {
                if (InputManager.instance != null)
                {
                    InputManager.instance.DisableMovement(0.2f);
                    InputManager.instance.DisableAiming(0.2f);
                    // The empty list leaves no key exempt from the disable.
                    InputManager.instance.DisableControlsExcept(0.2f, new List<InputKey>());
                }
            }
            catch { }
        }

        if (dirty)
        {
            // Unscaled time, so the countdown still runs if the game has paused or slowed its time
            // scale.
            saveTimer -= Time.unscaledDeltaTime;
            // Every Changed resets the timer to 1.5, so three clicks half a second apart save
            // once, 1.5 s after the last click; closing with pending edits saves on the next
            // frame.
            if (saveTimer <= 0f || !open) Save();
        }
    }

    /// <summary>
    /// LateUpdate runs after all Update calls, so this cursor state overrides anything the game set
    /// earlier in the same frame.
    /// </summary>
    private void LateUpdate()
    {
        // курсор держим открытым, пока меню видно
        if (!open) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Clearing rebinding keeps a pending key capture from carrying over into the next time the
    /// menu opens.
    /// </summary>
    private void SetOpen(bool v)
    {
        open = v;
        rebinding = null;
        if (!open) Save();
    }

    /// <summary>
    /// Called by every control after it writes a value; each call restarts the 1.5-second window.
    /// </summary>
    private void Changed() { dirty = true; saveTimer = 1.5f; }

    private void Save()
    {
        // Cleared before the write, so a failed save is only logged and is not attempted again
        // until the next change.
        dirty = false;
        try { Plugin.Instance.Config.Save(); }
        catch (Exception e) { Plugin.Log.LogWarning(e.Message); }
    }

    // ============ ВИД ============
    private static readonly Color Accent = new Color32(0xFF, 0xAA, 0x28, 0xFF);

    // скруглённый прямоугольник, созданный скриптом по SDF
    private static Texture2D Rounded(Color c, int size, float r, float ring)
    {
        // Builds a rounded-box texture from a signed distance: d is negative inside the shape,
        // zero on its edge and positive outside. Example with size 32 and r 9 (h 16): corner pixel
        // (0,0) gives dx = dy = 15.5 - 7 = 8.5, d = 12.02 - 9 = 3.02, alpha 0; centre pixel
        // (15,15) gives dx = dy = -6.5, d = -6.5 - 9 = -15.5, alpha 1.
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        t.hideFlags = HideFlags.HideAndDontSave;
        t.wrapMode = TextureWrapMode.Clamp;
        // Filled row by row, index y * size + x, in the order SetPixels takes.
        var px = new Color[size * size];
        float h = size / 2f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = Mathf.Abs(x + 0.5f - h) - (h - r);
                float dy = Mathf.Abs(y + 0.5f - h) - (h - r);
                float d = Mathf.Sqrt(Mathf.Max(dx, 0) * Mathf.Max(dx, 0) + Mathf.Max(dy, 0) * Mathf.Max(dy, 0))
                          + Mathf.Min(Mathf.Max(dx, dy), 0) - r;
                // Alpha fades over a one-pixel band around d = 0, which smooths the edge.
                float a = Mathf.Clamp01(0.5f - d);
                // With ring > 0 alpha is also cut where d < -ring - 0.5, leaving only an outline
                // band ring pixels wide just inside the edge.
                if (ring > 0f) a *= Mathf.Clamp01(0.5f + d + ring);
                px[y * size + x] = new Color(c.r, c.g, c.b, c.a * a);
            }
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    /// <summary>
    /// The border turns the texture into a nine-slice, so the corners keep their size when the box
    /// is stretched; the values used below are at least each texture's corner radius (16 → 18, 9 →
    /// 10, 14 → 14).
    /// </summary>
    private static GUIStyle Box(Texture2D bg, int border) => new()
    {
        normal = { background = bg },
        border = new RectOffset(border, border, border, border),
    };

    private void InitStyles()
    {
        // InitStyles is only called from OnGUI, where GUI.skin may be read, which is why the
        // styles are built lazily there and not in Awake or Start.
        if (stylesReady) return;
        stylesReady = true;

        // шрифт с кириллицей берём из системы — иначе русский рендерится квадратиками
        Font? font = null;
        try
        {
            // A set of installed font names, so each candidate below costs one lookup.
            var installed = new HashSet<string>(Font.GetOSInstalledFontNames());
            // Tried in this order; the first one installed is loaded at size 18 and the loop
            // stops.
            string[] want = { "Segoe UI", "Arial", "Tahoma" };
            foreach (var w in want)
                if (installed.Contains(w)) { font = Font.CreateDynamicFontFromOSFont(w, 18); break; }
        }
        catch { font = null; }
        // Used when no candidate is installed or the lookup threw.
        if (font == null) font = GUI.skin.font;
        Plugin.Log.LogInfo("Шрифт меню: " + (font != null ? font.name : "по умолчанию"));

        // белый пиксель для затемнения фона и разделителя
        tWhite = new Texture2D(1, 1);
        // One white pixel that is tinted through GUI.color when drawn, used both for the dark
        // backdrop and for the divider line.
        tWhite.SetPixel(0, 0, Color.white);
        tWhite.Apply();
        tWhite.hideFlags = HideFlags.HideAndDontSave;

        // The window background is 48 pixels square with a 16-pixel corner radius and a nearly
        // opaque alpha of 0xF6.
        sWin = Box(Rounded(new Color32(0x0D, 0x11, 0x1A, 0xF6), 48, 16f, 0f), 18);
        sSection = Box(Rounded(new Color32(0x16, 0x1C, 0x28, 0xFF), 32, 9f, 0f), 10);
        sSection.padding = new RectOffset(16, 16, 10, 12);
        sSection.margin = new RectOffset(0, 0, 0, 10);
        sRow = new GUIStyle();
        sRow.margin = new RectOffset(0, 0, 3, 3);

        // Later styles are copies made with the GUIStyle copy constructor (sSub from sTitle, sHint
        // and sValue from sLabel), so a base must be complete before it is copied; later edits to
        // a base do not reach its copies.
        sTitle = new GUIStyle { font = font, fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        sTitle.normal.textColor = Accent;
        sSub = new GUIStyle(sTitle) { fontSize = 14, fontStyle = FontStyle.Normal };
        sSub.normal.textColor = new Color32(0x82, 0x8C, 0xA0, 0xFF);

        sLabel = new GUIStyle { font = font, fontSize = 17, alignment = TextAnchor.MiddleLeft, wordWrap = false };
        sLabel.normal.textColor = new Color32(0xE8, 0xEC, 0xF2, 0xFF);
        sHint = new GUIStyle(sLabel) { fontSize = 13, wordWrap = true };
        sHint.normal.textColor = new Color32(0x80, 0x8A, 0x9C, 0xFF);
        sValue = new GUIStyle(sLabel) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
        sValue.normal.textColor = Accent;

        // Пункты меню: без слоя за ними, активный — оранжевой заливкой
        sTab = Box(Rounded(new Color32(0xFF, 0xFF, 0xFF, 0x00), 32, 9f, 0f), 10);
        sTab.font = font; sTab.fontSize = 17; sTab.alignment = TextAnchor.MiddleLeft;
        sTab.padding = new RectOffset(16, 8, 0, 0);
        sTab.normal.textColor = new Color32(0xAA, 0xB2, 0xC2, 0xFF);
        sTab.hover.background = Rounded(new Color32(0xFF, 0xFF, 0xFF, 0x12), 32, 9f, 0f);
        sTab.hover.textColor = Color.white;

        sTabOn = new GUIStyle(sTab);
        sTabOn.normal.background = Rounded(new Color32(0xFF, 0xAA, 0x28, 0x28), 32, 9f, 0f);
        sTabOn.normal.textColor = Accent;
        // Hover uses the same background and colour as normal, so the active tab does not react to
        // the mouse.
        sTabOn.hover.background = sTabOn.normal.background;
        sTabOn.hover.textColor = Accent;
        sTabOn.fontStyle = FontStyle.Bold;

        sBtn = Box(Rounded(new Color32(0x28, 0x30, 0x42, 0xFF), 32, 9f, 0f), 10);
        sBtn.font = font; sBtn.fontSize = 16; sBtn.alignment = TextAnchor.MiddleCenter;
        sBtn.normal.textColor = Color.white;
        sBtn.hover.background = Rounded(new Color32(0x38, 0x42, 0x5A, 0xFF), 32, 9f, 0f);
        sBtn.hover.textColor = Color.white;
        sBtn.active.background = sBtn.hover.background;
        sBtn.active.textColor = Accent;

        // Copies sBtn, including its font and hover colours, and only swaps in red backgrounds.
        sBtnDanger = new GUIStyle(sBtn);
        sBtnDanger.normal.background = Rounded(new Color32(0x5A, 0x1C, 0x20, 0xFF), 32, 9f, 0f);
        sBtnDanger.hover.background = Rounded(new Color32(0x78, 0x24, 0x2A, 0xFF), 32, 9f, 0f);

        // Переключатели — капсулы
        sOn = Box(Rounded(new Color32(0x3C, 0xBE, 0x5A, 0xFF), 32, 14f, 0f), 14);
        sOn.font = font; sOn.fontSize = 14; sOn.fontStyle = FontStyle.Bold; sOn.alignment = TextAnchor.MiddleCenter;
        sOn.normal.textColor = Color.white;
        sOn.hover.background = Rounded(new Color32(0x4C, 0xD2, 0x6A, 0xFF), 32, 14f, 0f);
        sOn.hover.textColor = Color.white;
        sOff = new GUIStyle(sOn);
        sOff.normal.background = Rounded(new Color32(0x3A, 0x40, 0x50, 0xFF), 32, 14f, 0f);
        sOff.normal.textColor = new Color32(0xAA, 0xB0, 0xBE, 0xFF);
        sOff.hover.background = Rounded(new Color32(0x48, 0x50, 0x64, 0xFF), 32, 14f, 0f);
        sOff.hover.textColor = Color.white;

        // Segment buttons for Choice reuse the button look at a smaller font; the selected one
        // gets a solid accent fill with dark text.
        sSeg = new GUIStyle(sBtn) { fontSize = 14 };
        sSegOn = new GUIStyle(sSeg);
        sSegOn.normal.background = Rounded(new Color32(0xFF, 0xAA, 0x28, 0xFF), 32, 9f, 0f);
        sSegOn.normal.textColor = new Color32(0x1E, 0x14, 0x05, 0xFF);
        sSegOn.hover.background = sSegOn.normal.background;
        sSegOn.hover.textColor = sSegOn.normal.textColor;
        sSegOn.fontStyle = FontStyle.Bold;

        sTrack = Box(Rounded(new Color32(0x2E, 0x36, 0x48, 0xFF), 16, 4f, 0f), 6);
        // The track is 8 high with a top margin of 11, which centres it in a 30-high row: (30 - 8)
        // / 2 = 11.
        sTrack.fixedHeight = 8f;
        sTrack.margin = new RectOffset(0, 0, 11, 0);
        sThumb = Box(Rounded(Accent, 32, 16f, 0f), 0);
        sThumb.fixedWidth = 20; sThumb.fixedHeight = 20;
        // The -6 margin lifts the 20-pixel thumb so its top sits at 11 - 6 = 5 and its centre at
        // 15, the middle of the row.
        sThumb.margin = new RectOffset(0, 0, -6, 0);
        sThumb.hover.background = Rounded(new Color32(0xFF, 0xC8, 0x64, 0xFF), 32, 16f, 0f);
        sThumb.active.background = sThumb.hover.background;

        sKey = new GUIStyle(sBtn);
        sKey.fontStyle = FontStyle.Bold;
        sKey.normal.textColor = Accent;
        // Shown while the key button is waiting for a press.
        sKeyWait = new GUIStyle(sKey);
        sKeyWait.normal.background = Rounded(new Color32(0xFF, 0xAA, 0x28, 0x3C), 32, 9f, 0f);
    }

    private void OnGUI()
    {
        // Nothing is drawn or handled while closed, so Escape only closes the menu when it is
        // already open.
        if (!open) return;
        InitStyles();

        // Ловим нажатие для переназначения клавиши
        Event e = Event.current;
        // KeyDown events whose keyCode is None are skipped. During capture Escape cancels without
        // changing the binding, any other key becomes a single-key shortcut with no modifiers, and
        // e.Use() stops other controls from acting on that key.
        if (rebinding != null && e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
        {
            if (e.keyCode != KeyCode.Escape)
            {
                rebinding.Value = new KeyboardShortcut(e.keyCode);
                Changed();
            }
            rebinding = null;
            e.Use();
        }
        else if (rebinding == null && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            e.Use();
            return;
        }

        // UI масштабируем под высоту экрана (база — 1080p)
        uiScale = Mathf.Max(0.6f, Screen.height / 1080f);
        Matrix4x4 old = GUI.matrix;
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(uiScale, uiScale, 1));

        // Screen size in scaled GUI units, so the fixed 860x680 window centres correctly; at
        // 1920x1080 it starts at (530, 200).
        float sw = Screen.width / uiScale, sh = Screen.height / uiScale;
        var r = new Rect((sw - 860f) / 2f, (sh - 680f) / 2f, 860f, 680f);

        // затемнение фона
        GUI.color = new Color(0f, 0f, 0f, 0.45f);
        GUI.DrawTexture(new Rect(0, 0, sw, sh), tWhite);
        GUI.color = Color.white;

        // All later positions in OnGUI are offsets from this window rectangle r.
        GUI.Box(r, GUIContent.none, sWin);

        // ---- шапка
        GUI.Label(new Rect(r.x + 28, r.y + 18, 500f, 34f), "ENEMY TRACKER", sTitle);
        // The subtitle shows the current menu shortcut as text, so it changes as soon as the key
        // is rebound.
        GUI.Label(new Rect(r.x + 30, r.y + 50, 500f, 20f),
                   L("Настройки  ·  v2.6.2  ·  ", "Settings  ·  v2.6.2  ·  ") + Plugin.MenuKey.Value + L(" — закрыть", " to close"), sSub);

        if (GUI.Button(new Rect(r.xMax - 64f, r.y + 20f, 40f, 40f), "×", sBtn))
            SetOpen(false);

        // разделитель под шапкой
        GUI.color = new Color(1f, 1f, 1f, 0.07f);
        GUI.DrawTexture(new Rect(r.x + 24, r.y + 84f, 812f, 1f), tWhite);
        GUI.color = Color.white;

        // ---- вкладки
        string[] tabs = { L("Общее", "General"), L("Расположение", "Layout"), L("Шапка", "Header"), L("Мобы", "Monsters"), L("Апгрейды", "Upgrades") };
        // Tab buttons sit 46 units apart with a height of 40; their order matches both the switch
        // below and TabEntries.
        for (int i = 0; i < tabs.Length; i++)
            if (GUI.Button(new Rect(r.x + 20f, r.y + 100 + i * 46, 190f, 40f), tabs[i], i == tab ? sTabOn : sTab))
            {
                tab = i;
                scroll = Vector2.zero;
            }

        // Both reset buttons are anchored to the bottom of the window, whatever the number of
        // tabs.
        if (GUI.Button(new Rect(r.x + 20f, r.yMax - 112f, 190f, 40f), L("Сбросить вкладку", "Reset tab"), sBtn)) ResetTab();
        if (GUI.Button(new Rect(r.x + 20f, r.yMax - 64f, 190f, 40f), L("Сбросить всё", "Reset all"), sBtnDanger)) ResetAll();

        // ---- содержимое вкладки
        Rect content = new Rect(r.x + 230f, r.y + 100f, r.width - 254f, r.height - 124f);
        GUILayout.BeginArea(content);
        // GUIStyle.none for the horizontal bar hides it, so only a vertical scrollbar can appear.
        scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);
        switch (tab)
        {
            case 0: TabGeneral(); break;
            case 1: TabLayout(); break;
            case 2: TabHeader(); break;
            case 3: TabMobs(); break;
            default: TabUpgrades(); break;
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();

        // Puts back the matrix saved above so other OnGUI code is not drawn at this scale.
        GUI.matrix = old;
    }

    // ------------------------------------------------------------ вкладка «Общее»
    private void TabGeneral()
    {
        // Each Section opens a vertical group that the matching End must close; a missing End
        // would unbalance GUILayout's groups.
        Section(L("Клавиши", "Keys"));
        Key(Plugin.ToggleKey, L("Показать / скрыть оверлей", "Show / hide overlay"));
        Key(Plugin.MenuKey, L("Это меню настроек", "This settings menu"));
        End();

        Section(L("Язык и поведение", "Language & behavior"));
        // Switching language changes every L() call on the next frame, including the tab names.
        Choice(Plugin.Language, L("Язык", "Language"), new[] { "ru", "en" }, new[] { "Русский", "English" });
        Toggle(Plugin.HideWithMap, L("Прятать при открытом планшете", "Hide while the map tablet is open"), null);
        Toggle(Plugin.RevealAll, L("Показывать всех мобов сразу", "Reveal all monsters"), L("Без механики обнаружения: сразу видно, кто есть на уровне", "Skips discovery: every monster is shown right away"));
        End();
    }

    // ------------------------------------------------------------ «Расположение»
    private void TabLayout()
    {
        Section(L("Положение", "Position"));
        // A perRow of 3 splits the six anchors into two rows of three.
        Choice(Plugin.Position, L("Угол экрана", "Screen anchor"),
            new[] { "TopLeft", "Top", "TopRight", "BottomLeft", "Bottom", "BottomRight" },
            En ? new[] { "Top left", "Top", "Top right", "Bottom left", "Bottom", "Bottom right" }
               : new[] { "Сверху слева", "Сверху", "Сверху справа", "Снизу слева", "Снизу", "Снизу справа" }, 3);
        // Snaps to steps of 5 and shows whole numbers.
        Slider(Plugin.OffsetX, L("Сдвиг по горизонтали", "Horizontal offset"), -900f, 900f, 5f, "0");
        Slider(Plugin.OffsetY, L("Сдвиг по вертикали", "Vertical offset"), -500f, 500f, 5f, "0");
        End();

        Section(L("Вид", "Look"));
        Slider(Plugin.Scale, L("Масштаб всего оверлея", "Overall scale"), 0.5f, 2.5f, 0.05f, "0.00");
        // The "0%" format shows 0.75 as 75%.
        Slider(Plugin.Opacity, L("Непрозрачность", "Opacity"), 0.2f, 1f, 0.05f, "0%");
        End();
    }

    // ------------------------------------------------------------ «Шапка»
    private void TabHeader()
    {
        Section(L("Шапка", "Header"));
        Toggle(Plugin.ShowHeader, L("Показывать шапку", "Show the header"), null);
        Toggle(Plugin.ShowLevel, L("Номер уровня", "Level number"), null);
        Toggle(Plugin.ShowTimer, L("Время на уровне", "Time on level"), null);
        Toggle(Plugin.ShowMapValue, L("КАРТА — лут на карте", "MAP — loot on the map"), L("Сколько стоит весь лут, который ещё не сдан", "Total value of loot not yet extracted"));
        Toggle(Plugin.ShowLoss, L("ПОТЕРЯ — потерянные деньги", "LOST — money lost"), L("Урон по луту + полная цена разбитых предметов", "Damage to loot + full value of broken items"));
        End();

        Section(L("Апгрейды в шапке", "Upgrades in the header"));
        Toggle(Plugin.ShowUpgrades, L("Показывать апгрейды", "Show upgrades"), null);
        Toggle(Plugin.HideUnusedUpgrades, L("Прятать апгрейды, которых 0", "Hide upgrades you have 0 of"), null);
        // Integer slider limited to 2 through 13 per row.
        IntSlider(Plugin.UpgradesPerRow, L("Апгрейдов в ряду", "Upgrades per row"), 2, 13);
        End();
    }

    // ------------------------------------------------------------ «Мобы»
    private void TabMobs()
    {
        Section(L("Квадратики мобов", "Monster tiles"));
        Toggle(Plugin.ShowMobs, L("Показывать мобов", "Show monsters"), null);
        Toggle(Plugin.ShowUndiscovered, L("Показывать ненайденных (?)", "Show undiscovered (?)"), null);
        Toggle(Plugin.GroupDuplicates, L("Объединять одинаковых", "Group identical monsters"), L("Гномы, тики, бэнгеры — одним квадратиком", "Gnomes, ticks, bangers in one tile"));
        Toggle(Plugin.ShowCount, L("Число одинаковых (x3)", "Count of identical (x3)"), null);
        // Tile size slider runs from 0.6 to 1.8 in steps of 0.05, shown with two decimals.
        Slider(Plugin.MobScale, L("Размер квадратиков", "Tile size"), 0.6f, 1.8f, 0.05f, "0.00");
        IntSlider(Plugin.TilesPerRow, L("Мобов в ряду", "Monsters per row"), 3, 20);
        End();

        Section(L("Что показывать на квадратике", "What a tile shows"));
        Toggle(Plugin.ShowStrength, L("Сколько силы нужно", "Strength needed"), L("Зелёное — тебе хватает силы поднять", "Green means you are strong enough to lift it"));
        Toggle(Plugin.ShowRespawnTimer, L("Таймер до респавна", "Respawn timer"), null);
        Toggle(Plugin.ShowClock, L("Затемнение до респавна", "Respawn shading"), L("Картинка светлеет по часовой стрелке", "The picture brightens clockwise"));
        Toggle(Plugin.ShowGlow, L("Свечение рамки", "Frame glow"), null);
        End();
    }

    // ------------------------------------------------------------ «Апгрейды»
    private static readonly string[] UpRu = {
        "Здоровье", "Выносливость", "Сила", "Дальность захвата", "Скорость бега", "Доп. прыжок",
        "Сила кувырка", "Крылья кувырка", "Лазание кувырком", "Отдых сидя", "Игроки на карте", "Батарея головы",
    };
    private static readonly string[] UpEn = {
        "Health", "Stamina", "Strength", "Grab range", "Sprint speed", "Extra jump",
        "Tumble launch", "Tumble wings", "Tumble climb", "Crouch rest", "Map player count", "Death head battery",
    };

    private void TabUpgrades()
    {
        Section(L("Какие апгрейды показывать", "Which upgrades to show"));
        // Only keys with an entry in Plugin.UpgradeOn get a row; when Gfx.Ups has no sprite for a
        // key, ico stays null and the icon slot is left blank.
        for (int i = 0; i < Overlay.UpKeys.Length; i++)
            if (Plugin.UpgradeOn.TryGetValue(Overlay.UpKeys[i], out var e))
            {
                Gfx.Ups.TryGetValue(Overlay.UpKeys[i], out var ico);
                ToggleIcon(e, En ? UpEn[i] : UpRu[i], ico);
            }
        End();
    }

    // ------------------------------------------------------------ примитивы

    private void Section(string title)
    {
        GUILayout.BeginVertical(sSection);
        // The title is upper-cased with invariant rules, so the same text appears whatever the
        // system culture.
        GUILayout.Label(title.ToUpperInvariant(), sSub, GUILayout.Height(26));
    }

    private void End() => GUILayout.EndVertical();

    private void Hint(string? hint)
    {
        // Both null and "" mean no hint row, which is why callers pass null for plain toggles.
        if (String.IsNullOrEmpty(hint)) return;
        GUILayout.Label(hint, sHint);
        GUILayout.Space(2);
    }

    private void Toggle(ConfigEntry<bool> e, string label, string? hint)
    {
        GUILayout.BeginHorizontal(sRow);
        GUILayout.Label(label, sLabel, GUILayout.Height(30));
        GUILayout.FlexibleSpace();
        // The button returns true on the frame it is clicked; the value flips and the save
        // countdown restarts.
        if (GUILayout.Button(e.Value ? L("ВКЛ", "ON") : L("ВЫКЛ", "OFF"), e.Value ? sOn : sOff, GUILayout.Width(72), GUILayout.Height(28)))
        {
            e.Value = !e.Value;
            Changed();
        }
        GUILayout.EndHorizontal();
        Hint(hint);
    }

    // Переключатель апгрейда: иконка рядом с названием — сразу видно, какой это
    private void ToggleIcon(ConfigEntry<bool> e, string label, Sprite? icon)
    {
        GUILayout.BeginHorizontal(sRow);
        // Reserves a fixed 26x34 slot, so rows line up whether or not an icon is drawn.
        var rect = GUILayoutUtility.GetRect(26, 34, GUILayout.Width(26), GUILayout.Height(34));
        if (icon != null)
        {
            var tr = icon.textureRect;
            var tex = icon.texture;
            // Fits the sprite inside the slot keeping its proportions: a 64x64 sprite gives s =
            // min(26/64, 34/64) ≈ 0.41, drawn 26x26 and centred 4 units down.
            float s = Mathf.Min(rect.width / tr.width, rect.height / tr.height);
            var d = new Rect(rect.x + (rect.width - tr.width * s) / 2f, rect.y + (rect.height - tr.height * s) / 2f,
                             tr.width * s, tr.height * s);
            // Texture coordinates are normalised by the full texture size, so a sprite packed in a
            // larger atlas draws only its own region.
            GUI.DrawTextureWithTexCoords(d, tex, new Rect(tr.x / tex.width, tr.y / tex.height,
                                                          tr.width / tex.width, tr.height / tex.height));
        }
        GUILayout.Space(10);
        GUILayout.Label(label, sLabel, GUILayout.Height(34));
        GUILayout.FlexibleSpace();
        if (GUILayout.Button(e.Value ? L("ВКЛ", "ON") : L("ВЫКЛ", "OFF"), e.Value ? sOn : sOff, GUILayout.Width(72), GUILayout.Height(28)))
        {
            e.Value = !e.Value;
            Changed();
        }
        GUILayout.EndHorizontal();
    }

    private void Slider(ConfigEntry<float> e, string label, float min, float max, float step, string fmt)
    {
        GUILayout.BeginHorizontal(sRow);
        GUILayout.Label(label, sLabel, GUILayout.Width(250), GUILayout.Height(30));
        float v = GUILayout.HorizontalSlider(e.Value, min, max, sTrack, sThumb, GUILayout.ExpandWidth(true), GUILayout.Height(30));
        // Snaps to the step: with step 0.05, a slider reading of 0.8374 gives 16.748, rounded to
        // 17, giving 0.85. A stored value off this grid is snapped and saved the first time its
        // tab is drawn.
        v = Mathf.Round(v / step) * step;
        // InvariantCulture keeps a dot as the decimal separator on every system locale.
        string text = fmt == "0%" ? Mathf.RoundToInt(v * 100f) + "%" : v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        GUILayout.Label(text, sValue, GUILayout.Width(64), GUILayout.Height(30));
        // The small tolerance stops rounding noise in floats from marking the config as changed on
        // every frame.
        if (Mathf.Abs(v - e.Value) > 0.0001f) { e.Value = v; Changed(); }
        GUILayout.EndHorizontal();
    }

    private void IntSlider(ConfigEntry<int> e, string label, int min, int max)
    {
        GUILayout.BeginHorizontal(sRow);
        GUILayout.Label(label, sLabel, GUILayout.Width(250), GUILayout.Height(30));
        // The float slider is rounded to the nearest integer, so the thumb moves freely but the
        // value changes in whole steps.
        int v = Mathf.RoundToInt(GUILayout.HorizontalSlider(e.Value, min, max, sTrack, sThumb, GUILayout.ExpandWidth(true), GUILayout.Height(30)));
        GUILayout.Label(v.ToString(), sValue, GUILayout.Width(64), GUILayout.Height(30));
        if (v != e.Value) { e.Value = v; Changed(); }
        GUILayout.EndHorizontal();
    }

    private void Choice(ConfigEntry<string> e, string label, string[] values, string[] names)
        => Choice(e, label, values, names, 0);

    // perRow: 0 — всё в одну строку
    private void Choice(ConfigEntry<string> e, string label, string[] values, string[] names, int perRow)
    {
        GUILayout.BeginVertical(sRow);
        GUILayout.Label(label, sLabel, GUILayout.Height(28));
        // A perRow of 0 or less puts every option in one row; with six values and a perRow of 3,
        // the loop runs with start 0 and start 3.
        int per = perRow > 0 ? perRow : values.Length;
        for (int start = 0; start < values.Length; start += per)
        {
            GUILayout.BeginHorizontal();
            for (int i = start; i < Mathf.Min(values.Length, start + per); i++)
            {
                bool on = e.Value == values[i];
                // Clicking the already selected option does nothing, so it does not start a save.
                if (GUILayout.Button(names[i], on ? sSegOn : sSeg, GUILayout.Height(32)) && !on)
                {
                    e.Value = values[i];
                    Changed();
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
        }
        GUILayout.EndVertical();
    }

    private void Key(ConfigEntry<KeyboardShortcut> e, string label)
    {
        GUILayout.BeginHorizontal(sRow);
        GUILayout.Label(label, sLabel, GUILayout.Height(32));
        GUILayout.FlexibleSpace();
        // Compared by reference, so only the entry being captured shows the waiting style;
        // clicking it again cancels the capture.
        bool waiting = rebinding == e;
        string text = waiting ? L("Нажми клавишу...", "Press a key...") : e.Value.ToString();
        if (GUILayout.Button(text, waiting ? sKeyWait : sKey, GUILayout.Width(170), GUILayout.Height(32)))
            rebinding = waiting ? null : e;
        GUILayout.EndHorizontal();
    }

    // ------------------------------------------------------------ сброс

    private static ConfigEntryBase[] TabEntries(int t) => t switch
    {
        0 => new ConfigEntryBase[] { Plugin.ToggleKey, Plugin.MenuKey, Plugin.Language, Plugin.HideWithMap, Plugin.RevealAll },
        1 => new ConfigEntryBase[] { Plugin.Position, Plugin.OffsetX, Plugin.OffsetY, Plugin.Scale, Plugin.Opacity },
        2 => new ConfigEntryBase[]
        {
            Plugin.ShowHeader, Plugin.ShowLevel, Plugin.ShowTimer, Plugin.ShowMapValue, Plugin.ShowLoss,
            Plugin.ShowUpgrades, Plugin.HideUnusedUpgrades, Plugin.UpgradesPerRow,
        },
        3 => new ConfigEntryBase[]
        {
            Plugin.ShowMobs, Plugin.ShowUndiscovered, Plugin.GroupDuplicates, Plugin.ShowCount, Plugin.MobScale,
            Plugin.TilesPerRow, Plugin.ShowStrength, Plugin.ShowRespawnTimer, Plugin.ShowClock, Plugin.ShowGlow,
        },
        _ => new List<ConfigEntryBase>(Plugin.UpgradeOn.Values).ToArray(),
    };

    private void ResetTab()
    {
        // Copies each entry's default into its current value, then calls Changed once for the
        // whole batch.
        foreach (var e in TabEntries(tab)) e.BoxedValue = e.DefaultValue;
        Changed();
    }

    private void ResetAll()
    {
        // Runs through indices 0 to 4, covering the five groups in TabEntries; tab 4 reaches the
        // upgrade toggles through the default branch.
        for (int t = 0; t < 5; t++)
            foreach (var e in TabEntries(t)) e.BoxedValue = e.DefaultValue;
        Changed();
    }
}
