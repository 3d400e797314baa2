/*
 * Carries grapple fire, release and settings messages over Unity Netcode named messages, with the
 * host deciding every shot. A client packs its eye, direction and aim into a fire request. The
 * host checks holder, hook phase and charge, and re-tests the aim against its own physics in
 * HostCheck. It then sends the resulting shot to the other clients and applies it itself through
 * the same Apply path that OnFire uses. Release follows the same request, decide and broadcast
 * pattern. Register must run before any send, and a client's Charges and Range switch to the
 * host's values once they arrive.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GrappleHook;

/// The wire protocol, and everything the host does with it.
///
/// The client sends its eye, its aim direction and what it aimed at. The host checks that aim
/// against its own world, spends a charge, and broadcasts the outcome. Every client plays
/// it, including the host.
internal static class Net
{
    /// <summary>
    /// Handlers are keyed by these strings, so host and clients must use the same ones; the host
    /// registers the three request names and clients the three reply names.
    /// </summary>
    private const string MsgFireRequest = "SelriTix.Grapple.FireRequest";
    private const string MsgFire = "SelriTix.Grapple.Fire";
    private const string MsgReleaseRequest = "SelriTix.Grapple.ReleaseRequest";
    private const string MsgRelease = "SelriTix.Grapple.Release";
    // A joiner asks the host for its settings.
    private const string MsgConfigRequest = "SelriTix.Grapple.ConfigRequest";
    private const string MsgConfig = "SelriTix.Grapple.Config";

    /// <summary>
    /// Turns the muzzle-to-hook distance into flight time, e.g. 35 m gives 0.5 s.
    /// </summary>
    internal const float HookSpeed = 70f; // m/s the head flies

    /// <summary>
    /// Guards Register so a second call before Unregister does not register the handlers twice.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Null until a client receives the host's settings; on the host these stay null, so its own
    /// config is used.
    /// </summary>
    private static int? _hostCharges;   // the host's truth, copied to clients
    private static float? _hostRange;

    /// <summary>
    /// Every message name, so Unregister can drop whichever set this side registered.
    /// </summary>
    private static readonly string[] All =
        [MsgFireRequest, MsgFire, MsgReleaseRequest, MsgRelease, MsgConfigRequest, MsgConfig];

    public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    /// <summary>
    /// The host's value wins once received, else the local setting; flooring at 1 keeps the cost
    /// 1/Charges from dividing by zero. Example: the host sends 4, so each shot costs 0.25.
    /// </summary>
    public static int Charges => Math.Max(1, _hostCharges ?? Plugin.Charges.Value);
    /// <summary>
    /// Same preference as Charges, floored at 1 m.
    /// </summary>
    public static float Range => Mathf.Max(1f, _hostRange ?? Plugin.Range.Value);

    public static void Register()
    {
        var manager = NetworkManager.Singleton;
        // Returns quietly if networking isn't up yet; _registered stays false, so a later call can
        // try again.
        if (_registered || manager == null || manager.CustomMessagingManager == null) return;
        var custom = manager.CustomMessagingManager;

        // Cleared so a value from an earlier session doesn't carry into this one.
        _hostCharges = null;
        _hostRange = null;
        if (manager.IsServer)
        {
            custom.RegisterNamedMessageHandler(MsgFireRequest, OnFireRequest);
            custom.RegisterNamedMessageHandler(MsgReleaseRequest, OnReleaseRequest);
            // Replies straight to the asking client with the host's own price, charges and range.
            custom.RegisterNamedMessageHandler(MsgConfigRequest, (sender, _) => SendConfig(sender));
        }
        else
        {
            custom.RegisterNamedMessageHandler(MsgFire, OnFire);
            custom.RegisterNamedMessageHandler(MsgRelease, OnRelease);
            custom.RegisterNamedMessageHandler(MsgConfig, OnConfig);
            // The request goes out after the MsgConfig handler is in place, so the reply has
            // somewhere to land.
            Send(MsgConfigRequest, NetworkManager.ServerClientId, null);
        }
        // Set only after every handler is in place.
        _registered = true;
    }

    public static void Unregister()
    {
        var custom = NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;
        if (custom != null)
            foreach (var name in All)
            {
                // Each unregister is wrapped on its own so one failure doesn't stop the rest;
                // names this side never registered go through the same loop.
                try { custom.UnregisterNamedMessageHandler(name); }
                catch (Exception) { }
            }
        _registered = false;
        _hostCharges = null;
        _hostRange = null;
    }

    // Client: the local player fired. The host decides whether that was true.
    public static void RequestFire(GrappleItem item, Vector3 eye, Vector3 dir, Aim aim)
    {
        if (IsHost)
        {
            // The host's own client id is the server's, so the holder check in HostFire accepts the
            // host's player.
            HostFire(item.NetworkObjectId, eye, dir, aim, sender: NetworkManager.ServerClientId);
            return;
        }
        // The field order written here must match the reads in OnFireRequest exactly; the kind
        // goes as a single byte.
        Send(MsgFireRequest, NetworkManager.ServerClientId, w =>
        {
            w.WriteValueSafe(item.NetworkObjectId);
            w.WriteValueSafe(eye);
            w.WriteValueSafe(dir);
            w.WriteValueSafe((byte)aim.Kind);
            w.WriteValueSafe(aim.Point);
            w.WriteValueSafe(aim.Normal);
            w.WriteValueSafe(aim.TargetId);
            w.WriteValueSafe(aim.Part);
        });
    }

    private static void OnFireRequest(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong itemId);
        r.ReadValueSafe(out Vector3 eye);
        r.ReadValueSafe(out Vector3 dir);
        var aim = new Aim();
        // A kind value the switch in HostCheck does not list reaches its final return false and
        // becomes a miss.
        r.ReadValueSafe(out byte kind); aim.Kind = (HookKind)kind;
        r.ReadValueSafe(out aim.Point);
        r.ReadValueSafe(out aim.Normal);
        r.ReadValueSafe(out aim.TargetId);
        r.ReadValueSafe(out aim.Part);
        HostFire(itemId, eye, dir, aim, sender);
    }

    // Host: checks the shot, spends a charge, and sends the outcome to everyone.
    private static void HostFire(ulong itemId, Vector3 eye, Vector3 dir, Aim aim, ulong sender)
    {
        // An id that no longer resolves to a spawned GrappleItem is dropped without a log.
        var item = FindItem(itemId);
        if (item == null) return;

        var holder = item.playerHeldBy;
        // The sender must be the living holder; for a host shot the sender is the server id, which
        // is matched against the host player's actualClientId.
        if (holder == null || holder.actualClientId != sender || holder.isPlayerDead)
        {
            Plugin.Log.LogInfo("Grapple: shot refused (sender isn't holding it).");
            return;
        }
        if (item.Phase != GrappleItem.HookPhase.Idle)
        {
            Plugin.Log.LogInfo("Grapple: shot refused (the hook is still out).");
            return;
        }
        // With Charges 4 the cost is 0.25; the 1e-3 slack lets a tank at 0.2495 still fire, so
        // float drift after repeated subtractions doesn't block the last shot.
        var cost = 1f / Charges;
        if (item.Charge < cost - 1e-3f)
        {
            Plugin.Log.LogInfo("Grapple: shot refused (tank empty).");
            return;
        }

        // The host's own view of the eye: the gameplay camera, or 1.6 m above the feet when there
        // is no camera.
        var hostEye = holder.gameplayCamera != null
            ? holder.gameplayCamera.transform.position
            : holder.transform.position + Vector3.up * 1.6f;
        if (Vector3.Distance(eye, hostEye) > 3f) eye = hostEye; // client moved since; trust the host
        // A near-zero direction can't be normalised, so the holder's facing is used instead.
        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : holder.transform.forward;
        var range = Range;

        // Pull tuning comes from the host's config and rides along in the shot, so every client
        // pulls with the host's values.
        var shot = new Shot
        {
            ItemId = itemId, Holder = sender, Kind = aim.Kind, Dir = dir, Normal = aim.Normal,
            PullSpeed = Plugin.PullSpeed.Value, MaxSeconds = Plugin.MaxPullSeconds.Value,
            Hop = Plugin.ArrivalHop.Value, Grace = Plugin.GraceSeconds.Value
        };
        // A failed check still fires: the shot becomes a miss aimed at the full range along dir,
        // e.g. 30 m out with the default range.
        if (!HostCheck(ref shot, aim, eye, dir, range, holder))
        {
            shot.Kind = HookKind.Miss;
            shot.Point = eye + dir * range;
            shot.TargetId = 0;
        }
        // The charge is spent on misses too, and is clamped at zero.
        shot.Charge = Mathf.Max(0f, item.Charge - cost);
        var muzzle = item.MuzzlePosition;
        // Flight time from the muzzle is held between 0.05 s and 1.5 s: 140 m would take 2 s and
        // is cut to 1.5 s, while 2 m would take about 0.03 s and is raised to 0.05 s.
        shot.Travel = Mathf.Clamp(Vector3.Distance(muzzle, shot.Point) / HookSpeed, .05f, 1.5f);

        // Everyone else gets the message; the host applies it directly below.
        var net = NetworkManager.Singleton;
        // The host is left out because it runs Apply itself below; if no one else is connected,
        // nothing is sent.
        var others = net.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (others.Count > 0)
        {
            // Starts at 256 bytes and may grow to 1024; it is disposed in finally because Temp
            // allocations must be freed.
            var w = new FastBufferWriter(256, Allocator.Temp, 1024);
            try
            {
                shot.Write(w);
                net.CustomMessagingManager.SendNamedMessage(MsgFire, others, w);
            }
            finally { w.Dispose(); }
        }
        Plugin.Log.LogInfo($"Grapple: {shot.Kind} at {Vector3.Distance(eye, shot.Point):F1} m, charge {shot.Charge:F2} left.");
        // The host applies the shot after sending, through the same path as OnFire.
        Apply(shot);
    }

    // Re-checks the client's aim against the host's world so nobody can hook through a wall.
    // Hooks what's actually there (the item may have been picked up since the client looked).
    private static bool HostCheck(ref Shot shot, Aim aim, Vector3 eye, Vector3 dir, float range,
        PlayerControllerB holder)
    {
        // A client miss needs no checking; returning false keeps it a full-range miss.
        if (aim.Kind == HookKind.Miss) return false;
        var point = aim.Point;
        var dist = Vector3.Distance(eye, point);
        // There are 2 m of slack over the range: with range 30, a point 31.5 m away passes and one
        // 32.5 m away fails.
        if (dist > range + 2f)
        {
            Plugin.Log.LogInfo($"Grapple: hook point {dist:F1} m away, past the range.");
            return false;
        }
        // Nothing may stand between the eye and the hook...
        var end = point - (point - eye).normalized * 0.25f;
        // Very short shots, with the end within 0.3 m of the eye, skip the linecast; a hit within
        // 1 m of the point is taken as the target's own geometry and allowed.
        if (Vector3.Distance(eye, end) > .3f &&
            Physics.Linecast(eye, end, out var block, Aiming.WallMask, QueryTriggerInteraction.Ignore) &&
            Vector3.Distance(block.point, point) > 1f)
        {
            Plugin.Log.LogInfo($"Grapple: hook point blocked by {block.collider.name}.");
            return false;
        }

        shot.Point = point;
        switch (aim.Kind)
        {
            case HookKind.Surface:
                // Something solid must still lie within 0.3 m of the point in the host's world.
                if (!Physics.CheckSphere(point, .3f, Aiming.WallMask, QueryTriggerInteraction.Ignore)) return false;
                shot.Kind = HookKind.Surface;
                return true;

            case HookKind.Item:
            {
                var target = FindGrabbable(aim.TargetId);
                // The shot falls back to a surface hook if the target is gone, item hooking is
                // off, the item isn't yankable, or it now sits more than 2.5 m from the aimed
                // point.
                if (target == null || !Plugin.PullItems.Value || !Aiming.Yankable(target) ||
                    Vector3.Distance(target.transform.position, point) > 2.5f)
                {
                    // Gone, or no longer ours to yank: settle for the spot, nothing moves.
                    shot.Kind = HookKind.Surface;
                    // The fallback accepts props as well as walls, with a wider 0.4 m sphere.
                    return Physics.CheckSphere(point, .4f, Aiming.WallMask | Aiming.PropMask, QueryTriggerInteraction.Ignore);
                }
                shot.Kind = HookKind.Item;
                shot.TargetId = aim.TargetId;
                // The hook point is stored relative to the item's transform.
                shot.Local = target.transform.InverseTransformPoint(point);
                shot.YankTo = Aiming.FeetSpot(holder, target);
                // Yank time is the distance to the feet spot divided by the yank speed (floored at
                // 1 m/s), kept within 0.25–3 s; e.g. 6 m at 12 m/s is 0.5 s.
                shot.YankSeconds = Mathf.Clamp(
                    Vector3.Distance(target.transform.position, shot.YankTo) / Mathf.Max(1f, Plugin.YankSpeed.Value),
                    .25f, 3f);
                return true;
            }

            case HookKind.Body:
            {
                var body = FindGrabbable(aim.TargetId) as RagdollGrabbableObject;
                var info = body != null ? body.ragdoll : null;
                // Refused if body hooking is off, the body is held or attached, or it has no part
                // list.
                if (info == null || !Plugin.PullBodies.Value || body.isHeld || info.attachedTo != null ||
                    info.bodyParts == null) return false;
                // The client's part index is clamped into range, e.g. 99 on a 12-part body becomes
                // 11; the point must then lie within 3 m of that part.
                var part = Mathf.Clamp(aim.Part, 0, info.bodyParts.Length - 1);
                if (info.bodyParts[part] == null || Vector3.Distance(info.bodyParts[part].position, point) > 3f)
                    return false;
                shot.Kind = HookKind.Body;
                shot.TargetId = aim.TargetId;
                // The part index travels in the x component of Local.
                shot.Local = new Vector3(part, 0, 0);
                // A body gets at least a second and a half of pulling.
                shot.MaxSeconds = Mathf.Max(1.5f, shot.MaxSeconds);
                return true;
            }
        }
        return false;
    }

    // Everyone: the host settled it; go do it locally.
    private static void OnFire(ulong sender, FastBufferReader r) => Apply(Shot.Read(r));

    /// <summary>
    /// Runs on every machine, host included; a shot for an item this machine can't find is ignored.
    /// </summary>
    private static void Apply(Shot s)
    {
        var item = FindItem(s.ItemId);
        if (item == null) return;
        item.OnShot(s);
    }

    // ---------------------------------------------------------------------
    // Release: the player let go of the grapple.
    // ---------------------------------------------------------------------

    public static void RequestRelease(GrappleItem item)
    {
        var manager = NetworkManager.Singleton;
        // Skipped when not networked or when the item isn't spawned, since the other side looks it
        // up by network id.
        if (manager == null || !manager.IsListening || item == null || item.NetworkObject == null ||
            !item.NetworkObject.IsSpawned) return;
        if (IsHost)
        {
            HostRelease(item.NetworkObjectId);
            return;
        }
        Send(MsgReleaseRequest, NetworkManager.ServerClientId, w => w.WriteValueSafe(item.NetworkObjectId));
    }

    private static void OnReleaseRequest(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        var item = FindItem(id);
        // Only the holder, or whoever fired the hook, may release it.
        if (item == null || item.playerHeldBy != null && item.playerHeldBy.actualClientId != sender &&
            item.ShotHolder != sender) return;
        HostRelease(id);
    }

    /// Tells the other clients, then releases the hook here.
    internal static void HostRelease(ulong id)
    {
        var net = NetworkManager.Singleton;
        var others = net.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (others.Count > 0)
        {
            // Only the 8-byte id is written, so 16 bytes are enough.
            var w = new FastBufferWriter(16, Allocator.Temp);
            try
            {
                w.WriteValueSafe(id);
                net.CustomMessagingManager.SendNamedMessage(MsgRelease, others, w);
            }
            finally { w.Dispose(); }
        }
        // The host releases locally after telling the others; a missing item is skipped.
        FindItem(id)?.OnRelease();
    }

    private static void OnRelease(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        FindItem(id)?.OnRelease();
    }

    // ---------------------------------------------------------------------
    // Config: the host's settings, sent to a client that asks.

    private static void SendConfig(ulong client) => Send(MsgConfig, client, w =>
    {
        w.WriteValueSafe(Plugin.Price.Value);
        w.WriteValueSafe(Plugin.Charges.Value);
        w.WriteValueSafe(Plugin.Range.Value);
    });

    private static void OnConfig(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int price);
        r.ReadValueSafe(out int charges);
        r.ReadValueSafe(out float range);
        // From here on, Charges and Range report the host's values, and the price goes to
        // Registry.ApplyPrice.
        _hostCharges = charges;
        _hostRange = range;
        Registry.ApplyPrice(price);
        Plugin.Log.LogInfo($"Grapple: host settings: price {price}, {charges} shots a tank, range {range:F0} m.");
    }

    // ---------------------------------------------------------------------

    internal static GrappleItem FindItem(ulong id) => FindGrabbable(id) as GrappleItem;

    /// <summary>
    /// Looks the id up among spawned network objects and takes the first GrabbableObject on the
    /// object or its children; returns null when networking is down or the id is unknown.
    /// </summary>
    internal static GrabbableObject FindGrabbable(ulong id)
    {
        var manager = NetworkManager.Singleton;
        if (manager != null && manager.SpawnManager != null &&
            manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var networkObject) && networkObject != null)
            return networkObject.GetComponentInChildren<GrabbableObject>();
        return null;
    }

    /// <summary>
    /// Maps a client id to its player script, counting dead players as well as controlled ones;
    /// returns null if StartOfRound or its player list is missing.
    /// </summary>
    internal static PlayerControllerB Player(ulong client) =>
        StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(x =>
            x != null && x.actualClientId == client && (x.isPlayerControlled || x.isPlayerDead));

    /// <summary>
    /// Shared one-off send: builds a writer (128 bytes, growing up to 1024), lets the caller fill
    /// it (a null callback sends an empty body), sends it and frees it; it does nothing without a
    /// messaging manager.
    /// </summary>
    private static void Send(string name, ulong to, Action<FastBufferWriter> write)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || manager.CustomMessagingManager == null) return;
        var w = new FastBufferWriter(128, Allocator.Temp, 1024);
        try
        {
            write?.Invoke(w);
            manager.CustomMessagingManager.SendNamedMessage(name, to, w);
        }
        finally { w.Dispose(); }
    }
}
