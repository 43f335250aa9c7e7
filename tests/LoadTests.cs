/*
 * Starts the plugin over a saved config and checks that loading writes every section and setting,
 * corrects bad saved values, creates the icons folder and keeps the overlay's object alive across
 * a level.
 */
using System.IO;
using System.Linq;
using BepInEx;
using EnemyTracker;
using UnityEngine;
using Xunit;

public class LoadTests : TestBase
{
    [Fact]
    public void LoadBindsEverySettingAndReadsSavedValuesBack()
    {
        Saved("[Display]\nLanguage = en\nScale = 9\nPosition = Middle\n");
        Start();

        var text = File.ReadAllText(ConfigFile);
        foreach (var section in new[] { "General", "Display", "Header", "Mobs", "Upgrades" }) Assert.Contains("[" + section + "]", text);
        foreach (var key in Overlay.UpKeys) Assert.Contains("\n" + key + " = true", text);
        Assert.Equal("en", Plugin.Language.Value);
        // The saved Scale 9 is brought down to 2.5 and the unknown Position Middle replaced by
        // Top.
        Assert.Equal(2.5f, Plugin.Scale.Value);
        Assert.Equal("Top", Plugin.Position.Value);
        Assert.True(Directory.Exists(Path.Combine(Paths.ConfigPath, "EnemyTracker", "icons")));
        Assert.Contains("EnemyTracker 2.6.2 загружен", Log.ToString());

        var host = Object.FindObjectsOfType<Overlay>().Single().gameObject;
        Assert.NotNull(host.GetComponent<SettingsMenu>());
        Assert.Equal(HideFlags.HideAndDontSave, host.hideFlags);
        Run("level");
        // A destroyed object tests false, so this shows the level load spared it.
        Assert.True(host);
    }
}
