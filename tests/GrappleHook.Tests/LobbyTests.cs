/*
 * Plays three lobbies in one test, showing that leaving ends live pulls and yanks and that a fresh
 * lobby fires again without rebuilding the item.
 */
using UnityEngine;
using Xunit;

namespace GrappleHook.Tests;

public class LobbyTests : World
{
    /// <summary>
    /// Reads the private static Live list of Yanks through reflection, so the test can see which
    /// yanks are still in flight.
    /// </summary>
    private static System.Collections.IList Yanking =>
        (System.Collections.IList)typeof(Yanks).GetField("Live", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

    [Fact]
    public void Leaving_mid_pull_ends_it_and_a_second_lobby_shoots_again()
    {
        var (me, gun) = Armed();
        Shoot(me, Wall);
        Run(0.5f);
        Assert.True(Pull.Active);
        Game.Leave();
        Assert.False(Pull.Active);

        (me, gun) = Armed();
        Shoot(me, new Vector3(-8f, 0.3f, 6f));
        Run(0.5f);
        Assert.Single(Yanking);
        Game.Leave();
        Assert.Empty(Yanking);
        Assert.Null(StartOfRound.Instance);
        Assert.DoesNotContain(Log, l => l.Contains("Error"));

        (me, gun) = Armed();
        Shoot(me, Wall);
        Run(3f);
        // The counts cover the whole test, so the two surfaces come from the first and third
        // lobbies and the body from the second.
        Assert.Equal(2, Logged("Grapple: Surface at"));
        Assert.Equal(1, Logged("Grapple: Body at"));
        Assert.Equal(1, Logged("Grapple: let go (arrived)."));
        Assert.Equal(0, Logged("Grapple: building the item"));
    }
}
