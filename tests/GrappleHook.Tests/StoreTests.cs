/*
 * Covers the terminal side of the item: listing and buying at the default price of 95, falling
 * back to another keyword when "grapple" is taken, and a configured price taking effect at the
 * next lobby.
 */
using Xunit;

namespace GrappleHook.Tests;

public class StoreTests : World
{
    [Fact]
    public void The_terminal_sells_the_grapple_hook()
    {
        Lobby();
        Assert.Contains("* Grapple hook  //  Price: $95", Terminal.RunCommand("store"));
        int credits = Terminal.groupCredits;
        Terminal.RunCommand("buy grapple");
        Run(0.5f);
        Assert.Equal(credits - 95, Terminal.groupCredits);
        Assert.True(UnityEngine.Object.FindObjectOfType<GrappleItem>().isInShipRoom);
        Assert.StartsWith("GRAPPLE HOOK", Terminal.RunCommand("info grapple"));
    }

    [Fact]
    public void The_word_stays_grapple_hook_when_grapple_is_taken()
    {
        Game.Host(0);
        var taken = UnityEngine.ScriptableObject.CreateInstance<TerminalKeyword>();
        taken.word = "grapple";
        // The rival keyword goes first in the list before a frame runs, so the plugin finds
        // "grapple" in use and keeps "grapple-hook".
        Terminal.terminalNodes.allKeywords = [taken, .. Terminal.terminalNodes.allKeywords];
        UnityEngine.Engine.Frame();
        Assert.Contains(Terminal.terminalNodes.allKeywords, k => k.word == "grapple-hook");
        Assert.Equal(1, Logged("another keyword already uses \"grapple\"; keeping \"grapple-hook\""));
    }

    [Fact]
    public void The_hosts_price_applies_at_the_next_lobby_and_a_price_of_zero_is_ignored()
    {
        Plugin.Price.Value = 120;
        Lobby();
        Assert.Contains("* Grapple hook  //  Price: $120", Terminal.RunCommand("store"));
        // Zero is not taken as a price, so the store shows the 95 default again at the next lobby.
        Plugin.Price.Value = 0;
        Lobby();
        Assert.Contains("* Grapple hook  //  Price: $95", Terminal.RunCommand("store"));
    }
}
