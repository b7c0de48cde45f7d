/*
 * Lets the game run with a simulated headset, fake controllers and a flat camera, and keeps a
 * cache of held weapons for the rest of the class. At load it reads the config, swaps the XR
 * loaders for MockHMD, installs Harmony patches that make the headset checks pass and boot the
 * controllers once the rig is ready, and sets up a full-screen display. Each scene change clears
 * the cached camera and action maps and resets per-scene state. OnUpdate reconnects through
 * Connect, refreshes the held-item cache and runs the toggled features and keys. OnLateUpdate then
 * forces the flat camera, sets the cursor lock and calls Drive, wrapped by the third-person steps.
 */
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Extensions;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Unity.XR.MockHMD;
using UnityEngine;
using UnityEngine.XR.Management;

namespace TrueDesktopMod;

public partial class Core : MelonMod
{
    /// <summary>
    /// Index 0 means the left hand, and any other value means the right, so callers pass 0 or 1.
    /// </summary>
    private Hand HandOf(int i) { return i == 0 ? Player.LeftHand : Player.RightHand; }
    /// <summary>
    /// Same 0 → left, otherwise → right mapping as HandOf, returning the controller view of the
    /// cached action map.
    /// </summary>
    private XRController PadOf(int i) { return i == 0 ? (XRController)leftMap : rightMap; }
    /// <summary>
    /// Same mapping again, returning the action-map view of the same left or right object that
    /// PadOf uses.
    /// </summary>
    private ControllerActionMap MapOf(int i) { return i == 0 ? (ControllerActionMap)leftMap : rightMap; }
    // --- Weapon held in either hand (melee/gun) ---
    private GameObject HeldObject(Hand h) { return R.Get(h, "m_CurrentAttachedGO") as GameObject; }

    private object boneMenuCurrentPage = null;
    private int boneMenuOffset = 0;
    private bool focusSpawnSearch = false;
    private Vector2 menuScroll = Vector2.zero;
    private int spawnListOffset = 0, levelListOffset = 0, avatarListOffset = 0;
    private bool catalogScanned = false;
    private float propYaw = 0f, propPitch = 0f;
    private bool gunLockActive = false, meleeLockActive = false;
    private const float SwingTime = 0.18f, StickSpeed = 16f;

    private float adsBlend = 0f;
    private const float PullRadius = 0.3f, PullMaxMass = 30f;
    private Type interactableHostType = null;
    private bool interactableHostLooked = false;
    private float gunDropUntil = 0f;
    private int leftXFrames = 0;
    private bool xPrev = false;
    private bool noclip = false;
    private Light flashlight;
    private bool flashlightOn = false;
    private const float FlashlightAngle = 65f, FlashlightInnerAngle = 35f;
    private bool godMode = false;
    private bool godErrorLogged = false;
    private bool npcAiOff = false;
    private float nextNpcAiCheck = 0f;
    // --- Vehicle ---
    private Type aiBrainType = null;
    private bool aiBrainLooked = false;
    private Type seatType = null, wheelType = null;
    private bool vehTypesLooked = false;
    private Component seatComp = null, wheelComp = null;
    private float nextSeatScan = 0f;
    private bool seated = false;
    private bool vehInit = false;
    private float vehBaseYaw = 0f, vehLastSeatYaw = 0f;
    private float freeYaw = 0f, freePitch = 0f, vehSteer = 0f;
    private Vector3 wheelCenterLocal = Vector3.zero;
    // --- Vault ---
    private float nextVaultTry = 0f;
    private float vaultUp = 0f;
    private const float VaultTime = 0.5f;
    private float climbPhase = 0f;
    private Vector3 vaultDir;
    private bool climbing = false;
    private int climbDir = 0;
    // --- Push & throw ---
    private bool pokeActive = false;
    private Vector3 pokeWorld;
    private float throwCharge = 0f;
    private int freezeFrames = 0;
    private float throwLungeUntil = 0f;
    private int throwVelFrames = 0;
    private Vector3 throwVel;
    private GameObject throwObj = null;
    // --- Third person ---------------------------------------------------------------------
    private bool thirdPerson = false;
    private Vector3 tpAnchor;
    private const float TpDistance = 2.6f, TpSide = 0.45f;
    // Skip our overlay this long after a scene change.
    private const float HudDelay = 4f;

