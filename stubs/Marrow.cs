// Stand-in for the game's library (Il2CppSLZ.Marrow and its sub-namespaces): the player rig, hands,
// inventory slots, guns, XR action maps, crates, spawning and level streaming, holding the state
// the mod reads and writes and answering its calls plainly. The game's own simulation is not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using UnityEngine.XR;

namespace Il2CppSLZ.Marrow
{
    public class Hand : MonoBehaviour
    {
        /// <summary>What the hand holds, or null.</summary>
        public GameObject m_CurrentAttachedGO;
    }

    public class Health
    {
        public float curr_Health = 100f, max_Health = 100f;
    }

    public class RigManager : MonoBehaviour
    {
        public Health health = new Health();
        public Inventory inventory;
        public string AvatarBarcode { get; private set; } = "";
        public void SwapAvatarCrate(Barcode barcode, bool commit = false, Action<bool> callback = null)
        {
            // Swaps at once and reports success to the callback within the same call, with commit
            // left unused, whereas the game loads the avatar crate asynchronously and calls back
            // when the swap completes.
            AvatarBarcode = barcode.ID;
            callback?.Invoke(true);
        }
    }

    public class PhysicsRig : MonoBehaviour { }

    public class OpenControllerRig : MonoBehaviour
    {
        public bool IsReady { get; private set; }
        /// <summary>Called by the game once the rig is built.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMarrowReady() { IsReady = true; }
    }

    public class Inventory : MonoBehaviour
    {
        public SlotContainer[] bodySlots = new SlotContainer[0];
    }

    public class SlotContainer : MonoBehaviour
    {
        public InventorySlotReceiver inventorySlotReceiver;
    }

    /// <summary>A body slot: it holds its item still (kinematic) until a hand takes it.</summary>
    public class InventorySlotReceiver : MonoBehaviour
    {
        public GameObject storedItem;

        /// <summary>The hand takes the stored item.</summary>
        public void OnHandGrab(Hand hand)
        {
            if (storedItem == null || hand.m_CurrentAttachedGO != null) return;
            hand.m_CurrentAttachedGO = storedItem;
            storedItem.GetComponent<Rigidbody>().isKinematic = false;
            storedItem.transform.position = hand.transform.position;
            storedItem = null;
        }

        /// <summary>The hand's item goes back into this slot.</summary>
        public void StoreItem(Hand hand)
        {
            GameObject item = hand.m_CurrentAttachedGO;
            if (item == null || storedItem != null) throw new InvalidOperationException("slot cannot take the item");
            hand.m_CurrentAttachedGO = null;
            item.transform.position = transform.position;
            item.GetComponent<Rigidbody>().isKinematic = true;
            storedItem = item;
        }
    }

    public class MagazineState
    {
        public int AmmoCount;
    }

    public class Magazine : MonoBehaviour
    {
        public MagazineState magazineState;
    }

    public class AmmoPlug
    {
        public Magazine magazine;
    }

    public class AmmoSocket
    {
        public AmmoPlug _magazinePlug;
    }

    public class Gun : MonoBehaviour
    {
        public int capacity = 12;
        public MagazineState magazineState;
        public AmmoSocket ammoSocket = new AmmoSocket();
        public bool chambered;
        public int shotsFired;

        public bool HasMagazine() => magazineState != null;
        /// <summary>Seats a full magazine.</summary>
        public void InstantLoadAsync()
        {
            var mag = new GameObject(name + " magazine").AddComponent<Magazine>();
            mag.transform.SetParent(transform, false);
            mag.magazineState = magazineState = new MagazineState { AmmoCount = capacity };
            ammoSocket._magazinePlug = new AmmoPlug { magazine = mag };
        }
        /// <summary>Pulls a round from the magazine into the chamber.</summary>
        public void CompleteSlidePull()
        {
            if (!chambered && magazineState != null && magazineState.AmmoCount > 0) { magazineState.AmmoCount--; chambered = true; }
        }
        public void CompleteSlideReturn() { }
        /// <summary>Fires the chambered round and chambers the next; an emptied magazine drops out.</summary>
        public void Fire()
        {
            if (!chambered) return;
            shotsFired++;
            chambered = false;
            CompleteSlidePull();
            if (magazineState != null && magazineState.AmmoCount == 0 && !chambered) { magazineState = null; ammoSocket._magazinePlug = null; }
        }
    }

    public class AmmoInventory : MonoBehaviour
    {
        public static AmmoInventory Instance { get; set; }
        public Dictionary<string, int> _groupCounts = new Dictionary<string, int>();
    }
}

namespace Il2CppSLZ.Marrow.Input
{
    public enum XRControllerType { Generic = 0, Touch = 1, Index = 2 }

    public class XRDevice : Il2CppObjectBase
    {
        public UnityEngine.XR.InputDevice _xrDevice;
        public InputDeviceCharacteristics _Characteristics_k__BackingField;
        public bool _IsConnected_k__BackingField;
        public InputDeviceCharacteristics Characteristics => _Characteristics_k__BackingField;
        public bool IsConnected => _IsConnected_k__BackingField;
        public bool IsInitialized { get; private set; }
        public bool IsTracked { get; private set; }
        /// <summary>No headset tracks this device.</summary>
        public bool IsTracking { [MethodImpl(MethodImplOptions.NoInlining)] get { return false; } }

        /// <summary>Reads the device state back from the underlying input device.</summary>
        public void Refresh()
        {
            IsInitialized = _xrDevice.m_Initialized;
            _xrDevice.TryGetFeatureValue(new InputFeatureUsage<bool>("IsTracked"), out bool tracked);
            IsTracked = tracked;
        }
    }

