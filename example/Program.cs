// The start: does the host's part. Loads LethalLib's and the menu's stand-ins and the plug-in through
// the chain loader as BepInEx does, starts the game and a lobby, then runs 60 frames a second and
// turns each typed line into what the player does. Every command is a call into the stand-ins.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using GrappleHook;
using ModMenu;
using UnityEngine;
using Object = UnityEngine.Object;

// Returns the word after the named option, or null when the option is absent or is the last
// argument. For "--save my.save" it gives "my.save", so the callers fall back to their defaults
// with ??.
string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
// The port is the second word of a host or join command. With no second word, or one that isn't an
// integer, it is 7777, so "host abc" hosts on 7777.
int PortIn(string[] words) => words.Length > 1 && int.TryParse(words[1], out var p) ? p : 7777;
// Words 1 to 3 are x, y and z. Too few words throws IndexOutOfRangeException and a bad number
// throws FormatException, and Run catches and reports both.
Vector3 Point(string[] w) => new(F(w[1]), F(w[2]), F(w[3]));
// Uses the invariant culture, so "1.5" reads as one and a half on any locale.
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

// The config folder must be set before Chainloader.Load, because each plug-in's constructor opens
// its config file there.
Paths.ConfigPath = Option("--config") ?? Paths.ConfigPath;
Game.SavePath = Option("--save") ?? Game.SavePath;
var plugins = new List<Type> { typeof(LethalLib.Plugin), typeof(ModMenu.Plugin), typeof(GrappleHook.Plugin) };
// Without the menu plug-in, the chain loader skips any plug-in that has a hard dependency on it,
// and the menu command reports that it isn't loaded.
if (args.Contains("--no-menu")) plugins.Remove(typeof(ModMenu.Plugin));
Chainloader.Load(plugins.ToArray());
Game.Boot();
// frames counts simulated frames. No command is taken before frame waitUntil.
int frames = 0, waitUntil = 0;
// Every argument before the first one starting with "--" is joined into one command and run before
// the loop. For "host 7778 --save a.save" that is "host 7778".
string[] start = args.TakeWhile(a => !a.StartsWith("--")).ToArray();
if (start.Length > 0) Run(string.Join(' ', start));

var input = new BlockingCollection<string>();
// Reads the console on its own thread so the frame loop never blocks on input. Once input ends it
// queues "quit" to stop the loop, and being a background thread it doesn't keep the process alive.
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) input.Add(line);
    input.Add("quit");
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
while (true)
{
    // Each pass advances the engine by a fixed 1/60 s, whatever real time has passed.
    Engine.Frame(1f / 60f);
    frames++;
    // Takes at most one command per frame and none while a wait runs. Lines typed meanwhile stay
    // queued. Run returns false only for quit, which ends the loop.
    if (frames >= waitUntil && input.TryTake(out var line) && !Run(line)) break;
    // How far simulated time is ahead of real time, in milliseconds. After 120 frames the target
    // is 2000 ms, and if 1950 ms have passed it sleeps 50. When behind, it doesn't sleep, and
    // frames run back to back until caught up.
    int ahead = (int)(frames * 1000 / 60 - clock.ElapsedMilliseconds);
    if (ahead > 0) Thread.Sleep(ahead);
}
Unity.Netcode.NetworkManager.Singleton.Shutdown();

bool Run(string line)
{
    // Empty words are dropped, so extra spaces don't matter, and a blank line does nothing.
    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) return true;
    Console.WriteLine($"> {line.Trim()}");
    var me = Game.Local;
    // Everything after the command word, trimmed but with inner spacing kept: "menu  Hook
    // settings" gives "Hook settings".
    string rest = line.Trim().Length > w[0].Length ? line.Trim()[w[0].Length..].Trim() : "";
    // These commands act on the local player, so they need a lobby. The others also work from the
    // main menu.
    if (me == null && w[0] is "look" or "use" or "jump" or "grab" or "pocket" or "drop" or "charge" or "tp" or "die" or "buy" or "info" or "store")
    {
        Console.WriteLine("Not in a lobby: host or join first.");
        return true;
    }
    // Only parse and index errors from a malformed command are caught and reported. Any other
    // exception propagates out of the frame loop.
    try
    {
        Do(w, line, rest, me);
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException)
    {
        Console.WriteLine($"Could not read \"{line.Trim()}\": {e.Message}");
    }
    return w[0] != "quit";
}

