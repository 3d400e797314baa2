// Stand-in for the game's ship terminal and charger (the game's own assembly). Plain: `store` lists
// what is sold, `buy WORD` spends the crew's credits and puts the item in the ship, `info WORD` shows
// its page; the charger fills the held item's battery.
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    /// <summary>The item this word buys, an index in buyableItemsList, or -1 (stand-in only).</summary>
    public int buyItemIndex = -1;
    public TerminalNode infoNode;
}

public class TerminalNodesList
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes = new();
    public Item[] buyableItemsList = new Item[0];
    public int groupCredits = 300;

    /// <summary>The game's own store, each item with its keyword.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        buyableItemsList = Game.Store.ToArray();
        terminalNodes.allKeywords = buyableItemsList.Select((item, i) =>
        {
            var word = ScriptableObject.CreateInstance<TerminalKeyword>();
            word.word = item.itemName.ToLowerInvariant().Replace(" ", "-");
            word.buyItemIndex = i;
            return word;
        }).ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>Stand-in only: one line typed at the terminal, and what it shows.</summary>
    public string RunCommand(string line)
    {
        string[] words = line.Trim().Split(' ', 2);
        string verb = words[0].ToLowerInvariant(), noun = words.Length > 1 ? words[1].Trim().ToLowerInvariant() : "";
        if (verb == "store")
            return string.Join("\n", buyableItemsList.Select(i => $"* {i.itemName}  //  Price: ${i.creditsWorth}"));
        var keyword = terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == noun);
        if (verb == "info")
            return keyword?.infoNode != null ? keyword.infoNode.displayText : $"There is no info on \"{noun}\".";
        if (verb != "buy") return "[There was no action supplied with the word.]";
        if (keyword == null || keyword.buyItemIndex < 0) return $"There is no item \"{noun}\" to buy.";
        if (!NetworkManager.Singleton.IsServer) return "Only the host can order from this terminal.";
        Item item = buyableItemsList[keyword.buyItemIndex];
        if (groupCredits < item.creditsWorth) return $"You can't afford {item.itemName} (${item.creditsWorth}); you have ${groupCredits}.";
        groupCredits -= item.creditsWorth;
        var go = Instantiate(item.spawnPrefab, StartOfRound.Instance.shipItemSpot, Quaternion.identity);
        go.SetActive(true);
        go.GetComponent<NetworkObject>().Spawn();
        return $"Ordered {item.itemName} for ${item.creditsWorth}. Your new balance is ${groupCredits}.";
    }
}

public class ItemCharger : MonoBehaviour
{
    /// <summary>Stand-in only: the player puts the held item on the charger.</summary>
    public string ChargeItem(PlayerControllerB player)
    {
        var item = player.currentlyHeldObjectServer;
        if (item == null || !item.itemProperties.requiresBattery) return "Hold an item with a battery to charge it.";
        item.SyncBatteryClientRpc(100);
        return $"Charged {item.itemProperties.itemName}.";
    }
}
