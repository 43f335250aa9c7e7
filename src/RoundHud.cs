/*
 * Builds three kinds of HUD widget from uGUI images and TextMeshPro labels: a per-enemy tile with
 * portrait, respawn clock, strength pill and count, a coloured icon chip with a number, and a stat
 * box with a label over a gradient value. Each constructor creates its child nodes once through
 * the UI helpers. Later calls only change sprites, text, colours and enabled state, so nothing is
 * rebuilt. TileView.Set refreshes a tile from a Track, with Plugin settings switching the glow,
 * clock, timer, strength pill and count on or off. StatBox.Layout sizes a box to its current text
 * and returns the width to the caller.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyTracker
{
    internal class TileView
    {
        /// <summary>
        /// Side of the square tile. The root is 11 taller than the tile: the tile is placed at y
        /// 11, and the pill and count sit at y 0.
        /// </summary>
        public const float T = 66f;
        public const float PillW = 46f;
        public const float PillH = 22f;

        public RectTransform Root;
        public Image Glow, Fill, Portrait, Clock, Hand, Border, PillBg, PillIcon;
        public TextMeshProUGUI Question, Timer, PillText, CountText;
        public RectTransform Tile, Pill;

        public TileView(Transform parent)
        {
            Root = UI.Node("Mob", parent);
            Root.sizeDelta = new Vector2(T, T + 11f);

            Tile = UI.Node("Tile", Root);
            UI.Place(Tile, 0f, 11f, T, T);

            Glow = UI.Img("Glow", Tile, Gfx.Glow, Color.white, true);
            UI.Stretch(Glow.rectTransform, -12f);
            Glow.pixelsPerUnitMultiplier = 1.4f;

            Fill = UI.Img("Fill", Tile, Gfx.Fill, new Color32(10, 15, 24, 235), true);
            Fill.pixelsPerUnitMultiplier = 1.4f;
            UI.Stretch(Fill.rectTransform, 0f);

            Portrait = UI.Img("Portrait", Tile, null, Color.white, false);
            Portrait.preserveAspect = true;
            UI.Stretch(Portrait.rectTransform, 5f);

            // Darkening overlay that fills radially from the top, counter-clockwise. Set gives it
            // the fraction of respawn time still remaining.
            Clock = UI.Img("Clock", Tile, Gfx.Fill, new Color(0f, 0f, 0f, 0.74f), false);
            Clock.type = Image.Type.Filled;
            Clock.fillMethod = Image.FillMethod.Radial360;
            Clock.fillOrigin = (int)Image.Origin360.Top;
            Clock.fillClockwise = false;
            UI.Stretch(Clock.rectTransform, 2.5f);

            // The pivot sits at the bottom centre, so a z rotation swings the hand around the
            // tile's middle. At 30.5 long it stays inside half the 66 tile.
            Hand = UI.Img("Hand", Tile, null, new Color(1f, 1f, 1f, 0.85f), false);
            RectTransform h = Hand.rectTransform;
            h.anchorMin = h.anchorMax = new Vector2(0.5f, 0.5f);
            h.pivot = new Vector2(0.5f, 0f);
            h.anchoredPosition = Vector2.zero;
            h.sizeDelta = new Vector2(1f, 30.5f);

            Border = UI.Img("Border", Tile, Gfx.Ring, Color.white, true);
            Border.pixelsPerUnitMultiplier = 1.25f;
            UI.Stretch(Border.rectTransform, 0f);

            Question = UI.Text("Q", Tile, 46f, Color.white, TextAlignmentOptions.Center);
            UI.Stretch(Question.rectTransform, 0f);
            Question.text = "?";

            Timer = UI.Text("Timer", Tile, 20f, Color.white, TextAlignmentOptions.Bottom);
            UI.Stretch(Timer.rectTransform, 2f);
            // Overrides the top and right insets from the Stretch above, so the timer sits 6 below
            // the top edge instead of 2.
            Timer.rectTransform.offsetMax = new Vector2(-2f, -6f);

            Pill = UI.Node("Pill", Root);
            UI.Place(Pill, 10f, 0f, PillW, PillH);
            PillBg = UI.Img("Bg", Pill, Gfx.Fill, new Color32(22, 28, 40, 245), true);
            PillBg.pixelsPerUnitMultiplier = 1.6f;
            UI.Stretch(PillBg.rectTransform, 0f);
            PillIcon = UI.Img("Icon", Pill, null, Color.white, false);
            PillIcon.preserveAspect = true;
            UI.Place(PillIcon.rectTransform, 4f, 3f, 16f, 16f);
            PillText = UI.Text("N", Pill, 17f, Color.white, TextAlignmentOptions.Center);
            UI.Place(PillText.rectTransform, 19f, 0f, 24f, PillH);

            CountText = UI.Text("Count", Root, 17f, Color.white, TextAlignmentOptions.Center);
            UI.Place(CountText.rectTransform, PillW, 0f, 24f, PillH);
        }

        /// <summary>
        /// A track is shown as known when it is discovered or when reveal forces it. Only known
        /// tracks get a portrait, timer or pill. myStrength is compared against the track's
        /// strength to colour the pill.
        /// </summary>
        public void Set(Track t, int myStrength, bool reveal)
        {
            bool known = t.Discovered || reveal;
            bool alive = t.Spawned && !t.Killed;
            Color lvl = Gfx.LevelColor(t.Difficulty);

            Border.color = lvl;
            Glow.color = new Color(lvl.r, lvl.g, lvl.b, 0.22f);
            Glow.enabled = Plugin.ShowGlow.Value;

            Sprite mob = known ? Gfx.Mob(t) : null;
            Portrait.sprite = mob;
            Portrait.enabled = mob != null;
            // With no sprite, a known track shows its initials at 26pt, while an unknown one shows
            // "?" at 46pt.
            Question.enabled = !known || mob == null;
            Question.text = known ? Initials(t.Name) : "?";
            Question.fontSize = known ? 26f : 46f;

            // The respawn clock and timer apply only to a known track that is not currently
            // spawned, or has been killed.
            bool show = known && !alive;
            Clock.enabled = show && Plugin.ShowClock.Value;
            Hand.enabled = false;
            Timer.enabled = show && Plugin.ShowRespawnTimer.Value;

            Portrait.color = Color.white;
            if (show)
            {
                // Example: Respawn 30 of RespawnTotal 120 gives frac 0.25, a quarter-filled
                // overlay and a hand angle of -270. A total of 0 yields 0 rather than dividing by
                // zero.
                float frac = t.RespawnTotal > 0f ? Mathf.Clamp01(t.Respawn / t.RespawnTotal) : 0f;
                Clock.fillAmount = frac;
                Hand.rectTransform.localEulerAngles = new Vector3(0f, 0f, -(1f - frac) * 360f);
                Timer.text = Fmt(t.Respawn);
                Timer.color = Color.white;
            }

            bool pillOn = known && Plugin.ShowStrength.Value;
            bool countOn = known && t.Count > 1 && Plugin.ShowCount.Value;

            CountText.enabled = countOn;
            if (countOn) CountText.text = "x" + t.Count;

            // With both pill and count visible, the pill moves to x 0 and the count follows at x
            // 46. With only the count visible, the count sits at x 21.
            Pill.anchoredPosition = new Vector2(countOn && pillOn ? 0f : 10f, 0f);
            CountText.rectTransform.anchoredPosition = new Vector2(pillOn ? PillW : 21f, 0f);
            // SetActive is called only when the state actually changes.
            if (Pill.gameObject.activeSelf != pillOn) Pill.gameObject.SetActive(pillOn);
            if (pillOn)
            {
                PillIcon.sprite = Gfx.Flex;
                PillIcon.enabled = PillIcon.sprite != null;
                // int.MinValue marks missing Info and shows "?". Any other negative value shows a
                // grey "X". Zero or more turns green when myStrength is at least that value, and
                // red otherwise.
                int s = t.Info != null ? t.Info.Strength : int.MinValue;
                if (s == int.MinValue)
                {
                    PillText.text = "?";
                    PillText.color = Color.white;
                }
                else if (s < 0)
                {
                    PillText.text = "X";
                    PillText.color = new Color32(150, 150, 160, 255);
                }
                else
                {
                    PillText.text = s.ToString();
                    PillText.color = myStrength >= s ? new Color(0.35f, 0.92f, 0.39f) : new Color(1f, 0.36f, 0.31f);
                }
            }
        }

        /// <summary>
        /// Takes the first letters of the first two words split on space, hyphen or underscore,
        /// e.g. "Red Slime" gives "RS". Otherwise it takes the first two characters, e.g. "Goblin"
        /// gives "GO". Names shorter than two characters are returned whole and upper-cased, so ""
        /// stays "".
        /// </summary>
        private static string Initials(string name)
        {
            string[] p = name.Split(new char[] { ' ', '-', '_' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (p.Length >= 2) return (p[0].Substring(0, 1) + p[1].Substring(0, 1)).ToUpper();
            if (name.Length < 2) return name.ToUpper();
            return name.Substring(0, 2).ToUpper();
        }

        /// <summary>
        /// Rounds up to whole seconds, so 59.2 gives "1:00" and 125 gives "2:05". Negative input
        /// shows "0:00".
        /// </summary>
        public static string Fmt(float sec)
        {
            if (sec < 0f) sec = 0f;
            int s = Mathf.CeilToInt(sec);
            return (s / 60) + ":" + (s % 60).ToString("00");
        }
    }

    internal class ChipView
    {
        public const float W = 54f;
        public const float H = 36f;
        public RectTransform Root;
        public Image Bg, Edge, Icon;
        public TextMeshProUGUI Num;

        /// <summary>
        /// The background is c darkened to 22% at 0.9 alpha, the edge is c at 0.35 alpha, and the
        /// number is c moved 15% toward white.
        /// </summary>
        public ChipView(Transform parent, Sprite icon, Color c)
        {
            Root = UI.Node("Chip", parent);
            Root.sizeDelta = new Vector2(W, H);

            Bg = UI.Img("Bg", Root, Gfx.Fill, new Color(c.r * 0.22f, c.g * 0.22f, c.b * 0.22f, 0.9f), true);
            Bg.pixelsPerUnitMultiplier = 2.6f;
            UI.Stretch(Bg.rectTransform, 0f);
            Edge = UI.Img("Edge", Root, Gfx.Ring, new Color(c.r, c.g, c.b, 0.35f), true);
            Edge.pixelsPerUnitMultiplier = 2.6f;
            UI.Stretch(Edge.rectTransform, 0f);

            Icon = UI.Img("Icon", Root, icon, Color.white, false);
            Icon.preserveAspect = true;
            UI.Place(Icon.rectTransform, 3f, 2f, 22f, 32f);
            Num = UI.Text("N", Root, 23f, Color.Lerp(c, Color.white, 0.15f), TextAlignmentOptions.Center);
            UI.Place(Num.rectTransform, 24f, 0f, 28f, H);
        }
    }

    internal class StatBox
    {
        public const float H = 58f;
        public RectTransform Root;
        public TextMeshProUGUI Label, Value;

        public StatBox(Transform parent, Color bg, Color edge, Color top, Color bottom)
        {
            Root = UI.Node("Stat", parent);
            Image b = UI.Img("Bg", Root, Gfx.Fill, bg, true);
            b.pixelsPerUnitMultiplier = 2.2f;
            UI.Stretch(b.rectTransform, 0f);
            Image e = UI.Img("Edge", Root, Gfx.Ring, edge, true);
            e.pixelsPerUnitMultiplier = 2.2f;
            UI.Stretch(e.rectTransform, 0f);

            Label = UI.Text("Label", Root, 15f, new Color32(214, 220, 228, 255), TextAlignmentOptions.Center);
            Value = UI.Text("Value", Root, 29f, Color.white, TextAlignmentOptions.Center);
            Value.enableVertexGradient = true;
            // Vertical gradient: both top corners use top and both bottom corners use bottom.
            Value.colorGradient = new VertexGradient(top, top, bottom, bottom);
        }

        public float Layout(float x, float y)
        {
            // Measures the text already assigned, so Label and Value must be set before calling.
            // The width is the wider of the two texts plus 22 of padding. The label occupies the
            // top 18 of the 58 height and the value 36 near the bottom.
            float w = Mathf.Max(Label.preferredWidth, Value.preferredWidth) + 22f;
            UI.Place(Root, x, y, w, H);
            UI.Place(Label.rectTransform, 0f, 36f, w, 18f);
            UI.Place(Value.rectTransform, 0f, 3f, w, 36f);
            return w;
        }
    }
}