    /// <summary>
    /// While true, SetupDisplay turns off vsync and removes the frame-rate cap.
    /// </summary>
    private const bool UnlockFps = true;
    private string loadedSceneName;
    private float sceneStart;

    /// <summary>
    /// Ensures a flat-camera exception is logged only the first time, not every frame.
    /// </summary>
    private bool warnedCam;
    private float nextReloadCheck = 0f;

    private const float BaseReach = 1f;
    private const float MaxReach = 3f;
    private const float ScrollStep = 0.33333334f;   // thirds: 1 click closest, 3 clicks longest

    private HmdActionMap hmd;
    private LeftControllerActionMap leftMap;
    private RightControllerActionMap rightMap;
    private Camera cam;
    private float yaw, pitch;
    private bool menuOpen;
    private bool spawnOpen;
    private int leftBFrames;
    private bool bPrev;
    private float nextReload;
    private bool dumpedScene;
    private bool driveErrorLogged;

    private bool handErrorLogged;
    /// <summary>
    /// Set to 1 when the right hand holds a gun and 0 otherwise, including when no gun is held at
    /// all, so read it together with heldGun.
    /// </summary>
    private int gunHandCache = 0;
    private float nextHeldCheck = 0f;
    private Gun heldGun = null;   // non-null while any gun is held
    private static Core Instance;
    /// <summary>
    /// Makes Connect apply the camera type and FOV once per scene, and OnSceneWasInitialized clears
    /// it.
    /// </summary>
    private bool camTweaked;

    private Texture2D whiteTex;
    private GUIStyle labelStyle, bigStyle, smallStyle;
    private GUIStyle menuTitle, menuButton, menuNormal, menuSub, menuTag, menuField, menuToggle, menuSliderTrack, menuThumb;
    private Texture2D texBtn, texBtnHover, texBtnActive, texBtnOn, texField, texFieldFocus, texThumb, texThumbHover;
    private int themeTextMode, themeBtnStyle, settingsTab, themeTab;
    private Color ThAccent, ThMid, ThDim, ThText, ThSub, ThPanel;
    private MelonPreferences_Category cfg;
    private float curFov = 90f;
    private readonly HashSet<string> dumped = new HashSet<string>();
    // The HUD's magazine text, set by RefreshHeld.
    private string magText = "";
    private readonly float[] nextRegrip = new float[2];
    private readonly int[] regripFrames = new int[2];

    private void RefreshHeld()
    {
        // Throttles the component lookups to about ten times a second, so between checks callers
        // see values up to 0.1 s old.
        if (Time.time < nextHeldCheck) return;
        nextHeldCheck = Time.time + 0.1f;
        heldCache[0] = HeldObject(Player.LeftHand);
        heldCache[1] = HeldObject(Player.RightHand);
        heldStatic[0] = IsStaticGrab(heldCache[0]);
        heldStatic[1] = IsStaticGrab(heldCache[1]);
        Gun rightGun = Player.GetComponentInHand<Gun>(Player.RightHand);
        // The right hand wins when both hands hold guns, and the left is only checked when the
        // right holds none.
        Gun gun = rightGun != null ? rightGun : Player.GetComponentInHand<Gun>(Player.LeftHand);
        gunHandCache = rightGun != null ? 1 : 0;
        heldGun = gun;
        // An empty string means no gun is held, and "--" means a gun is held but its ammo could
        // not be read.
        magText = gun == null ? "" : ReadMagazine(gun);
        meleeHandCache = -1;
        // The melee hand is only looked for when no gun is held, so a gun in one hand hides a
        // melee weapon in the other.
        if (gun == null)
        {
            for (int h = 0; h < 2; h++)
            {
                // The left hand (index 0) is checked first, so when both hands qualify the left is
                // reported.
                if (heldCache[h] != null && IsMeleeObject(heldCache[h])) { meleeHandCache = h; break; }
            }
        }
    }