void Do(string[] w, string line, string rest, GameNetcodeStuff.PlayerControllerB me)
{
    switch (w[0])
    {
        case "quit": break;
        case "look": me.LookAt(Point(w)); break;
        case "use": me.Use(); break;
        case "jump": me.Jump(); break;
        // Turns seconds into frames at 60 per second: "wait 1.5" holds further commands for 90
        // frames while the engine keeps running.
        case "wait": waitUntil = frames + (int)(F(w[1]) * 60); break;
        case "grab": Console.WriteLine(me.GrabNearest() is { } g ? $"Grabbed {g.itemProperties.itemName}." : "Nothing to grab within reach."); break;
        case "pocket": me.PocketHeld(); break;
        case "drop": me.DropHeld(); break;
        case "charge": Console.WriteLine(Object.FindObjectOfType<ItemCharger>().ChargeItem(me)); break;
        case "tp": me.Teleport(Point(w)); break;
        case "die": me.KillPlayer(); break;
        // The whole line, command word included, goes to the terminal, which parses it itself.
        case "buy" or "info" or "store": Console.WriteLine(Object.FindObjectOfType<Terminal>().RunCommand(line)); break;
        case "menu":
            Console.WriteLine(!Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu") ? "The menu plug-in isn't loaded."
                : rest.Length == 0 ? MenuApi.List() : MenuApi.Press(rest));
            break;
        // The last word is the value and everything between it and "set" is the name, so "set Hook
        // range 30" sets "Hook range" to "30". With fewer than two words after set, the range
        // throws ArgumentOutOfRangeException, which Run reports.
        case "set": Console.WriteLine(MenuApi.Set(rest[..rest.LastIndexOf(' ')].Trim(), w[^1])); break;
        case "save": Console.WriteLine(Game.Save()); break;
        case "leave": Game.Leave(); break;
        // host prints only on failure, while join prints both outcomes.
        case "host": if (!Game.Host(PortIn(w))) Console.WriteLine("Could not host."); break;
        case "join": Console.WriteLine(Game.Join(PortIn(w)) ? "Joined." : "Could not join."); break;
        case "status": Status(); break;
        default: Console.WriteLine($"Unknown command \"{w[0]}\"."); break;
    }
}

void Status()
{
    var me = Game.Local;
    if (me != null)
    {
        Console.WriteLine($"player {me.actualClientId} at {me.transform.position}, health {me.health}{(me.isPlayerDead ? ", dead" : "")}{(me.isInHangarShipRoom ? ", in the ship" : "")}");
        var held = me.currentlyHeldObjectServer;
        // For a GrappleItem it also shows the hook phase, the charge to two decimals and the shots
        // left.
        Console.WriteLine(held is GrappleItem gun ? $"holding {held.itemProperties.itemName}: hook {gun.Phase}, charge {gun.Charge:0.00}, {gun.ShotsLeft} shots left"
            : held != null ? $"holding {held.itemProperties.itemName}" : "holding nothing");
        Console.WriteLine($"tips: {string.Join(" | ", HUDManager.Instance.controlTips)}{(HUDManager.Instance.lastTip != null ? $"; last tip: {HUDManager.Instance.lastTip}" : "")}");
        // Lists every grabbable in the scene, with its holder if held, its hook phase if it is a
        // GrappleItem, and each part's name and position if it is a body.
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
            Console.WriteLine($"  {g.itemProperties.itemName} #{g.NetworkObjectId} at {g.transform.position}{(g.playerHeldBy != null ? $", held by player {g.playerHeldBy.actualClientId}" : "")}"
                + (g is GrappleItem other ? $", hook {other.Phase}" : "") + (g is RagdollGrabbableObject body ? ", parts " + string.Join(" ", body.ragdoll.bodyParts.Select(p => $"{p.name} {p.position}")) : ""));
    }
    else Console.WriteLine("in the main menu");
    Console.WriteLine($"sounds: {string.Join(", ", AudioSource.Record)}");
    Console.WriteLine($"noises: {string.Join(", ", RoundManager.Noises)}");
    // Both records are cleared after printing, so each status shows only the sounds and noises
    // since the previous one.
    AudioSource.Record.Clear();
    RoundManager.Noises.Clear();
}
