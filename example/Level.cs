// The game's part, a plain stand-in of one loaded level: the player rig, a floor, a low wall with a
// ledge, loose props, a gun and melee items in the body slots, NPCs, a kart seat with a steering
// wheel and the ammo inventory. Tick does what the game does each frame with the controller state
// the mod wrote: walk by the left stick, pose camera and hands, grab and release, fire, seat.
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace TrueDesktopMod.Example
{
    public class Level
    {
        /// <summary>
        /// EyeHeight sets both the head body's height and the camera's local height (reset every
        /// Tick). WalkSpeed is metres per second at full stick. GrabRadius is the farthest a hand
        /// may be from a collider's bounding box and still grab it.
        /// </summary>
        public const float EyeHeight = 1.6f, WalkSpeed = 3f, GrabRadius = 0.3f;
        public string Name { get; private set; }
        public GameObject Rig { get; private set; }
        public Camera Camera { get; private set; }
        public OpenControllerRig ControllerRig { get; private set; }
        public Rigidbody Pelvis { get; private set; }
        public Seat Seat { get; private set; }
        /// <summary>
        /// Index 0 is the left hand and 1 the right; Tick pairs them with the left and right
        /// controller maps in that order, and Build publishes them to Player in the same order.
        /// </summary>
        public readonly Hand[] Hands = new Hand[2];
        /// <summary>
        /// Each hand's trigger and grip state from the previous Tick, so grabbing, releasing and
        /// firing react only on the frame a value crosses 0.5.
        /// </summary>
        readonly bool[] triggerPrev = new bool[2], gripPrev = new bool[2];
        /// <summary>
        /// A reused buffer for Hit; only the first 64 hits of one ray are looked at.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[64];
        /// <summary>
        /// Velocity, gravity, kinematic and collider state of every Rigidbody at build time, keyed
        /// by instance id; the host's State compares against it and prints only bodies that
        /// changed.
        /// </summary>
        public readonly Dictionary<int, (Vector3 vel, bool gravity, bool kinematic, bool colliders)> Start = new();
        /// <summary>
        /// The name of every object that existed at build time, keyed by instance id, so State can
        /// list what was spawned and what was removed since.
        /// </summary>
        public readonly Dictionary<int, string> StartObjects = new();

        /// <summary>
        /// With mass zero the box gets only a collider and stays fixed; with a mass it also gets a
        /// Rigidbody and an InteractableHost. A parent is set without keeping world position, so
        /// pos is local to it.
        /// </summary>
        static GameObject Box(string name, Vector3 pos, Vector3 size, float mass = 0f, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.AddComponent<BoxCollider>().size = size;
            // Loose bodies are grabbable, as the game marks them.
            if (mass > 0f) { go.AddComponent<Rigidbody>().mass = mass; go.AddComponent<InteractableHost>(); }
            return go;
        }

        /// <summary>A loose prop, NPC or tool as a crate or the level makes it.</summary>
        public static GameObject MakeItem(string title, string category)
        {
            // NPCs weigh 70, vehicles 150 and anything else 2. NPCs get a tall 0.5 by 1.8 by 0.4
            // box, all others a 0.3 cube.
            float mass = category == "NPCs" ? 70f : category == "Vehicles" ? 150f : 2f;
            var go = Box(title, Vector3.zero, category == "NPCs" ? new Vector3(0.5f, 1.8f, 0.4f) : new Vector3(0.3f, 0.3f, 0.3f), mass);
            if (category == "NPCs") { go.AddComponent<Poolee>(); go.AddComponent<AIBrain>(); }
            // A gun has InstantLoadAsync and CompleteSlidePull called as it is created, before
            // anything can hold it.
            if (category == "Guns") { var gun = go.AddComponent<Gun>(); gun.InstantLoadAsync(); gun.CompleteSlidePull(); }
            return go;
        }

        /// <summary>The warehouse the game fills from its installed pallets.</summary>
        public static AssetWarehouse Warehouse()
        {
            // Every crate shares one pallet, and every barcode is a fixed prefix plus the title
            // with spaces removed, e.g. "Go Kart" gives "Example.Core.Spawnable.GoKart".
            var wh = new AssetWarehouse();
            var pallet = new Pallet { Title = "Example Content" };
            string[,] spawnables = {
                { "Nimbus Gun", "Tools", "gadget" }, { "Spawn Gun", "Tools", "utility" }, { "M1911", "Guns", "pistol" },
                { "Baseball Bat", "Melee", "" }, { "Ford Zombie", "NPCs", "npc" }, { "Security Agent", "NPCs", "npc" },
                { "Go Kart", "Vehicles", "" }, { "Wooden Chair", "Props", "" }, { "Gold Coin", "Money", "" }, { "Rubber Duck", "Other", "" },
            };
            // Each row holds a title, a category and a tag; an empty tag adds no tag.
            for (int i = 0; i < spawnables.GetLength(0); i++)
            {
                string title = spawnables[i, 0], category = spawnables[i, 1];
                // title and category are declared inside the loop, so each crate's MainAsset
                // captures its own row and builds that item through MakeItem only when called.
                var crate = new SpawnableCrate { Title = title, Barcode = new Barcode("Example.Core.Spawnable." + title.Replace(" ", "")), Pallet = pallet, MainAsset = () => MakeItem(title, category) };
                if (spawnables[i, 2] != "") crate.Tags.Add(spawnables[i, 2]);
                wh.AddCrate(crate);
            }
            foreach (string level in new[] { "Sandbox Range", "Rooftop Course", "Museum Hall" })
                wh.AddCrate(new LevelCrate { Title = level, Barcode = new Barcode("Example.Core.Level." + level.Replace(" ", "")), Pallet = pallet });
            foreach (string avatar in new[] { "Light Frame", "Heavy Frame" })
                wh.AddCrate(new AvatarCrate { Title = avatar, Barcode = new Barcode("Example.Core.Avatar." + avatar.Replace(" ", "")), Pallet = pallet });
            wh.AddCrate(new SpawnableCrate { Title = "Prototype", Barcode = new Barcode("Example.Core.Spawnable.Prototype"), Pallet = pallet, Redacted = true });
            return wh;
        }

        /// <summary>
        /// Builds the scene, then the rig, then publishes the rig parts and starts the XR loader.
        /// Only at the end does it snapshot every object and body, so anything made later shows up
        /// as spawned or changed.
        /// </summary>
        public static Level Build(string name, XRApi xr)
        {
            var level = new Level { Name = name };
            // The floor's top is at y 0. The wall spans y 0 to 1.2 and z -1.4 to -0.8, so the
            // knee-height ray in Tick runs into it.
            Box("Floor", new Vector3(0f, -0.05f, 0f), new Vector3(40f, 0.1f, 40f));
            Box("Low Wall", new Vector3(0f, 0.6f, -1.1f), new Vector3(4f, 1.2f, 0.6f));
            Box("Crate", new Vector3(0f, 0.25f, 2.5f), new Vector3(0.5f, 0.5f, 0.5f), 5f);
            Box("Barrel", new Vector3(-2f, 0.45f, 2f), new Vector3(0.6f, 0.9f, 0.6f), 20f);
            MakeItem("NullBody Enemy", "NPCs").transform.position = new Vector3(-3f, 0.9f, 6f);
            MakeItem("Ford Zombie", "NPCs").transform.position = new Vector3(3f, 0.9f, 7f);

            var kart = new GameObject("Go Kart");
            kart.transform.position = new Vector3(3f, 0f, 0f);
            // Kinematic, so the loose-body step in Tick never moves the kart.
            kart.AddComponent<Rigidbody>().isKinematic = true;
            // Mass zero gives the seat no Rigidbody; with the kart at (3, 0, 0) it sits at (3,
            // 0.5, 0), and Tick measures the seat distance from this point.
            var seat = Box("Seat", new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0.1f, 0.5f), 0f, kart.transform);
            level.Seat = seat.AddComponent<Seat>();
            var wheel = new GameObject("Steering Wheel");
            wheel.transform.SetParent(kart.transform, false);
            wheel.transform.localPosition = new Vector3(0f, 0.9f, 0.45f);
            wheel.AddComponent<SteeringWheel>();
            // The chained assignment gives the renderer and the collider the same size.
            wheel.AddComponent<Renderer>().size = wheel.AddComponent<BoxCollider>().size = new Vector3(0.36f, 0.36f, 0.04f);

            var ammo = new GameObject("Ammo Inventory").AddComponent<AmmoInventory>();
            ammo._groupCounts["light"] = 60; ammo._groupCounts["medium"] = 30; ammo._groupCounts["heavy"] = 10;
            AmmoInventory.Instance = ammo;

            // The player rig: RigManager on the root, the physics bodies, the controller rig with the
            // camera and hands, and four body slots holding items.
            var rig = level.Rig = new GameObject("PlayerRig");
            var rm = rig.AddComponent<RigManager>();
            rm.inventory = rig.AddComponent<Inventory>();
            var physics = new GameObject("PhysicsRig");
            physics.transform.SetParent(rig.transform, false);
            var phys = physics.AddComponent<PhysicsRig>();
            // Tick moves the whole rig by this body's velocity and applies gravity only when this
            // body's useGravity is on.
            level.Pelvis = Box("Pelvis", new Vector3(0f, 0.9f, 0f), new Vector3(0.4f, 0.6f, 0.3f), 40f, physics.transform).GetComponent<Rigidbody>();
            var head = Box("Head", new Vector3(0f, EyeHeight, 0f), new Vector3(0.2f, 0.25f, 0.2f), 5f, physics.transform);
            Box("Feet", new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f), 10f, physics.transform);
            var ctrl = new GameObject("OpenControllerRig");
            ctrl.transform.SetParent(rig.transform, false);
            level.ControllerRig = ctrl.AddComponent<OpenControllerRig>();
            var camGo = new GameObject("Camera") { tag = "MainCamera" };
            camGo.transform.SetParent(ctrl.transform, false);
            camGo.transform.localPosition = new Vector3(0f, EyeHeight, 0f);
            level.Camera = camGo.AddComponent<Camera>();
            for (int i = 0; i < 2; i++)
            {
                var h = new GameObject(i == 0 ? "LeftHand" : "RightHand");
                h.transform.SetParent(ctrl.transform, false);
                level.Hands[i] = h.AddComponent<Hand>();
            }
            string[] slotNames = { "Right Holster", "Left Holster", "Back Right", "Back Left" };
            string[] items = { "Handgun", "Machete", "Battery Pack", "Combat Knife" };
            // Slot order matches slotNames; slot 0 gets the only gun, and the other three items
            // are made as Props.
            rm.inventory.bodySlots = new SlotContainer[4];
            for (int i = 0; i < 4; i++)
            {
                var slot = new GameObject(slotNames[i]);
                slot.transform.SetParent(physics.transform, false);
                // Even slots sit at x 0.25 and odd ones at -0.25. The first two are at hip height
                // 0.9, and the back two are at 1.3 and 0.2 behind, e.g. "Back Left" at (-0.25,
                // 1.3, -0.2).
                slot.transform.localPosition = new Vector3(i % 2 == 0 ? 0.25f : -0.25f, i < 2 ? 0.9f : 1.3f, i < 2 ? 0f : -0.2f);
                var container = slot.AddComponent<SlotContainer>();
                container.inventorySlotReceiver = slot.AddComponent<InventorySlotReceiver>();
                var item = MakeItem(items[i], i == 0 ? "Guns" : "Props");
                // A kinematic body is also skipped by the loose-body step and is not moved by a
                // holding hand.
                item.GetComponent<Rigidbody>().isKinematic = true;   // Tick keeps it at the slot
                container.inventorySlotReceiver.storedItem = item;
                rm.inventory.bodySlots[i] = container;
            }

            Player.RigManager = rm; Player.PhysicsRig = phys; Player.Head = head.transform;
            Player.LeftHand = level.Hands[0]; Player.RightHand = level.Hands[1];
            // MarrowGame.xr is assigned before InitializeXRLoader runs, and Tick reads the
            // controllers from it.
            MarrowGame.xr = xr;
            xr.InitializeXRLoader();

            foreach (var go in GameObject.All)
            {
                level.StartObjects[go.GetInstanceID()] = go.name;
                foreach (var rb in go.GetComponents<Rigidbody>())
                    level.Start[rb.GetInstanceID()] = level.Body(rb);
            }
            return level;
        }

        /// <summary>
        /// The last value is true when every collider is enabled, and also when the object has
        /// none.
        /// </summary>
        public (Vector3, bool, bool, bool) Body(Rigidbody rb) =>
            (rb.velocity, rb.useGravity, rb.isKinematic, rb.GetComponents<Collider>().All(c => c.enabled));

        /// <summary>
        /// Measures from p to each enabled, non-trigger collider's bounding box by clamping p into
        /// the box, so a point inside gives 0. Colliders under skip's root or a root in taken are
        /// ignored. Returns the closest object nearer than GrabRadius, or null. E.g. p (0, 1, 0)
        /// and a box from (0.1, 0, -1) to (1, 2, 1) clamp to (0.1, 1, 0), a distance of 0.1.
        /// </summary>
        static GameObject Nearest(Vector3 p, Transform skip, HashSet<Transform> taken)
        {
            GameObject best = null; float bestD = GrabRadius;
            foreach (var go in GameObject.All.ToArray())
                foreach (var c in go.GetComponents<Collider>())
                {
                    if (!c.enabled || c.isTrigger || go.transform.root == skip || taken.Contains(go.transform.root)) continue;
                    Bounds b = c.bounds;
                    float d = (Vector3.Max(b.min, Vector3.Min(p, b.max)) - p).magnitude;
                    if (d < bestD) { bestD = d; best = go; }
                }
            return best;
        }

        /// <summary>The nearest solid surface along a ray, past the player rig.</summary>
        bool Hit(Vector3 from, Vector3 dir, float range, out float distance)
        {
            int n = Physics.RaycastNonAlloc(from, dir, hits, range, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            // Hits on the rig's own colliders are dropped; with none left the distance is
            // float.MaxValue and the method returns false.
            distance = hits.Take(n).Where(h => h.collider.transform.root != Rig.transform).Select(h => h.distance).DefaultIfEmpty(float.MaxValue).Min();
            return distance < float.MaxValue;
        }

        /// <summary>One frame of the game, reading the controllers the mod drives.</summary>
        public void Tick(float dt)
        {
            // The order matters. Slots pin their items first, then walking, seat and gravity move
            // the rig, then hands follow it and grab or fire. Loose bodies drift after that, and
            // the seat is checked last.
            XRApi xr = MarrowGame.xr;
            var hmd = (HmdActionMap)xr.HMD;
            var maps = new[] { (ControllerActionMap)xr.LeftController, (ControllerActionMap)xr.RightController };
            // The game follows only a tracked headset and connected, tracked controllers.
            if (hmd.IsTracking) Camera.transform.localRotation = hmd._rotation;
            Camera.transform.localPosition = new Vector3(0f, EyeHeight, 0f);
            // The holsters keep their items at the slots; only the slot receivers hand them out.
            var heldRoots = new HashSet<Transform>();
            // Stored items are put at their slot every frame and added to heldRoots, so no hand
            // can grab them and the loose-body step leaves them alone.
            foreach (var slot in Rig.GetComponent<RigManager>().inventory.bodySlots)
            {
                GameObject stored = slot.inventorySlotReceiver.storedItem;
                if (stored == null) continue;
                stored.transform.position = slot.transform.position;
                heldRoots.Add(stored.transform);
            }
            // If either controller is disconnected or untracked, the frame ends here: no walking,
            // gravity, hands, loose-body motion or seat update.
            if (!(maps[0].IsConnected && maps[0].IsTracking && maps[1].IsConnected && maps[1].IsTracking)) return;

            // Only the headset's yaw turns the stick, so pitching the head leaves walking level.
            // E.g. yaw 90 and stick (0, 1) move along +x by 3 × 1/60 = 0.05 per frame.
            Quaternion headYaw = Quaternion.AngleAxis(hmd._rotation.eulerAngles.y, Vector3.up);
            Vector2 stick = maps[0].Joystick2DAxis;
            Vector3 walk = headYaw * new Vector3(stick.x, 0f, stick.y) * WalkSpeed * dt;
            // In the seat the stick does not walk; A stands up and steps out beside the kart.
            if (Seat.rigManager != null)
            {
                Vector3 seat = Seat.transform.position;
                // While seated the stick is ignored and the rig is held at the seat's x and z. A
                // gives a step of a full metre toward world -x, not scaled by dt, which leaves the
                // rig 1 m from the seat, beyond the 0.5 m the last step of Tick needs to keep it
                // seated.
                walk = maps[1].AButtonDown ? Vector3.left : Vector3.zero;
                Rig.transform.position = new Vector3(seat.x, Rig.transform.position.y, seat.z);
            }
            // Walls stop the walk at knee height; the rig's bodies carry it as the mod pushes them.
            if (Hit(Rig.transform.position + Vector3.up * 0.4f, walk, walk.magnitude + 0.25f, out _)) walk = Vector3.zero;
            // The pelvis velocity carries the whole rig, on top of the stick step.
            Rig.transform.position += walk + Pelvis.velocity * dt;
            // With gravity on, the rig falls onto what is below it and stands there; a hand on a
            // fixed surface holds it up.
            if (Pelvis.useGravity)
            {
                Vector3 p = Rig.transform.position;
                // Ground height is the ray's start minus the hit distance. E.g. a rig at y 0 over
                // the floor hits at 0.4, giving ground 0. With no hit, ground is float.MinValue
                // and the rig keeps falling.
                float ground = Hit(p + Vector3.up * 0.4f, Vector3.down, 50f, out float d) ? p.y + 0.4f - d : float.MinValue;
                bool standing = p.y <= ground && Pelvis.velocity.y <= 0f;
                // Holding something with no Rigidbody on or above it, such as the wall, counts as
                // hanging.
                bool hanging = Hands.Any(h => h.m_CurrentAttachedGO != null && h.m_CurrentAttachedGO.GetComponentInParent<Rigidbody>() == null);
                foreach (var rb in Rig.GetComponentsInChildren<Rigidbody>())
                    rb.velocity = standing ? Vector3.zero : rb.velocity + (hanging ? Vector3.zero : Vector3.down * 9.81f * dt);
                // A rig that sank below the ground is lifted back onto it.
                if (p.y < ground) Rig.transform.position = new Vector3(p.x, ground, p.z);
            }

            for (int i = 0; i < 2; i++)
            {
                Hand hand = Hands[i]; ControllerActionMap pad = maps[i];
                // The controller's position is taken relative to the camera and turned by the
                // rig's rotation.
                hand.transform.position = Camera.transform.position + Rig.transform.rotation * pad._position;
                hand.transform.rotation = Rig.transform.rotation * pad._rotation;
                // The hand closes on what it touches when the grip rises past half, and lets go when it falls below.
                GameObject held = hand.m_CurrentAttachedGO;
                bool gripping = pad.Grip > 0.5f, closing = gripping && !gripPrev[i], opening = !gripping && gripPrev[i];
                gripPrev[i] = gripping;
                // Release happens only on a falling edge, and grabbing only on a rising edge with
                // an empty hand. The object found by Nearest is stored in held as it is tested.
                if (held != null && opening) { hand.m_CurrentAttachedGO = held = null; }
                else if (held == null && closing && (held = Nearest(hand.transform.position, Rig.transform, heldRoots)) != null)
                {
                    hand.m_CurrentAttachedGO = held;
                    if (held.GetComponentInParent<Rigidbody>() is Rigidbody grabbed) grabbed.velocity = Vector3.zero;
                }
                // An empty hand forgets its trigger, so a trigger already held while a gun is
                // grabbed fires on the grab frame.
                if (held == null) { triggerPrev[i] = false; continue; }
                Rigidbody rb = held.GetComponentInParent<Rigidbody>();
                // Only a non-kinematic held body follows the hand, and it moves by its root.
                // Adding the root keeps the loose-body step off it and stops the right hand,
                // handled after the left, from grabbing it this frame.
                if (rb != null && !rb.isKinematic) { held.transform.root.position = hand.transform.position; heldRoots.Add(held.transform.root); }
                Gun gun = held.GetComponentInParent<Gun>();
                bool trigger = pad.Trigger > 0.5f;
                // One shot per rising edge of the trigger past 0.5.
                if (gun != null && trigger && !triggerPrev[i]) gun.Fire();
                triggerPrev[i] = trigger;
            }

            // Loose bodies keep their velocity; the rig moves as one above.
            foreach (var go in GameObject.All.ToArray())
                foreach (var rb in go.GetComponents<Rigidbody>())
                    if (!rb.isKinematic && go.transform.root != Rig.transform && !heldRoots.Contains(go.transform.root))
                        rb.transform.position += rb.velocity * dt;

            Vector3 toSeat = Seat.transform.position - Rig.transform.position;
            // The rig counts as seated when it is within 0.5 of the seat horizontally, e.g. rig at
            // (3, y, 0.3) and seat at (3, 0.5, 0). Being set at the end of the frame, this takes
            // effect on the next Tick.
            Seat.rigManager = new Vector2(toSeat.x, toSeat.z).magnitude < 0.5f ? Player.RigManager : null;
        }
    }
}
