/*
 * Turns desktop keyboard and mouse input into the state of a mock VR headset and two mock hand
 * controllers. HandleKeys reads keys and mouse each frame and sets shared fields: the grip flags,
 * the gun and melee lock flags, the look angles and the carry angles. Drive then writes the
 * headset rotation, stick axes, button edges, grips and triggers into the pads, and PlaceHand
 * poses each hand from that same state. Around them sit helpers for the inventory body slots, a
 * stack for undoing spawns, noclip with its saved collider and gravity state, a camera-parented
 * flashlight, the command menu and god mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Reflection;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Data;
using Catalog = Il2CppSLZ.Marrow.Warehouse.Catalog;
using Il2CppSLZ.Marrow.IO;
using Il2CppSLZ.Marrow.Zones;
using MarrowSceneManager = Il2CppSLZ.Marrow.SceneStreaming.MarrowSceneManager;
using MarrowScene = Il2CppSLZ.Marrow.SceneStreaming.MarrowScene;
using XRController = Il2CppSLZ.Marrow.Input.XRController;

namespace TrueDesktopMod
{
    // Plays the VR game without a headset: a mock headset takes its rotation from mouse look,
    // and keyboard and mouse drive the mock hand controllers.
    public partial class Core : MelonMod
    {
        // Head-local hand poses, index 0 left and 1 right.
        private static readonly Vector3[] RestPos = { new Vector3(-0.22f, -0.55f, 0.1f), new Vector3(0.22f, -0.55f, 0.1f) };
        private static readonly Vector3[] CarryPos = { new Vector3(-0.2f, -0.25f, 0.3f), new Vector3(0.2f, -0.25f, 0.3f) };
        private static readonly Quaternion[] RestRot = { Quaternion.Euler(60f, 0f, 0f), Quaternion.Euler(60f, 0f, 0f) };
        private static readonly Quaternion[] ReachRot = { Quaternion.identity, Quaternion.identity };
        // Aim-down-sights: the gun hand just below the eye, pointing straight ahead.
        private static readonly Vector3 AdsLocal = new Vector3(0f, -0.08f, 0.32f);
        private static readonly Quaternion AdsRot = Quaternion.identity;
        private bool armsAtSide = true;
        private float curMoveSpeed = 0f;
        private float extend = ScrollStep;
        private readonly bool[] grip = new bool[2], gripPrev = new bool[2];
        private int meleeHandCache = -1;
        private readonly List<Rigidbody> noclipBodies = new List<Rigidbody>();
        private readonly List<Collider> noclipColliders = new List<Collider>();
        private readonly List<bool> noclipGravity = new List<bool>();
        private readonly int[] sourceSlotForHand = { -1, -1 };
        private readonly Stack<GameObject> spawnHistory = new Stack<GameObject>();

        // ===================== KEYS =====================
        private void HandleKeys()
        {
            // These toggles are read before the menuOpen branch, so they work whether or not a
            // menu is showing.
            if (Input.GetKeyDown(KeyCode.Escape)) ToggleMenu();
            if (Input.GetKeyDown(KeyCode.Tab)) ToggleSpawnMenu();
            // C is ignored while menu page 4 is open.
            if (Input.GetKeyDown(KeyCode.C) && !(menuOpen && menuPage == 4)) ToggleCommandMenu();

            if (menuOpen)
            {
                // While a menu is open, the only play action is key 6, which sends held items back
                // to their slots, and not on page 4.
                if (menuPage != 4 && Input.GetKeyDown(KeyCode.Alpha6)) ReturnAllToInventory();
            }
            else
            {
                // With the spawn menu up no play input is read, so grip flags, look angles and
                // lock flags keep last frame's values.
                if (spawnOpen) return;

                // firing mode: a held gun (or else a held melee item) locks to its hand
                bool gunLocked = gunFireMode && heldGun != null;
                // The melee lock applies only when no gun is locked; meleeHandCache below zero
                // means no melee hand, and checking that first keeps the heldCache index in range.
                bool meleeLocked = gunFireMode && !gunLocked
                    && meleeHandCache >= 0 && heldCache[meleeHandCache] != null;
                gunLockActive = gunLocked;
                meleeLockActive = meleeLocked;

                // ADS blend tracks right mouse while aiming with a locked gun
                float adsTarget = gunLockActive && Input.GetMouseButton(1) ? 1f : 0f;
                // The blend moves at 1/0.12 per second, so it goes fully in or out in 0.12 s; at
                // 60 fps each frame adds about 0.139.
                adsBlend = Mathf.MoveTowards(adsBlend, adsTarget, Time.deltaTime / 0.12f);

                // locked item: its hand keeps gripping until G drops it; middle mouse grips the other hand
                bool anyLocked = gunLocked || meleeLocked;
                if (anyLocked)
                {
                    // lockedHand is the hand holding the locked item (0 left, 1 right); the other
                    // hand is 1 - lockedHand.
                    int lockedHand = gunLocked ? gunHandCache : meleeHandCache;
                    // G opens a 0.5 s window in which the locked hand's grip reads false, so the
                    // item is released.
                    if (Input.GetKeyDown(KeyCode.G)) gunDropUntil = Time.time + 0.5f;
                    grip[lockedHand] = Time.time >= gunDropUntil;
                    // A new swing starts only once the last one has run its full SwingTime and no
                    // drop window is active.
                    grip[1 - lockedHand] = Input.GetMouseButton(2);
                    // melee firing mode: left click swings the held melee item
                    if (meleeLocked && Input.GetMouseButtonDown(0) && Time.time >= gunDropUntil
                        && Time.time - swingStart > SwingTime)
                        swingStart = Time.time;
                }
                else
                {
                    // Without a lock, left and right mouse buttons hold the left and right grips
                    // directly.
                    grip[0] = Input.GetMouseButton(0);
                    grip[1] = Input.GetMouseButton(1);
                }
                // PullStep runs after the raw grip choice and before the forced releases
                // below, so those releases can still override it.
                for (int h = 0; h < 2; h++) PullStep(h);
                for (int h = 0; h < 2; h++)
                    if (regripFrames[h] > 0) { grip[h] = false; regripFrames[h]--; }
                for (int h = 0; h < 2; h++)
                    if (dropFrames[h] > 0) { grip[h] = false; dropFrames[h]--; }
                // On a vehicle wheel both grips are forced on, even over the forced releases,
                // unless a gun is locked.
                if (VehWheelActive() && !gunLocked) { grip[0] = true; grip[1] = true; }

                // KeyCode.Alpha1 + i maps keys 1 to 4 onto body slots 0 to 3.
                for (int i = 0; i < 4; i++)
                    if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Hotbar(i);
                if (Input.GetKeyDown(KeyCode.Alpha6)) ReturnAllToInventory();
                if (Input.GetKeyDown(KeyCode.Z)) UndoLastSpawn();
                // Drive counts leftXFrames down, so the left A button is held for three Drive
                // calls, with one down edge and one up edge.
                if (Input.GetKeyDown(KeyCode.F)) leftXFrames = 3;   // brief left A press
                if (Input.GetKeyDown(KeyCode.V)) ToggleNoclip();
                if (Input.GetKeyDown(KeyCode.L)) ToggleFlashlight();
                if (Input.GetKeyDown(KeyCode.F5)) ToggleThirdPerson();
                if (Input.GetKeyDown(KeyCode.B)) FreezeKey();
                // Vaulting needs Space with W held; the same Space press also reaches Drive as a
                // jump.
                if (climbAssist && !noclip && !seated && Input.GetKeyDown(KeyCode.Space)
                    && Input.GetKey(KeyCode.W)) TryVault();

                // E poke-to-grab: the right hand points and grips at the look target
                pokeActive = false;
                // The poke needs an empty right hand and no held gun; pokeActive is cleared every
                // frame, so it lasts only while E stays down and a target is found.
                if (pokeAssist && Input.GetKey(KeyCode.E) && heldGun == null
                    && heldCache[1] == null && !noclip && !seated)
                    pokeActive = TryPokeTarget(out pokeWorld);
                if (pokeActive) armsAtSide = false;   // extend the right arm toward the poke target

                HandleThrow(gunLocked);

                // carried items: the carry angle resets when both hands are empty or on Backspace
                bool armsOpen = heldCache[0] != null || heldCache[1] != null;
                if (!armsOpen || Input.GetKeyDown(KeyCode.Backspace))
                    propYaw = propPitch = 0f;

                // Each frame the mouse delta goes to only one of vehicle look, carried-item
                // turning or head look.
                float yawDelta = Input.GetAxisRaw("Mouse X") * lookSpeed;
                float pitchDelta = Input.GetAxisRaw("Mouse Y") * lookSpeed;
                if (Input.GetKeyDown(KeyCode.R)) ReloadNow();

                bool steerInVeh = vehicleAssist && seated && seatComp != null;
                // vehInit is cleared on every frame spent out of vehicle steering, so each new
                // steering spell begins with it false.
                if (!steerInVeh) vehInit = false;
                if (steerInVeh) VehicleLook(yawDelta, pitchDelta);
                else if (armsOpen && Input.GetKey(KeyCode.T))
                {
                    // while T is held, the mouse turns the carried item instead of the head
                    propYaw += yawDelta;
                    // The vertical delta is subtracted here but added to head pitch, so the same
                    // mouse motion tilts the item and the head in opposite directions.
                    propPitch -= pitchDelta;
                }
                else
                {
                    // mouse-look slows with the FOV zoom
                    float lookScale = fov > 0.01f ? Mathf.Clamp(curFov / fov, 0.2f, 1f) : 1f;
                    yaw += yawDelta * lookScale;
                    // Pitch is held to ±87 degrees so the view stays short of straight up or down.
                    pitch = Mathf.Clamp(pitch + pitchDelta * lookScale, -87f, 87f);
                }
                if (armsOpen)
                {
                    // Arrow keys turn the carried item at 120 degrees per second, whether or not T
                    // is held.
                    float arrowDelta = 120f * Time.deltaTime;   // arrow keys: turn the carried item
                    if (Input.GetKey(KeyCode.RightArrow)) propYaw += arrowDelta;
                    if (Input.GetKey(KeyCode.LeftArrow)) propYaw -= arrowDelta;
                    if (Input.GetKey(KeyCode.DownArrow)) propPitch += arrowDelta;
                    if (Input.GetKey(KeyCode.UpArrow)) propPitch -= arrowDelta;
                }
                AutoReload();
            }
        }

        /// <summary>
        /// Presses or releases the stick click by reflection: for each name in turn it writes the
        /// first matching writable bool property, or else a bool field, then stops. Names that are
        /// missing or throw are skipped, and if none match the pad is left unchanged.
        /// </summary>
        private void SetStickClick(XRController pad, bool pressed)
        {
            if (pad == null) return;
            string[] names = { "Joystick2DClick", "JoystickClick", "ThumbstickClick", "ThumbstickButton", "JoystickButton" };
            var type = pad.GetType();
            foreach (var name in names)
            {
                try
                {
                    var prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool))
                    {
                        prop.SetValue(pad, pressed);
                        break;
                    }
                    var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null && field.FieldType == typeof(bool))
                    {
                        field.SetValue(pad, pressed);
                        break;
                    }
                }
                catch { }
            }
        }

        // ===================== DRIVING =====================
        private void Drive()
        {
            // Any exception ends the rest of this frame's update; only the first one is logged,
            // because driveErrorLogged is never reset.
            try
            {
                // With a menu open, head rotation and hand placement still run, but movement,
                // jump, buttons and triggers are zeroed.
                bool ui = menuOpen || spawnOpen;
                if (ui)
                {
                    throwCharge = 0f; throwHand = -1;   // menus swallow the throw input
                    pokeActive = false;                  // and the poke
                }
                // Yaw turns about world up, then pitch turns about the left axis, so positive
                // pitch looks up; yaw 90 with pitch 0 faces world +X.
                Quaternion look = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, Vector3.left);
                hmd._rotation = look;

                Vector2 want = Vector2.zero;
                if (!ui)
                {
                    if (Input.GetKey(KeyCode.W)) want.y += 1;
                    if (Input.GetKey(KeyCode.S)) want.y -= 1;
                    if (Input.GetKey(KeyCode.D)) want.x += 1;
                    if (Input.GetKey(KeyCode.A)) want.x -= 1;
                    // Diagonals are normalized, so W+D gives length 1 rather than about 1.414.
                    if (want.sqrMagnitude > 1f) want.Normalize();
                }
                if (noclip) want = Vector2.zero;                       // noclip moves the bodies itself
                if (climbing && climbDir != 0) want = Vector2.zero;    // can't walk while climbing
                // vehicle steering: A/D ramp the steer value
                float dSteer = (!ui && vehicleAssist && seated)
                    ? ((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f))
                    : 0f;
                // The steer value moves 4 units per second: 0 to full lock takes 0.25 s and -1 to
                // +1 takes 0.5 s.
                vehSteer = Mathf.MoveTowards(vehSteer, dSteer, 4f * Time.deltaTime);
                bool sprint = !ui && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                // throttle ramps up and down instead of jumping, so starting and stopping are smooth
                curMoveSpeed = Mathf.MoveTowards(curMoveSpeed,
                    sprint ? sprintSpeed : walkSpeed, 80f * Time.deltaTime);
                // The stick length is the wanted direction times curMoveSpeed/StickSpeed; when
                // curMoveSpeed equals StickSpeed, W alone gives (0, 1).
                PadOf(0).Joystick2DAxis = want * (curMoveSpeed / StickSpeed);
                bool descend = !ui && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
                // Ctrl pushes the right stick fully down, except in noclip, where NoclipStep uses
                // Ctrl to descend.
                PadOf(1).Joystick2DAxis = new Vector2(0f, descend && !noclip ? -1f : 0f);
                // Sprint also holds the left stick click.
                SetStickClick(PadOf(0), sprint);
                bool jump = !ui && !noclip && Input.GetKey(KeyCode.Space);
                // Space sets the right A button's held state, and Unity's key edges give its down
                // and up flags.
                PadOf(1).AButton = jump;
                PadOf(1).AButtonDown = !ui && !noclip && Input.GetKeyDown(KeyCode.Space);
                PadOf(1).AButtonUp = !ui && !noclip && Input.GetKeyUp(KeyCode.Space);

                // timed left B and A presses, with their down/up edges
                bool bNow = leftBFrames > 0;
                PadOf(0).BButton = bNow;
                PadOf(0).BButtonDown = bNow && !bPrev;
                PadOf(0).BButtonUp = !bNow && bPrev;
                bPrev = bNow;
                if (leftBFrames > 0) leftBFrames--;

                bool xNow = leftXFrames > 0;
                PadOf(0).AButton = xNow;
                PadOf(0).AButtonDown = xNow && !xPrev;
                PadOf(0).AButtonUp = !xNow && xPrev;
                xPrev = xNow;
                if (leftXFrames > 0) leftXFrames--;

                for (int i = 0; i < 2; i++)
                {
                    // Each grip flag becomes a 0 or 1 analog grip and force, and gripPrev gives
                    // the button's down and up edges.
                    float f = grip[i] ? 1f : 0f;
                    var pad = PadOf(i);
                    pad.Grip = f;
                    pad.GripForce = f;
                    pad.GripButton = grip[i];
                    pad.GripButtonDown = grip[i] && !gripPrev[i];
                    pad.GripButtonUp = !grip[i] && gripPrev[i];
                    gripPrev[i] = grip[i];
                    // Hand placement is guarded per hand, so one failing hand leaves the other
                    // placed and the Drive steps after the loop still run; only its first failure
                    // is logged.
                    try { PlaceHand(i, look); } catch (Exception ex)
                    {
                        if (!handErrorLogged)
                        {
                            handErrorLogged = true;
                            LoggerInstance.Warning("place hand " + i + " failed (first occurrence): " + ex);
                        }
                        // keep hands somewhere sane even if tracking threw mid-frame
                        try { MapOf(i)._position = look * RestPos[i]; MapOf(i)._rotation = look * RestRot[i]; } catch { }
                    }
                }

                // Triggers reset each frame, so they read 1 only while their key or button is
                // held.
                PadOf(0).Trigger = 0f;
                PadOf(1).Trigger = 0f;
                if (!ui && Input.GetKey(KeyCode.Q)) PadOf(0).Trigger = 1f;   // left trigger
                if (!ui && Input.GetKey(KeyCode.E)) PadOf(1).Trigger = 1f;   // right trigger
                // Left click pulls the trigger on whichever hand holds the locked gun, left or
                // right.
                if (!ui && gunLockActive && Input.GetMouseButton(0))
                    PadOf(gunHandCache).Trigger = 1f;    // left click = trigger on the locked gun hand
                if (pokeActive && !ui)
                {
                    // The poke overrides the E trigger set just above: the right hand grips fully
                    // with the trigger released.
                    PadOf(1).Trigger = 0f;               // full poke: a point, no trigger pull
                    PadOf(1).Grip = 1f;                  // the E point doubles as a right-hand grip
                    PadOf(1).GripForce = 1f;
                }

                // Noclip, melee boost, vault, climb and throw steps are skipped while a menu is
                // open; FreezeStep always runs.
                if (noclip) NoclipStep(ui);
                if (meleeLockActive && !ui) MeleeBoost();
                if (!ui) { VaultStep(); ClimbStep(); ThrowStep(); }
                FreezeStep();
            }
            catch (Exception ex)
            {
                if (!driveErrorLogged)
                {
                    driveErrorLogged = true;
                    LoggerInstance.Warning("drive failed (first occurrence): " + ex);
                }
            }
        }

        /// <summary>
        /// Sets one hand's pose in headset terms from one of several placements: wheel target, poke
        /// point, rest, carry with its swing, wind-up, lunge and aim-down-sights changes, reach, or
        /// climb tracking. Every branch ends by turning a head-local offset and rotation by hmdRot.
        /// </summary>
        private void PlaceHand(int i, Quaternion hmdRot)
        {
            // on the vehicle wheel, both hands sit on their wheel targets unless a gun is locked
            if (VehWheelActive() && !gunLockActive && WheelHandTarget(i, out Vector3 wTarget))
            {
                // The two rotations cancel, so the stored position is just the wheel target minus
                // the eye position.
                MapOf(i)._position = hmdRot * (Quaternion.Inverse(hmdRot) * (wTarget - EyePos()));
                MapOf(i)._rotation = hmdRot * ReachRot[i];
            }
            else
            if (i == 1 && pokeActive && !menuOpen && !spawnOpen)
            {
                // poke-to-grab: the right hand points at the look point (clamped to its reach)
                Vector3 off = Quaternion.Inverse(hmdRot) * (pokeWorld - EyePos());
                // The offset is capped at 3.5 m; a target 5 m ahead puts the hand 3.5 m out along
                // the same line.
                MapOf(i)._position = hmdRot * Vector3.ClampMagnitude(off, 3.5f);
                MapOf(i)._rotation = hmdRot * ReachRot[1];
            }
            else
            {
                Vector3 local; Quaternion lrot;
                // The rest pose applies only to an empty hand; a hand holding something ignores
                // armsAtSide.
                if (armsAtSide && heldCache[i] == null) { local = RestPos[i]; lrot = RestRot[i]; }
                else if (heldCache[i] != null)
                {
                    // carry pose, pushed out by the reach and turned by the carry angles
                    local = CarryPos[i] + new Vector3(0f, 0f, extend * 1.5f);
                    lrot = Quaternion.Euler(propPitch, propYaw, 0f) * ReachRot[i];
                    if (meleeLockActive && i == meleeHandCache) ApplySwing(ref local, ref lrot);   // melee firing mode
                    // wind-up: pull the item back and up during the throw hold
                    if (throwCharge > 0f && i == throwHand)
                    {
                        // The wind-up lerps toward height 0.10 and depth 0.02 while keeping the
                        // sideways offset; at charge 0.5 the hand is halfway there and tilted back
                        // 20 degrees.
                        local = Vector3.Lerp(local, new Vector3(local.x, 0.10f, 0.02f), throwCharge);
                        lrot = Quaternion.Euler(-40f * throwCharge, 0f, 0f) * lrot;
                    }
                    else if (Time.time < throwLungeUntil && i == lungeHand)
                        local += new Vector3(0f, -0.05f, 0.55f);
                    // ADS: blend toward the scope-at-eye pose
                    if (gunLockActive && i == gunHandCache && adsBlend > 0.001f)
                    {
                        // Aim-down-sights is applied after swing, wind-up and lunge, so at full
                        // blend it replaces them with the fixed aiming pose.
                        local = Vector3.Lerp(local, AdsLocal, adsBlend);
                        lrot = Quaternion.Slerp(lrot, AdsRot, adsBlend);
                    }
                }
                else if (extend > 0.01f) { local = ReachTarget(i); lrot = ReachRot[i]; }
                else { local = RestPos[i]; lrot = RestRot[i]; }

                // climbing: hands track their grab points in eye space; a small sin()
                // phase offset per side gives an alternating pull
                if (climbing && climbDir != 0 && heldStatic[i])
                {
                    // While climbing, the hand's position is replaced by where it actually is
                    // relative to the eye, plus a vertical offset of up to 0.14 m; the two sides
                    // are half a cycle apart, so one hand rises as the other drops. Its rotation
                    // is left as chosen above.
                    Vector3 grabEye = Quaternion.Inverse(hmdRot) * (HandOf(i).transform.position - EyePos());
                    local = grabEye + new Vector3(0f, 0.14f * Mathf.Sin(climbPhase + (i == 0 ? 0f : Mathf.PI)), 0f);
                }

                MapOf(i)._position = hmdRot * local;
                MapOf(i)._rotation = hmdRot * lrot;
            }
        }

        // Casts out to where your arm is stretching and parks the hand just in front of
        // whatever solid surface stops it. Colliders of held items and the player rig itself
        // are ignored so the arm does not stop on you.
        private Vector3 ReachTarget(int handIndex)
        {
            var camT = cam.transform;
            float side = handIndex == 0 ? -1f : 1f;
            // Both values follow extend: at 0 the hand starts 0.24 m sideways and reaches 0.75 m,
            // at 1 it is 0.42 m and 3.0 m, at 0.5 it is 0.33 m and 1.875 m.
            float lateral = Mathf.Lerp(0.24f, 0.42f, extend);
            float maxReach = Mathf.Lerp(0.75f, MaxReach, extend);
            Vector3 eye = EyePos();
            Vector3 start = eye + camT.right * side * lateral;
            Vector3 reachPoint = start + camT.forward * maxReach;
            // The hit count is capped by rayBuf's length and the hits are unordered, so the loop
            // below searches for the nearest accepted one. All layers are tested and triggers are
            // skipped.
            int n = Physics.RaycastNonAlloc(start, camT.forward, rayBuf, maxReach,
                ~0, QueryTriggerInteraction.Ignore);

            Transform rigRoot = null;
            // If reading the rig throws, rigRoot stays null and only the camera's own hierarchy is
            // filtered out.
            try
            {
                var rig = Player.PhysicsRig;
                if (rig != null)
                    rigRoot = rig.transform.root;
            }
            catch { }
            Transform heldRoot0 = heldCache[0] != null ? heldCache[0].transform.root : null;
            Transform heldRoot1 = heldCache[1] != null ? heldCache[1].transform.root : null;

            float nearest = float.MaxValue;
            for (int k = 0; k < n; k++)
            {
                var h = rayBuf[k];
                var col = h.collider;
                if (col == null) continue;
                Transform root = col.transform.root;
                if (root == camT.root || (rigRoot != null && root == rigRoot)) continue;
                if (heldRoot0 != null && root == heldRoot0) continue;
                if (heldRoot1 != null && root == heldRoot1) continue;
                if (h.distance < nearest)
                    nearest = h.distance;
            }
            if (nearest < float.MaxValue)
                reachPoint = start + camT.forward * Mathf.Max(0.3f, nearest - 0.12f);

            // back into eye-relative local space
            Vector3 local = Quaternion.Inverse(camT.rotation) * (reachPoint - eye);
            // The cap is maxReach plus lateral because the ray starts sideways from the eye.
            local = Vector3.ClampMagnitude(local, maxReach + lateral);
            // A NaN result falls back to the rest pose.
            if (float.IsNaN(local.x) || float.IsNaN(local.y) || float.IsNaN(local.z))
                return RestPos[handIndex];
            return local;
        }

        // One of your inventory's body slots, found by walking the slot list to its index.
        private object BodySlot(int slotIndex)
        {
            // An index past the end or below zero matches no slot and returns null, as does a slot
            // list that isn't enumerable.
            object inv = R.Get(Player.RigManager, "inventory");
            var slots = R.Get(inv, "bodySlots") as IEnumerable;
            if (slots == null) return null;
            int i = 0;
            foreach (object slot in slots)
                if (i++ == slotIndex) return slot;
            return null;
        }

        // Tries the slot receiver's return-style methods, first with the hand, then without.
        private bool TryReturnToSlot(int slotIndex, Il2CppSLZ.Marrow.Hand hand)
        {
            if (slotIndex < 0) return false;
            object slot = BodySlot(slotIndex);
            object receiver = R.Get(slot, "inventorySlotReceiver");
            if (receiver == null) return false;
            object res;
            // Each name is tried first with the hand as an argument, then with no arguments; the
            // first call that succeeds ends the search, so earlier names win.
            foreach (string name in new[] { "OnHandRelease", "ReturnItem", "StoreItem", "PlaceItem", "OnHandDrop", "Holster" })
            {
                if (R.TryCall(receiver, name, out res, hand)) return true;
                if (R.TryCall(receiver, name, out res)) return true;
            }
            return false;
        }

        private void ReturnHandToSource(int handIndex)
        {
            // An empty hand only clears its record of which slot its item came from.
            if (heldCache[handIndex] == null) { sourceSlotForHand[handIndex] = -1; return; }
            // A hand whose item did not come through Hotbar holds -1 here, which returns false and
            // logs the warning.
            bool queued = TryReturnToSlot(sourceSlotForHand[handIndex], HandOf(handIndex));
            if (!queued)
                LoggerInstance.Warning("Could not return held item to its original body slot automatically; this BONELAB build may not expose a compatible slot-return method.");
            sourceSlotForHand[handIndex] = -1;
            // Clearing the grip gives a GripButtonUp edge on the next Drive.
            grip[handIndex] = false;
        }

        private void ReturnAllToInventory()
        {
            ReturnHandToSource(0);
            ReturnHandToSource(1);
            armsAtSide = true;     // arms drop to your sides
            // The reach goes back to one ScrollStep instead of zero.
            extend = ScrollStep;   // and the reach comes back in close
            grip[0] = grip[1] = false;
        }

        // The game's own inventory path: the slot receiver's OnHandGrab with the right hand.
        private void Hotbar(int i)
        {
            try
            {
                // The right hand's current item goes back to its slot first, so the right hand
                // holds at most one slot item.
                ReturnHandToSource(1);
                armsAtSide = false;
                object slot = BodySlot(i);
                if (slot == null) { LoggerInstance.Warning($"inventory body slot {i + 1} not found"); return; }
                Dump("BodySlot", slot);
                object receiver = R.Get(slot, "inventorySlotReceiver");
                Dump("SlotReceiver", receiver);
                object res;
                // On success the slot index is recorded so ReturnHandToSource can put the item
                // back later.
                if (R.TryCall(receiver, "OnHandGrab", out res, Player.RightHand))
                {
                    sourceSlotForHand[1] = i;
                    grip[1] = true;   // the right hand grips the new item
                    nextHeldCheck = 0f;   // and a gun or melee lock picks it up next frame
                }
                else LoggerInstance.Warning("OnHandGrab not found, see [dump] SlotReceiver");
            }
            catch (Exception ex) { LoggerInstance.Warning("hotbar: " + ex.Message); }
        }

        // Spawned-object history: every spawn records its root, Z undoes the newest one.
        private void RecordSpawn(GameObject go) { if (go != null) spawnHistory.Push(go); }

        // Build the right action<X> delegate for a Spawnable callback
        private bool TryMakeSpawnCallback(Type actionType, out object callback)
        {
            callback = null;
            try
            {
                // The callback's first generic argument picks the wrapper: GameObject is recorded
                // directly, a Poolee by its GameObject, and any other type is refused.
                Type arg = actionType.GetGenericArguments()[0];
                Delegate del;
                if (arg == typeof(GameObject))
                    del = new Action<GameObject>((go) => RecordSpawn(go));
                else if (arg == typeof(Poolee))
                    del = new Action<Poolee>((p) => RecordSpawn(p != null ? p.gameObject : null));
                else return false;
                // DelegateSupport.ConvertDelegate, made generic for actionType, turns the managed
                // lambda into the matching Il2Cpp delegate.
                var conv = typeof(DelegateSupport).GetMethod("ConvertDelegate", BindingFlags.Public | BindingFlags.Static);
                if (conv == null) return false;
                var generic = conv.MakeGenericMethod(actionType);
                callback = generic.Invoke(null, new object[] { del });
                return callback != null;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("spawn callback: " + ex.GetBaseException().Message);
                return false;
            }
        }

        // Undo: despawn (or destroy) the newest spawned root, repeat per press.
        private void UndoLastSpawn()
        {
            // Entries whose objects are already destroyed are skipped; one live entry is removed
            // per press, even if despawning it throws.
            while (spawnHistory.Count > 0)
            {
                var go = spawnHistory.Pop();
                if (go == null) continue;
                try
                {
                    // Pooled objects go back to their pool via Despawn; any other object is
                    // destroyed.
                    var pool = go.GetComponentInParent<Poolee>();
                    if (pool != null) pool.Despawn(); else UnityEngine.Object.Destroy(go);
                    LoggerInstance.Msg("Undo spawn: " + go.name + " (" + spawnHistory.Count + " left)");
                }
                catch (Exception ex) { LoggerInstance.Warning("undo spawn: " + ex.GetBaseException().Message); }
                return;
            }
            LoggerInstance.Msg("Undo spawn: nothing to undo");
        }

        // Noclip: the rig's solid colliders off, gravity off, velocity set from the keys each frame
        private void ToggleNoclip()
        {
            try
            {
                if (noclip) { RestoreNoclip(); return; }
                var rig = Player.PhysicsRig;
                if (rig == null) { LoggerInstance.Warning("noclip: physics rig not ready"); return; }
                // The saved state is cleared first, so it holds only what this toggle changes.
                noclipColliders.Clear(); noclipBodies.Clear(); noclipGravity.Clear();
                foreach (var col in rig.GetComponentsInChildren<Collider>(true))
                {
                    // Only colliders that were enabled and not triggers are switched off and
                    // recorded, so restoring turns back on exactly those.
                    if (col == null || !col.enabled || col.isTrigger) continue;
                    col.enabled = false;
                    noclipColliders.Add(col);
                }
                foreach (var rb in rig.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (rb == null) continue;
                    // noclipBodies and noclipGravity are parallel lists: index i in each belongs
                    // to the same body.
                    noclipBodies.Add(rb);
                    noclipGravity.Add(rb.useGravity);
                    rb.useGravity = false;
                }
                noclip = true;
                LoggerInstance.Msg("Noclip ON (" + noclipColliders.Count + " colliders, " + noclipBodies.Count + " bodies)");
            }
            catch (Exception ex) { noclip = false; LoggerInstance.Warning("noclip toggle: " + ex.GetBaseException().Message); }
        }

        private void RestoreNoclip()
        {
            // The flag is cleared before restoring, so NoclipStep stops even if the restore
            // throws.
            noclip = false;
            try
            {
                foreach (var col in noclipColliders)
                    if (col != null) col.enabled = true;
                for (int i = 0; i < noclipBodies.Count; i++)
                    if (noclipBodies[i] != null) noclipBodies[i].useGravity = noclipGravity[i];
            }
            catch (Exception ex) { LoggerInstance.Warning("noclip restore: " + ex.GetBaseException().Message); }
            noclipColliders.Clear(); noclipBodies.Clear(); noclipGravity.Clear();
            LoggerInstance.Msg("Noclip OFF");
        }

        private void NoclipStep(bool ui)
        {
            if (cam == null) return;
            Transform t = cam.transform;
            Vector3 move = Vector3.zero;
            if (!ui)
            {
                if (Input.GetKey(KeyCode.W)) move += t.forward;
                if (Input.GetKey(KeyCode.S)) move -= t.forward;
                if (Input.GetKey(KeyCode.D)) move += t.right;
                if (Input.GetKey(KeyCode.A)) move -= t.right;
                if (Input.GetKey(KeyCode.Space)) move += Vector3.up;
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) move -= Vector3.up;
            }
            bool sprint = !ui && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            // Keys give a direction normalized to the noclip speed, so diagonals are no faster;
            // with no key held, velocity is zero and the rig stops, since its gravity is off.
            Vector3 v = move.sqrMagnitude > 0.001f
                ? move.normalized * (sprint ? NoclipFastSpeed : NoclipSpeed)
                : Vector3.zero;
            // Every recorded body gets the same velocity, so the rig moves as one piece.
            foreach (var rb in noclipBodies)
                if (rb != null) rb.velocity = v;
        }

        // ===================== FLASHLIGHT =====================
        private void EnsureFlashlight()
        {
            if (cam == null) return;
            // An existing light is kept only while it is parented to the current camera; otherwise
            // it is destroyed and rebuilt.
            if (flashlight != null && flashlight.transform.parent == cam.transform) return;
            if (flashlight != null) UnityEngine.Object.Destroy(flashlight.gameObject);
            var go = new GameObject("TrueDesktop_Flashlight");
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            var light = go.AddComponent<Light>();
            light.type = LightType.Spot;
            light.range = FlashlightRange;
            light.spotAngle = FlashlightAngle;
            light.innerSpotAngle = FlashlightInnerAngle;
            light.intensity = FlashlightIntensity;
            light.color = new Color(1f, 0.96f, 0.88f, 1f);
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            // A new light starts disabled; callers switch it on.
            light.enabled = false;
            flashlight = light;
        }

        private void ToggleFlashlight()
        {
            try
            {
                EnsureFlashlight();
                if (flashlight == null) { LoggerInstance.Warning("flashlight: camera not ready"); return; }
                // flashlightOn is also what SyncFlashlight checks each time it runs.
                flashlightOn = !flashlightOn;
                flashlight.enabled = flashlightOn;
                LoggerInstance.Msg("Flashlight " + (flashlightOn ? "ON" : "OFF"));
            }
            catch (Exception ex) { LoggerInstance.Warning("flashlight toggle: " + ex.GetBaseException().Message); }
        }

        // keeps the beam on the current camera and reapplies its range and intensity
        private void SyncFlashlight()
        {
            if (!flashlightOn || cam == null) return;
            try
            {
                // After a camera change the light is rebuilt on the new camera and switched back
                // on, since a rebuilt light starts disabled.
                if (flashlight == null || flashlight.transform.parent != cam.transform)
                {
                    EnsureFlashlight();
                    if (flashlight != null) flashlight.enabled = true;
                }
                if (flashlight != null)
                {
                    // Range and intensity are reapplied on each call, so changed settings take
                    // effect while the light is on.
                    flashlight.range = FlashlightRange;
                    flashlight.intensity = FlashlightIntensity;
                }
            }
            catch (Exception ex) { LoggerInstance.Warning("flashlight sync: " + ex.GetBaseException().Message); }
        }

        // ===================== COMMANDS + GOD MODE =====================
        private void ToggleCommandMenu()
        {
            // C closes the menu when page 8 is showing; from any other state it opens page 8 and
            // closes the spawn menu.
            if (menuOpen && menuPage == 8) { menuOpen = false; spawnOpen = false; LockCursor(true); }
            else
            {
                menuOpen = true; spawnOpen = false; menuPage = 8;
                menuMessage = ""; LockCursor(false);
            }
        }

        // Tops current health up to the max (100 when no usable max is readable); logs the first failure.
        private void GodModeStep()
        {
            try
            {
                var health = Player.RigManager.health;
                if (health == null) return;
                float max = 100f;
                var maxBoxed = R.Get(health, "max_Health");
                // Only a boxed float above 1 counts as a max; a missing or zero value gives 100.
                if (maxBoxed is float m && m > 1f) max = m;
                // Health is only raised, never lowered.
                if (health.curr_Health < max) health.curr_Health = max;
            }
            catch (Exception ex)
            {
                if (!godErrorLogged) { godErrorLogged = true; LoggerInstance.Warning("god mode (first occurrence): " + ex.GetBaseException().Message); }
            }
        }

        private void ToggleGodMode()
        {
            godMode = !godMode;
            // Turning it on tops health up at once.
            if (godMode) GodModeStep();
            menuMessage = "God mode " + (godMode ? "ON" : "OFF");
            LoggerInstance.Msg(menuMessage);
        }
    }
}
