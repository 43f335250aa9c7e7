/*
 * Opens the settings menu with F11 and works it the way a player would: At finds a control by the
 * text drawn before it, and Click and Slide turn that into a host click or slider move for the
 * next frame. The cases check that changes apply at once, that the file is written after a pause
 * or on closing, that reset buttons cover one tab or all of them, that a key button takes the next
 * key and that sliders snap to their step.
 */
using System.IO;
using System.Linq;
using EnemyTracker;
using UnityEngine;
using Xunit;

public class MenuTests : TestBase
{
    /// <summary>The number of the first control of that kind drawn at or after the one with that text.</summary>
    static int At(string text, string kind = "button")
    {
        var drawn = Host.Drawn.ToList();
        int from = drawn.FindIndex(c => c.Text == text);
        Assert.True(from >= 0, text + " is not shown");
        // Searching onward from the labelled control finds the button or slider drawn after its
        // text, such as the key button that follows its row label; -1 comes back when none
        // follows.
        return drawn.FindIndex(from, c => c.Kind == kind);
    }

    void Click(string text) => Run("click " + At(text));
    /// <summary>
    /// InvariantCulture keeps a point as the decimal separator in the command, whatever the
    /// machine's culture.
    /// </summary>
    void Slide(string label, float value) => Run("slide " + At(label, "slider") + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    [Fact]
    public void TheMenuChangesSettingsAtOnceAndSavesThemOnClosing()
    {
        Start("enemy Gnome", "near 1", "wait 0.2", "key F11");
        // F11 opens the menu, which frees and shows the cursor and disables the game's controls.
        Assert.EndsWith("cursor: None, visible; controls disabled\n", Shown());
        Click("English");
        Click("Monsters");
        Click("Show monsters");
        var shown = Shown("wait 0.2");
        Assert.Contains("LEVEL", shown);
        // With monsters hidden, no Q tile is left.
        Assert.Empty(Texts(shown, "Q"));

        Run("key Escape");
        Assert.Contains("menu: closed", Shown());
        Assert.Contains("Language = en", File.ReadAllText(ConfigFile));
        Assert.EndsWith("cursor: Locked, hidden; controls enabled\n", Shown("wait 0.3"));

        Host.Reset();
        // A fresh start reads only what was saved, so these values show that closing wrote them.
        Start();
        Assert.Equal("en", Plugin.Language.Value);
        Assert.False(Plugin.ShowMobs.Value);
    }

    [Fact]
    public void AKeyButtonTakesTheNextKeyAndEscapeCancelsIt()
    {
        Start("key F11");
        Run("click " + At("Показать / скрыть оверлей"));
        Assert.Contains("Нажми клавишу...", Host.Drawn.Select(c => c.Text));
        Run("key Escape");
        // Escape cancels the wait and keeps F10; the menu is still drawn, so this Escape did not
        // close it.
        Assert.Equal(KeyCode.F10, Plugin.ToggleKey.Value.MainKey);
        Assert.NotEmpty(Host.Drawn);

        // Both commands run in one step: the click arms the button and F11 becomes the binding,
        // then shows as the button's text.
        Run("click " + At("Показать / скрыть оверлей"), "key F11");
        Assert.Equal(KeyCode.F11, Plugin.ToggleKey.Value.MainKey);
        Assert.Equal("F11", Host.Drawn[At("Показать / скрыть оверлей")].Text);
    }

    [Fact]
    public void ResetTabRestoresOnlyTheOpenTabAndResetAllEveryTab()
    {
        Start("key F11");
        Click("English");
        Click("Layout");
        Click("Bottom right");
        Slide("Overall scale", 2f);
        Click("Reset tab");
        // Language, set before on another tab, stays en while Position and Scale return to Top and
        // 1.
        Assert.Equal(("Top", 1f, "en"), (Plugin.Position.Value, Plugin.Scale.Value, Plugin.Language.Value));
        Click("Upgrades");
        Run("click " + At("Health"));
        Assert.False(Plugin.UpgradeOn["Health"].Value);
        Click("Reset all");
        Assert.Equal(("ru", true), (Plugin.Language.Value, Plugin.UpgradeOn["Health"].Value));
    }

    [Fact]
    public void ChangesAreSavedAfterAPauseOrAtOnceOnClosing()
    {
        Start("key F11");
        Click("Расположение");
        Slide("Непрозрачность", 0.5f);
        // Still no save 1.2 s after the first change, and the second change starts the wait again.
        Run("wait 1.2");
        Slide("Непрозрачность", 0.4f);
        Run("wait 1.2");
        Assert.Contains("Opacity = 1\n", File.ReadAllText(ConfigFile));
        // 0.4 s more makes 1.6 s since the last change, past the pause, so 0.4 is written; 0.5 was
        // never saved on its own.
        Run("wait 0.4");
        Assert.Contains("Opacity = 0.4", File.ReadAllText(ConfigFile));

        Slide("Непрозрачность", 0.7f);
        // Closing with × writes at once, without waiting for the pause.
        Click("×");
        Assert.Contains("Opacity = 0.7", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void SlidersSnapToTheirStep()
    {
        Start("key F11");
        Click("Расположение");
        Slide("Масштаб всего оверлея", 1.237f);
        Slide("Непрозрачность", 0.333f);
        // 1.237 snaps to 1.25 and 0.333 to 0.35, each the nearest multiple of 0.05.
        Assert.Equal(1.25f, Plugin.Scale.Value, 4);
        Assert.Equal(0.35f, Plugin.Opacity.Value, 4);
        // The text drawn right after the slider shows its value as a percentage.
        Assert.Equal("35%", Host.Drawn[At("Непрозрачность", "slider") + 1].Text);
    }
}
