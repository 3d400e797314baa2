// Stand-in for the game's start, its level and its own replication (stand-in only: the game has no
// such class). It boots the game as the real one does (network manager with the vanilla item
// prefabs, the menu), builds the same level on every peer, hosts, joins and leaves lobbies, carries
// each player's moves, grabs, drops, pockets, deaths and battery syncs to the other peers, and saves
// and loads the ship's items.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Game
{
    public const string PositionMsg = "Game.Position", GrabMsg = "Game.Grab", PocketMsg = "Game.Pocket", DropMsg = "Game.Drop",
        DeathMsg = "Game.Death", BatteryMsg = "Game.Battery", RosterMsg = "Game.Roster";
    private const int Slots = 4;

    /// <summary>One replicated event, the same shape for every kind.</summary>
    public struct Sync
    {
        public ulong Player, Item;
        public Vector3 Position;
        public Quaternion Turn, Look;
        public int Value;
    }

    /// <summary>What the game's own terminal sells.</summary>
    internal static Item[] Store;

    /// <summary>Where the host saves the ship's items: a setting.</summary>
    public static string SavePath { get; set; } = "game.save";
    public static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
    private static NetworkManager Net => NetworkManager.Singleton;

    /// <summary>The game starts: its network manager with the vanilla items, then the main menu.</summary>
    public static void Boot()
    {
        var net = new GameObject("NetworkManager");
        Object.DontDestroyOnLoad(net);
        var manager = net.AddComponent<NetworkManager>();
        manager.OnClientConnectedCallback += id => Roster(id, true);
        manager.OnClientDisconnectCallback += id => Roster(id, false);
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);
        manager.AddNetworkPrefab(ItemPrefab<GrabbableObject>(prefabs, "Flashlight", 15, battery: true));
        manager.AddNetworkPrefab(ItemPrefab<GrabbableObject>(prefabs, "Pro-flashlight", 25, battery: true));
        manager.AddNetworkPrefab(ItemPrefab<WalkieTalkie>(prefabs, "Walkie-talkie", 12, battery: true));
        manager.AddNetworkPrefab(ItemPrefab<GrabbableObject>(prefabs, "Metal sheet", 0, battery: false));
        Store = manager.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab.GetComponent<GrabbableObject>().itemProperties).Where(i => i.creditsWorth > 0).ToArray();
        var game = new GameObject("GameNetworkManager");
        Object.DontDestroyOnLoad(game);
        game.AddComponent<GameNetworkManager>();
        game.AddComponent<IngamePlayerSettings>();
        MainMenu();
        Engine.Frame();
    }

    private static GameObject ItemPrefab<T>(GameObject under, string name, int price, bool battery) where T : GrabbableObject
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Props"), tag = "PhysicsProp" };
        go.transform.SetParent(under.transform, false);
        go.AddComponent<NetworkObject>().Hash = name.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u);
        var audio = go.AddComponent<AudioSource>();
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Custom;
        audio.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve());
        audio.maxDistance = 20f;
        go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.3f, 0.5f);
        var node = new GameObject("ScanNode") { layer = LayerMask.NameToLayer("ScanNode") };
        node.transform.SetParent(go.transform, false);
        node.AddComponent<ScanNodeProperties>().headerText = name;
        node.AddComponent<BoxCollider>().isTrigger = true;
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.creditsWorth = price;
        item.isScrap = price == 0;
        item.requiresBattery = battery;
        item.verticalOffset = 0.15f;
        item.spawnPrefab = go;
        var grabbable = go.AddComponent<T>();
        grabbable.itemProperties = item;
        if (battery) grabbable.insertedBattery = new Battery(false, 1f);
        return go;
    }

    // ---- lobbies ----

    public static bool Host(int port) => Open(port, () => Net.StartHost());
    public static bool Join(int port) => Open(port, () => Net.StartClient());

    private static bool Open(int port, Func<bool> start)
    {
        Net.Shutdown();
        Engine.LeaveScene();
        Net.Port = port;
        if (!start())
        {
            MainMenu();
            return false;
        }
        BuildLevel(Net.LocalClientId);
        return true;
    }

    /// <summary>Back to the main menu: the network shut down and the lobby's objects destroyed.</summary>
    public static void Leave()
    {
        Net.Shutdown();
        Engine.LeaveScene();
        MainMenu();
    }

    private static void MainMenu() => new GameObject("MenuManager").AddComponent<MenuManager>();

    /// <summary>The same level on every peer: floor, a wall and a ceiling to hook, a loose item, a dead
    /// crewmate, the ship with its terminal and charger, and the player slots.</summary>
    private static void BuildLevel(ulong local)
    {
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.shipBounds = new Bounds(new Vector3(0f, 2.5f, -6f), new Vector3(12f, 5f, 12f));
        round.shipItemSpot = new Vector3(-2f, 0f, -4.5f);
        new GameObject("RoundManager").AddComponent<RoundManager>().spawnedScrapContainer = new GameObject("Scrap").transform;
        new GameObject("HUDManager").AddComponent<HUDManager>();
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        Box("Wall", new Vector3(0f, 5f, 20.5f), new Vector3(40f, 10f, 1f));
        Box("Ceiling", new Vector3(20f, 12.5f, 0f), new Vector3(16f, 1f, 16f));

        new GameObject("Terminal").AddComponent<Terminal>();
        new GameObject("ItemCharger").AddComponent<ItemCharger>();

        var sheet = Net.NetworkConfig.Prefabs.Prefabs.First(p => p.Prefab.name == "Metal sheet").Prefab;
        Object.Instantiate(sheet, new Vector3(6f, 0.15f, 4f), Quaternion.identity).GetComponent<NetworkObject>().SpawnInScene(10);
        DeadBody(new Vector3(-8f, 0f, 6f));

        round.allPlayerScripts = Enumerable.Range(0, Slots).Select(i => Player((ulong)i, local)).ToArray();
        var me = round.allPlayerScripts.FirstOrDefault(p => p.actualClientId == local);
        GameNetworkManager.Instance.localPlayerController = me;
        round.activeCamera = me?.gameplayCamera;
        round.allPlayerScripts[0].isPlayerControlled = true;
        if (me != null) me.isPlayerControlled = true;

        On(PositionMsg, s =>
        {
            var p = PlayerOf(s.Player);
            if (p == null || p == Local) return;
            p.transform.SetPositionAndRotation(s.Position, s.Turn);
            p.gameplayCamera.transform.localRotation = s.Look;
        });
        On(GrabMsg, s => { if (ItemOf(s.Item) is { } item) PlayerOf(s.Player)?.Grab(item); });
        On(PocketMsg, s => { if (ItemOf(s.Item) is { } item) PlayerOf(s.Player)?.Pocket(item); });
        On(DropMsg, s => { if (ItemOf(s.Item) is { } item) PlayerOf(s.Player)?.Drop(item, s.Position); });
        On(DeathMsg, s => PlayerOf(s.Player)?.Die());
        On(BatteryMsg, s => ItemOf(s.Item)?.SetBattery(s.Value));
        On(RosterMsg, s =>
        {
            foreach (var p in round.allPlayerScripts) p.isPlayerControlled = (s.Value >> (int)p.actualClientId & 1) == 1 && !p.isPlayerDead;
        });
    }

    private static void Box(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Room") };
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
    }

    private static void DeadBody(Vector3 at)
    {
        var body = new GameObject("DeadBody");
        body.transform.position = at;
        var info = body.AddComponent<DeadBodyInfo>();
        info.bodyParts = new[] { ("Chest", 0f), ("Head", 0.8f), ("Legs", -0.8f) }.Select(p =>
        {
            var part = new GameObject(p.Item1) { layer = LayerMask.NameToLayer("PlayerRagdoll") };
            part.transform.SetParent(body.transform, false);
            part.transform.localPosition = new Vector3(0f, 0.3f, p.Item2);
            part.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.3f, 0.6f);
            return part.AddComponent<Rigidbody>();
        }).ToArray();
        var grab = new GameObject("RagdollGrabbableObject");
        grab.transform.position = at;
        var net = grab.AddComponent<NetworkObject>();
        var ragdoll = grab.AddComponent<RagdollGrabbableObject>();
        ragdoll.ragdoll = info;
        ragdoll.itemProperties = ScriptableObject.CreateInstance<Item>();
        ragdoll.itemProperties.itemName = "Body";
        info.grabBodyObject = ragdoll;
        net.SpawnInScene(11);
    }

    /// <summary>Slot N is client N, standing in the ship facing the wall.</summary>
    private static PlayerControllerB Player(ulong slot, ulong local)
    {
        var go = new GameObject($"Player{slot}") { layer = LayerMask.NameToLayer("Player") };
        go.transform.position = new Vector3(-3f + 2f * slot, 0f, -6f);
        var player = go.AddComponent<PlayerControllerB>();
        player.actualClientId = slot;
        player.thisController = go.AddComponent<CharacterController>();
        var eye = new GameObject("Camera") { tag = slot == local ? "MainCamera" : "Untagged" };
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = eye.AddComponent<Camera>();
        var hand = new GameObject("ItemHolder");
        hand.transform.SetParent(eye.transform, false);
        hand.transform.localPosition = new Vector3(0.25f, -0.25f, 0.45f);
        player.localItemHolder = hand.transform;
        go.AddComponent<NetworkObject>().SpawnInScene(1 + slot);
        return player;
    }

    // ---- replication ----

    private static PlayerControllerB PlayerOf(ulong id) => StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p.actualClientId == id);

    private static GrabbableObject ItemOf(ulong id) =>
        Net.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && o != null ? o.GetComponentInChildren<GrabbableObject>() : null;

    /// <summary>A client tells the host; the host tells every client but the one it came from.</summary>
    public static void Send(string name, Sync s, ulong except = ulong.MaxValue)
    {
        if (Net == null || !Net.IsListening) return;
        var w = new FastBufferWriter(128, Allocator.Temp);
        w.WriteValueSafe(s);
        if (!Net.IsServer) Net.CustomMessagingManager.SendNamedMessage(name, NetworkManager.ServerClientId, w);
        else Net.CustomMessagingManager.SendNamedMessage(name, Net.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId && c != except).ToList(), w);
    }

    private static void On(string name, Action<Sync> apply) =>
        Net.CustomMessagingManager.RegisterNamedMessageHandler(name, (sender, r) =>
        {
            r.ReadValueSafe(out Sync s);
            if (Net.IsServer) Send(name, s, sender);
            apply(s);
        });

    /// <summary>Host: a client came or went; every peer learns which slots are played.</summary>
    private static void Roster(ulong client, bool joined)
    {
        var player = PlayerOf(client);
        if (player != null) player.isPlayerControlled = joined;
        Debug.Log($"Game: client {client} {(joined ? "joined" : "left")}.");
        int mask = StartOfRound.Instance?.allPlayerScripts.Where(p => p.isPlayerControlled).Sum(p => 1 << (int)p.actualClientId) ?? 1;
        Send(RosterMsg, new Sync { Value = mask });
    }

    // ---- the save ----

    /// <summary>Host: writes the ship's items, each with its saved value.</summary>
    public static string Save()
    {
        if (!Net.IsServer) return "Only the host saves.";
        var lines = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom && g.NetworkObject is { IsSpawned: true, InScene: false })
            .Select(g => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}", g.NetworkObject.Hash,
                g.transform.position.x, g.transform.position.y, g.transform.position.z,
                g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0)).ToList();
        File.WriteAllLines(SavePath, lines);
        return $"Saved {lines.Count} ship items to {SavePath}.";
    }

    /// <summary>Host, as a lobby starts: spawns the saved items and gives each its saved value.</summary>
    internal static void LoadShipItems()
    {
        if (!File.Exists(SavePath)) return;
        foreach (var line in File.ReadAllLines(SavePath))
        {
            var f = line.Split(' ');
            var prefab = Net.NetworkConfig.Prefabs.Prefabs.FirstOrDefault(p => p.Prefab.GetComponent<NetworkObject>().Hash == uint.Parse(f[0]))?.Prefab;
            if (prefab == null) continue;
            var at = new Vector3(float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture));
            var go = Object.Instantiate(prefab, at, Quaternion.identity);
            go.GetComponent<NetworkObject>().Spawn();
            var item = go.GetComponent<GrabbableObject>();
            if (item.itemProperties.saveItemVariable) item.LoadItemSaveData(int.Parse(f[4]));
        }
        Debug.Log($"Game: ship items loaded from {SavePath}.");
    }
}
