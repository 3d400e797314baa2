// Stand-in for the game's managers (the game's own assembly): the round, the HUD, the network and menu
// managers. Plain: their Start and OnDestroy run where the game runs them, so the plug-in's patches do.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public static int FloorMask => LayerMask.GetMask("Default", "Room", "Colliders");

    public PlayerControllerB[] allPlayerScripts;
    public Camera activeCamera;
    public int collidersAndRoomMaskAndDefault = FloorMask;
    /// <summary>The ship's room: items in it are saved and are not loose (stand-in only).</summary>
    public Bounds shipBounds;
    public Vector3 shipItemSpot;

    private void Awake() => Instance = this;

    /// <summary>The lobby starts: the host brings back the saved ship's items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (Unity.Netcode.NetworkManager.Singleton.IsServer) Game.LoadShipItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    /// <summary>Every noise that monsters could hear, oldest first (stand-in only).</summary>
    public static readonly List<string> Noises = new();
    public Transform spawnedScrapContainer;

    private void Awake() => Instance = this;

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false) =>
        Noises.Add($"noise at {noisePosition}, range {noiseRange:0.#} m{(noiseIsInsideClosedShip ? ", in the ship" : "")}");
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public string[] controlTips = new string[0];
    public string lastTip;

    private void Awake() => Instance = this;

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) => controlTips = allLines;
    public void ClearControlTips() => controlTips = new string[0];

    public void DisplayTip(string headerText, string bodyText)
    {
        lastTip = $"{headerText}: {bodyText}";
        Debug.Log($"Tip: {lastTip}");
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Debug.Log("Game: network manager ready.");
}

public class MenuManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Debug.Log("Game: main menu.");
}