    private bool IsMeleeObject(GameObject go)
    {
        if (go == null) return false;
        // Matching uses the lowercased name of the root object, so the whole spawned item's name
        // counts, not the grabbed child part.
        string name = go.transform.root.name.ToLowerInvariant();
        // Both words contain "bat", which would otherwise match the "bat" keyword below and mark
        // these items as melee.
        if (name.Contains("battery") || name.Contains("combat")) return false;
        return HasAny(name, "sword", "knife", "blade", "axe", "bat", "baseball", "crowbar", "dagger",
                      "spear", "hammer", "wrench", "melee", "machete", "katana", "mace", "club",
                      "shovel", "pipe");
    }
    /// <summary>Reads the ammo count from the gun's magazine state, or from the magazine in its socket.</summary>
    private string ReadMagazine(Gun gun)
    {
        // Logs the gun's members once per run and is cheap after that, but it logs again on every
        // refresh if the gun is null.
        Dump("Gun", gun);
        // Both spellings of the field and several ammo names are tried, and the first int value
        // found is returned.
        foreach (string magName in new string[] { "magazineState", "MagazineState" })
        {
            object ms = R.Get(gun, magName);
            foreach (string ammoName in new string[] { "AmmoCount", "ammoCount", "rounds", "Rounds" })
            {
                object ammo = R.Get(ms, ammoName);
                if (ammo is int) return ammo.ToString();
            }
        }
        // Second route: the magazine seated in the gun's ammo socket, reached through its plug.
        object plug = R.Get(R.Get(gun, "ammoSocket"), "_magazinePlug");
        object mag = R.Get(plug, "magazine");
        object st = R.Get(mag, "magazineState");
        foreach (string ammoName in new string[] { "AmmoCount", "ammoCount", "rounds", "Rounds" })
        {
            object ammo = R.Get(st, ammoName);
            if (ammo is int) return ammo.ToString();
        }
        return "--";
    }
    // --- Runtime dump ---
    // Lists the real member names of an object the first time we see it under a label.
    private void Dump(string label, object o)
    {
        if (o == null) { LoggerInstance.Msg("[dump] " + label + " = null"); return; }
        // Only the first object seen under each label is listed, because later calls with the same
        // label stop here. Null objects are logged every time, since that check comes first.
        if (!dumped.Add(label)) return;
        var names = R.MemberNames(o);
        LoggerInstance.Msg("[dump] " + label + " (" + o.GetType().FullName + ") " + names.Count + " members");
        string line = "";
        foreach (var n in names)
        {
            // Splits the member list into log lines of roughly 900 characters. For example, 300
            // names of 5 characters fill a line after about 150 names.
            if (line.Length + n.Length > 900) { LoggerInstance.Msg("[dump]   " + line); line = ""; }
            line += n + " ";
        }
        if (line.Length > 0) LoggerInstance.Msg("[dump]   " + line);
    }

    private void LockCursor(bool locked)
    {
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
        // The cursor is hidden while locked for mouse-look and shown while free for menus.
        Cursor.visible = !locked;
    }

    // --- discovery --------------------------------------------------------------------

