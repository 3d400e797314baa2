/*
 * Loads the assets embedded in the assembly into static properties, then builds the
 * network-spawnable gun prefab from a copy of a vanilla one-handed item and lists it in the shop.
 * Load has to run before BuildPrefab, because BuildPrefab gives up while GunAsset is null. Once a
 * build succeeds, Prefab is set and later BuildPrefab calls return at once. _shopRegistered keeps
 * the shop entry from being added twice. ApplyPrice later changes the price on the item data and
 * on matching terminal entries, and Spawn network-spawns a copy of the prefab in front of a
 * player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace GrappleHook
{
    internal static class Registry
    {
        /// <summary>
        /// Inactive holder for the prefab root, so the template object itself never runs in a
        /// scene; DontDestroyOnLoad keeps it alive across scene loads.
        /// </summary>
        private static GameObject _container;
        /// <summary>
        /// Set only after RegisterShopItem returns, so a later build attempt does not add a second
        /// shop entry.
        /// </summary>
        private static bool _shopRegistered;

        internal static GameObject GunAsset { get; private set; }
        internal static GameObject HookAsset { get; private set; }
        internal static Material CableMat { get; private set; }
        internal static AudioClip FireClip { get; private set; }
        internal static AudioClip HitClip { get; private set; }
        internal static AudioClip ReelClip { get; private set; }
        internal static AudioClip RetractClip { get; private set; }
        internal static AudioClip EmptyClip { get; private set; }
        internal static Sprite Icon { get; private set; }
        /// <summary>
        /// Taken from the template item's audio source during BuildPrefab; it stays null if the
        /// template has no AudioSource.
        /// </summary>
        internal static AudioMixerGroup Mixer { get; private set; }

        /// <summary>The real, network-spawnable grabbable. Null until the item is built.</summary>
        public static GameObject Prefab { get; private set; }

        /// <summary>The item data, for anything that wants it directly.</summary>
        public static Item Item { get; private set; }

        /// <summary>Loads the bundled meshes and sound. Safe to call if it fails.</summary>
        public static void Load()
        {
            try
            {
                // Res yields null for a missing resource; a using block accepts null, and the
                // check below turns that case into the missing-bundle error.
                using (Stream s = Res("grapple_hook"))
                {
                    AssetBundle bundle = s != null ? AssetBundle.LoadFromStream(s) : null;
                    if (bundle == null)
                    {
                        Plugin.Log.LogError("Grapple: the embedded bundle is missing.");
                        return;
                    }
                    // LoadAsset returns null for a name the bundle lacks, so any of these can end
                    // up null without throwing; the summary log below shows which ones loaded.
                    GunAsset = bundle.LoadAsset<GameObject>("GrappleGunModel");
                    HookAsset = bundle.LoadAsset<GameObject>("GrappleHookHead");
                    CableMat = bundle.LoadAsset<Material>("M_Grap_Cable");
                    TraversalShared.Fx.Init(bundle.LoadAsset<Material>("M_Grap_Puff"),
                                            bundle.LoadAsset<Material>("M_Grap_Spark"));
                }
                using (Stream s = Res("icon_item.png"))
                {
                    if (s != null)
                    {
                        // LoadImage needs a byte array, so the whole resource stream is copied
                        // into memory first.
                        MemoryStream ms = new MemoryStream();
                        s.CopyTo(ms);
                        // The 2x2 size is only a starting point; LoadImage resizes the texture to
                        // the decoded image.
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            name = "GrappleIcon"
                        };
                        // If decoding fails, Icon stays null and BuildPrefab keeps the template's
                        // icon.
                        if (ImageConversion.LoadImage(tex, ms.ToArray()))
                        {
                            Icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        }
                    }
                }
                FireClip = TraversalShared.Wav.Load(Res("grapple_fire.wav"), "GrappleFire");
                HitClip = TraversalShared.Wav.Load(Res("grapple_hit.wav"), "GrappleHit");
                ReelClip = TraversalShared.Wav.Load(Res("grapple_reel.wav"), "GrappleReel");
                RetractClip = TraversalShared.Wav.Load(Res("grapple_retract.wav"), "GrappleRetract");
                EmptyClip = TraversalShared.Wav.Load(Res("grapple_empty.wav"), "GrappleEmpty");
                // One line reports which assets are non-null, so a partial load is visible in the
                // log.
                Plugin.Log.LogInfo($"Grapple: assets loaded (gun {GunAsset != null}, hook {HookAsset != null}, cable {CableMat != null}, "
                    + $"sounds {FireClip != null}/{HitClip != null}/{ReelClip != null}/{RetractClip != null}/{EmptyClip != null}, icon {Icon != null}).");
            }
            catch (Exception e)
            {
                // Properties assigned before the exception keep their values and later ones stay
                // null; if GunAsset is among the null ones, BuildPrefab logs and builds nothing.
                Plugin.Log.LogError($"Grapple: assets failed to load: {e}");
            }
        }

        private static Stream Res(string name)
        {
            // The resource name is the namespace prefix plus the file name, for example
            // "grapple_fire.wav" becomes "GrappleHook.grapple_fire.wav"; the call returns null
            // when no resource has that name.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("GrappleHook." + name);
        }

        // ------------------------------------------------------------------ prefab

        internal static void BuildPrefab()
        {
            // A successful build sets Prefab, so this makes repeated calls harmless.
            if (Prefab != null)
            {
                return;
            }

            GameObject model = GunAsset;
            if (model == null)
            {
                Plugin.Log.LogError("Grapple: no model, so no item.");
                return;
            }

            // The network manager supplies both the prefab list searched for a template and the
            // registration that lets clients spawn the gun.
            NetworkManager net = NetworkManager.Singleton;
            if (net == null)
            {
                Plugin.Log.LogError("Grapple: no NetworkManager at GameNetworkManager.Start.");
                return;
            }

            // Base it on a vanilla item so everything it does not define is the game's own
            // behaviour: where it shows in the hand, how it sits in a bag and how it lands.
            // The named templates are tried in order, then any one-handed item.
            List<GrabbableObject> candidates = net.NetworkConfig.Prefabs.Prefabs
                .Select(p => p.Prefab != null ? p.Prefab.GetComponent<GrabbableObject>() : null)
                .Where(g => g != null && g.itemProperties != null)
                .ToList();
            // Each name in Templates is tried in order, taking the first prefab whose itemName
            // matches, and the first hit wins. For example, with no "Pro-flashlight" but a
            // "Flashlight", the flashlight is used. Only if no name matches does any item that is
            // not two-handed serve.
            GrabbableObject template =
                Templates.Select(n => candidates.FirstOrDefault(g => g.itemProperties.itemName == n))
                         .FirstOrDefault(g => g != null)
                ?? candidates.FirstOrDefault(g => !g.itemProperties.twoHanded);
            if (template == null)
            {
                Plugin.Log.LogError("Grapple: no vanilla item to base the gun on.");
                return;
            }

            // The container must be inactive before root is parented under it, so the added
            // components do not start on the template.
            _container = new GameObject("GrappleHook.Prefabs");
            _container.SetActive(false);
            _container.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_container);

            GameObject root = new GameObject("GrappleHookGun");
            root.transform.SetParent(_container.transform, false);
            root.layer = template.gameObject.layer;
            root.tag = template.gameObject.tag;

            NetworkObject networkObject = root.AddComponent<NetworkObject>();
            // GlobalObjectIdHash is not public, so it is set through reflection. Host and clients
            // must agree on this value for a spawned gun to match the same prefab, which is why it
            // comes from a fixed string rather than from the object.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
                       .SetValue(networkObject, StableHash("modmaker.lethalcompany.grapplehook.GrappleHookGun"));

            // The gun's own audio source, set up like the template's so it is heard the same way.
            AudioSource templateAudio = template.GetComponent<AudioSource>();
            AudioSource au = root.AddComponent<AudioSource>();
            au.playOnAwake = false;
            if (templateAudio != null)
            {
                Mixer = templateAudio.outputAudioMixerGroup;
                au.outputAudioMixerGroup = templateAudio.outputAudioMixerGroup;
                au.spatialBlend = templateAudio.spatialBlend;              // 3D, so another player hears where it is
                au.rolloffMode = templateAudio.rolloffMode;
                au.minDistance = templateAudio.minDistance;
                // The range is the template's maxDistance, or 30 if that is smaller, so the gun is
                // never heard over a shorter distance than that.
                au.maxDistance = Mathf.Max(templateAudio.maxDistance, 30f);
                au.dopplerLevel = templateAudio.dopplerLevel;
                au.volume = templateAudio.volume;
                // A custom rolloff curve is copied across so the sound falls off the same way.
                if (templateAudio.rolloffMode == AudioRolloffMode.Custom)
                {
                    au.SetCustomCurve(AudioSourceCurveType.CustomRolloff, templateAudio.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                }
            }

            // The model is placed by HoldTurn and HoldSeat, and every child takes the root's layer
            // so the whole gun is on the template's layer.
            GameObject g = UnityEngine.Object.Instantiate(GunAsset, root.transform, false);
            g.name = "Model";
            g.transform.localRotation = HoldTurn;
            g.transform.localPosition = HoldSeat;
            foreach (Transform t in g.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = root.layer;
            }

            // Grab collider around the gun model.
            BoxCollider box = root.AddComponent<BoxCollider>();
            // The offset is measured in model space, so it is rotated by HoldTurn and shifted by
            // HoldSeat to put the grab box where the model sits under the root.
            box.center = HoldSeat + HoldTurn * new Vector3(-0.018f, -0.002f, 0.147f);
            box.size = new Vector3(0.212f, 0.398f, 0.103f);
            // The grab box is a trigger only if the template has a collider and that collider is a
            // trigger.
            box.isTrigger = template.GetComponent<Collider>() != null && template.GetComponent<Collider>().isTrigger;

            ScanNodeProperties node = template.GetComponentInChildren<ScanNodeProperties>(true);
            if (node != null)
            {
                // The scan node is copied from the template, so it keeps the template's setup;
                // only its position, texts, value and type are changed.
                ScanNodeProperties scanNode = UnityEngine.Object.Instantiate(node.gameObject, root.transform, false)
                                                          .GetComponent<ScanNodeProperties>();
                scanNode.transform.localPosition = box.center;
                scanNode.headerText = "Grapple hook";
                scanNode.subText = "Air-powered. Hook it and hold on.";
                scanNode.scrapValue = 0;
                scanNode.nodeType = 0;
            }

            // The item data: a copy of the template's, then adjusted.
            Item props = template.itemProperties;
            // Instantiating the template's Item gives a separate object, so the edits below leave
            // the vanilla item's data unchanged.
            Item = UnityEngine.Object.Instantiate(props);
            Item.name = "GrappleHookItem";
            Item.itemName = "Grapple hook";
            if (Icon != null)
            {
                Item.itemIcon = Icon; // this is what the shop card shows
            }
            Item.spawnPrefab = root;
            Item.isScrap = false;
            // Both bounds are set to zero, so no scrap value range is left from the template.
            Item.maxValue = Item.minValue = 0;          // no scrap roll
            Item.creditsWorth = Plugin.Price.Value;
            Item.highestSalePercentage = 80;
            Item.twoHanded = false;
            Item.twoHandedAnimation = false;
            Item.requiresBattery = true;
            Item.batteryUsage = 1f;
            Item.itemIsTrigger = false;
            Item.automaticallySetUsingPower = false;
            Item.isConductiveMetal = true;
            Item.isDefensiveWeapon = false;
            Item.holdButtonUse = false;
            Item.syncUseFunction = false;
            Item.saveItemVariable = true;
            Item.canBeGrabbedBeforeGameStart = true;
            // Variants, spawn groups and tooltips are emptied so nothing here still refers to the
            // template's meshes, materials, spawn groups or tooltips.
            Item.meshVariants = new Mesh[0];
            Item.materialVariants = new Material[0];
            Item.spawnPositionTypes = new List<ItemGroup>();
            Item.toolTips = new string[0];
            Item.weight = 1.08f;
            Item.verticalOffset = 0.06f;
            Item.restingRotation = new Vector3(0f, 0f, 90f);

            GrappleItem gi = root.AddComponent<GrappleItem>();
            gi.itemProperties = Item;
            gi.grabbable = true;
            gi.grabbableToEnemies = true;
            gi.isInFactory = false;
            gi.scrapValue = 0;
            gi.mainObjectRenderer = g.GetComponentInChildren<MeshRenderer>();
            gi.insertedBattery = new Battery(false, 1f);

            // Prefab is set before registration, so if registration throws, later build attempts
            // still return early instead of building a second root.
            Prefab = root;

            // The prefab has to be in the network list before any spawn of it, on host and on
            // clients alike.
            net.AddNetworkPrefab(root);
            RegisterWithLethalLib();
            Plugin.Log.LogInfo($"Grapple: item built from \"{props.itemName}\" (hold anim {Item.grabAnim}).");
        }

        private static void RegisterWithLethalLib()
        {
            if (_shopRegistered)
            {
                return;
            }

            // "info <item>" in the terminal shows this.
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = "GrappleHookInfo";
            node.clearPreviousText = true;
            node.displayText =
                "GRAPPLE HOOK\n\nAn air-powered hook on a steel cable. Aim and press [LMB].\n\n"
                + "Hook a wall or ceiling and the cable reels you across. Press [LMB] or jump to let go early.\n"
                + "Hook a piece of scrap and it flies to your feet. Hook a body and you drag it to you.\n\n"
                + "4 shots per tank. Charge it on the ship. Falls after you let go still hurt.\n\n";

            // The shop price is read from the config here; ApplyPrice changes it afterwards.
            LethalLib.Modules.Items.RegisterShopItem(Item, null, null, node, Plugin.Price.Value);
            _shopRegistered = true;
        }

        internal static void ApplyPrice(int price)
        {
            // A zero or negative price is ignored, and the current price stays.
            if (Item == null || price <= 0)
            {
                return;
            }
            Item.creditsWorth = price;

            // The terminal holds its own copy of the list.
            Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
            // With no Terminal in the scene, only the item data gets the new price.
            if (t?.buyableItemsList == null)
            {
                return;
            }
            foreach (Item it in t.buyableItemsList)
            {
                // Entries are matched by item name rather than by reference, so every terminal
                // entry with this name gets the price.
                if (it != null && it.itemName == Item.itemName)
                {
                    it.creditsWorth = price;
                }
            }
        }

        // ------------------------------------------------------------------ spawning

        internal static string Spawn(PlayerControllerB player)
        {
            // A null return means nothing was spawned; otherwise the returned text reports the
            // spawn.
            if (Prefab == null || player == null)
            {
                return null;
            }

            // A little ahead of the player and slightly above the floor.
            Vector3 at = player.transform.position + player.transform.forward * 1.2f + Vector3.up * 0.5f;
            RoundManager rm = RoundManager.Instance;
            // Without a round manager or its scrap container, the gun is placed at the scene root.
            Transform parent = rm != null && rm.spawnedScrapContainer != null ? rm.spawnedScrapContainer : null;

            GameObject go = UnityEngine.Object.Instantiate(Prefab, at, Quaternion.identity, parent);
            go.SetActive(true);
            GrabbableObject gi = go.GetComponent<GrabbableObject>();
            if (gi != null)
            {
                gi.fallTime = 0f; // lands, does not float
            }
            // In Netcode only the server or host may spawn network objects; false is the
            // destroy-with-scene flag.
            go.GetComponent<NetworkObject>().Spawn(false);
            Plugin.Log.LogInfo($"Grapple: gun spawned at {at} (Mod Menu).");
            return "spawned a grapple hook";
        }

        private static uint StableHash(string s)
        {
            // It must match on every client, and every client runs the same build.
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // MD5 output is fixed by its standard, so the first four bytes of the digest give
                // the same id on every client running the same string.
                return BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)), 0);
            }
        }

        /// <summary>
        /// Names compared against itemName in BuildPrefab, in order of preference.
        /// </summary>
        private static readonly string[] Templates = { "Pro-flashlight", "Flashlight", "Walkie-talkie" };

        // How the gun model sits relative to the item's root.
        private static readonly Quaternion HoldTurn = Quaternion.LookRotation(Vector3.up, Vector3.right);
        /// <summary>
        /// Local offset of the model from the item root; the grab box and scan node are placed from
        /// it as well.
        /// </summary>
        private static readonly Vector3 HoldSeat = new Vector3(0.045f, 0.11f, 0.02f);
    }
}
