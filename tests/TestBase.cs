using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty scene and its own BepInEx folder; Start() runs the example host,
/// which sets up the game's side and loads the plug-in as the loader does.
/// </summary>
public abstract class TestBase : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("enemytracker").FullName;
    protected readonly StringWriter Output = new StringWriter(), Log = new StringWriter();
    readonly TextWriter console = Console.Out;
    protected Game Game;

    protected TestBase()
    {
        Host.Reset();
        EnemyTracker.Gfx.Mobs.Clear();
        Paths.BepInExRootPath = Path.Combine(Folder, "BepInEx");
        Console.SetOut(Log);
    }

    protected string ConfigFile => Path.Combine(Paths.ConfigPath, "renvomex.repo.enemytracker.cfg");

    /// <summary>Settings saved in the config file before the plug-in loads.</summary>
    protected void Saved(string text)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, text);
    }

    protected Game Start(params string[] commands)
    {
        Game = new Game(Output);
        Run(commands);
        return Game;
    }

    protected void Run(params string[] commands)
    {
        Game ??= new Game(Output);
        foreach (var c in commands) Game.Run(c);
    }

    /// <summary>What the example's show prints.</summary>
    protected string Shown(params string[] commands)
    {
        Run(commands);
        Output.GetStringBuilder().Clear();
        Game.Show();
        return Output.ToString();
    }

    /// <summary>The texts of one kind of line of show, in order, e.g. the tiles' "Q" texts.</summary>
    protected static string[] Texts(string shown, string name) =>
        Regex.Matches(shown, "^ *" + name + " \"([^\"]*)\"", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();

    public void Dispose()
    {
        Console.SetOut(console);
        Host.Reset();
        Directory.Delete(Folder, true);
    }
}
