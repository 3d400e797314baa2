/*
 * Base of every in-process test. The first instance boots the game once per process, with its
 * config in a temp folder and LethalLib, ModMenu and the plugin loaded by the chain loader, then
 * records each config entry's starting value. Each test starts from a log mark and cleared sound,
 * noise and error records. Dispose leaves the lobby, deletes the save, restores the config and
 * fails on any error.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GrappleHook.Tests;

/// <summary>One game per test process, booted as the example boots it; each test plays in a lobby of its own.</summary>
public abstract class World : IDisposable
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "grapple-tests-" + Environment.ProcessId);
    private static Dictionary<FieldInfo, object> _defaults;
    private readonly int _mark;

    protected World()
    {
        if (_defaults == null)
        {
            Paths.ConfigPath = Folder;
            Game.SavePath = Path.Combine(Folder, "game.save");
            Chainloader.Load(typeof(LethalLib.Plugin), typeof(ModMenu.Plugin), typeof(Plugin));
            Game.Boot();
            // Keeps the value of every static non-public Plugin field that holds a config entry,
            // so Dispose can write it back.
            _defaults = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => f.GetValue(null) is ConfigEntryBase).ToDictionary(f => f, f => ((ConfigEntryBase)f.GetValue(null)).BoxedValue);
        }
        // Log lines before this mark belong to earlier tests, and Log and Logged skip them.
        _mark = BepInEx.Logging.Logger.Lines.Count;
        AudioSource.Record.Clear();
        RoundManager.Noises.Clear();
        Debug.Errors.Clear();
    }

    public void Dispose()
    {
        Game.Leave();
        File.Delete(Game.SavePath);
        foreach (var (field, value) in _defaults) ((ConfigEntryBase)field.GetValue(null)).BoxedValue = value;
        Assert.Empty(Debug.Errors);
    }

    protected static string ConfigFolder => Folder;
    protected IEnumerable<string> Log => BepInEx.Logging.Logger.Lines.Skip(_mark);
    protected int Logged(string text) => Log.Count(l => l.Contains(text));
    protected static void Run(float seconds) => Engine.Run(seconds);
    protected static Terminal Terminal => Object.FindObjectOfType<Terminal>();
    protected static string[] Tips => HUDManager.Instance.controlTips;

    /// <summary>Hosts a lobby and lets it start.</summary>
    protected static PlayerControllerB Lobby()
    {
        Game.Host(0);
        Engine.Frame();
        return Game.Local;
    }

    /// <summary>A lobby, with a grapple hook bought at the terminal and in hand.</summary>
    protected static (PlayerControllerB me, GrappleItem gun) Armed()
    {
        var me = Lobby();
        Terminal.RunCommand("buy grapple");
        // Half a second lets the bought item arrive before the player grabs the nearest item.
        Run(0.5f);
        return (me, (GrappleItem)me.GrabNearest());
    }

    protected static void Shoot(PlayerControllerB me, Vector3 at)
    {
        me.LookAt(at);
        me.Use();
    }

    protected static readonly Vector3 Wall = new(-3f, 1.6f, 20f), Sky = new(0f, 40f, 0f);
}
