/*
 * Implements a grapple gun item whose local holder only requests actions: a trigger press either
 * asks Net to fire, using an aim cast from the camera, or asks to let go. Every client then gets
 * the shot back through OnShot, which stores it in _shot. Update then steps a phase machine, Idle
 * to Out to Latched or Back and then Idle, timed from _phaseStart, and LateUpdate draws the cable
 * and hook head from HookPoint each frame. The tank charge lives in insertedBattery and is saved
 * as thousandths. A Harmony prefix makes the stock battery use succeed for this gun, MenuHooks
 * adds menu buttons and settings, and Shot is the wire format, written and read field by field in
 * one fixed order.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using SharedFx = GrappleHook.TraversalShared.Fx;
using SharedCableMesh = GrappleHook.TraversalShared.CableMesh;

namespace GrappleHook
{
    /// <summary>
    /// The holder's input never changes Phase directly; phases change in SetPhase, called from
    /// OnShot, OnRelease and Update, so every client runs the same sequence from the same Shot.
    /// </summary>
    public class GrappleItem : GrabbableObject
    {
        /// <summary>
        /// Out means flying toward the anchor for _shot.Travel seconds, Latched means holding, Back
        /// means retracting to the muzzle, and Idle means loaded with the seat visible.
        /// </summary>
        internal enum HookPhase { Idle, Out, Latched, Back }

        internal HookPhase Phase { get; private set; } = HookPhase.Idle;
        /// <summary>
        /// Set from the shot's Holder in OnShot; nothing shown here clears it on release.
        /// </summary>
        internal ulong ShotHolder { get; private set; }

        // one tank; each hook costs 1/Charges of it
        internal float Charge
        {
            // Reads 0 when there is no battery; the setter clamps into 0..1 and creates a battery
            // if none exists. With Net.Charges 5 and charge 0.6, ShotsLeft is floor(3.01) = 3; the
            // +0.01 keeps a product that lands just under 3 from rounding down to 2.
            get => insertedBattery == null ? 0 : insertedBattery.charge;
            set
            {
                float c = Mathf.Clamp01(value);
                if (insertedBattery == null) insertedBattery = new Battery(c <= 0f, c);
                else { insertedBattery.charge = c; insertedBattery.empty = c <= 0.001f; }
            }
        }

        // the shots the charge can buy, shown on the prompt
        internal int ShotsLeft => Mathf.FloorToInt(Charge * Net.Charges + 0.01f);

        /// <summary>
        /// Seconds that must pass between two fire presses, checked against _lastShot; _lastShot
        /// starts at -10, so the first press is never blocked.
        /// </summary>
        private const float Cooldown = 0.4f;
        /// <summary>
        /// Metres per second used to scale retract progress in HookPoint; a 9 m cable reaches the
        /// muzzle after 0.2 s.
        /// </summary>
        private const float BackSpeed = 45f;
        private const float CableRadius = 0.0045f;
        /// <summary>
        /// The last shot received; HookPoint, Anchor, Update and LateUpdate read it while Phase is
        /// not Idle.
        /// </summary>
        private Shot _shot;
        /// <summary>
        /// Time of the last SetPhase; every phase timeout and interpolation measures from it.
        /// </summary>
        private float _phaseStart;
        private float _lastShot = -10f;
        /// <summary>
        /// Retraction start point, captured before switching to Back so the return lerp has a fixed
        /// origin.
        /// </summary>
        private Vector3 _backFrom;
        /// <summary>
        /// What the hook follows for Item and Body shots; null for surface hits, misses, or when
        /// the target could not be found.
        /// </summary>
        private Transform _target;
        /// <summary>
        /// Makes Landed play its sound and sparks once per shot.
        /// </summary>
        private bool _hitPlayed;

        // visuals: the mesh cable to the muzzle, and the hook coming back in the hand
        private Transform _muzzle;
        /// <summary>
        /// Child showing the hook resting on the gun; LateUpdate hides it whenever Phase is not
        /// Idle.
        /// </summary>
        private Transform _seat;
        /// <summary>
        /// Cable and hook head are created by EnsureVisuals as free objects, not children of the
        /// item, so OnDestroy removes them explicitly.
        /// </summary>
        private SharedCableMesh _cable;
        private GameObject _hook;

        /// <summary>
        /// Falls back to the item origin when no muzzle child was found in Start.
        /// </summary>
        internal Vector3 MuzzlePosition => _muzzle != null ? _muzzle.position : transform.position;

        private AudioSource _audio;

        // continuous reel motor: own source so it loops regardless of the one-shots on _audio
        private AudioSource _reel;

        public override void Start()
        {
            base.Start();
            // a fresh gun starts with a full tank
            if (insertedBattery == null) insertedBattery = new Battery(false, 1f);
            // May be null; Play and PlayAt both check before using it.
            _audio = GetComponent<AudioSource>();
            // find the muzzle and the hook seat once, anywhere below the item
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == "Marker_Muzzle" || t.name == "Muzzle") _muzzle = t; else if (t.name == "HookSeat") _seat = t;
            // The reel is a child object, so it moves with the item.
            _reel = new GameObject("Reel").AddComponent<AudioSource>();
            _reel.transform.SetParent(transform, false);
            _reel.playOnAwake = false;
            _reel.loop = true;
            // If ReelClip is null, SetPhase never starts the reel.
            _reel.clip = Registry.ReelClip;
            // copy the item's own routing so the reel plays where the rest of the item plays
            if (_audio != null)
            {
                _reel.outputAudioMixerGroup = _audio.outputAudioMixerGroup;
                _reel.spatialBlend = _audio.spatialBlend;
                _reel.rolloffMode = _audio.rolloffMode;
                _reel.minDistance = _audio.minDistance;
                _reel.maxDistance = _audio.maxDistance;
                if (_audio.rolloffMode == AudioRolloffMode.Custom)
                    _reel.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _audio.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
        }

        /// <summary>
        /// Charge is saved in thousandths, so 0.375 saves as 375 and loads back as 0.375; both
        /// sides clamp to 0..1000.
        /// </summary>
        public override int GetItemDataToSave() => Mathf.Clamp(Mathf.RoundToInt(Charge * 1000f), 0, 1000);
        public override void LoadItemSaveData(int saveData) => Charge = Mathf.Clamp(saveData, 0, 1000) / 1000f;
        public override void ChargeBatteries()
        {
            base.ChargeBatteries();
            SetControlTipsForItem(); // show the new shot count right away
        }

        public override void EquipItem()
        {
            base.EquipItem();
            SetControlTipsForItem();
        }
        /// <summary>
        /// Pocketing or dropping first releases an out or latched hook, then runs the base
        /// behaviour.
        /// </summary>
        public override void PocketItem() { LetGoLocal(); base.PocketItem(); }
        public override void DiscardItem() { LetGoLocal(); base.DiscardItem(); }
        /// <summary>
        /// Ends the pull if this gun is the one Pull is driving, before the cable and hook objects
        /// are torn down.
        /// </summary>
        public override void OnDestroy()
        {
            if (Pull.Item == this) Pull.End(false, "gun gone");
            if (_cable != null) Destroy(_cable.gameObject);
            if (_hook != null) Destroy(_hook);
            base.OnDestroy();
        }

        private bool IsLocalHolder() => playerHeldBy != null
            && GameNetworkManager.Instance != null && playerHeldBy == GameNetworkManager.Instance.localPlayerController;

        /// <summary>
        /// Acts only on the holder's client while the hook is out or latched; a pull driven by this
        /// gun is ended here, otherwise the release is requested through Net.
        /// </summary>
        private void LetGoLocal()
        {
            if (Phase != HookPhase.Out && Phase != HookPhase.Latched) return;
            if (!IsLocalHolder()) return;
            if (Pull.Item == this)
                Pull.End(false, "gun put away");
            else
                Net.RequestRelease(this);
        }

        public override void SetControlTipsForItem()
        {
            // Only the owning local holder's HUD is changed.
            if (!IsOwner || !IsLocalHolder() || HUDManager.Instance == null) return;
            // While the hook is out or latched the prompt offers letting go; otherwise it shows
            // the shot count, or the empty-tank hint at zero.
            string[] tips = Phase == HookPhase.Out || Phase == HookPhase.Latched
                ? new[] { "Let go : [LMB] or [Jump]" }
                : new[] { ShotsLeft > 0 ? $"Fire hook ({ShotsLeft} left) : [LMB]" : "Tank empty: charge it on the ship" };
            HUDManager.Instance.ChangeControlTipMultiple(tips, true, itemProperties);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Only a button-down on the holder's client continues.
            if (!buttonDown || !IsLocalHolder()) return;
            PlayerControllerB player = playerHeldBy;
            // A second press while the hook is out or latched lets go instead of firing.
            if (Phase == HookPhase.Out || Phase == HookPhase.Latched)
            {
                if (Pull.Item == this) Pull.End(false, "let go"); else Net.RequestRelease(this);
                return;
            }
            // No firing while retracting or within the cooldown.
            if (Phase == HookPhase.Back || Time.time - _lastShot < Cooldown) return;
            if (ShotsLeft <= 0)
            {
                // dry: the gun is still in hand, but there is no air left
                Play(Registry.EmptyClip, 0.7f);
                HUDManager.Instance?.DisplayTip("Grapple hook", "The air tank is empty. Charge it on the ship.");
                return;
            }
            // Stamped before the request, so repeat presses within 0.4 s are ignored even before
            // OnShot arrives.
            _lastShot = Time.time;
            Transform cam = player.gameplayCamera.transform;
            // Phase stays unchanged here; the gun only moves to Out when OnShot comes back.
            Aim aim = Aiming.Cast(player, this, cam.position, cam.forward, Net.Range);
            Net.RequestFire(this, cam.position, cam.forward, aim);
        }

        // --- visual side (every client) ---

        internal void OnShot(Shot s)
        {
            // Runs on every client for each fired shot, replacing the previous shot; the charge is
            // taken from the shot so every client shows the same tank.
            _shot = s;
            ShotHolder = s.Holder;
            Charge = s.Charge;
            _lastShot = Time.time;
            _target = null;
            _hitPlayed = false; // the one-shot "hook bit" thunk plays again on latch
            // If the item is not found, _target stays null, and Update later releases a latched
            // Item shot.
            if (s.Kind == HookKind.Item)
            {
                GrabbableObject go = Net.FindGrabbable(s.TargetId);
                if (go != null) _target = go.transform;
            }
            else if (s.Kind == HookKind.Body)
            {
                RagdollGrabbableObject ragdoll = Net.FindGrabbable(s.TargetId) as RagdollGrabbableObject;
                Rigidbody[] parts = ragdoll != null && ragdoll.ragdoll != null ? ragdoll.ragdoll.bodyParts : null;
                // For Body shots, Local.x carries the bone index; 3.0 picks bone 3, and an index
                // outside the body's parts leaves _target null.
                int bone = Mathf.RoundToInt(s.Local.x);
                if (parts != null && bone >= 0 && bone < parts.Length && parts[bone] != null) _target = parts[bone].transform;
            }
            // The phase is set before the visuals exist, so LateUpdate draws them from this frame
            // on.
            SetPhase(HookPhase.Out);
            EnsureVisuals();
            Vector3 at = MuzzlePosition;
            Play(Registry.FireClip, 1f);
            SharedFx.Puff(at, s.Dir, 1f, 7);
            SharedFx.Puff(transform.position, -transform.right + Vector3.up * 0.3f, 0.5f, 3); // tank exhaust
            PlayerControllerB shooter = Net.Player(s.Holder);
            // Noise is raised only when NoiseRange is above 0; the last argument says whether the
            // shooter is in the ship room.
            if (RoundManager.Instance != null && Plugin.NoiseRange.Value > 0f)
                RoundManager.Instance.PlayAudibleNoise(at, Plugin.NoiseRange.Value, 0.5f, 0,
                    shooter != null && shooter.isInHangarShipRoom);
            // Only the shooter's client begins the pull for a surface hit and refreshes its
            // prompt.
            if (shooter != null && shooter == GameNetworkManager.Instance.localPlayerController)
            {
                if (s.Kind == HookKind.Surface) Pull.Begin(this, s);
                SetControlTipsForItem(); // show "Let go" instead of "Fire hook"
            }
            // Item and body yanks start on every client, each given this gun.
            if (s.Kind == HookKind.Item && _target != null)
                Yanks.StartItem(_target.GetComponent<GrabbableObject>(), s, this);
            if (s.Kind == HookKind.Body && _target != null)
                Yanks.StartBody(Net.FindGrabbable(s.TargetId) as RagdollGrabbableObject, Mathf.RoundToInt(s.Local.x), s, this);
        }

        internal void OnRelease()
        {
            // Ignores duplicate releases, so a late release call does not restart a retraction
            // already under way.
            if (Phase == HookPhase.Idle || Phase == HookPhase.Back) return;
            // Captured before SetPhase, because HookPoint depends on the current phase.
            _backFrom = HookPoint();
            SetPhase(HookPhase.Back);
            Play(Registry.RetractClip, 0.8f);
            if (Pull.Item == this) Pull.End(false, "released by host");
            Yanks.Stop(this);
            if (IsLocalHolder()) SetControlTipsForItem(); // "Let go" -> "Fire hook"
        }

        /// <summary>
        /// Only the host releases, and only while the hook is still out or latched.
        /// </summary>
        internal void OnYankDone() { if (Net.IsHost && (Phase == HookPhase.Latched || Phase == HookPhase.Out)) Net.HostRelease(NetworkObjectId); }

        private void SetPhase(HookPhase p)
        {
            Phase = p;
            _phaseStart = Time.time;
            if (_reel != null)
            {
                // The reel runs while latched onto anything but a miss, and while retracting.
                bool on = (p == HookPhase.Latched && _shot.Kind != HookKind.Miss) || p == HookPhase.Back;
                if (on && Registry.ReelClip != null && !_reel.isPlaying)
                {
                    // On a fresh start the volume is 0.55 times the player's volume setting.
                    _reel.volume = 0.55f * Plugin.Volume.Value;
                    _reel.pitch = p == HookPhase.Back ? 1.25f : 1f;
                    _reel.Play();
                }
                else if (!on && _reel.isPlaying) _reel.Stop();
                else if (on) _reel.pitch = p == HookPhase.Back ? 1.25f : 1f;
            }
        }

        private Vector3 HookPoint()
        {
            Vector3 anchor = Anchor();
            switch (Phase)
            {
                case HookPhase.Out:
                    // Out: with Travel 0.5, at 0.25 s t is 0.5, so the head is halfway; the 0.05
                    // floor avoids dividing by zero.
                    float t = Mathf.Clamp01((Time.time - _phaseStart) / Mathf.Max(0.05f, _shot.Travel));
                    return Vector3.Lerp(MuzzlePosition, anchor, t);
                case HookPhase.Latched: return anchor;
                case HookPhase.Back:
                    // Back: 9 m away, 0.1 s in, b = 4.5/9 = 0.5 and b squared is 0.25, so the head
                    // starts slowly and speeds up; the 0.3 floor bounds very short cables.
                    float b = Mathf.Clamp01((Time.time - _phaseStart) * BackSpeed / Mathf.Max(0.3f, Vector3.Distance(_backFrom, MuzzlePosition)));
                    return Vector3.Lerp(_backFrom, MuzzlePosition, b * b);
                default: return MuzzlePosition;
            }
        }

        // where the hook points *now*: a surface point never moves, an item's spot and a body's bone follow them.
        private Vector3 Anchor()
        {
            // Item shots store Local in the item's own space, body shots follow the bone's origin,
            // and shots without a target use the fixed hit point.
            if (_target != null)
            {
                if (_shot.Kind != HookKind.Item) return _target.position;
                return _target.TransformPoint(_shot.Local);
            }
            return _shot.Point;
        }

        public override void Update()
        {
            base.Update();
            if (Phase == HookPhase.Idle) return;
            float since = Time.time - _phaseStart;
            switch (Phase)
            {
                case HookPhase.Out:
                    // The flight ends once Travel seconds have passed.
                    if (since >= _shot.Travel)
                    {
                        // a miss flies the full range and turns around in the air, nothing to grab
                        if (_shot.Kind == HookKind.Miss) { _backFrom = _shot.Point; SetPhase(HookPhase.Back); }
                        else { SetPhase(HookPhase.Latched); Landed(); }
                    }
                    break;
                case HookPhase.Latched:
                    // A latch that outlives MaxSeconds + 3, or has lost its item or body, is
                    // released by the host through Net. Other clients retract on their own only
                    // after MaxSeconds + 6, so with MaxSeconds 4 that is 7 s on the host and 10 s
                    // elsewhere.
                    if (since > _shot.MaxSeconds + 3f || ((_shot.Kind == HookKind.Item || _shot.Kind == HookKind.Body) && _target == null))
                    {
                        // the item is gone, or nobody put us back (host died mid-pull)
                        if (Net.IsHost) Net.HostRelease(NetworkObjectId);
                        else if (since > _shot.MaxSeconds + 6f) OnRelease(); // the host's release RPC never came: retract locally
                    }
                    // A surface hook whose gun is no longer held is released by the host after 0.5
                    // s, unless the host's own pull is using this gun.
                    if (Net.IsHost && playerHeldBy == null && Pull.Item != this && _shot.Kind == HookKind.Surface && since > 0.5f)
                        Net.HostRelease(NetworkObjectId); // dropped/died without picking it back up
                    break;
                case HookPhase.Back:
                    // The return ends when the tip is within 2 cm of the muzzle, or after 2 s
                    // regardless.
                    if (Vector3.Distance(HookPoint(), MuzzlePosition) < 0.02f || since > 2f)
                    {
                        SetPhase(HookPhase.Idle);
                        Play(Registry.HitClip, 0.25f);
                        if (IsLocalHolder()) SetControlTipsForItem(); // loaded again: prompt back to "Fire hook"
                    }
                    break;
            }
        }

        private void Landed()
        {
            // Update calls this on entering Latched, and _hitPlayed holds it to once per shot.
            if (_hitPlayed) return;
            _hitPlayed = true;
            Vector3 p = Anchor();
            // Surface hits are louder and throw 12 sparks along the surface normal; items and
            // bodies throw 5 sparks back toward the shooter.
            PlayAt(Registry.HitClip, p, _shot.Kind == HookKind.Surface ? 1f : 0.7f);
            if (_shot.Kind == HookKind.Surface) SharedFx.Sparks(p, _shot.Normal, 12, 4f);
            else SharedFx.Sparks(p, -_shot.Dir, 5, 2.5f);
        }

        // --- visuals (every client, built once) ---
        private void EnsureVisuals()
        {
            // Parts whose assets are missing are skipped, and a later shot tries again.
            if (_cable == null && Registry.CableMat != null)
            {
                _cable = SharedCableMesh.Create("GrappleCable", Registry.CableMat, CableRadius, 24, 6);
            }
            if (_hook == null && Registry.HookAsset != null)
            {
                _hook = Instantiate(Registry.HookAsset);
                _hook.name = "GrappleHookHead";
                // the flying hook casts shadows
                foreach (var r in _hook.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.On;
            }
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            // the hook sits in its seat only while idle; cable and flying hook show while it is out
            bool active = Phase != HookPhase.Idle;
            // Visible only while the hook is out, the gun is not pocketed, and either the main
            // renderer is on or nobody holds the gun.
            bool shown = active && !isPocketed && (mainObjectRenderer == null || mainObjectRenderer.enabled || playerHeldBy == null);
            // The seat is toggled only when its state disagrees with the phase.
            if (_seat != null && _seat.gameObject.activeSelf == active) _seat.gameObject.SetActive(!active);
            if (_cable != null) _cable.Show(shown);
            if (_hook != null && _hook.activeSelf != shown) _hook.SetActive(shown);
            if (!shown) return;
            Vector3 from = MuzzlePosition, tip = HookPoint();
            float length = Vector3.Distance(from, tip);
            // the cable sags less the more taut it is, hanging harder on the way back in
            float sag = Phase == HookPhase.Out ? 0.02f * length : Phase == HookPhase.Back ? 0.04f * length : 0.004f * length;
            if (_cable != null) _cable.Set(from, tip, Mathf.Min(sag, 0.6f));
            if (_hook != null)
            {
                // A head latched on a surface points into it, blending the inverse normal with the
                // shot direction; otherwise it points along the cable.
                Vector3 to = Phase == HookPhase.Back ? tip - from : _shot.Kind == HookKind.Surface && Phase == HookPhase.Latched
                    ? -_shot.Normal + _shot.Dir : tip - from;
                // A zero-length direction cannot feed LookRotation, so the shot direction is used
                // instead.
                if (to.sqrMagnitude < 1e-6f) to = _shot.Dir;
                _hook.transform.SetPositionAndRotation(tip, Quaternion.LookRotation(to.normalized, Vector3.up));
            }
        }

        private void Play(AudioClip clip, float volume)
        {
            if (clip == null || _audio == null) return;
            _audio.PlayOneShot(clip, volume * Plugin.Volume.Value);
            // The same clip and volume are also passed to WalkieTalkie.TransmitOneShotAudio.
            WalkieTalkie.TransmitOneShotAudio(_audio, clip, volume * Plugin.Volume.Value); // radio carries it
        }

        private void PlayAt(AudioClip clip, Vector3 at, float volume)
        {
            if (clip == null) return;
            // A temporary source at the hit point, routed like the item, so the sound stays where
            // the hook landed rather than following the gun.
            var src = new GameObject("GrappleHit") { transform = { position = at } }.AddComponent<AudioSource>();
            if (_audio != null)
            {
                src.outputAudioMixerGroup = _audio.outputAudioMixerGroup;
                src.rolloffMode = _audio.rolloffMode;
                src.minDistance = _audio.minDistance;
                src.maxDistance = _audio.maxDistance;
                if (_audio.rolloffMode == AudioRolloffMode.Custom)
                    src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _audio.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            src.spatialBlend = 1f; // 3D
            src.PlayOneShot(clip, volume * Plugin.Volume.Value);
            // Removed 0.2 s after the clip ends.
            UnityEngine.Object.Destroy(src.gameObject, clip.length + 0.2f);
        }
    }

    // The grapple spends its own tank per shot, so the stock battery use always succeeds for it.
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.UseItemBatteries))]
    internal static class GrappleUsePatch
    {
        private static bool Prefix(GrabbableObject __instance, ref bool __result)
        {
            // Returning true runs the stock method for every other item; for the grapple, false
            // skips it and the result stays true.
            if (!(__instance is GrappleItem)) return true;
            __result = true;
            return false;
        }
    }

    // One menu tab for everything this mod can change. Kept in its own class so the game
    // still loads without the menu.
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "example.lethalcompany.modmenu";
        private const string Tab = "Grapple Hook";

        /// <summary>
        /// With inlining off, the menu calls stay inside this method body and are resolved only
        /// when Register runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            ModMenu.MenuApi.Button(Tab, "Spawn grapple hook", () => Registry.Spawn(Player()),
                requiresHost: true, requiresInGame: true, unavailable: NotInGame);
            ModMenu.MenuApi.Button(Tab, "Refill held tank", RefillHeld, requiresHost: true, requiresInGame: true, unavailable: NoGunHeld);
            // A failure while adding settings is swallowed, so the two buttons stay registered.
            try { AllSettings(); }
            catch (System.Exception) { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AllSettings()
        {
            ModMenu.MenuApi.Setting(Tab, Plugin.PullItems, "Hook items", host: true,
                note: "off: items hold like walls");
            ModMenu.MenuApi.Setting(Tab, Plugin.PullBodies, "Hook bodies");
            ModMenu.MenuApi.Setting(Tab, Plugin.Volume, "Volume", host: false, note: "yours alone");
            // These settings are grouped inside a Tuning callback rather than added directly.
            ModMenu.MenuApi.Tuning(() =>
            {
                ModMenu.MenuApi.Setting(Tab, Plugin.Price, "Store price", note: "credits; from the next lobby you host");
                ModMenu.MenuApi.Setting(Tab, Plugin.Charges, "Shots per charge");
                ModMenu.MenuApi.Setting(Tab, Plugin.Range, "Range (m)");
                ModMenu.MenuApi.Setting(Tab, Plugin.PullSpeed, "Pull speed (m/s)");
                ModMenu.MenuApi.Setting(Tab, Plugin.MaxPullSeconds, "Longest pull (s)");
                ModMenu.MenuApi.Setting(Tab, Plugin.YankSpeed, "Item yank speed (m/s)");
                ModMenu.MenuApi.Setting(Tab, Plugin.ArrivalHop, "Arrival hop", note: "0 = none");
                ModMenu.MenuApi.Setting(Tab, Plugin.GraceSeconds, "No fall damage grace (s)");
                ModMenu.MenuApi.Setting(Tab, Plugin.NoiseRange, "Noise range (m)");
            });
        }

        private static PlayerControllerB Player()
        {
            return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        }

        /// <summary>
        /// Returns why spawning is unavailable, or null when it is allowed.
        /// </summary>
        private static string NotInGame()
        {
            if (Registry.Prefab == null) return "grapple item not built";
            PlayerControllerB player = Player();
            if (player == null || StartOfRound.Instance == null) return "join a game first";
            return player.isPlayerDead ? "you're dead" : null;
        }

        private static GrappleItem Held()
        {
            PlayerControllerB player = Player();
            return player != null ? player.currentlyHeldObjectServer as GrappleItem : null;
        }

        /// <summary>
        /// Checks the in-game conditions first, then that the local player holds a grapple.
        /// </summary>
        private static string NoGunHeld()
        {
            string why = NotInGame();
            if (why != null) return why;
            return Held() == null ? "hold a grapple hook" : null;
        }

        // fills the held gun's tank on every client
        private static string RefillHeld()
        {
            GrappleItem gun = Held();
            if (gun == null) return "hold a grapple hook";
            gun.SyncBatteryClientRpc(100);
            // The message reports the full tank as Net.Charges shots.
            return $"tank full ({Net.Charges} shots)";
        }
    }

    // one fired shot, as sent over the network
    internal struct Shot
    {
        public ulong ItemId;
        public ulong Holder;
        public ulong TargetId;
        public HookKind Kind;
        public Vector3 Point;
        public Vector3 Normal;
        public Vector3 Dir;
        /// <summary>
        /// For Item shots, the hook point in the item's local space; for Body shots, x holds the
        /// bone index.
        /// </summary>
        public Vector3 Local;
        public float Charge;
        public float PullSpeed;
        public float MaxSeconds;
        public float Hop;
        public float Grace;
        /// <summary>
        /// Seconds the head takes to fly out, used by Update and HookPoint.
        /// </summary>
        public float Travel;
        public Vector3 YankTo;
        public float YankSeconds;

        /// <summary>
        /// Read must consume fields in exactly this order; Kind travels as a single byte.
        /// </summary>
        public void Write(FastBufferWriter w)
        {
            w.WriteValueSafe(ref ItemId); w.WriteValueSafe(ref Holder); w.WriteValueSafe(ref TargetId);
            byte k = (byte)Kind; w.WriteValueSafe(ref k);
            w.WriteValueSafe(ref Point); w.WriteValueSafe(ref Normal); w.WriteValueSafe(ref Dir); w.WriteValueSafe(ref Local);
            w.WriteValueSafe(ref Charge); w.WriteValueSafe(ref PullSpeed); w.WriteValueSafe(ref MaxSeconds);
            w.WriteValueSafe(ref Hop); w.WriteValueSafe(ref Grace); w.WriteValueSafe(ref Travel);
            w.WriteValueSafe(ref YankTo); w.WriteValueSafe(ref YankSeconds);
        }

        public static Shot Read(FastBufferReader r)
        {
            Shot s = default;
            r.ReadValueSafe(out s.ItemId); r.ReadValueSafe(out s.Holder); r.ReadValueSafe(out s.TargetId);
            // The byte is cast back unchecked, so an unknown value becomes an unnamed HookKind.
            r.ReadValueSafe(out byte k); s.Kind = (HookKind)k;
            r.ReadValueSafe(out s.Point); r.ReadValueSafe(out s.Normal); r.ReadValueSafe(out s.Dir); r.ReadValueSafe(out s.Local);
            r.ReadValueSafe(out s.Charge); r.ReadValueSafe(out s.PullSpeed); r.ReadValueSafe(out s.MaxSeconds);
            r.ReadValueSafe(out s.Hop); r.ReadValueSafe(out s.Grace); r.ReadValueSafe(out s.Travel);
            r.ReadValueSafe(out s.YankTo); r.ReadValueSafe(out s.YankSeconds);
            return s;
        }
    }
}