    public class XRController : XRDevice
    {
        public XRControllerType Type { get; set; }
        public Vector2 Joystick2DAxis { get; set; }
        public bool Joystick2DClick { get; set; }
        public bool AButton { get; set; }
        public bool AButtonDown { get; set; }
        public bool AButtonUp { get; set; }
        public bool BButton { get; set; }
        public bool BButtonDown { get; set; }
        public bool BButtonUp { get; set; }
        public float Grip { get; set; }
        public float GripForce { get; set; }
        public bool GripButton { get; set; }
        public bool GripButtonDown { get; set; }
        public bool GripButtonUp { get; set; }
        public float Trigger { get; set; }
    }

    public class ControllerActionMap : XRController
    {
        public Vector3 _position;
        public Quaternion _rotation = Quaternion.identity;
    }

    public class LeftControllerActionMap : ControllerActionMap { }
    public class RightControllerActionMap : ControllerActionMap { }

    public class HmdActionMap : XRDevice
    {
        public Quaternion _rotation = Quaternion.identity;
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public class XRApi : Il2CppObjectBase
    {
        public XRDevice HMD { get; set; } = new HmdActionMap();
        public XRDevice LeftController { get; set; } = new LeftControllerActionMap();
        public XRDevice RightController { get; set; } = new RightControllerActionMap();
        public bool LoaderInitialized { get; private set; }

        sealed class __c__DisplayClass12_0
        {
            /// <summary>Whether the XR loader started a headset: none is attached.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool _InitializeXRLoader_b__0() => false;
        }

        public void InitializeXRLoader() { LoaderInitialized = new __c__DisplayClass12_0()._InitializeXRLoader_b__0(); }
    }

    public static class MarrowGame
    {
        public static XRApi xr { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class InteractableHost : MonoBehaviour { }
    public class Seat : MonoBehaviour
    {
        public RigManager rigManager;
    }
    public class SteeringWheel : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable
    {
        public SpawnableCrateReference crateRef;
        public object policyData;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        /// <summary>
        /// Destroys the object outright in this stub, whereas the game's Poolee returns the object
        /// to its pool for reuse.
        /// </summary>
        public void Despawn() => UnityEngine.Object.Destroy(gameObject);
    }

    public static class AssetSpawner
    {
        static readonly HashSet<string> registered = new HashSet<string>();
        public static void Register(Spawnable spawnable) => registered.Add(spawnable.crateRef.Barcode.ID);

        /// <summary>Creates the crate's object at the pose and hands it to the callback.</summary>
        public static void Spawn(Spawnable spawnable, Vector3 position, Quaternion rotation, Vector3? scale,
            bool ignorePolicy, int? groupID, Action<GameObject> spawnCallback)
        {
            string id = spawnable.crateRef.Barcode.ID;
            if (!registered.Contains(id)) throw new InvalidOperationException("spawnable not registered: " + id);
            var crate = AssetWarehouse.Instance?.GetCrates().OfType<SpawnableCrate>().FirstOrDefault(c => c.Barcode.ID == id);
            if (crate == null) throw new KeyNotFoundException("no crate " + id);
            GameObject go = crate.MainAsset != null ? crate.MainAsset() : new GameObject(crate.Title);
            go.transform.position = position;
            go.transform.rotation = rotation;
            if (go.GetComponent<Poolee>() == null) go.AddComponent<Poolee>();
            spawnCallback?.Invoke(go);
        }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID { get; }
        public Barcode(string id) { ID = id; }
        public override string ToString() => ID;
    }

    public class Pallet
    {
        public string Title { get; set; }
    }

    public class Crate : Il2CppObjectBase
    {
        public Barcode Barcode { get; set; }
        public string Title { get; set; }
        public Pallet Pallet { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public bool Redacted { get; set; }
    }

    public class SpawnableCrate : Crate
    {
        /// <summary>Builds the object a spawn places; without it a bare object of the title is made.</summary>
        public Func<GameObject> MainAsset { get; set; }
    }
    public class LevelCrate : Crate { }
    public class AvatarCrate : Crate { }

    public class SpawnableCrateReference
    {
        public Barcode Barcode { get; }
        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }
    }

    public class LevelCrateReference
    {
        public Barcode Barcode { get; }
        public LevelCrateReference(Barcode barcode) { Barcode = barcode; }
    }

    public class AssetWarehouse
    {
        readonly List<Crate> crates = new List<Crate>();
        public static AssetWarehouse Instance { get; set; }
        public void AddCrate(Crate crate) => crates.Add(crate);
        public List<Crate> GetCrates() => crates;
    }

    /// <summary>Imported by the mod under an alias; nothing of it is reached.</summary>
    public static class Catalog { }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public static class SceneStreamer
    {
        /// <summary>Raised with the level and loading-screen barcodes; the host loads the level.</summary>
        public static event Action<Barcode, Barcode> LoadRequested;
        public static void Load(Barcode levelBarcode, Barcode loadLevelBarcode)
        {
            // This stub loads nothing itself: it only forwards the barcodes to the host's handler
            // and throws when none is attached, whereas the game's SceneStreamer performs the
            // level load.
            if (LoadRequested == null) throw new InvalidOperationException("no level loader");
            LoadRequested(levelBarcode, loadLevelBarcode);
        }
    }

    /// <summary>Imported by the mod under an alias; nothing of it is reached.</summary>
    public static class MarrowSceneManager { }
    /// <summary>Imported by the mod under an alias; nothing of it is reached.</summary>
    public class MarrowScene { }
}

// Namespaces the mod imports without reaching anything in them.
namespace Il2CppSLZ.Marrow.Extensions { internal static class NamespaceMarker { } }
namespace Il2CppSLZ.Marrow.IO { internal static class NamespaceMarker { } }
namespace Il2CppSLZ.Marrow.Zones { internal static class NamespaceMarker { } }
