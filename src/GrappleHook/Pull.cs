using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace GrappleHook
{
    /// <summary>
    /// All state is static because only the local player is ever pulled. The Update postfix runs
    /// for every player controller and filters down to the local one.
    /// </summary>
    [HarmonyPatch]
    internal static class Pull
    {
        /// <summary>
        /// This is measured from the chest point, 1.1 above the feet, to the hit point.
        /// </summary>
        private const float ArriveDistance = 1.3f;
        /// <summary>
        /// If the distance has not dropped by more than 0.05 on its best within this time, the pull
        /// ends as stuck.
        /// </summary>
        private const float StuckSeconds = 0.45f;
        private const float JumpGraceSeconds = 0.1f;
        /// <summary>
        /// Speed ramps from GroundMinimum to full over this time. At 0.1 s into reeling, a 40 m/s
        /// pull moves at 40 * Lerp(0.35, 1, 0.5) = 27 m/s.
        /// </summary>
        private const float GroundRampSeconds = 0.2f;
        private const float GroundMinimum = 0.35f;

        // ---- State ----------------------------------------------------------------

        private static Shot _shot;
        private static float _start;
        private static float _reelFrom;
        /// <summary>
        /// Time.time is never negative, so -100 keeps the grace window shut until a pull has ended.
        /// </summary>
        private static float _graceUntil = -100f;
        private static float _lastProgress;
        private static float _bestDist;
        private static UnityEngine.InputSystem.InputAction _jump;

        // ---- Public surface -------------------------------------------------------

        /// <summary>The item currently pulling the local player.</summary>
        internal static GrappleItem Item { get; private set; }

        internal static bool Active => Item != null;

        /// <summary>
        /// This clears the pull and shuts the grace window without touching the player or sending a
        /// release request.
        /// </summary>
        internal static void Reset()
        {
            Item = null;
            _graceUntil = -100f;
        }

        internal static void Begin(GrappleItem item, Shot s)
        {
            Item = item;
            _shot = s;
            _start = Time.time;
            // Reeling, the stuck timer and the MaxSeconds limit all count from the end of the
            // hook's travel.
            _reelFrom = Time.time + s.Travel;
            _lastProgress = _reelFrom;
            // Starting at MaxValue makes the first sampled distance always count as progress.
            _bestDist = float.MaxValue;
            Plugin.Log.LogInfo($"Grapple: reeling in at {s.PullSpeed:F0} m/s for up to {s.MaxSeconds:F1} s.");
        }

        /// <summary>
        /// With no item this returns at once, so the fall reset and the release request happen once
        /// per pull.
        /// </summary>
        internal static void End(bool arrived, string why)
        {
            GrappleItem item = Item;
            if (item == null)
            {
                return;
            }
            Item = null;

            PlayerControllerB player = Local();
            if (player != null)
            {
                // On arrival the shot's hop is set as the fall value; otherwise the fall starts
                // from zero.
                player.fallValue = arrived && _shot.Hop > 0f ? _shot.Hop : 0f;
                player.fallValueUncapped = player.fallValue;
                player.ResetFallGravity();
            }

            // Keep the landing protection open for a little while, a bit longer after arriving.
            _graceUntil = Time.time + Mathf.Max(0f, _shot.Grace) + (arrived ? 0.4f : 0f);
            Plugin.Log.LogInfo($"Grapple: let go ({why}).");
            Net.RequestRelease(item);
        }

        // ---- Mechanics ------------------------------------------------------------

        private static PlayerControllerB Local()
        {
            return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        }

        private static bool JumpPressed()
        {
            // "Let go by jumping": read the game's own jump action. Sampled only while pulling,
            // so it cannot interfere with normal movement.
            try
            {
                // The action is looked up once and cached. If the settings are not ready yet, the
                // lookup is tried again on the next call.
                if (_jump == null && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
                {
                    _jump = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Jump", false);
                }
                return _jump != null && _jump.WasPressedThisFrame();
            }
            catch
            {
                // Any failure while reading input counts as not pressed, so the pull carries on.
                return false;
            }
        }

        // ---- Mechanics: the reel --------------------------------------------------

        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void AfterUpdate(PlayerControllerB __instance)
        {
            // Players other than the local one, and a player with no character controller, are
            // never moved.
            if (Item == null || __instance != Local() || __instance.thisController == null)
            {
                return;
            }
            PlayerControllerB me = __instance;
            if (me.isPlayerDead || !me.isPlayerControlled)
            {
                End(false, "holder down");
                return;
            }
            if (Item.Phase == GrappleItem.HookPhase.Idle || Item.Phase == GrappleItem.HookPhase.Back)
            {
                // The hook is already home; stop pulling without a release request.
                Item = null;
                return;
            }
            if (Time.time < _reelFrom)
            {
                return; // wait out the hook's flight
            }

            // ---- Let go ----
            // Jumping is deliberately ignored for the first stretch so the jump that fired the
            // hook cannot also let it go.
            if (JumpPressed() && Time.time - _reelFrom > JumpGraceSeconds)
            {
                End(false, "jumped off");
                return;
            }
            // The limit counts from the start of reeling, so the hook's flight time does not use
            // it up.
            if (Time.time - _reelFrom > _shot.MaxSeconds)
            {
                End(false, "pulled for the longest allowed");
                return;
            }

            // Cancel the climb animation while being pulled.
            if (me.isClimbingLadder || me.inSpecialInteractAnimation)
            {
                me.CancelSpecialTriggerAnimations();
            }

            // ---- Drive the player along ----
            Vector3 chest = me.transform.position + Vector3.up * 1.1f;
            Vector3 to = _shot.Point - chest;
            float dist = to.magnitude;
            if (dist < ArriveDistance)
            {
                End(true, "arrived");
                return;
            }
            // Only a gain of more than 5 cm on the best distance resets the stuck timer, so small
            // jitter cannot keep a blocked pull alive.
            if (dist < _bestDist - 0.05f)
            {
                _bestDist = dist;
                _lastProgress = Time.time;
            }
            else if (Time.time - _lastProgress > StuckSeconds)
            {
                // Getting stuck within 3 m of the point still counts as arriving, so the hop and
                // the longer grace apply.
                End(dist < 3f, "stuck on something");
                return;
            }

            // Ramp in from a fraction of full speed instead of jumping to full speed at once.
            float ramp = Mathf.Clamp01((Time.time - _reelFrom) / GroundRampSeconds);
            // The step stops 0.65 short of the point. Since dist is at least 1.3 here, the step is
            // always positive and never passes the point.
            float step = Mathf.Min(_shot.PullSpeed * Mathf.Lerp(GroundMinimum, 1f, ramp) * Time.deltaTime, dist - 0.65f);
            // Zeroing these every frame keeps the pull itself from building up any fall.
            me.fallValue = 0f;
            me.fallValueUncapped = 0f;
            me.thisController.Move(to / dist * step);
        }

        // ---- Mechanics: the landing -----------------------------------------------

        private static bool GraceOpen(PlayerControllerB p)
        {
            // Only the local player is covered, while a pull is active or until _graceUntil after
            // it ends.
            return p != null && p == Local() && (Active || Time.time < _graceUntil);
        }

        /// <summary>
        /// The landing check. While the grace window is open, a landing that would take fall
        /// damage is marked as not taking any.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "PlayerHitGroundEffects")]
        [HarmonyPrefix]
        private static void BeforeHitGround(PlayerControllerB __instance)
        {
            if (!GraceOpen(__instance) || !__instance.takingFallDamage)
            {
                return;
            }
            __instance.takingFallDamage = false;
            Plugin.Log.LogInfo("Grapple: landing at the end of a reel, no fall damage.");
        }

        /// <summary>
        /// The last guarantee. Fall and gravity damage to the local player during the grace
        /// window is turned away; any other damage goes through.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPrefix]
        private static bool BeforeDamage(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool fallDamage)
        {
            if (!GraceOpen(__instance))
            {
                return true;
            }
            // Returning false skips the game's DamagePlayer. Only damage caused by gravity or
            // flagged as fall damage is stopped.
            return causeOfDeath != CauseOfDeath.Gravity && !fallDamage;
        }
    }
}
