/*
 * Drives the grapple gun through whole shots in a booted test game, with a gun bought at the
 * terminal and in hand. Each test aims with Shoot and steps time with Run. It then checks the
 * gun's Phase, the HUD control tips, the log lines written since the test began, and the player's
 * position and health.
 */
using UnityEngine;
using Xunit;

namespace GrappleHook.Tests;

public class GrappleTests : World
{
    [Fact]
    public void A_shot_at_the_wall_reels_the_holder_in_and_lets_go_on_arrival()
    {
        var (me, gun) = Armed();
        // Wall is 26 m ahead of the starting eye, which is the 26.0 m logged below, and spending
        // one of four shots leaves charge 0.75.
        Shoot(me, Wall);
        Assert.Equal(GrappleItem.HookPhase.Out, gun.Phase);
        Assert.Equal(["Let go : [LMB] or [Jump]"], Tips);
        Assert.Contains("noise at", RoundManager.Noises.Single());
        Run(3f);
        Assert.InRange(me.transform.position.z, 18f, 19.6f);
        Assert.Equal(100, me.health);
        Assert.Equal(1, Logged("Grapple: Surface at 26.0 m, charge 0.75 left."));
        Assert.Equal(1, Logged("Grapple: let go (arrived)."));
        Assert.Equal(GrappleItem.HookPhase.Idle, gun.Phase);
        Assert.Equal(["Fire hook (3 left) : [LMB]"], Tips);
        Assert.Contains("GrappleReel stopped", AudioSource.Record);
    }

    [Fact]
    public void The_host_turns_a_far_a_hidden_or_a_bare_point_into_a_miss()
    {
        var (me, gun) = Armed();
        Vector3 eye = me.gameplayCamera.transform.position;
        // Each aim fails a different host check: 32.5 m ahead is past the range, (-3, 1.6, 25)
        // lies behind the wall at z 20, and 5 m straight up has no surface.
        foreach (var point in new[] { eye + Vector3.forward * 32.5f, new Vector3(-3f, 1.6f, 25f), eye + Vector3.up * 5f })
        {
            // The request goes straight to the host side with a hand-made Aim, so only the host's
            // checks decide the outcome.
            Net.RequestFire(gun, eye, (point - eye).normalized, new Aim { Kind = HookKind.Surface, Point = point, Normal = Vector3.back });
            Run(2f);
        }
        Assert.Equal(1, Logged("past the range"));
        Assert.Equal(1, Logged("hook point blocked by Wall"));
        Assert.Equal(3, Logged("Grapple: Miss at"));
        // The misses never move the player, yet each one spends a shot, leaving 1 of 4.
        Assert.Equal(new Vector3(-3f, 0f, -6f), me.transform.position);
        Assert.Equal(1, gun.ShotsLeft);
    }

    [Theory]
    [InlineData(2f, 100)]
    [InlineData(0f, 60)]
    public void A_landing_inside_the_grace_window_does_no_fall_damage_and_a_later_one_hurts(float grace, int health)
    {
        // With grace 2 the landing 2 s later falls inside the window; with grace 0 the same fall
        // costs 40 health.
        Plugin.GraceSeconds.Value = grace;
        var (me, _) = Armed();
        me.Teleport(new Vector3(20f, 0f, 0f));
        Run(0.1f);
        Shoot(me, new Vector3(20f, 12f, 0.5f));
        Run(0.7f);
        Assert.InRange(me.transform.position.y, 6f, 9f);
        me.Jump();
        Run(2f);
        Assert.Equal(1, Logged("Grapple: let go (jumped off)."));
        Assert.Equal(0f, me.transform.position.y, 0.05f);
        Assert.Equal(health, me.health);
    }

    [Fact]
    public void A_pull_ends_when_stuck_and_after_the_longest_pull()
    {
        var (me, gun) = Armed();
        // The crate spans z -0.5 to 0.5 across the path, so the pull stalls and ends just before
        // its near face.
        var crate = new GameObject("Crate") { layer = LayerMask.NameToLayer("Room") };
        crate.transform.position = new Vector3(-3f, 0.6f, 0f);
        crate.AddComponent<BoxCollider>().size = new Vector3(4f, 1.2f, 1f);
        Shoot(me, Wall);
        Run(3f);
        Assert.Equal(1, Logged("Grapple: let go (stuck on something)."));
        Assert.InRange(me.transform.position.z, -1f, -0.4f);

        UnityEngine.Object.Destroy(crate);
        // With the crate gone and a 1 s cap, the next pull from about z -1 stops short of the
        // wall.
        Plugin.MaxPullSeconds.Value = 1f;
        Run(0.5f);
        Shoot(me, Wall);
        Run(2f);
        Assert.Equal(1, Logged("Grapple: let go (pulled for the longest allowed)."));
        Assert.InRange(me.transform.position.z, 5f, 15f);
    }

    [Fact]
    public void A_second_click_lets_go_and_a_third_inside_the_cooldown_is_dropped()
    {
        var (me, gun) = Armed();
        Shoot(me, Wall);
        // The second Use lets go; the third comes at once and is dropped by the cooldown, while a
        // fourth 0.4 s later fires again.
        Run(0.05f);
        me.Use();
        Run(0.1f);
        Assert.Equal(1, Logged("Grapple: let go (let go)."));
        Assert.Equal(GrappleItem.HookPhase.Idle, gun.Phase);
        me.Use();
        Assert.Equal(1, Logged("Grapple: Surface at"));
        Run(0.4f);
        me.Use();
        Assert.Equal(2, Logged("Grapple: Surface at"));
    }

    [Fact]
    public void A_miss_flies_full_range_and_comes_back_and_pocketing_lets_go()
    {
        var (me, gun) = Armed();
        Shoot(me, Sky);
        Run(0.3f);
        Assert.Equal(GrappleItem.HookPhase.Out, gun.Phase);
        Run(1.5f);
        Assert.Equal(GrappleItem.HookPhase.Idle, gun.Phase);
        Assert.Equal(["Fire hook (3 left) : [LMB]"], Tips);

        Shoot(me, Wall);
        Run(0.5f);
        me.PocketHeld();
        Assert.Equal(1, Logged("Grapple: let go (gun put away)."));
        Assert.Equal(GrappleItem.HookPhase.Back, gun.Phase);
        Run(1f);
        Assert.Equal(GrappleItem.HookPhase.Idle, gun.Phase);
    }
}
