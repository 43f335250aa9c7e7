/*
 * Drives the overlay through scripted game events and checks what it prints: each case builds a
 * scene with Saved, Start, Run or Shown, then pulls tile texts out of the printed overlay with
 * Texts or header values with regular expressions. Tiles are read by kind: Q for an enemy's
 * two-letter tag, or ? while it is undiscovered; Timer for its respawn; Count for a grouped tile;
 * and N for the strength pill. Enemy numbers in commands such as near 1 or kill 10 count from 1 in
 * spawn order, as e[0] and e[9] below show.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using EnemyTracker;
using UnityEngine;
using Xunit;

public class OverlayTests : TestBase
{
    /// <summary>
    /// Holds only the PNG signature and the IHDR chunk's length, type, width, height, bit depth and
    /// colour type, with no CRC or image data; size must stay below 256 because it fills the low
    /// byte of each big-endian field.
    /// </summary>
    static byte[] Png(int size) =>
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, (byte)size, 0, 0, 0, (byte)size, 8, 6, 0, 0, 0 };

    [Fact]
    public void AUserPictureStandsForAMonsterAndDataThatIsNoPngIsSkipped()
    {
        var icons = Path.Combine(Paths.ConfigPath, "EnemyTracker", "icons");
        Directory.CreateDirectory(icons);
        File.WriteAllBytes(Path.Combine(icons, "Gnome.png"), Png(40));
        // Text under a .png name is refused by LoadImage, so Bella keeps her letters BE and only
        // one mob picture is counted.
        File.WriteAllText(Path.Combine(icons, "Bella.png"), "no picture");
        var shown = Shown("enemy Gnome", "enemy Bella", "near 1", "near 2", "wait 1", "show");
        Assert.Contains("Portrait #FFFFFFFF sprite 40x40", shown);
        Assert.Equal(new[] { "BE" }, Texts(shown, "Q"));
        Assert.Contains("Картинок мобов: 1, апгрейдов: 12", Log.ToString());
    }

    [Fact]
    public void TheFontIsTheEmbeddedOneTheNamedGameFontOrTheHealthFont()
    {
        Start("enemy Gnome", "wait 0.2");
        Assert.Equal("EnemyTracker Oswald Bold", UI.Font.name);
        // The embedded font is written out to the cache folder before use.
        Assert.Equal(87600, new FileInfo(Path.Combine(Paths.CachePath, "EnemyTracker", "Oswald-Bold.ttf")).Length);
        Assert.Contains("Доступные шрифты: Game Sans SDF, Game Sans Bold SDF, Game Mono SDF", Log.ToString());

        Host.Reset();
        Saved("[Display]\nFontName = Game Mono SDF\n");
        Start("enemy Gnome", "wait 0.2");
        Assert.Equal("Game Mono SDF", UI.Font.name);

        // A name no font has, and the embedded font cannot be written out: the game's health font.
        Host.Reset();
        Saved("[Display]\nFontName = Nope\n");
        // Putting a file where the cache folder was stops the embedded font from being written, so
        // with no font named Nope the health font is the last choice.
        Directory.Delete(Paths.CachePath, true);
        File.WriteAllText(Paths.CachePath, "");
        Start("enemy Gnome", "wait 0.2");
        Assert.Equal("Game Sans Bold SDF", UI.Font.name);
    }

    [Fact]
    public void EnemiesAreNamedOrderedByDifficultyThenArrivalAndLeave()
    {
        Saved("[General]\nRevealAll = true\n");
        var shown = Shown("enemy Slow Walker 3", "enemy Blob 2", "enemy Ceiling Eye", "enemy Gnome", "wait 0.2", "show");
        // Ceiling Eye and Gnome, given no number, come first in arrival order, then Blob 2 and
        // Slow Walker 3, so the trailing number orders tiles ahead of arrival.
        Assert.Equal(new[] { "PE", "GN", "BL", "TR" }, Texts(shown, "Q"));
        Assert.Contains("Неизвестный моб (нет в вики-таблице): Blob / Enemy - Blob(Clone)", Log.ToString());

        // Leaving the director's spawned list is enough to drop the BL tile; the level load then
        // clears all of them before Bella arrives.
        EnemyDirector.instance.enemiesSpawned.Remove(Game.Enemies[1]);
        Assert.Equal(new[] { "PE", "GN", "TR" }, Texts(Shown("wait 0.2"), "Q"));
        Assert.Equal(new[] { "BE" }, Texts(Shown("level", "enemy Bella", "wait 0.2"), "Q"));
    }

    [Fact]
    public void MobDbNormalisesAndFindsByNameAliasOrPart()
    {
        // The Enemy - prefix, (Clone), spaces and case are stripped before matching.
        Assert.Equal("ceilingeye", MobDb.Norm("Enemy - Ceiling Eye(Clone)"));
        Assert.Equal("", MobDb.Norm(null));
        Assert.Equal("Peeper", MobDb.Find("Ceiling Eye", "x").Name);
        Assert.Equal("Trudge", MobDb.Find(null, "Enemy - Slow Walker(Clone)").Name);
        Assert.Equal("Rugrat", MobDb.Find("", "Enemy - Big Valuable Thrower(Clone)").Name);
        // Blob matches no entry by name, alias or part, so null comes back.
        Assert.Null(MobDb.Find("Blob", "Enemy - Blob(Clone)"));
    }

    [Fact]
    public void EnemiesAreDiscoveredByEachRoute()
    {
        // With grouping off, the two Shadow Child enemies get a tile each, making eleven tiles.
        Saved("[Display]\nGroupDuplicates = false\n");
        Start("enemy Gnome", "enemy Tick", "enemy Bella", "enemy Peeper", "enemy Shadow Child", "enemy Shadow Child",
            "enemy Elsa", "enemy Spewer", "enemy Animal", "enemy Banger", "enemy Bowtie");
        var e = Game.Enemies.Select(p => p.Enemy).ToArray();
        Run("near 1");
        e[1].OnScreen.OnScreenLocal = true;
        e[2].CurrentState = EnemyState.ChaseBegin;
        e[3].gameObject.AddComponent<EnemyCeilingEye>().targetPlayer = SemiFunc.LocalPlayer;
        var shadow = e[4].gameObject.AddComponent<EnemyShadow>();
        shadow.currentState = EnemyShadow.State.Sneak;
        shadow.actualPlayerTarget = SemiFunc.LocalPlayer;
        var idle = e[5].gameObject.AddComponent<EnemyShadow>();
        idle.playerTarget = SemiFunc.LocalPlayer;
        // In clear sight; in sight behind a sphere; in sight, the ray hitting the enemy's own collider.
        e[6].transform.position = new Vector3(0f, 0f, 10f);
        e[7].transform.position = new Vector3(3f, 0f, 10f);
        // The pillar sits halfway along the line from the origin to the Spewer at (3, 0, 10).
        new GameObject("Pillar").AddComponent<SphereCollider>().transform.position = new Vector3(1.5f, 0f, 5f);
        e[8].transform.position = new Vector3(-3f, 0f, 10f);
        e[8].gameObject.AddComponent<SphereCollider>();
        Run("kill 10");

        // After 0.2 s the idle shadow, Elsa, Spewer and Bowtie are still unknown; 0.5 s later
        // Elsa, in clear sight, is named as well, while Spewer behind the pillar stays unknown.
        Assert.Equal(new[] { "GN", "TI", "BE", "PE", "SC", "?", "?", "?", "AN", "BA", "?" }, Texts(Shown("wait 0.2"), "Q"));
        Assert.Equal(new[] { "GN", "TI", "BE", "PE", "SC", "?", "EL", "?", "AN", "BA", "?" }, Texts(Shown("wait 0.5"), "Q"));

        Plugin.ShowUndiscovered.Value = false;
        // Eleven tiles minus the three still unknown leaves 8.
        Assert.Equal(8, Texts(Shown("wait 0.2"), "Q").Length);
        Plugin.RevealAll.Value = true;
        Assert.DoesNotContain("?", Texts(Shown("wait 0.2"), "Q"));
    }

    [Fact]
    public void AKilledOrDespawnedEnemyShowsItsRespawnUntilItSpawns()
    {
        // Bella despawns with 75 s to go and 15.1 s pass, leaving about 59.9 s, shown rounded up
        // as 1:00; the clock's fill 0.80 is about 59.9 / 75.
        var shown = Shown("enemy Bella", "enemy Gnome", "near 1", "near 2", "wait 0.2", "despawn 1 75", "kill 2", "wait 15.1", "show");
        Assert.Equal(new[] { "1:00", "0:00" }, Texts(shown, "Timer"));
        Assert.Contains("Clock #000000BD sprite 64x64 fill 0.80", shown);
        // After 61 s both the 10 s wait and Bella's remaining 59.9 s have run out, so no timer is
        // left.
        Assert.Empty(Texts(Shown("despawn 2 10", "wait 61"), "Timer"));
    }

    [Fact]
    public void RespawnTimesRoundUp()
    {
        // Times round up to whole seconds: 0.2 shows as 0:01 and 61.3 as 1:02, an exact 60 stays
        // 1:00 and a negative time shows 0:00.
        Assert.Equal("0:01", TileView.Fmt(0.2f));
        Assert.Equal("1:02", TileView.Fmt(61.3f));
        Assert.Equal("1:00", TileView.Fmt(60f));
        Assert.Equal("0:00", TileView.Fmt(-4f));
    }

    [Fact]
    public void IdenticalEnemiesShareATileWithTheSoonestRespawn()
    {
        var shown = Shown("enemy Gnome", "enemy Gnome", "enemy Gnome", "enemy Gnome 2", "near 2", "wait 0.2", "show");
        // The three plain Gnomes share one tile counted x3; Gnome 2 gets its own, still
        // undiscovered tile.
        Assert.Equal(new[] { "x3" }, Texts(shown, "Count"));
        Assert.Equal(new[] { "GN", "?" }, Texts(shown, "Q"));

        shown = Shown("despawn 1 40", "despawn 2 20", "wait 0.2", "show");
        // One Gnome of the group is still present, so the shared tile shows no timer.
        Assert.Empty(Texts(shown, "Timer"));
        // Once all three are gone, the soonest respawn counts: 20 s less the 0.4 s that passed
        // gives 19.6, shown as 0:20.
        Assert.Equal(new[] { "0:20" }, Texts(Shown("despawn 3 50", "wait 0.2"), "Timer"));

        Plugin.GroupDuplicates.Value = false;
        shown = Shown("wait 0.2");
        // Apart again, only the second Gnome, the one near 2 discovered, shows its letters.
        Assert.Equal(new[] { "?", "GN", "?", "?" }, Texts(shown, "Q"));
        Assert.Empty(Texts(shown, "Count"));
    }

    [Fact]
    public void ThePillShowsTheStrengthNeededAgainstThePlayers()
    {
        Saved("[General]\nRevealAll = true\n[Header]\nShowUpgrades = false\n");
        var shown = Shown("enemy Bella", "enemy Trudge", "enemy Peeper", "enemy Blob", "upgrade Strength 9", "wait 0.2", "show");
        // With Strength 9, Bella's 9 and Trudge's 13 are shown, Peeper's X and unknown Blob's ? as
        // given; 9 and 13 are drawn in different colours.
        Assert.Equal(new[] { "9", "13", "X", "?" }, Texts(shown, "N"));
        Assert.Contains("N \"9\" #59EB63FF", shown);
        Assert.Contains("N \"13\" #FF5C4FFF", shown);
    }

    [Fact]
    public void TheHeaderShowsLevelTimeLootLossAndUpgrades()
    {
        var shown = Shown("enemy Gnome", "level", "enemy Gnome", "loot 1000", "loot 250", "upgrade Health 2", "upgrade Speed 3",
            "wait 65.2", "show");
        // One level load makes level 2, 65.2 s shows as 01:05, the map holds 1000 + 250 = $1,250,
        // nothing is lost yet, and the upgrade chips read 2 and 3.
        Assert.Equal(new[] { "УРОВЕНЬ <size=140%>2</size>", "01:05", "КАРТА", "$1,250", "ПОТЕРЯ", "$0", "2", "3" },
            Regex.Matches(shown, "(?:BadgeText|Time|Label|Value|  N) \"([^\"]*)\"").Select(m => m.Groups[1].Value).Take(8));

        Plugin.Language.Value = "en";
        Plugin.HideUnusedUpgrades.Value = false;
        Plugin.UpgradeOn["Stamina"].Value = false;
        shown = Shown("wait 0.5");
        Assert.Contains("LEVEL <size=140%>2</size>", shown);
        Assert.Contains("Label \"LOST\"", shown);
        // With unused upgrades shown, 11 chips remain: the 12 upgrades less Stamina, which was
        // switched off.
        Assert.Equal(11, Regex.Matches(shown, "^ *Chip$", RegexOptions.Multiline).Count);
    }

    [Fact]
    public void LostCountsDamageAndTheWholeOfLootDestroyedOutsideTheExtraction()
    {
        Start("enemy Gnome", "loot 1000", "loot 500", "loot 300", "loot 200", "wait 0.6", "value 1 800",
            "extract 3", "extract 4", "value 3 250", "wait 0.6");
        Assert.Contains("Value \"$250\"", Shown());
        // Lost starts at $250: 200 of damage to item 1 plus 50 to item 3 inside the extraction.
        // Destroying item 2 outside the extraction adds its whole 500 for $750, while items 3 and
        // 4 destroyed inside the extraction add nothing.
        Assert.Contains("Value \"$750\"", Shown("destroy 2", "destroy 3", "destroy 4", "wait 0.6"));
    }

    [Fact]
    public void TheOverlayHidesByKeyAndWithTheMapAndFollowsTheLayout()
    {
        Start("enemy Gnome", "wait 0.2");
        // F10 hides the overlay and a second press shows it again; with HideWithMap on, the open
        // map hides it too.
        Assert.Equal("overlay: hidden", Shown("key F10", "wait 0.2").Split('\n')[0]);
        Assert.StartsWith("overlay: anchor", Shown("key F10", "wait 0.2"));
        Assert.StartsWith("overlay: hidden", Shown("map on", "wait 0.2"));
        Plugin.HideWithMap.Value = false;
        Assert.StartsWith("overlay: anchor", Shown("wait 0.2"));

        var anchors = new[] { "TopLeft", "Top", "TopRight", "BottomLeft", "Bottom", "BottomRight" }.Select(p =>
        {
            Plugin.Position.Value = p;
            return Shown("wait 0.2").Split('\n')[0];
        });
        Assert.Equal(new[]
        {
            "overlay: anchor (0, 1) at (20, -20), scale 1, alpha 1", "overlay: anchor (0.5, 1) at (0, -30), scale 1, alpha 1",
            "overlay: anchor (1, 1) at (-20, -20), scale 1, alpha 1", "overlay: anchor (0, 0) at (20, 20), scale 1, alpha 1",
            "overlay: anchor (0.5, 0) at (0, 20), scale 1, alpha 1", "overlay: anchor (1, 0) at (-20, 20), scale 1, alpha 1",
        }, anchors);

        Plugin.OffsetX.Value = 100f;
        Plugin.Scale.Value = 1.5f;
        Plugin.Opacity.Value = 0.5f;
        // OffsetX 100 moves the bottom-right anchor's x from -20 to 80.
        Assert.StartsWith("overlay: anchor (1, 0) at (80, 20), scale 1.5, alpha 0.5", Shown("wait 0.2"));

        Plugin.MobScale.Value = 1.2f;
        Plugin.TilesPerRow.Value = 3;
        Run("enemy Tick", "enemy Bella", "enemy Elsa", "wait 0.2");
        // The overlay root is the first child of the only canvas.
        var root = Resources.FindObjectsOfTypeAll<Canvas>().Single().transform.GetChild(0);
        var mobs = Enumerable.Range(0, root.childCount).Select(root.GetChild).Single(t => t.name == "Mobs");
        Assert.Equal(1.2f, mobs.localScale.x);
        // MobScale 1.2 scales the Mobs container; with three tiles a row, the first three sit at y
        // 89 and the fourth starts the next row at y 0.
        Assert.Equal(new[] { 89f, 89f, 89f, 0f }, Enumerable.Range(0, 4).Select(i => ((RectTransform)mobs.GetChild(i)).anchoredPosition.y));
    }
}
