/*
 * Desktop helpers for the player rig: finding the seat and steering wheel near the eye and
 * retargeting the mouse while seated, vaulting and climbing at walls, charged throws, a
 * third-person camera, freezing and thawing held props, an avatar swap through reflection, the
 * melee swing pose and push, pulling loose objects toward an empty gripping hand, gun reloads and
 * menu toggles. Per-hand state is indexed 0 and 1 (heldCache, heldStatic, dropFrames), and the
 * sphere casts share the scratch buffer rayBuf. A trigger method arms a frame counter or start
 * time, and a matching Step method consumes it: HandleThrow feeds ThrowStep, FreezeKey feeds
 * FreezeStep, TryVault feeds VaultStep. ScanVehicle sets seatComp and wheelComp, which VehicleLook
 * and WheelHandTarget then read. Cooldowns are kept as absolute Time.time deadlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using BoneLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueDesktopMod;

public partial class Core : MelonMod
{
    private readonly int[] dropFrames = new int[2];
    private readonly List<Rigidbody> freezePending = new List<Rigidbody>();
    private readonly Dictionary<int, Rigidbody> frozen = new Dictionary<int, Rigidbody>();
    private readonly Dictionary<int, bool> frozenGravity = new Dictionary<int, bool>();
    private readonly GameObject[] heldCache = new GameObject[2];
    private readonly bool[] heldStatic = new bool[2];
    private int lungeHand = -1, throwHand = -1;
    private readonly RaycastHit[] rayBuf = new RaycastHit[64];
    private float swingStart = -10f, vaultStart = -10f;
    private Vector3 wheelAxisLocal = Vector3.forward;
    private float wheelRadius = 0.18f;

    private void ScanVehicle()
    {
        // The scan runs at most once every 0.6 s of game time; between scans, seated and wheelComp
        // keep their last values.
        if (Time.time < nextSeatScan) return;
        nextSeatScan = Time.time + 0.6f;
        try
        {
            seatComp = null;
            // If the assist is off, there is no camera, noclip is on, or either menu is open,
            // seated mode ends at once; seatComp was already cleared just above.
            if (!(vehicleAssist && cam != null && !noclip && !menuOpen) || spawnOpen)
            {
                seated = false;
                wheelComp = null;
                return;
            }
            // The type lookup runs once per session; a type that is not found stays null, and
            // every later scan then stops at the seatType check.
            if (!vehTypesLooked)
            {
                vehTypesLooked = true;
                // Matching needs both the simple name and a full name that starts with Il2Cpp, so
                // a same-named type elsewhere is not picked.
                seatType = FindType(t => t.Name == "Seat" && (t.FullName ?? "").StartsWith("Il2Cpp"));
                wheelType = FindType(t => t.Name == "SteeringWheel" && (t.FullName ?? "").StartsWith("Il2Cpp"));
                LoggerInstance.Msg("vehicle types: Seat " + (seatType != null ? "found" : "missing") +
                                   ", SteeringWheel " + (wheelType != null ? "found" : "missing"));
            }
            if (seatType == null) { seated = false; wheelComp = null; return; }
            Vector3 eye = EyePos();

            // The seat is judged by where the head is relative to it.
            Component bestSeat = null;
            float seatScore = float.MaxValue;
            foreach (var s in FindAllOf(seatType))
            {
                // Seat base minus eye, so drop is positive when the head is above the base; for
                // example, a seat 0.8 m below the eye gives drop 0.8.
                Vector3 to = s.transform.position - eye;
                float horiz = new Vector2(to.x, to.z).magnitude;
                float drop = -to.y; // positive = head above the seat base
                // Only occupancy 1 or -1 can produce a hit; any other value skips the seat.
                int occ = SeatOccupancy(s);
                bool hit = occ == 1
                    ? (horiz < 1.2f && drop > 0.1f && drop < 1.6f)              // head is in/over THIS seat
                    // no occupancy info: standing right at the seat, roughly level with it
                    : (occ == -1 && horiz < 0.45f && drop > 0.35f && drop < 1f);
                if (!hit) continue;
                // The score favours the seat that is horizontally closest with the head about 0.7
                // m above its base. Example: horiz 0.4 and drop 0.8 give 0.4 + 0.1 = 0.5.
                float score = horiz + Mathf.Abs(drop - 0.7f);
                if (score < seatScore) { seatScore = score; bestSeat = s; }
            }
            seatComp = bestSeat;
            seated = seatComp != null;

            // Only measure a wheel while actually in a seat.
            wheelComp = null;
            if (!seated || wheelType == null) return;
            // A wheel only counts within 2.2 m of the eye, and the nearest one wins.
            float best = 2.2f;
            foreach (var w in FindAllOf(wheelType))
            {
                float d = Vector3.Distance(w.transform.position, eye);
                if (d < best) { best = d; wheelComp = w; }
            }
            // The wheel geometry is measured again on every scan that finds a wheel, so the
            // centre, radius and axis follow the current wheel.
            if (wheelComp != null) MeasureWheel(eye);
        }
        catch (Exception e)
        {
            LoggerInstance.Warning("vehicle scan: " + e.GetBaseException().Message);
            seated = false;
            wheelComp = null;
        }
    }

    private void MeasureWheel(Vector3 eye)
    {
        Transform t = wheelComp.transform;
        // This zero-size box is a placeholder; the first renderer's bounds replace it, so the
        // wheel's pivot is not included in the box.
        Bounds b = new Bounds(t.position, Vector3.zero);
        bool any = false;
        foreach (var r in t.GetComponentsInChildren<Renderer>())
        {
            if (r == null) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        Vector3 center = any ? b.center : t.position;
        // The centre is stored in wheel-local space, so WheelHandTarget can turn it back into a
        // world point as the wheel moves.
        wheelCenterLocal = t.InverseTransformPoint(center); // hinge: the center stays fixed as it turns
        if (any)
        {
            // The extents are sorted ascending, so the two largest span the rim and the thickness
            // is ignored. Example: 0.02, 0.2, 0.2 gives 0.2 × 0.92 = 0.184, which is inside the
            // 0.08–0.3 clamp.
            float[] ex = { b.extents.x, b.extents.y, b.extents.z };
            Array.Sort(ex);
            wheelRadius = Mathf.Clamp((ex[2] + ex[1]) * 0.5f * 0.92f, 0.08f, 0.3f);
        }
        else wheelRadius = 0.18f;
        // The rotation axis is the wheel-local direction that best faces THIS player.
        Vector3 toEye = (eye - center).normalized;
        // Each of the six local axes is tested; bestDot starts below any possible dot product, so
        // the first axis is always taken before a better one replaces it.
        Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
        float bestDot = -2f;
        foreach (var axis in dirs)
        {
            float dot = Vector3.Dot(t.TransformDirection(axis), toEye);
            if (dot > bestDot) { bestDot = dot; wheelAxisLocal = axis; }
        }
    }

    // World position a grip hand should sit at: on the rim at the hand's side, turned with the
    // wheel's steering.
    private bool WheelHandTarget(int i, out Vector3 world)
    {
        // A false return leaves world at zero; callers must check the result.
        world = Vector3.zero;
        if (wheelComp == null || cam == null) return false;
        Transform t = wheelComp.transform;
        Vector3 center = t.TransformPoint(wheelCenterLocal);
        Vector3 axis = t.TransformDirection(wheelAxisLocal).normalized;
        // Sideways along the rotation plane, as seen by the player.
        Vector3 side = Vector3.Cross(Vector3.up, -axis);
        // When the wheel axis is nearly vertical, its cross product with up almost vanishes, so
        // the camera's right is used instead.
        if (side.sqrMagnitude < 0.01f) side = cam.transform.right;
        side.Normalize();
        // Hand 0 sits on the negative side and hand 1 on the positive side, each one radius from
        // the centre.
        Vector3 offset = (i == 0 ? -side : side) * wheelRadius;
        // The rim offset is turned about the axis by vehSteer × 100 degrees, with the sign
        // flipped; for example, vehSteer 0.5 turns it −50°.
        world = center + Quaternion.AngleAxis(-vehSteer * 100f, axis) * offset;
        return true;
    }

    // Mouse input retargeted for a seat: you look along the seat (plus whatever free-look you
    // asked for), and releasing the look keys eases straight back to it.
    private void VehicleLook(float mx, float my)
    {
        if (seatComp == null) return;
        float seatYaw = seatComp.transform.eulerAngles.y;
        // On the first seated call, the current yaw becomes the base and the free-look offsets are
        // reset.
        if (!vehInit) { vehInit = true; vehBaseYaw = yaw; vehLastSeatYaw = seatYaw; freeYaw = 0f; freePitch = 0f; }
        // DeltaAngle wraps correctly: a seat turning from 350° to 10° adds +20°, not −340°.
        vehBaseYaw += Mathf.DeltaAngle(vehLastSeatYaw, seatYaw); // seat rotation carries your gaze along
        vehLastSeatYaw = seatYaw;
        // Home resets only the yaw; pitch still eases back below once the look keys are up.
        if (Input.GetKeyDown(KeyCode.Home)) { vehBaseYaw = seatYaw; freeYaw = 0f; } // recentre forward
        bool looking = Input.GetKey(KeyCode.LeftAlt)
                       || Input.GetKey(KeyCode.RightAlt)
                       || Input.GetMouseButton(2);
        if (looking)
        {
            // Free-look accumulates mouse input and is clamped to ±160° of yaw and ±70° of pitch
            // around the seat direction.
            freeYaw = Mathf.Clamp(freeYaw + mx, -160f, 160f);
            freePitch = Mathf.Clamp(freePitch + my, -70f, 70f);
        }
        else
        {
            // The exponential factor is independent of frame rate. At 60 fps, k is about 0.139 per
            // frame, and after 0.15 s about 26% of the offset remains.
            float k = 1f - Mathf.Exp(-9f * Time.deltaTime); // ~150ms ease back to the seat
            freeYaw = Mathf.Lerp(freeYaw, 0f, k);
            freePitch = Mathf.Lerp(freePitch, 0f, k);
        }
        // Pitch comes only from free-look, so the seat's own pitch is not followed.
        yaw = vehBaseYaw + freeYaw;
        pitch = freePitch;
    }

    private bool TryVault()
    {
        // Attempts are spaced at least 0.35 s apart, and no new vault starts inside the 0.5 s
        // window of the current one.
        if (cam == null || Time.time < nextVaultTry || Time.time - vaultStart < VaultTime) return false;
        nextVaultTry = Time.time + 0.35f;
        Vector3 fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
        // When looking almost straight up or down, the flattened forward vector is too short to
        // give a direction (length below about 0.22).
        if (fwd.sqrMagnitude < 0.05f) return false;
        fwd.Normalize();
        Vector3 eye = EyePos();

        // A wall squarely in front (a low ray — chest, not head)…
        if (!Probe(eye + Vector3.down * 0.45f, fwd, 0.95f, true, false, out RaycastHit wall)) return false;
        // Surfaces whose normal is more than 0.6 vertical are treated as floors or ramps.
        if (Mathf.Abs(wall.normal.y) > 0.6f) return false; // a slope/ramp, not a wall to climb

        // …whose head-height ray is clear…
        if (Probe(eye + Vector3.up * 0.3f, fwd, 1.2f, true, false, out _)) return false;

        // …then find the TOP of the wall: a ray dropped down just past its face picks up the ledge.
        Vector3 topProbe = wall.point + fwd * 0.35f;
        // The downward ray starts 0.7 m above the eye and 0.35 m past the wall face, so it reaches
        // down to 0.9 m below the eye.
        topProbe.y = eye.y + 0.7f;
        if (!Probe(topProbe, Vector3.down, 1.6f, true, false, out RaycastHit ledge)) return false;
        float rise = ledge.point.y - eye.y;
        // Rise is the ledge height relative to the eye: from 1 m below to 0.4 m above is accepted.
        if (rise < -1f || rise > 0.4f) return false;           // ledge within reach only
        // The ledge needs 0.8 m of clear space above it, or the vault is refused.
        if (Physics.Raycast(ledge.point + Vector3.up * 0.1f, Vector3.up, 0.8f,
            Physics.AllLayers, QueryTriggerInteraction.Ignore)) return false; // headroom

        // Example: a ledge 0.2 m below the eye gives rise −0.2, so needUp = 1.5 m.
        float needUp = rise + 1.55f + 0.15f;                   // clear the ledge + standing height
        // Dividing by 0.3 s, the lift phase of VaultStep (60% of 0.5 s), gives the speed that
        // covers the height in time; 1.5 m gives 5 m/s, clamped to between 3 and 8.
        vaultUp = Mathf.Clamp(needUp / 0.3f, 3f, 8f);          // hold under ~8 m/s for the window
        vaultDir = fwd;
        // VaultStep reads vaultStart, so setting it here opens the 0.5 s window.
        vaultStart = Time.time;
        return true;
    }

    // Lift-then-over: an up burst for most of the window, forward-heavy at the end so you clear
    // the ledge instead of stalling on it.
    private void VaultStep()
    {
        // t runs from 0 to 1 over the 0.5 s after vaultStart.
        float t = (Time.time - vaultStart) / VaultTime;
        if (t < 0f || t >= 1f) return; // outside the window the normal locomotion rule runs
        // For the first 0.3 s the push is mostly upward; for the last 0.2 s it is 3.2 m/s forward
        // with only a small lift.
        SetRigVelocity(t < 0.6f ? vaultDir * 1.2f + Vector3.up * vaultUp
                                : vaultDir * 3.2f + Vector3.up * 0.6f);
    }

    // While a hand holds a static surface: W climbs up, S climbs down, and climbing up tries a vault.
    private void ClimbStep()
    {
        // These are reset on every call, so they read as not climbing whenever a condition below
        // fails.
        climbing = false;
        climbDir = 0;
        if (!(climbAssist && !noclip && !seated) || gunLockActive) return;
        if (!heldStatic[0] && !heldStatic[1]) return;
        climbing = true;
        // Holding W and S together cancels out to zero, so the player does not move.
        climbDir = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
        if (climbDir == 0) return;
        climbPhase += climbDir * 6f * Time.deltaTime;
        // While a key is held, the rig moves vertically at a fixed 1.7 m/s.
        SetRigVelocity(Vector3.up * (climbDir * 1.7f));
        // TryVault's own cooldown limits how often this attempt can actually fire.
        if (climbDir > 0) TryVault(); // pulling up at a wall's face = the vault, in one motion
    }

    // The point along the view a reaching hand should poke at, just short of the surface hit.
    private bool TryPokeTarget(out Vector3 point)
    {
        point = Vector3.zero;
        if (cam == null) return false;
        Transform ct = cam.transform;
        // Lerp clamps extend to the range 0–1, so reach runs up to 3 m; the 1.2 m floor takes over
        // for extend below about 0.2. Example: extend 0.5 gives 1.875 m.
        float reach = Mathf.Max(1.2f, Mathf.Lerp(0.75f, MaxReach, extend));
        if (!Probe(EyePos(), ct.forward, reach, false, true, out RaycastHit hit)) return false;
        // The target is pulled 7 cm back toward the eye from the hit point.
        point = hit.point - ct.forward * 0.07f;
        return true;
    }

    // Throw the object in hand along the view: hold X to charge, release to launch. The rigidbody
    // is aimed every frame for 8 frames, plus a short forward lunge of that hand.
    private void HandleThrow(bool gunMode)
    {
        bool throwMode = throwAssist && !gunMode && !noclip;
        // Leaving throw mode discards any charge in progress.
        if (!throwMode || cam == null) { throwCharge = 0f; throwHand = -1; return; }
        bool charging = Input.GetKey(KeyCode.X);
        if (charging)
        {
            if (throwHand < 0)
            {
                // The right hand (1) is preferred; a hand holding a static surface is skipped.
                if (heldCache[1] != null && !heldStatic[1]) throwHand = 1;
                else if (heldCache[0] != null && !heldStatic[0]) throwHand = 0;
            }
            // A full charge takes 0.9 s; if the chosen hand loses its object, the charge resets.
            if (throwHand >= 0 && heldCache[throwHand] != null)
                throwCharge = Mathf.Min(1f, throwCharge + Time.deltaTime / 0.9f);
            else { throwCharge = 0f; throwHand = -1; }
        }
        else if (throwHand >= 0)
        {              // key released: launch
            GameObject go = heldCache[throwHand];
            // Releases with charge at or below 0.08 (about 0.07 s of holding) only reset the
            // charge.
            if (go != null && throwCharge > 0.08f)
            {
                // Charge scales the speed from 4 up to ThrowPower.
                float speed = Mathf.Lerp(4f, ThrowPower, throwCharge);
                Transform tgt = ObjectScope(go);
                // The whole object scope is launched where one is found; otherwise just the held
                // GameObject.
                throwObj = tgt != null ? tgt.gameObject : go;
                // A 12% upward component is added; for example, speed 10 gives 10 forward plus 1.2
                // up.
                throwVel = cam.transform.forward * speed + Vector3.up * (0.12f * speed);
                throwVelFrames = 8;
                // The throwing hand's dropFrames is set to 14, the same value FreezeKey uses when
                // it takes an object.
                dropFrames[throwHand] = 14;
                lungeHand = throwHand; throwLungeUntil = Time.time + 0.14f;
            }

            throwCharge = 0f; throwHand = -1;
        }
    }

    // Re-aim the thrown object for a few frames so a holder or joint can't pull it back.
    private void ThrowStep()
    {
        // Each call uses up one of the 8 frames HandleThrow set.
        if (throwVelFrames <= 0) return;
        throwVelFrames--;
        // If the thrown object is gone, the remaining frames are cancelled.
        if (throwObj == null || cam == null) { throwVelFrames = 0; return; }
        // Every non-kinematic body in the object gets the same velocity, plus a spin of 5 rad/s
        // about the camera's right axis.
        foreach (var rb in throwObj.GetComponentsInChildren<Rigidbody>())
            if (rb != null && !rb.isKinematic) { rb.velocity = throwVel; rb.angularVelocity = cam.transform.right * 5f; }
    }

    private void ToggleThirdPerson()
    {
        // Only turning it on needs the head; turning it off always succeeds.
        if (!thirdPerson && HeadTransform() == null)
        {
            LoggerInstance.Warning("third person: Player.Head not found");
            return;
        }
        thirdPerson = !thirdPerson;
        LoggerInstance.Msg("Third person " + (thirdPerson ? "ON" : "OFF"));
    }

    // The anchor the camera orbits, read fresh each frame from the head.
    private void UpdateTpAnchor()
    {
        Transform head = HeadTransform();
        // Losing the head drops out of third person instead of leaving a stale anchor.
        if (head == null) { thirdPerson = false; return; }
        tpAnchor = head.position;
    }

    // Push the camera back along the view, pulled in if world geometry (sphere-swept) would
    // otherwise be between it and the anchor.
    private void ApplyThirdPerson()
    {
        if (cam == null) return;
        try
        {
            Transform ct = cam.transform;
            // The camera offset sits TpDistance behind, TpSide to the right and 0.25 m above the
            // view.
            Vector3 back = -ct.forward * TpDistance + ct.right * TpSide + ct.up * 0.25f;
            float dist = back.magnitude;
            Vector3 dir = back / dist;
            float clear = dist;
            Transform rig = RigRoot();
            // The sweep fills the shared scratch buffer and skips the camera's and the rig's own colliders.
            int hits = Physics.SphereCastNonAlloc(tpAnchor, 0.2f, dir, rayBuf, dist,
                Physics.AllLayers, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < hits; k++)
            {
                Collider c = rayBuf[k].collider;
                // Hits at zero distance, meaning colliders already overlapping at the start, are
                // ignored.
                if (c == null || rayBuf[k].distance <= 0.001f) continue;
                Transform t = c.transform.root;
                // Colliders are compared by root, so any part of the camera's or the rig's
                // hierarchy is skipped.
                if (t == ct.root || (rig != null && t == rig)) continue;
                // The camera stops 5 cm short of a hit but never closer than 0.25 m; a hit at 1.0
                // m gives 0.95 m, and a hit at 0.2 m gives 0.25 m.
                clear = Mathf.Min(clear, Mathf.Max(0.25f, rayBuf[k].distance - 0.05f));
            }
            ct.position = tpAnchor + dir * clear;
        }
        catch (Exception e)
        {
            LoggerInstance.Warning("third person: " + e.GetBaseException().Message);
            thirdPerson = false;
        }
    }

    // ---- Object freeze ----------------------------------------------------------------------

    private void FreezeKey()
    {
        try
        {
            // 1) Freeze what's in hand: its rigidbodies are stilled now and turn kinematic a few
            //    frames later (root + children included).
            for (int hand = 1; hand >= 0; hand--)
            {
                GameObject heldObject = heldCache[hand];
                if (heldObject == null || heldStatic[hand]) continue;
                Transform root = ObjectScope(heldObject);
                if (root == null) continue;
                int n = 0;
                foreach (var rb in root.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb == null || rb.isKinematic) continue;
                    int id = rb.GetInstanceID();
                    // Each body's gravity setting is saved under its instance ID, so Unfreeze can
                    // restore it.
                    frozenGravity[id] = rb.useGravity;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.useGravity = false;
                    freezePending.Add(rb);
                    n++;
                }
                if (n == 0) continue;
                // Any press restarts the 8-frame countdown, which also covers bodies already
                // pending.
                freezeFrames = 8;
                dropFrames[hand] = 14;
                LoggerInstance.Msg("Freezing " + n + " body(ies)");
                return;
            }
            // 2) Nothing in hand: look at a frozen prop to thaw it.
            if (cam != null && Probe(EyePos(), cam.transform.forward, 6f, false, false, out RaycastHit h)
                && h.collider.attachedRigidbody != null
                && frozen.ContainsKey(h.collider.attachedRigidbody.GetInstanceID()))
            {
                // Thawing covers every tracked body in the object's scope, not only the one the
                // ray hit.
                Transform scope = ObjectScope(h.collider.attachedRigidbody.gameObject);
                int n = 0;
                foreach (var rb in scope.GetComponentsInChildren<Rigidbody>())
                    if (rb != null && Unfreeze(rb)) n++;
                LoggerInstance.Msg("Unfroze " + n + " body(ies)");
            }
        }
        catch (Exception e) { LoggerInstance.Warning("freeze: " + e.GetBaseException().Message); }
    }

    private bool Unfreeze(Rigidbody rb)
    {
        int id = rb.GetInstanceID();
        // An untracked body returns false and is left as it is, so the callers' counts include
        // only bodies actually thawed.
        if (!frozen.Remove(id)) return false;
        rb.isKinematic = false;
        // Gravity stays off only if a saved value exists and was false; a missing record turns
        // gravity on.
        rb.useGravity = !(frozenGravity.TryGetValue(id, out bool g) && !g);
        frozenGravity.Remove(id);
        rb.WakeUp();
        return true;
    }

    private void UnfreezeAll()
    {
        int n = 0;
        // The values are copied first, because Unfreeze removes entries from frozen while the loop
        // runs.
        foreach (var rb in new List<Rigidbody>(frozen.Values))
            if (rb != null && Unfreeze(rb)) n++;
        // Clearing also drops entries whose bodies were destroyed, which the loop skipped as null.
        frozen.Clear();
        frozenGravity.Clear();
        menuMessage = "Unfroze " + n + " prop(s)";
        LoggerInstance.Msg(menuMessage);
    }

    // Holds pending bodies still each frame; on the last frame they turn kinematic and are tracked.
    private void FreezeStep()
    {
        if (freezeFrames <= 0) return;
        freezeFrames--;
        // Pending bodies are held at zero velocity on each counted frame, against whatever the
        // hand or joints do.
        foreach (var rb in freezePending)
        {
            if (rb == null) continue;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // On the final frame the bodies turn kinematic and are recorded in frozen, which makes
            // them thawable.
            if (freezeFrames == 0)
            {
                rb.isKinematic = true;
                frozen[rb.GetInstanceID()] = rb;
            }
        }
        if (freezeFrames == 0) freezePending.Clear();
    }

    private bool TrySwapAvatar(string barcode, string title)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(barcode)) { menuMessage = "This avatar entry has no barcode."; return false; }
            RigManager rig = BoneLib.Player.RigManager;
            if (rig == null) { menuMessage = "Avatar swap failed: rig manager not ready."; return false; }

            // The first public instance overload named SwapAvatarCrate with at least two
            // parameters is used; any further arguments are left null, which reflection passes as
            // defaults.
            foreach (var method in typeof(RigManager).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (method.Name != "SwapAvatarCrate") continue;
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length < 2) continue;
                object[] args = new object[ps.Length];
                args[0] = new Barcode(barcode);
                args[1] = true;
                method.Invoke(rig, args);
                menuMessage = "Swapping avatar: " + title;
                LoggerInstance.Msg(menuMessage + " [" + barcode + "]");
                // Only a successful call closes both menus and locks the cursor; on failure the
                // menu stays open to show menuMessage.
                menuOpen = false;
                spawnOpen = false;
                LockCursor(true);
                return true;
            }

            menuMessage = "Avatar swap failed: RigManager.SwapAvatarCrate not found.";
            LoggerInstance.Error(menuMessage);
            return false;
        }
        catch (Exception e)
        {
            menuMessage = "Avatar swap failed for " + title + ": " + e.GetBaseException().Message;
            LoggerInstance.Error(menuMessage);
            return false;
        }
    }

    private void SelectWheel(int index)
    {
        // Only indexes 0 to 3 reach Hotbar; any other index just closes the menu.
        if (index >= 0 && index < 4) Hotbar(index);
        menuOpen = false;
        LockCursor(true);
    }

    private void ApplySwing(ref Vector3 local, ref Quaternion rot)
    {
        // t runs from 0 to 1 over SwingTime; outside that window the pose is left untouched.
        float t = (Time.time - swingStart) / SwingTime;
        if (t < 0f || t >= 1f) return;
        float dir, twist, push, lift;
        // The first 20% is the wind-up, which tilts to −80° pitch; the rest is the strike.
        if (t < 0.2f)
        {
            float k = t / 0.2f;
            dir = Mathf.Lerp(0f, -80f, k);
            twist = Mathf.Lerp(0f, 35f, k);
            push = 0.18f * k;
            lift = -0.08f * k;
        }
        else
        {
            float u = (t - 0.2f) / 0.8f;
            // Smoothstep easing: u = 0.25 gives k ≈ 0.156, and u = 0.5 gives 0.5.
            float k = u * u * (3f - 2f * u);
            dir = Mathf.Lerp(-80f, 95f, k);
            twist = Mathf.Lerp(35f, -45f, k);
            push = Mathf.Lerp(0.18f, -0.15f, k);
            // Lift rises and falls on a sine arc that peaks at 0.55 at mid-strike.
            lift = Mathf.Sin(u * Mathf.PI) * 0.55f;
        }
        local += new Vector3(0f, push, lift);
        // The swing rotation is multiplied on the left, so it turns the existing rotation in the
        // parent's frame.
        rot = Quaternion.Euler(dir, twist, 0f) * rot;
    }

    private void MeleeBoost()
    {
        if (cam == null || meleeHandCache < 0) return;
        float t = (Time.time - swingStart) / SwingTime;
        // The push applies only during the strike phase, for t from 0.2 up to 1.
        if (t < 0.2f || t >= 1f) return;
        GameObject go = heldCache[meleeHandCache];
        if (go == null) return;
        Transform ct = cam.transform;
        // The direction is forward, angled left and down across the body.
        Vector3 dir = (ct.forward - ct.right * 0.5f - ct.up * 0.3f).normalized;
        Vector3 v = dir * SwingBoostSpeed;
        // Every non-kinematic body under the held object's root gets the same velocity.
        foreach (var rb in go.transform.root.GetComponentsInChildren<Rigidbody>())
            if (rb != null && !rb.isKinematic) rb.velocity = v;
    }

    private bool IsInteractable(Rigidbody rb)
    {
        // The type is looked up once per session; without it, or if the component query throws, a
        // mass limit decides instead.
        if (!interactableHostLooked)
        {
            interactableHostLooked = true;
            interactableHostType = FindType(t => t.Name == "InteractableHost" && (t.FullName ?? "").StartsWith("Il2Cpp"));
        }
        if (interactableHostType == null)
            return rb.mass <= PullMaxMass;
        try
        {
            // Il2CppType.From turns the managed type into the runtime type that
            // GetComponentInParent expects.
            return rb.GetComponentInParent(Il2CppType.From(interactableHostType)) != null;
        }
        catch { return rb.mass <= PullMaxMass; }
    }

    private void PullStep(int i)
    {
        // Pulling happens only while this hand grips nothing, and after its regrip cooldown has
        // passed.
        if (cam == null || !grip[i] || heldCache[i] != null) return;
        if (Time.time < nextRegrip[i]) return;
        Transform head = cam.transform;
        Transform playerRoot = null;
        // A failure reading the physics rig just leaves playerRoot null, so the own-body filter
        // then relies on the camera's root.
        try { var pr = BoneLib.Player.PhysicsRig; if (pr != null) playerRoot = pr.transform.root; }
        catch { }
        Transform rootL = heldCache[0] != null ? heldCache[0].transform.root : null;
        Transform rootR = heldCache[1] != null ? heldCache[1].transform.root : null;
        // The sweep runs from the eye along the view for PullRange; the hits go into the
        // shared rayBuf, and the count is capped by its length.
        int count = Physics.SphereCastNonAlloc(EyePos(), PullRadius, head.forward,
            rayBuf, PullRange, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        Rigidbody rb = null;
        float best = float.MaxValue;
        for (int k = 0; k < count; k++)
        {
            Collider c = rayBuf[k].collider;
            if (c == null) continue;
            var r = c.attachedRigidbody;
            // Missing, kinematic and over-mass bodies are never pulled.
            if (r == null || r.isKinematic || r.mass > PullMaxMass) continue;
            Transform root = r.transform.root;
            if (root == head.root || (playerRoot != null && root == playerRoot)) continue;
            if ((rootL != null && root == rootL) || (rootR != null && root == rootR)) continue; // already held
            // IsInteractable runs only for candidates nearer than the current best.
            if (rayBuf[k].distance >= best) continue;
            if (!IsInteractable(r)) continue;
            best = rayBuf[k].distance;
            rb = r;
        }
        if (rb == null) return;
        Vector3 toHand = HandOf(i).transform.position - rb.worldCenterOfMass;
        float d = toHand.magnitude;
        armsAtSide = false;
        // Within 0.5 m the pull stops; a 3-frame regrip is armed, and the hand waits 0.6 s before
        // pulling again.
        if (d < 0.5f)
        {
            regripFrames[i] = 3; nextRegrip[i] = Time.time + 0.6f;
        }
        else
        {
            // Speed is 8 × distance, clamped from 4 to StickSpeed; for example, 0.6 m gives 4.8
            // m/s.
            Vector3 v = toHand / d * Mathf.Clamp(d * 8f, 4f, StickSpeed);
            foreach (var frb in rb.transform.root.GetComponentsInChildren<Rigidbody>())
                if (frb != null && !frb.isKinematic) frb.velocity = v;
        }
    }

    private void ReloadNow()
    {
        // The right hand is checked first, then the left.
        Gun g = BoneLib.Player.GetComponentInHand<Gun>(BoneLib.Player.RightHand);
        if (g == null) g = BoneLib.Player.GetComponentInHand<Gun>(BoneLib.Player.LeftHand);
        if (g == null) return;
        try
        {
            // Setting nextReload also holds off AutoReload for 0.75 s.
            nextReload = Time.time + 0.75f;
            R.TryCall(g, "InstantLoadAsync", out _);
            g.CompleteSlidePull();
            g.CompleteSlideReturn();
        }
        catch (Exception e) { LoggerInstance.Warning("reload: " + e.Message); }
    }

    private void AutoReload()
    {
        // Checks run at most every 0.25 s, and never within 0.75 s of the last reload.
        if (Time.time < nextReload || Time.time < nextReloadCheck) return;
        nextReloadCheck = Time.time + 0.25f;
        Gun g = BoneLib.Player.GetComponentInHand<Gun>(BoneLib.Player.RightHand);
        if (g == null) g = BoneLib.Player.GetComponentInHand<Gun>(BoneLib.Player.LeftHand);
        if (g == null) return;
        try
        {
            // Reloading happens only when the gun has no magazine.
            if (!g.HasMagazine())
            {
                nextReload = Time.time + 0.75f;
                R.TryCall(g, "InstantLoadAsync", out _);
                g.CompleteSlidePull();
                g.CompleteSlideReturn();
            }
        }
        catch (Exception e) { LoggerInstance.Warning("autoreload: " + e.Message); }
    }

    private void ToggleMenu()
    {
        // Any toggle closes the spawn view; opening starts on page 0 with the message cleared, and
        // the cursor is free while the menu is open.
        menuOpen = !menuOpen;
        spawnOpen = false;
        if (menuOpen) { menuPage = 0; menuMessage = ""; }
        LockCursor(!menuOpen);
    }

    private GameObject HeldSpawnGun()
    {
        for (int hand = 0; hand < 2; hand++)
        {
            GameObject go = HeldObject(HandOf(hand));
            if (go == null) continue;
            // The root name is matched case-insensitively on substrings; the left hand (0) is
            // checked before the right.
            string n = go.transform.root.name.ToLowerInvariant();
            if (n.Contains("spawngun") || n.Contains("spawn gun") || n.Contains("spawner"))
                return go.transform.root.gameObject;
        }
        return null;
    }

    private void ToggleSpawnMenu()
    {
        // Pressing the key while already on page 4 closes the menu instead.
        if (menuOpen && menuPage == 4)
        {
            menuOpen = false;
            spawnOpen = false;
            LockCursor(true);
            return;
        }
        menuOpen = true;
        spawnOpen = false;
        menuPage = 4;
        menuMessage = "Scanning installed crates...";
        // Clearing the flag before EnsureCatalog forces a fresh crate scan each time the page
        // opens.
        catalogScanned = false;
        EnsureCatalog();
        focusSpawnSearch = true;
        LockCursor(false);
    }

    private int Ammo(string group)
    {
        // Any failure, such as an unknown group or no inventory instance, counts as 0 ammo.
        try { return Il2CppSLZ.Marrow.AmmoInventory.Instance._groupCounts[group]; }
        catch { return 0; }
    }
}
