// Stand-in for the game's items (the game's own assembly): item data, grabbable objects with their
// battery, landing and hand-following, the scan node, dead bodies and the walkie-talkie. Plain: only
// the fields the plug-in reads and the behaviour that makes its overrides run where the game would.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
    public string grabAnim = "HoldOneHanded";
    public bool isScrap, twoHanded, twoHandedAnimation, requiresBattery, itemIsTrigger, automaticallySetUsingPower;
    public bool isConductiveMetal, isDefensiveWeapon, holdButtonUse, syncUseFunction, saveItemVariable, canBeGrabbedBeforeGameStart;
    public int maxValue, minValue, creditsWorth, highestSalePercentage;
    public float batteryUsage, weight = 1f, verticalOffset;
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public List<ItemGroup> spawnPositionTypes = new();
    public string[] toolTips = new string[0];
    public Vector3 restingRotation;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int scrapValue, nodeType;
}

public class GrabbableObject : NetworkBehaviour
{
    private const float FallSeconds = 0.4f;

    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, deactivated;
    public bool isHeld, isHeldByEnemy, isPocketed, isInShipRoom, isInElevator, isInFactory = true;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Battery insertedBattery;
    public int scrapValue;
    public MeshRenderer mainObjectRenderer;
    /// <summary>1 when the item rests; below 1 it is falling to targetFloorPosition.</summary>
    public float fallTime = 1f;
    public Vector3 startFallingPosition, targetFloorPosition;

    public virtual void Start()
    {
        if (!isHeld) FallToGround();
    }

    public virtual void Update()
    {
        if (!isHeld && fallTime < 1f)
        {
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime / FallSeconds);
            transform.position = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
        }
        isInShipRoom = StartOfRound.Instance != null && StartOfRound.Instance.shipBounds.Contains(transform.position);
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null) transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
    }

    /// <summary>Falls from where it is to the floor below, as a dropped item does.</summary>
    public void FallToGround()
    {
        startFallingPosition = transform.position;
        float offset = itemProperties != null ? itemProperties.verticalOffset : 0f;
        targetFloorPosition = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var floor, 80f, StartOfRound.FloorMask, QueryTriggerInteraction.Ignore)
            ? floor.point + Vector3.up * offset : transform.position;
        fallTime = 0f;
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void EquipItem() => EnableItemMeshes(true);
    public virtual void PocketItem() => EnableItemMeshes(false);
    public virtual void DiscardItem() => EnableItemMeshes(true);
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }
    public virtual void ChargeBatteries() { }

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null) HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = enable;
    }

    /// <summary>The stock gate before a use: an item that needs a battery needs charge in it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UseItemBatteries() =>
        !itemProperties.requiresBattery || insertedBattery != null && !insertedBattery.empty && insertedBattery.charge > 0f;

    /// <summary>Sets the battery, in hundredths, on every peer; a battery filled is charged.</summary>
    public void SyncBatteryClientRpc(int charge)
    {
        Game.Send(Game.BatteryMsg, new Game.Sync { Item = NetworkObjectId, Value = charge });
        SetBattery(charge);
    }

    internal void SetBattery(int charge)
    {
        float c = Mathf.Clamp01(charge / 100f);
        bool filled = insertedBattery == null || c > insertedBattery.charge;
        insertedBattery ??= new Battery(true, 0f);
        insertedBattery.charge = c;
        insertedBattery.empty = c <= 0f;
        if (filled) ChargeBatteries();
    }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked;
}

public class DeadBodyInfo : MonoBehaviour
{
    public GrabbableObject grabBodyObject;
    public Rigidbody[] bodyParts;
    public Transform attachedTo;
}

public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
}

public class WalkieTalkie : GrabbableObject
{
    /// <summary>Plain: no walkie-talkie can be switched on in the stand-in game, so the radio carries nothing.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) { }
}
