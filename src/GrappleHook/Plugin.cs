/*
 * BepInEx entry point that binds the plugin's settings, creates a persistent hidden object running
 * the item-yank component, applies every Harmony patch in the assembly and loads the item through
 * Registry. Of the host-section settings, price, charges and range are sent to clients on request.
 * The pull, yank, hop, grace and hook toggles are read on the host when it checks and builds a
 * shot. The menu hooks are registered only when the optional menu plugin is loaded.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GrappleHook;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("evaisa.lethallib")]
[BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the plugin id and the Harmony instance id.
    /// </summary>
    public const string Guid = "zenlebex.lethalcompany.grapplehook";
    public const string Name = "Grapple Hook";
    public const string Version = "0.1.0";

    private readonly Harmony _harmony = new(Guid);

    /// <summary>
    /// Assigned first in Awake, because the networking code logs through this field.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;

    /// <summary>
    /// Static so networking code can read them without an instance; they are valid only once Awake
    /// has bound them.
    /// </summary>
    internal static ConfigEntry<int> Price;
    internal static ConfigEntry<int> Charges;
    internal static ConfigEntry<float> Range;
    internal static ConfigEntry<float> PullSpeed;
    internal static ConfigEntry<float> MaxPullSeconds;
    internal static ConfigEntry<bool> PullItems;
    internal static ConfigEntry<bool> PullBodies;
    internal static ConfigEntry<float> YankSpeed;
    internal static ConfigEntry<float> ArrivalHop;
    internal static ConfigEntry<float> GraceSeconds;
    internal static ConfigEntry<float> NoiseRange;
    internal static ConfigEntry<float> Volume;

    private void Awake()
    {
        Log = Logger;

        // Price has no value range; on clients, the host's price replaces it through the config
        // message.
        Price = Config.Bind("Store (host)", "Price", 95, "Store price in credits.");
        // Limited to 1–20 here, and Net.Charges floors it at 1 again.
        Charges = Config.Bind("Store (host)", "Shots per charge", 4,
            new ConfigDescription("Shots from a full air tank. The ship's charger fills it again.",
                new AcceptableValueRange<int>(1, 20)));
        // On clients, Net.Range prefers the host's value once it has arrived.
        Range = Config.Bind("Grapple (host)", "Range", 30f,
            new ConfigDescription("Metres the hook flies.", new AcceptableValueRange<float>(5f, 80f)));
        PullSpeed = Config.Bind("Grapple (host)", "Pull speed", 14f,
            new ConfigDescription("Metres a second the cable reels you in.",
                new AcceptableValueRange<float>(3f, 40f)));
        MaxPullSeconds = Config.Bind("Grapple (host)", "Max pull seconds", 4f,
            new ConfigDescription("The hook lets go after this long, wherever you are.",
                new AcceptableValueRange<float>(1f, 10f)));
        PullItems = Config.Bind("Grapple (host)", "Hook items", true,
            "Hooking a loose item (scrap or tools) yanks it to your feet. Off: items are walls.");
        PullBodies = Config.Bind("Grapple (host)", "Hook bodies", true,
            "Hooking a dead crewmate yanks the body toward you.");
        YankSpeed = Config.Bind("Grapple (host)", "Item yank speed", 12f,
            new ConfigDescription("Metres a second a hooked item flies to you.",
                new AcceptableValueRange<float>(3f, 40f)));
        ArrivalHop = Config.Bind("Grapple (host)", "Arrival hop", 6f,
            new ConfigDescription("Upward kick when the cable reels you all the way in, to get you over a ledge (0 = none).",
                new AcceptableValueRange<float>(0f, 13f)));
        GraceSeconds = Config.Bind("Grapple (host)", "No fall damage grace", .35f,
            new ConfigDescription("Seconds after the hook lets go in which a landing does no fall damage. After that, falls hurt as normal.",
                new AcceptableValueRange<float>(0f, 2f)));
        NoiseRange = Config.Bind("Grapple (host)", "Noise range", 12f,
            new ConfigDescription("Monsters within this range hear a shot.", new AcceptableValueRange<float>(0f, 40f)));
        Volume = Config.Bind("Local", "Volume", 1f,
            new ConfigDescription("Grapple sounds (yours and other players'), 0 to 1.5.",
                new AcceptableValueRange<float>(0f, 1.5f)));

        // DontDestroyOnLoad plus hide flags keep the Yanks component running across scene loads,
        // out of the hierarchy and out of saves.
        var runner = new GameObject("GrappleHook.Runner");
        DontDestroyOnLoad(runner);
        runner.hideFlags = HideFlags.HideAndDontSave;
        runner.AddComponent<Yanks>(); // a hooked item flying to the holder's feet

        // Applies every Harmony class in the assembly, including the StartOfRound hooks that
        // register and unregister the network messages.
        _harmony.PatchAll(typeof(Plugin).Assembly);

        Registry.Load();

        // The soft dependency makes the menu plugin load first when it is installed, so this
        // lookup can see it.
        if (Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu"))
            MenuHooks.Register();

        Log.LogInfo($"Grapple Hook {Version} loaded.");
    }
}
