using System;
using HarmonyLib;

namespace GrappleHook
{
    /// <summary>
    /// Two start-up hooks try to build the item. Whichever runs first with a NetworkManager present
    /// builds it.
    /// </summary>
    [HarmonyPatch]
    internal static class RegistryPatches
    {
        /// <summary>
        /// Builds the item once the game's network manager has started.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        private static void GameNetworkManagerStart()
        {
            Build("GameNetworkManager.Start");
        }

        /// <summary>
        /// A second chance to build the item when the main menu starts; does nothing if it is
        /// already built.
        /// </summary>
        [HarmonyPatch(typeof(MenuManager), "Start")]
        [HarmonyPostfix]
        private static void MenuManagerStart()
        {
            Build("MenuManager.Start");
        }

        private static void Build(string from)
        {
            // Once the prefab exists, later calls do nothing.
            if (Registry.Prefab != null)
            {
                return;
            }
            Plugin.Log.LogInfo($"Grapple: building the item ({from}).");
            // A failure is logged rather than thrown, so it does not break the game's own Start.
            try
            {
                Registry.BuildPrefab();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Grapple: building the item failed: {e}");
            }
        }
    }

    /// <summary>
    /// Runs after Terminal.Start, once the terminal's keywords exist.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "Start")]
    internal static class ShopWord
    {
        internal const string Word = "grapple";

        // Renames the item's terminal keyword to the short word, unless another keyword
        // already uses it.
        private static void Postfix(Terminal __instance)
        {
            TerminalKeyword[] keywords = __instance != null ? __instance.terminalNodes?.allKeywords : null;
            if (keywords == null || Registry.Item == null)
            {
                return;
            }
            // The word searched for is the item name lower-cased with spaces as hyphens, so
            // "Grapple hook" gives "grapple-hook".
            string itemWord = Registry.Item.itemName.ToLowerInvariant().Replace(" ", "-");
            foreach (TerminalKeyword keyword in keywords)
            {
                // If another keyword already holds the short word, nothing is renamed. The check
                // skips this when the item's word is the short word itself.
                if (keyword != null && keyword.word == Word && itemWord != Word)
                {
                    Plugin.Log.LogWarning($"Grapple: another keyword already uses \"grapple\"; keeping \"{itemWord}\".");
                    return;
                }
            }
            foreach (TerminalKeyword keyword in keywords)
            {
                if (keyword != null && keyword.word == itemWord)
                {
                    keyword.word = Word;
                    // Only the first matching keyword is renamed.
                    return;
                }
            }
        }
    }
}
