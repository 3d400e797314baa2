// Stand-in for the Unity engine's physics (UnityEngine): rays, lines and spheres against box colliders
// (turned and scaled with their transforms), layers, rigidbodies and the character controller.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from a fixed table. Unity's built-in TransparentFX, Ignore Raycast,
        /// Water and UI names are missing, so NameToLayer gives -1 for them, where Unity gives 1,
        /// 2, 4 and 5.
        /// </summary>
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[3] = "Player"; Names[6] = "Props"; Names[8] = "Room";
            Names[11] = "Colliders"; Names[20] = "PlayerRagdoll"; Names[22] = "ScanNode";
        }
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>
        /// Only BoxColliders are tested, so other colliders, the CharacterController among them,
        /// are never hit, unlike Unity, where every collider type takes part in queries.
        /// </summary>
        private static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q) =>
            Engine.Components.OfType<BoxCollider>().Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy
                && (mask & 1 << b.gameObject.layer) != 0 && !(b.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>Every box the ray enters within the distance, in no set order.</summary>
        private static IEnumerable<RaycastHit> All(Vector3 origin, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            foreach (var box in Boxes(mask, q))
                if (Hit(box, origin, dir, maxDistance, out var hit)) yield return hit;
        }

        private static bool Hit(BoxCollider box, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Transform t = box.transform;
            Vector3 o = t.InverseTransformPoint(origin) - box.center, d = t.InverseTransformVector(dir), half = box.size / 2f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? half.x : i == 1 ? half.y : half.z;
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (oi < -hi || oi > hi) return false;
                    continue;
                }
                float a = (-hi - oi) / di, b = (hi - oi) / di;
                float near = Math.Min(a, b), far = Math.Max(a, b);
                if (near > enter) { enter = near; axis = i; sign = di > 0 ? -1 : 1; }
                exit = Math.Min(exit, far);
            }
            // A ray that starts inside a box doesn't hit it, as in Unity.
            if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            var n = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
            Vector3 s = t.lossyScale;
            hit = new RaycastHit
            {
                point = origin + dir * enter, distance = enter, collider = box,
                normal = t.TransformDirection(new Vector3(n.x / s.x, n.y / s.y, n.z / s.z)).normalized,
            };
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = All(origin, direction, maxDistance, layerMask, q).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var h in All(origin, direction, maxDistance, layerMask, q))
            {
                if (n == results.Length) break;
                results[n++] = h;
            }
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, q);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Boxes(layerMask, q).Any(b =>
            {
                Vector3 p = b.transform.InverseTransformPoint(position) - b.center, h = b.size / 2f;
                var closest = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
                return Vector3.Distance(b.transform.TransformPoint(closest + b.center), position) <= radius;
            });
    }

    /// <summary>An upright capsule that moves, stops short of walls and knows when it stands on a floor.</summary>
    public class CharacterController : Collider
    {
        /// <summary>
        /// These are fields here with a radius of 0.4, while Unity's are properties and its radius
        /// defaults to 0.5. There is no skinWidth, stepOffset or slopeLimit.
        /// </summary>
        public float height = 2f, radius = 0.4f;
        public bool isGrounded { get; private set; }
        private const float Skin = 0.02f;
        private static int Solid => LayerMask.GetMask("Default", "Room", "Colliders");

        /// <summary>
        /// Move returns nothing here, while Unity returns CollisionFlags. Sideways motion stops
        /// short of a wall instead of sliding along it. Walls are found only by three level rays
        /// against box colliders on the Default, Room and Colliders layers.
        /// </summary>
        public void Move(Vector3 motion)
        {
            Vector3 pos = transform.position, flat = new(motion.x, 0f, motion.z);
            float len = flat.magnitude;
            if (len > 1e-6f)
            {
                Vector3 dir = flat / len;
                foreach (float y in new[] { 0.35f, height / 2f, height - 0.35f })
                    if (Physics.Raycast(pos + Vector3.up * y, dir, out var wall, len + radius, Solid, QueryTriggerInteraction.Ignore))
                        len = Mathf.Min(len, Mathf.Max(0f, wall.distance - radius - Skin));
                pos += dir * len;
            }
            float up = motion.y;
            if (up > 0f && Physics.Raycast(pos + Vector3.up * (height - 0.5f), Vector3.up, out var roof, up + 0.5f, Solid, QueryTriggerInteraction.Ignore))
                up = Mathf.Max(0f, roof.distance - 0.5f - Skin);
            float? floor = Floor(pos, 0.5f - Mathf.Min(0f, up) + Skin);
            if (up < 0f && floor.HasValue) up = Mathf.Max(up, floor.Value - pos.y);
            pos.y += up;
            transform.position = pos;
            isGrounded = Floor(pos, 0.5f + 2 * Skin) is float f && pos.y - f <= 2 * Skin;
        }

        /// <summary>The highest floor under the capsule's middle and its edge, within reach below the knees.</summary>
        private float? Floor(Vector3 pos, float reach)
        {
            float? best = null;
            foreach (var o in new[] { Vector3.zero, Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                if (Physics.Raycast(pos + o * (radius * 0.7f) + Vector3.up * 0.5f, Vector3.down, out var hit, reach, Solid, QueryTriggerInteraction.Ignore))
                    best = Math.Max(best ?? float.MinValue, hit.point.y);
            return best;
        }
    }
}
