/*
 * Tests the hook pulling things to the shooter: a loose metal sheet flies to the holder's feet and
 * a body part is dragged beside them. Config switches turn both off. Aiming.Yankable refuses
 * ragdoll bodies, flying items, and items that are held, pocketed or in the ship.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GrappleHook.Tests;

public class YankTests : World
{
    /// <summary>
    /// Finds the one item named "Metal sheet"; Single throws if the lobby holds none or more than
    /// one.
    /// </summary>
    private static GrabbableObject Sheet => Object.FindObjectsOfType<GrabbableObject>().Single(g => g.itemProperties.itemName == "Metal sheet");
    private static DeadBodyInfo Body => Object.FindObjectOfType<DeadBodyInfo>();
    /// <summary>
    /// Measures distance on the ground plane, so height differences do not count.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

    [Fact]
    public void A_hooked_item_flies_to_the_holders_feet_and_the_hook_comes_home()
    {
        var (me, gun) = Armed();
        Shoot(me, Sheet.transform.position);
        Run(0.5f);
        Assert.True(Yanks.IsFlying(Sheet));
        // An item already in flight cannot be hooked a second time.
        Assert.False(Aiming.Yankable(Sheet));
        Run(1.5f);
        Assert.InRange(Flat(Sheet.transform.position, me.transform.position), 0.5f, 1.5f);
        Assert.Equal(0.15f, Sheet.transform.position.y, 0.01f);
        Assert.False(Yanks.IsFlying(Sheet));
        Assert.Equal(GrappleItem.HookPhase.Idle, gun.Phase);
        Assert.Equal(["Fire hook (3 left) : [LMB]"], Tips);
    }

    [Fact]
    public void A_hooked_body_part_is_dragged_beside_the_shooter()
    {
        var (me, gun) = Armed();
        Shoot(me, Body.bodyParts[0].position);
        Run(3f);
        Assert.Equal(1, Logged("Grapple: Body at"));
        Assert.InRange(Body.bodyParts.Min(p => Vector3.Distance(p.position, me.transform.position)), 1f, 1.6f);
        Assert.Equal(GrappleItem.HookPhase.Idle, gun.Phase);
    }

    [Fact]
    public void With_hooking_off_an_item_holds_like_a_wall_and_a_body_is_a_miss()
    {
        // With both switches off, the sheet holds the hook like a wall and stays put while the
        // player is pulled to within 1.3 m of it, and the body becomes a miss.
        Plugin.PullItems.Value = false;
        Plugin.PullBodies.Value = false;
        var (me, gun) = Armed();
        Vector3 lies = Sheet.transform.position;
        Shoot(me, lies);
        Run(3f);
        Assert.Equal(1, Logged("Grapple: Surface at"));
        Assert.Equal(lies, Sheet.transform.position);
        Assert.InRange(Flat(me.transform.position, lies), 0f, 1.3f);

        Shoot(me, Body.bodyParts[0].position);
        Run(2f);
        Assert.Equal(1, Logged("Grapple: Miss at"));
    }

    [Fact]
    public void An_item_held_pocketed_in_the_ship_or_flying_is_not_yanked()
    {
        var me = Lobby();
        var sheet = Sheet;
        Assert.True(Aiming.Yankable(sheet));
        Assert.False(Aiming.Yankable(Object.FindObjectOfType<RagdollGrabbableObject>()));
        me.Teleport(sheet.transform.position);
        me.GrabNearest();
        Assert.False(Aiming.Yankable(sheet));
        // The drop point is in the ship room, so the dropped sheet counts as in the ship and is
        // refused.
        me.Teleport(new Vector3(-3f, 0f, -6f));
        Run(0.1f);
        me.DropHeld();
        Run(1f);
        Assert.True(sheet.isInShipRoom);
        Assert.False(Aiming.Yankable(sheet));
        me.GrabNearest();
        me.PocketHeld();
        me.Teleport(new Vector3(6f, 0f, 4f));
        Run(0.1f);
        Assert.False(sheet.isInShipRoom);
        Assert.False(Aiming.Yankable(sheet));
    }
}