    private bool Connect()
    {
        try
        {
            // Camera.main is looked up again each call until a camera exists, because scene
            // changes null it out.
            if (cam == null) cam = Camera.main;
            if (cam != null && !camTweaked)
            {
                camTweaked = true;
                cam.cameraType = CameraType.SceneView;
                cam.fieldOfView = 90f;
            }
            // Fast path once the maps are cached: only the camera still has to be present.
            if (hmd != null && leftMap != null && rightMap != null) return cam != null;

            XRApi xr = MarrowGame.xr;
            if (xr == null) return false;

            // TryCast gives null when the object is not of the expected map type, so a partly
            // ready XR setup leaves a field null and the next frame tries again.
            hmd = xr.HMD.TryCast<HmdActionMap>();
            leftMap = xr.LeftController.TryCast<LeftControllerActionMap>();
            rightMap = xr.RightController.TryCast<RightControllerActionMap>();
            if (hmd != null && leftMap != null && rightMap != null)
                LoggerInstance.Msg("Connected to HMD + both controllers");
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("connect: " + ex.Message);
            // Clearing hmd makes the fast path fail and keeps HudReady and OnLateUpdate off until
            // a later call connects.
            hmd = null;
        }
        // True only when all three maps and the camera are present, and OnUpdate stops early
        // otherwise.
        return hmd != null && leftMap != null && rightMap != null && cam != null;
    }

    public override void OnInitializeMelon()
    {
        // Set before the patches go in, because the static postfix reaches the mod through
        // Instance.
        Instance = this;
        LoggerInstance.Msg("TrueDesktopMod loaded");
        InitConfig();
        SwapInMockHeadset();
        ApplyBypassPatches();
        SetupDisplay();
    }

    private void SetupDisplay()
    {
        try
        {
            // Uses the monitor's native size, not the current window size, for a borderless
            // full-screen window.
            int w = Display.main.systemWidth, h = Display.main.systemHeight;
            Screen.SetResolution(w, h, FullScreenMode.FullScreenWindow);
            if (UnlockFps)
            {
                QualitySettings.vSyncCount = 0;
                // vSyncCount 0 is needed as well, because the frame-rate target is ignored while
                // vsync is on, and -1 means no cap.
                Application.targetFrameRate = -1;
            }
            LoggerInstance.Msg("Display: " + w + "x" + h + " fullscreen");
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("display setup: " + ex.Message);
        }
    }

    /// <summary>Replaces the configured XR loaders with the MockHMD loader.</summary>
    private void SwapInMockHeadset()
    {
        try
        {
            Il2CppSystem.Collections.Generic.List<XRLoader> loaders =
                XRGeneralSettings.Instance.Manager.loaders;
            MockHMDLoader mock = ScriptableObject.CreateInstance<MockHMDLoader>();
            // Clearing first leaves MockHMD as the only loader, so no real headset runtime is
            // started.
            loaders.Clear();
            loaders.Add(mock);
            LoggerInstance.Msg("Bypass: MockHMD loader installed");
        }
        catch (Exception ex)
        {
            LoggerInstance.Error("Bypass: could not install MockHMD loader: " + ex);
        }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original method, and the patched call returns
    /// true.
    /// </summary>
    private static bool ReturnTruePrefix(ref bool __result) { __result = true; return false; }
    private static bool FeatureTruePrefix(out bool value, ref bool __result)
    { value = true; __result = true; return false; }
    private static void OnMarrowReadyPostfix(OpenControllerRig __instance)
    {
        try
        {
            var main = Camera.main;
            // Several controller rigs can finish building, and only the one under the same root as
            // the main camera boots the fake controllers.
            if (main == null || __instance.transform.root != main.transform.root) return;
            Instance.BootControllers(main);
        }
        catch (Exception ex) { MelonLogger.Warning("Bypass: controller boot failed: " + ex.Message); }
    }

    private void Patch(HarmonyLib.Harmony h, MethodBase target, string label,
        string prefix, string postfix = null)
    {
        // A missing target only logs a warning, so the other patches still go in.
        if (target == null) { LoggerInstance.Warning("Bypass: could not find " + label); return; }
        try
        {
            HarmonyLib.HarmonyMethod pre = null, post = null;
            BindingFlags fl = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            // Patch methods are found by name among Core's static methods, so a renamed prefix or
            // postfix must also be renamed here.
            if (prefix != null) pre = new HarmonyLib.HarmonyMethod(typeof(Core).GetMethod(prefix, fl));
            if (postfix != null) post = new HarmonyLib.HarmonyMethod(typeof(Core).GetMethod(postfix, fl));
            h.Patch(target, pre, post);
            LoggerInstance.Msg("Bypass: patched " + label);
        }
        catch (Exception ex) { LoggerInstance.Warning("Bypass: patch failed for " + label + ": " + ex.Message); }
    }

    private Type FindType(Func<Type, bool> match)
    {
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            // Assemblies whose types cannot all be loaded are skipped rather than stopping the
            // search.
            try { types = asm.GetTypes(); } catch { continue; }
            // Returns the first match in assembly load order, and exceptions thrown by the
            // predicate count as no match.
            foreach (Type t in types) { try { if (match(t)) return t; } catch { } }
        }
        return null;
    }

