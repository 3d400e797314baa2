// Stand-in for LethalLib (a library plug-in for the game's mods): a working replacement of its shop
// registry. An item registered here is added to each terminal as it awakes, at its price, with a
// keyword (the item name lower-cased, spaces as hyphens) that `buy` and `info` find.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony("evaisa.lethallib").Patch(AccessTools.Method(typeof(Terminal), "Awake"),
                postfix: new HarmonyMethod(typeof(Modules.Items), nameof(Modules.Items.AddToTerminal)));
    }
}

namespace LethalLib.Modules
{
    public static class Items
    {
        private static readonly List<(Item item, TerminalNode info, int price)> Shop = new();

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null,
            TerminalNode itemInfo = null, int price = -1) => Shop.Add((shopItem, itemInfo, price));

        internal static void AddToTerminal(Terminal __instance)
        {
            foreach (var (item, info, price) in Shop)
            {
                if (price >= 0) item.creditsWorth = price;
                if (__instance.buyableItemsList.Contains(item)) continue;
                __instance.buyableItemsList = __instance.buyableItemsList.Append(item).ToArray();
                var keyword = UnityEngine.ScriptableObject.CreateInstance<TerminalKeyword>();
                keyword.word = item.itemName.ToLowerInvariant().Replace(" ", "-");
                keyword.buyItemIndex = __instance.buyableItemsList.Length - 1;
                keyword.infoNode = info;
                __instance.terminalNodes.allKeywords = __instance.terminalNodes.allKeywords.Append(keyword).ToArray();
            }
        }
    }
}
