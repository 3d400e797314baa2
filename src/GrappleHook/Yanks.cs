using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace GrappleHook
{
    /// <summary>
    /// Hooked items flying to the holder's feet and hooked bodies dragged toward the shooter. Every
    /// peer runs the same yank from the same Shot, so they agree without more messages. Driven by
    /// the plug-in's hidden runner object.
    /// </summary>
    internal class Yanks : MonoBehaviour
    {
        /// <summary>A dragged body part stops this close to the shooter.</summary>
        private const float BodyNear = 1.5f;

        private class Yank
        {
            public GrappleItem Gun;
            public Shot Shot;
            public GrabbableObject Item;
            public Rigidbody Part;
            /// <summary>The yank begins once the hook has flown to its target.</summary>
            public float Start;
            public Vector3 From;
        }

        private static readonly List<Yank> Live = new List<Yank>();

        internal static bool IsFlying(GrabbableObject g) => Live.Exists(y => y.Item != null && y.Item == g);

        internal static void StartItem(GrabbableObject item, Shot shot, GrappleItem gun)
        {
            if (item == null) return;
            Stop(gun);
            Live.Add(new Yank { Gun = gun, Shot = shot, Item = item, From = item.transform.position, Start = Time.time + shot.Travel });
        }

        internal static void StartBody(RagdollGrabbableObject body, int part, Shot shot, GrappleItem gun)
        {
            Rigidbody[] parts = body != null && body.ragdoll != null ? body.ragdoll.bodyParts : null;
            if (parts == null || part < 0 || part >= parts.Length || parts[part] == null) return;
            Stop(gun);
            Live.Add(new Yank { Gun = gun, Shot = shot, Part = parts[part], Start = Time.time + shot.Travel });
        }

        /// <summary>Ends that gun's yank; what it moved stays where it is.</summary>
        internal static void Stop(GrappleItem gun) => Live.RemoveAll(y => y.Gun == gun);

        internal static void Reset() => Live.Clear();

        private void Update()
        {
            foreach (Yank y in Live.ToArray())
            {
                // A yank whose gun, item or body is gone ends.
                if (y.Gun == null || (y.Item == null && y.Part == null))
                {
                    Live.Remove(y);
                    continue;
                }
                if (Time.time < y.Start) continue; // the hook is still flying
                if (y.Item != null ? !FlyItem(y) : !DragBody(y)) continue;
                Live.Remove(y);
                y.Gun.OnYankDone();
            }
        }

        /// <summary>The item flies from where it lay to the holder's feet, then lands there as a dropped item does.</summary>
        private static bool FlyItem(Yank y)
        {
            float t = (Time.time - y.Start) / Mathf.Max(0.05f, y.Shot.YankSeconds);
            y.Item.transform.position = Vector3.Lerp(y.From, y.Shot.YankTo, t);
            if (t < 1f) return false;
            y.Item.FallToGround();
            return true;
        }

        /// <summary>The hooked part is dragged toward the shooter until it is near them or the pull runs out.</summary>
        private static bool DragBody(Yank y)
        {
            PlayerControllerB shooter = Net.Player(y.Shot.Holder);
            if (shooter == null || Time.time - y.Start > y.Shot.MaxSeconds) return true;
            Vector3 to = shooter.transform.position;
            y.Part.position = Vector3.MoveTowards(y.Part.position, to, y.Shot.PullSpeed * Time.deltaTime);
            return Vector3.Distance(y.Part.position, to) < BodyNear;
        }
    }
}