    /// <summary>Patches the headset/controller checks so the game runs without VR hardware.</summary>
    private void ApplyBypassPatches()
    {
        var h = new HarmonyLib.Harmony("TrueDesktopMod.bypass");
        Type mapBase = typeof(XRDevice);
        // Tries the property getter first and falls back to the raw get_IsTracking method if no
        // property is exposed.
        MethodBase isTracking = mapBase.GetProperty("IsTracking",
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetGetMethod(true)
            ?? mapBase.GetMethod("get_IsTracking", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        Patch(h, isTracking, "XRDevice.IsTracking", "ReturnTruePrefix");
        // UnityEngine.XR.InputDevice.TryGetFeatureValue(InputFeatureUsage<bool>, out bool),
        // found by searching for the XR assembly's type rather than hardcoding the Il2Cpp one.
        Type inputDevice = FindType(t => t.FullName == "UnityEngine.XR.InputDevice");
        MethodBase tryGet = null;
        if (inputDevice != null)
            tryGet = inputDevice.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "TryGetFeatureValue"
                    && m.GetParameters() is var ps && ps.Length == 2 && ps[0].ParameterType.IsGenericType
                    && ps[0].ParameterType.GetGenericArguments()[0] == typeof(bool)
                    && ps[1].ParameterType.IsByRef && ps[1].ParameterType.GetElementType() == typeof(bool));
        Patch(h, tryGet, "InputDevice.TryGetFeatureValue(bool)", "FeatureTruePrefix");
        // The initialize-result check inside XRApi.InitializeXRLoader's closure.
        Type loaderClosure = FindType(t => t.Name.StartsWith("__c__DisplayClass")
            && t.GetMethod("_InitializeXRLoader_b__0", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null);
        MethodBase loaderB0 = loaderClosure?.GetMethod("_InitializeXRLoader_b__0",
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        Patch(h, loaderB0, "XRApi.InitializeXRLoader check", "ReturnTruePrefix");
        // Boot the controllers once the rig is built, only for the rig owning the scene camera.
        MethodBase onReady = typeof(OpenControllerRig).GetMethod("OnMarrowReady",
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        Patch(h, onReady, "OpenControllerRig.OnMarrowReady", null, "OnMarrowReadyPostfix");
    }

    /// <summary>Boot + setup of the fake controllers, run once the scene rig is built.</summary>
    private void BootControllers(Camera main)
    {
        XRApi xr = MarrowGame.xr;
        // Reads the maps fresh instead of using the cached ones, because the postfix can run
        // before Connect has cached anything in the new scene.
        hmd = xr.HMD.TryCast<HmdActionMap>();
        leftMap = xr.LeftController.TryCast<LeftControllerActionMap>();
        rightMap = xr.RightController.TryCast<RightControllerActionMap>();
        cam = main;
        if (hmd == null || leftMap == null || rightMap == null) { LoggerInstance.Warning("Bypass: XR maps not available yet"); return; }
        // Fake "connected AND initialized" hardware: device initialized, characteristics set, connected.
        XRDevice lm = leftMap, rm = rightMap;
        // The device value is read, changed and written back, so the initialized flag ends up on
        // the stored device.
        var ld = lm._xrDevice; ld.m_Initialized = true; lm._xrDevice = ld;
        var rd = rm._xrDevice; rd.m_Initialized = true; rm._xrDevice = rd;
        // Both controllers are marked as tracked controllers, and each also gets its Left or Right
        // flag.
        var prof = UnityEngine.XR.InputDeviceCharacteristics.TrackedDevice | UnityEngine.XR.InputDeviceCharacteristics.Controller;
        lm._Characteristics_k__BackingField = prof | UnityEngine.XR.InputDeviceCharacteristics.Left;
        rm._Characteristics_k__BackingField = prof | UnityEngine.XR.InputDeviceCharacteristics.Right;
        leftMap.Type = default(XRControllerType);
        rightMap.Type = default(XRControllerType);
        lm._IsConnected_k__BackingField = true;
        rm._IsConnected_k__BackingField = true;
        leftMap._position = Vector3.zero;
        rightMap._position = Vector3.zero;
        leftMap._rotation = Quaternion.identity;
        rightMap._rotation = Quaternion.identity;
        // Refresh runs last, after every field has been set, so the device state is read back with
        // the faked values in place.
        lm.Refresh(); rm.Refresh();
        LoggerInstance.Msg("Bypass: fake controllers ready");
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        LoggerInstance.Msg("Scene initialized: " + sceneName);
        // Clearing the camera and maps makes Connect fetch the new scene's objects instead of
        // holding stale ones.
        cam = null;
        hmd = null;
        leftMap = null;
        rightMap = null;
        camTweaked = false;
        menuOpen = spawnOpen = false;
        grip[0] = grip[1] = gripPrev[0] = gripPrev[1] = false;
        sourceSlotForHand[0] = sourceSlotForHand[1] = -1;
        armsAtSide = true;
        yaw = pitch = 0f;
        // Reach starts at the closest third after every scene change.
        extend = ScrollStep;
        leftBFrames = 0;
        propYaw = propPitch = 0f;
        leftXFrames = 0;
        gunLockActive = false;
        gunDropUntil = 0f;
        curFov = fov;
        meleeLockActive = false;
        meleeHandCache = -1;
        // A start time far in the past makes any timer measured from it read as long expired.
        swingStart = -10f;
        regripFrames[0] = regripFrames[1] = 0;
        nextRegrip[0] = nextRegrip[1] = 0f;
        noclip = false;
        noclipColliders.Clear();
        noclipBodies.Clear();
        noclipGravity.Clear();
        aiDisabledByUs.Clear();
        nextNpcAiCheck = 0f;
        frozen.Clear();
        frozenGravity.Clear();
        freezePending.Clear();
        freezeFrames = 0;
        seated = false;
        seatComp = null;
        wheelComp = null;
        vehInit = false;
        vehSteer = 0f;
        vaultStart = -10f;
        climbing = false;
        climbDir = 0;
        throwCharge = 0f;
        throwHand = -1;
        throwVelFrames = 0;
        pokeActive = false;
        dropFrames[0] = dropFrames[1] = 0;
        spawnHistory.Clear();
        dumpedScene = false;
        loadedSceneName = sceneName;
        sceneStart = Time.realtimeSinceStartup;
        // Gameplay starts in mouse-look, and OnLateUpdate frees the cursor again if a menu is
        // open.
        LockCursor(true);
    }

    public override void OnUpdate()
    {
        if (!menuOpen && !spawnOpen)
        {
            // Scroll is read before Connect, so reach can be changed while the rig is still
            // connecting, but not while a menu is open.
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) < 0.01f)
            {
                // Falls back to the input axis when the scroll delta reads zero. The axis is
                // scaled up so a click clears the 0.01 threshold.
                try { scroll = Input.GetAxis("Mouse ScrollWheel") * 10f; } catch { }
            }
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Only the sign counts, so each scroll event moves one step. From 1/3, scrolling
                // up gives 2/3 and then 1, and further clicks stay at 1. Scrolling down stops at
                // 1/3.
                extend = Mathf.Clamp(extend + Mathf.Sign(scroll) * ScrollStep, ScrollStep, 1f);
                armsAtSide = false;
            }
        }
        if (!Connect()) return;
        // Member dumps run once per scene, after the rig is connected.
        if (!dumpedScene)
        {
            dumpedScene = true;
            Dump("Hand", Player.LeftHand);
            Dump("Inventory", R.Get(Player.RigManager, "inventory"));
        }
        RefreshHeld();
        SyncFlashlight();
        ScanVehicle();
        if (godMode) GodModeStep();
        if (npcAiOff && Time.time >= nextNpcAiCheck)
        {
            // The NPC AI pass runs at most every 1.5 s, not every frame.
            nextNpcAiCheck = Time.time + 1.5f;
            ApplyNpcAi();
        }
        HandleKeys();
    }

    public override void OnLateUpdate()
    {
        // Does nothing until Connect or BootControllers has filled all three maps.
        if (hmd == null || leftMap == null || rightMap == null) return;
        ForceFlatCamera();
        bool menu = menuOpen || spawnOpen;
        if (menu && Cursor.lockState != CursorLockMode.None) LockCursor(false);
        if (!menu && Cursor.lockState != CursorLockMode.Locked) LockCursor(true);
        // The third-person anchor is updated before Drive and applied after it, so Drive works
        // from the anchor that was just set.
        if (thirdPerson) UpdateTpAnchor();
        Drive();
        if (thirdPerson) ApplyThirdPerson();
    }

    private void ForceFlatCamera()
    {
        try
        {
            if (cam == null) return;
            // No target eye makes the camera render one flat view instead of a stereo pair.
            cam.stereoTargetEye = StereoTargetEyeMask.None;
            cam.cameraType = CameraType.SceneView;
            // Zooms only while a gun lock is active, the right mouse button is held and no menu is
            // open. Min keeps zoom from widening the view if ZoomFov is larger than fov.
            float target = (gunLockActive && !menuOpen && !spawnOpen && Input.GetMouseButton(1))
                ? Mathf.Min(ZoomFov, fov) : fov;
            // Frame-rate-independent easing toward the target. At 60 fps, 1 − e^(−14/60) ≈ 0.21,
            // so about 21% of the gap closes each frame. Unscaled time keeps it working while the
            // game is slowed or paused.
            curFov = Mathf.Lerp(curFov, target, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
            cam.fieldOfView = curFov;
            // Aspect and projection are reset every frame so the FOV change and any resolution
            // change take effect.
            cam.ResetAspect();
            cam.ResetProjectionMatrix();
        }
        catch (Exception ex) { if (!warnedCam) { warnedCam = true; LoggerInstance.Warning("flat camera: " + ex.Message); } }
    }

    /// <summary>Whether the HUD may be drawn: connected, past the scene-change delay, and in a loaded level.</summary>
    private bool HudReady()
    {
        if (hmd == null) return false;
        // Uses real time, so a slowed or paused game does not stretch the 4-second wait after a
        // scene change.
        if (Time.realtimeSinceStartup - sceneStart < HudDelay) return false;
        // No HUD on menus or until the rig is fully built.
        string n = (loadedSceneName ?? "").ToLowerInvariant();
        // Scene names containing any of these words count as non-gameplay scenes.
        if (n.Contains("menu") || n.Contains("load") || n.Contains("boot") || n.Contains("splash")) return false;
        // Reading the rig can throw while it is being built, and that case counts as not ready.
        try { return Player.RigManager != null && Player.RigManager.health != null; }
        catch { return false; }
    }
}
