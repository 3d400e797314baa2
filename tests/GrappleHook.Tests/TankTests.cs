/*
 * Follows the gun's air tank through spending, an empty click, recharging at the ship's charger,
 * and a save and reload of the ship.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GrappleHook.Tests;

public class TankTests : World
{
    [Fact]
    public void Four_shots_empty_the_tank_an_empty_click_fires_nothing_and_the_charger_fills_it()
    {
        var (me, gun) = Armed();
        // Each sky shot is a miss that still costs a shot, and 2 s lets the hook return before the
        // next shot.
        for (int i = 0; i < 4; i++)
        {
            Shoot(me, Sky);
            Run(2f);
        }
        Assert.Equal(["Tank empty: charge it on the ship"], Tips);
        AudioSource.Record.Clear();
        // The empty click only plays a sound and shows a tip; no fifth miss is logged and the hook
        // stays Idle.
        me.Use();
        Assert.Contains("GrappleEmpty 0.7", AudioSource.Record);
        Assert.Equal("Grapple hook: The air tank is empty. Charge it on the ship.", HUDManager.Instance.lastTip);
        Assert.Equal(4, Logged("Grapple: Miss at"));
        Assert.Equal(GrappleItem.HookPhase.Idle, gun.Phase);

        Assert.Equal("Charged Grapple hook.", Object.FindObjectOfType<ItemCharger>().ChargeItem(me));
        Assert.Equal(["Fire hook (4 left) : [LMB]"], Tips);
    }

    [Fact]
    public void The_tank_level_is_saved_with_the_ship_and_comes_back()
    {
        var (me, _) = Armed();
        Shoot(me, Sky);
        Run(2f);
        Shoot(me, Sky);
        Run(2f);
        Assert.Equal("Saved 1 ship items to " + Game.SavePath + ".", Game.Save());
        Assert.EndsWith(" 500", File.ReadAllText(Game.SavePath).Trim());
        Game.Leave();
        me = Lobby();
        Run(0.5f);
        var gun = Assert.IsType<GrappleItem>(me.GrabNearest());
        // Two of four shots were spent before saving, so 2 are left in the new lobby.
        Assert.Equal(2, gun.ShotsLeft);
        Assert.Equal(["Fire hook (2 left) : [LMB]"], Tips);
    }
}
