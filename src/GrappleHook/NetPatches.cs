using HarmonyLib;

namespace GrappleHook;

[HarmonyPatch]
internal static class NetPatches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void StartOfRoundStart()
    {
        // Start runs each time a lobby loads, and Register ignores repeat calls.
        Net.Register();
        // The host applies its own price; clients get it from the host.
        if (Net.IsHost) Registry.ApplyPrice(Plugin.Price.Value);
    }

    /// <summary>
    /// As a prefix, this runs before StartOfRound is torn down.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnDestroy))]
    [HarmonyPrefix]
    private static void StartOfRoundDestroy()
    {
        Net.Unregister();
        // Back to the menu: nothing left pulling or flying.
        Pull.Reset();
        Yanks.Reset();
    }
}
