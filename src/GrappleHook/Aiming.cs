/*
 * Casts one ray from the eye, keeps the nearest hit that is not the shooter, the grapple or an
 * item someone is holding or carrying, and sorts that hit into a body, a yankable item or a plain
 * surface. When nothing qualifies it returns a Miss at full range. Aim carries the result, with
 * TargetId naming a network object and Part an index into a body's parts. Yankable is the item
 * test Cast uses, and it is also exposed for other callers. FeetSpot picks a drop point on the
 * floor just ahead of a holder.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace GrappleHook
{
    /// <summary>What a shot is aimed at; it travels as one byte.</summary>
    internal enum HookKind : byte { Miss, Surface, Item, Body }

    /// <summary>An aim, as the shooter saw it. Fields, so Net reads straight into them.</summary>
    internal struct Aim
    {
        /// <summary>
        /// Kind decides which other fields mean anything: Miss and Surface use only Point and
        /// Normal, while Item and Body also fill TargetId, and Part is set only on the DeadBodyInfo
        /// path.
        /// </summary>
        public HookKind Kind;
        public Vector3 Point;
        public Vector3 Normal;
        /// <summary>
        /// The NetworkObjectId of the hooked grabbable or ragdoll item. It is left at 0 for Miss
        /// and Surface.
        /// </summary>
        public ulong TargetId;
        /// <summary>
        /// Index into DeadBodyInfo.bodyParts of the rigidbody that was hit. It stays 0 when that
        /// rigidbody is not listed or the body was found through its ragdoll item.
        /// </summary>
        public int Part;
    }

    /// <summary>Works out what the grapple is aimed at: a wall, a body, or an item lying around.</summary>
    internal static class Aiming
    {
        /// <summary>The round's collider/room/default mask, or a fixed fallback before a round exists.</summary>
        internal static int WallMask => StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : 1107298561;

        /// <summary>
        /// -1 means the mask has not been built yet. After the first read the layer names are never
        /// looked up again.
        /// </summary>
        private static int _propMask = -1;
        internal static int PropMask
        {
            get
            {
                if (_propMask >= 0) return _propMask;
                // Layer 6 is always included. NameToLayer returns -1 for an unknown name, so each
                // named layer is added only when it exists.
                int m = 1 << 6;
                int r = LayerMask.NameToLayer("PlayerRagdoll");
                if (r >= 0) m |= 1 << r;
                int p = LayerMask.NameToLayer("Props");
                if (p >= 0) m |= 1 << p;
                return _propMask = m;
            }
        }

        /// <summary>
        /// Shared buffer reused by every Cast. RaycastNonAlloc keeps at most 24 hits and drops the
        /// rest, and the contents are only valid until the next call.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];

        /// <summary>Walls, past and through the things in your hands.</summary>
        internal static Aim Cast(PlayerControllerB me, GrabbableObject self, Vector3 eye, Vector3 dir, float range)
        {
            // RaycastNonAlloc does not sort its hits, so the loop below keeps the nearest one
            // itself.
            int hits = Physics.RaycastNonAlloc(eye, dir, Hits, range, WallMask | PropMask, QueryTriggerInteraction.Ignore);
            RaycastHit best = default;
            float bestDist = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                var h = Hits[i];
                // Hits closer than 0.05 to the eye are ignored, along with anything no nearer than
                // the best found so far.
                if (h.collider == null || h.distance >= bestDist || h.distance < 0.05f) continue;
                if (h.collider.transform.IsChildOf(me.transform)) continue;                  // yourself
                if (self != null && h.collider.transform.IsChildOf(self.transform)) continue; // the grapple itself
                var hitItem = h.collider.GetComponentInParent<GrabbableObject>();
                // Items in hands, in pockets or held by enemies are looked through, but a ragdoll
                // item still stops the ray even while it is carried.
                if (hitItem != null && (hitItem.isHeld || hitItem.isHeldByEnemy || hitItem.isPocketed) && !(hitItem is RagdollGrabbableObject)) continue;
                best = h; bestDist = h.distance;
            }
            // If bestDist is unchanged, no hit qualified, so the Miss is placed at full range with
            // its normal facing back at the shooter.
            if (bestDist == float.MaxValue)
                return new Aim { Kind = HookKind.Miss, Point = eye + dir * range, Normal = -dir };

            // What you aimed at, most specific first.
            var aim = new Aim { Kind = HookKind.Surface, Point = best.point, Normal = best.normal };

            // ── a body ────────────────────────────────────────────────────
            var bodyInfo = best.collider.GetComponentInParent<DeadBodyInfo>();
            // Bodies are checked before items because a body's collider can also have a
            // GrabbableObject parent. Part falls back to 0 when the hit rigidbody is not in
            // bodyParts.
            if (bodyInfo != null && bodyInfo.grabBodyObject != null && bodyInfo.grabBodyObject.NetworkObject != null && bodyInfo.bodyParts != null)
            {
                aim.Kind = HookKind.Body;
                aim.TargetId = bodyInfo.grabBodyObject.NetworkObjectId;
                aim.Part = 0;
                var rb = best.collider.attachedRigidbody;
                for (int i = 0; i < bodyInfo.bodyParts.Length; i++)
                    if (bodyInfo.bodyParts[i] != null && bodyInfo.bodyParts[i] == rb) { aim.Part = i; break; }
                return aim;
            }
            var grabbable = best.collider.GetComponentInParent<GrabbableObject>();
            // Fallback for a ragdoll item whose hit collider has no DeadBodyInfo above it. Part
            // stays 0.
            if (grabbable is RagdollGrabbableObject rag && rag.ragdoll != null && rag.NetworkObject != null)
            {
                aim.Kind = HookKind.Body;
                aim.TargetId = rag.NetworkObjectId;
                return aim;
            }

            // ── a thing lying around ──────────────────────────────────────
            if (grabbable != null && grabbable.NetworkObject != null && grabbable.NetworkObject.IsSpawned && Yankable(grabbable))
            {
                aim.Kind = HookKind.Item;
                aim.TargetId = grabbable.NetworkObjectId;
            }
            return aim;
        }

        /// <summary>
        /// Refuses ragdolls and anything ungrabbable, deactivated, held, pocketed, parented, inside
        /// the ship room or elevator, without item properties, or a docked LungProp. It also
        /// refuses items that Yanks reports as already flying.
        /// </summary>
        internal static bool Yankable(GrabbableObject g)
        {
            if (g == null || g is RagdollGrabbableObject || !g.grabbable || g.deactivated) return false;
            if (g.isHeld || g.isHeldByEnemy || g.isPocketed || g.parentObject != null) return false;
            if (g.isInShipRoom || g.isInElevator) return false;
            if (g.itemProperties == null) return false;
            if (g is LungProp lp && lp.isLungDocked) return false;
            return !Yanks.IsFlying(g);
        }

        /// <summary>The floor under the holder, just ahead of them.</summary>
        internal static Vector3 FeetSpot(PlayerControllerB holder, GrabbableObject g)
        {
            // Forward is flattened onto the ground plane. If the holder looks almost straight up
            // or down, world forward is used instead.
            var fwd = holder.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1E-4f) fwd = Vector3.forward;
            fwd.Normalize();
            var chest = holder.transform.position + Vector3.up * 1.0f;
            // Probes 1.1 ahead at chest height, 1 above the feet. If a wall is in the way, the
            // spot is pulled back to 0.3 short of it.
            var where = chest + fwd * 1.1f;
            if (Physics.Linecast(chest, where, out var wall, WallMask, QueryTriggerInteraction.Ignore))
                where = wall.point - fwd * 0.3f;
            // Drops up to 4 below the probe spot, or falls back to the holder's own position if no
            // floor is found. The result is then raised by the item's verticalOffset, or by 0.1
            // when it has no properties.
            return (Physics.Raycast(where, Vector3.down, out var floor, 4f, WallMask, QueryTriggerInteraction.Ignore)
                ? floor.point : holder.transform.position)
                + Vector3.up * (g.itemProperties != null ? g.itemProperties.verticalOffset : 0.1f);
        }
    }
}
