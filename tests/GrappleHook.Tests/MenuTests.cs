/*
 * Presses the ModMenu tab's buttons and sets its values. It checks both their effect on the game
 * and the reply text each returns, including the refusals when a button cannot run.
 */
using ModMenu;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GrappleHook.Tests;

public class MenuTests : World
{
    [Fact]
    public void The_tab_spawns_a_gun_refills_its_tank_and_tunes_the_range()
    {
        var me = Lobby();
        Assert.Contains("[Grapple Hook]", MenuApi.List());
        Assert.Equal("spawned a grapple hook", MenuApi.Press("Spawn grapple hook"));
        Run(0.5f);
        var gun = Object.FindObjectOfType<GrappleItem>();
        Assert.InRange(Vector3.Distance(gun.transform.position, me.transform.position + Vector3.forward * 1.2f), 0f, 0.6f);
        Assert.Same(gun, me.GrabNearest());
        // A shot into the sky leaves 3 in the tank, so the refill has something to restore.
        Shoot(me, Sky);
        Run(2f);
        Assert.Equal("tank full (4 shots)", MenuApi.Press("Refill held tank"));
        Assert.Equal(["Fire hook (4 left) : [LMB]"], Tips);

        // At a 10 m range the wall, 26 m away, becomes a miss logged at 10.0 m.
        Assert.Equal("Range (m) = 10", MenuApi.Set("Range (m)", "10"));
        Shoot(me, Wall);
        Run(0.1f);
        Assert.Equal(1, Logged("Grapple: Miss at 10.0 m"));
    }

    [Fact]
    public void The_buttons_say_why_they_cannot_run()
    {
        Game.Leave();
        Assert.Equal("join a game first", MenuApi.Press("Spawn grapple hook"));
        var me = Lobby();
        Assert.Equal("hold a grapple hook", MenuApi.Press("Refill held tank"));
        me.KillPlayer();
        Assert.Equal("you're dead", MenuApi.Press("Spawn grapple hook"));
    }
}
