// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB) and its input settings. The
// local player falls under gravity, lands (with fall damage when fast), and does what the example's
// commands ask: look, use, jump, grab, pocket, drop, teleport, die. Other peers see it through Game.
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Only two causes of death are defined here, fewer than the game's own list, and Gravity has a
/// different number. Update runs only for the local, living player: it applies gravity to the
/// vertical speed, caps the speed used for moving at -38 while the uncapped one keeps growing, and
/// on landing faster than 14 it marks fall damage. PlayerHitGroundEffects then deals 40, or 100
/// past 26, through DamagePlayer, which kills at zero health. LateUpdate sends the position when it
/// has changed or every 30 frames. Each public command sends its Game message and then calls the
/// internal Grab, Pocket, Drop or Die that the other peers' handlers also call.
/// </summary>
public enum CauseOfDeath { Unknown, Gravity }

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;

    private void Awake()
    {
        Instance = this;
        playerInput = gameObject.AddComponent<PlayerInput>();
        playerInput.actions = new InputActionAsset("Jump");
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public const float Gravity = 20f, JumpSpeed = 7f, FallDamageSpeed = 14f, DeadlyFallSpeed = 26f, Reach = 4f;

        public ulong actualClientId;
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled, isInHangarShipRoom, isClimbingLadder, inSpecialInteractAnimation;
        public bool takingFallDamage;
        /// <summary>Vertical speed, up positive; the uncapped one keeps counting past the cap.</summary>
        public float fallValue, fallValueUncapped;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public Transform localItemHolder;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        private bool IsLocal => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;
        private int _sentFrame;
        private Vector3 _sentPosition;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!IsLocal || isPlayerDead) return;
            bool grounded = thisController.isGrounded;
            if (grounded && IngamePlayerSettings.Instance.playerInput.actions.FindAction("Jump").WasPressedThisFrame())
                fallValue = fallValueUncapped = JumpSpeed;
            else if (grounded && fallValue <= 0f)
                fallValue = fallValueUncapped = 0f;
            else
            {
                fallValue = Mathf.Max(fallValue - Gravity * Time.deltaTime, -38f);
                fallValueUncapped -= Gravity * Time.deltaTime;
            }
            thisController.Move(Vector3.up * fallValue * Time.deltaTime);
            if (!grounded && thisController.isGrounded)
            {
                if (fallValueUncapped < -FallDamageSpeed) takingFallDamage = true;
                PlayerHitGroundEffects();
                fallValue = fallValueUncapped = 0f;
            }
        }

        /// <summary>Tells the other peers where the local player is, once it has moved for the frame.</summary>
        private void LateUpdate()
        {
            isInHangarShipRoom = StartOfRound.Instance != null && StartOfRound.Instance.shipBounds.Contains(transform.position);
            if (!IsLocal || (transform.position == _sentPosition && Time.frameCount - _sentFrame < 30)) return;
            _sentFrame = Time.frameCount;
            _sentPosition = transform.position;
            Game.Send(Game.PositionMsg, new Game.Sync
            {
                Player = actualClientId, Position = transform.position,
                Turn = transform.rotation, Look = gameplayCamera.transform.localRotation,
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerHitGroundEffects()
        {
            if (!takingFallDamage) return;
            takingFallDamage = false;
            DamagePlayer(fallValueUncapped < -DeadlyFallSpeed ? 100 : 40, causeOfDeath: CauseOfDeath.Gravity, fallDamage: true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, bool fallDamage = false)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            Debug.Log($"Player {actualClientId} took {damageNumber} damage ({causeOfDeath}), health {Mathf.Max(health, 0)}.");
            if (health <= 0) KillPlayer(causeOfDeath);
        }

        /// <summary>Clears the fall-damage state; the fall value just set stays.</summary>
        public void ResetFallGravity() => takingFallDamage = false;

        public void CancelSpecialTriggerAnimations() => isClimbingLadder = inSpecialInteractAnimation = false;

        // ---- what the local player does (stand-in only: the example's commands) ----

        public void LookAt(Vector3 point)
        {
            Vector3 d = point - gameplayCamera.transform.position;
            float flat = new Vector3(d.x, 0f, d.z).magnitude;
            transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
            gameplayCamera.transform.localRotation = Quaternion.Euler(-Mathf.Atan2(d.y, flat) * Mathf.Rad2Deg, 0f, 0f);
        }

        /// <summary>Uses the held item: the stock battery gate, then the item's own use.</summary>
        public void Use()
        {
            var item = currentlyHeldObjectServer;
            if (item != null && !isPlayerDead && item.UseItemBatteries()) item.ItemActivate(true, true);
        }

        public void Jump() => IngamePlayerSettings.Instance.playerInput.actions.FindAction("Jump").Press();

        public void Teleport(Vector3 to)
        {
            transform.position = to;
            fallValue = fallValueUncapped = 0f;
            thisController.Move(Vector3.zero);
        }

        /// <summary>Grabs the nearest loose item within reach; null when there is none.</summary>
        public GrabbableObject GrabNearest()
        {
            var item = Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => g.grabbable && !g.deactivated && !g.isHeld && g.NetworkObject != null)
                .OrderBy(g => Vector3.Distance(g.transform.position, transform.position))
                .FirstOrDefault(g => Vector3.Distance(g.transform.position, transform.position) <= Reach);
            if (item == null || isPlayerDead || ItemSlots.All(s => s != null)) return null;
            Game.Send(Game.GrabMsg, new Game.Sync { Player = actualClientId, Item = item.NetworkObjectId });
            Grab(item);
            return item;
        }

        internal void Grab(GrabbableObject item)
        {
            if (currentlyHeldObjectServer != null) Pocket(currentlyHeldObjectServer);
            ItemSlots[System.Array.IndexOf(ItemSlots, null)] = item;
            currentlyHeldObjectServer = item;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = false;
            item.fallTime = 1f;
            item.parentObject = localItemHolder;
            item.NetworkObject.ChangeOwnership(actualClientId);
            item.EquipItem();
        }

        public void PocketHeld()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            Game.Send(Game.PocketMsg, new Game.Sync { Player = actualClientId, Item = item.NetworkObjectId });
            Pocket(item);
        }

        internal void Pocket(GrabbableObject item)
        {
            item.isPocketed = true;
            item.PocketItem();
            currentlyHeldObjectServer = null;
            if (IsLocal) HUDManager.Instance.ClearControlTips();
        }

        public void DropHeld()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            Game.Send(Game.DropMsg, new Game.Sync { Player = actualClientId, Item = item.NetworkObjectId, Position = localItemHolder.position });
            Drop(item, localItemHolder.position);
        }

        internal void Drop(GrabbableObject item, Vector3 at)
        {
            item.DiscardItem();
            ItemSlots[System.Array.IndexOf(ItemSlots, item)] = null;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            item.playerHeldBy = null;
            item.isHeld = item.isPocketed = false;
            item.parentObject = null;
            item.transform.position = at;
            item.FallToGround();
            if (IsLocal) HUDManager.Instance.ClearControlTips();
        }

        public void KillPlayer(CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            if (IsLocal) Game.Send(Game.DeathMsg, new Game.Sync { Player = actualClientId });
            Die();
        }

        internal void Die()
        {
            foreach (var item in ItemSlots.Where(i => i != null)) Drop(item, localItemHolder.position);
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            Debug.Log($"Player {actualClientId} died.");
        }
    }
}
