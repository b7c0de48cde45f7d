// The loader's part: creates the mod, starts it, loads the level stand-in, then plays a typed
// input script frame by frame (Input and Time set from the script, OnUpdate, OnLateUpdate, and
// OnGUI once per IMGUI event). Run: dotnet run --project example -- SCRIPT (stdin without SCRIPT).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR.Management;

namespace TrueDesktopMod.Example
{
    public enum Difficulty { Easy, Normal, Hard }

    public class Host
    {
        /// <summary>
        /// A fixed 60 frames per second, used both for Time and for Level.Tick.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        public readonly Core Mod = new Core();
        public readonly XRApi Xr = new XRApi();
        public Level Level { get; private set; }
        readonly TextWriter output;
        /// <summary>
        /// Events queued by the script commands, replayed in the next Frame between Layout and
        /// Repaint, then cleared.
        /// </summary>
        readonly List<Event> guiInput = new List<Event>();
        /// <summary>
        /// Set by the LoadRequested handler and consumed at the start of the next Frame, so a level
        /// requested by the mod loads between frames rather than during its call.
        /// </summary>
        string pendingLevel;
        /// <summary>
        /// Static because the menu's root page is static; a second Host in the same process would
        /// otherwise add every entry again.
        /// </summary>
        static bool menuRegistered;

        /// <summary>The example folder: the game folder the mod's files live under, unless TRUEDESKTOP_BASE names one.</summary>
        public static readonly string ExampleDir = Here();
        /// <summary>
        /// CallerFilePath fills in this source file's compile-time path, so the example folder is
        /// the folder of this file.
        /// </summary>
        static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

        public Host(TextWriter output, bool warehouse = true)
        {
            this.output = output;
            // Console output is sent to the same writer as the host's own lines.
            Console.SetOut(output);
            // Without the warehouse, an empty one is installed, so crate lookups find nothing.
            AssetWarehouse.Instance = warehouse ? Level.Warehouse() : new AssetWarehouse();
            Input.Reset();
            if (menuRegistered) return;
            // Another mod's settings, registered with the helper library's menu.
            menuRegistered = true;
            Page root = Menu.RootPage;
            Page sub = root.CreatePage("Example Settings");
            sub.CreateBool("Show Tips", true, null);
            root.CreateBool("Infinite Ammo", false, v => MelonLogger.Msg("Infinite Ammo: " + v));
            root.CreateInt("Spawn Count", 1, 1, 1, 5, null);
            root.CreateFloat("Time Scale", 1f, 0.25f, 0.25f, 2f, null);
            root.CreateEnum("Difficulty", Difficulty.Normal, null);
            root.CreateFunction("Say Hello", () => MelonLogger.Msg("Hello from BoneMenu"));
        }

        /// <summary>Starts the mod as the loader does, then loads the first level.</summary>
        public void Start(string scene = "Sandbox Range")
        {
            // The mod is initialized before the load handler is attached and before the first
            // level exists.
            Mod.OnInitializeMelon();
            SceneStreamer.LoadRequested += (level, load) =>
                pendingLevel = AssetWarehouse.Instance.GetCrates().FirstOrDefault(c => c.Barcode.ID == level.ID)?.Title ?? level.ID;
            LoadLevel(scene);
        }

        public void LoadLevel(string name)
        {
            // Every existing object is destroyed, working from a copy of the list, before the new
            // level is built.
            foreach (var go in GameObject.All.ToArray()) UnityEngine.Object.Destroy(go);
            Level = Level.Build(name, Xr);
            Mod.OnSceneWasInitialized(1, name);
            // The rig finishes building a frame after the scene.
            Frame();
            Level.ControllerRig.OnMarrowReady();
        }

        void Gui(EventType type, Vector2 pos = default, Vector2 delta = default, char c = '\0')
        {
            // Each event is passed to OnGUI inside its own BeginEvent and EndEvent.
            GUI.BeginEvent(new Event { type = type, mousePosition = pos, delta = delta, character = c });
            Mod.OnGUI();
            GUI.EndEvent();
        }

        /// <summary>One frame: the game, the mod's updates, then Layout, the queued input events and Repaint.</summary>
        public void Frame()
        {
            // Copied and cleared before loading, because LoadLevel itself runs a Frame.
            if (pendingLevel != null) { string n = pendingLevel; pendingLevel = null; LoadLevel(n); }
            Time.Advance(FrameTime);
            Level.Tick(FrameTime);
            Mod.OnUpdate();
            Mod.OnLateUpdate();
            Gui(EventType.Layout);
            // Only type, position, delta and character are carried over from a queued event.
            foreach (var e in guiInput) Gui(e.type, e.mousePosition, e.delta, e.character);
            guiInput.Clear();
            Gui(EventType.Repaint);
            Input.EndFrame();
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        /// <summary>Clicks a screen point in one frame.</summary>
        public void ClickAt(Vector2 p) { guiInput.Add(new Event { type = EventType.MouseDown, mousePosition = p }); Frame(); }

        /// <summary>Clicks the first control drawn in the last frame whose text holds the given text.</summary>
        public bool Click(string text)
        {
            // Searches what was drawn in the previous frame, skipping labels, with a
            // case-insensitive substring match, and clicks the centre of the first hit.
            var hit = GUI.Drawn.FirstOrDefault(c => c.Kind != "Label" && c.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
            if (hit == null) { output.WriteLine("click: no control shows '" + text + "'"); return false; }
            ClickAt(hit.Rect.center);
            return true;
        }

        /// <summary>Clicks the Nth control of a kind (N from 1, in the order gui lists them) drawn in the last frame, at the fraction T of its width.</summary>
        public bool Pick(string kind, int n, float t)
        {
            // An n beyond the count, or below 1, gives null instead of throwing. E.g. a control at
            // x 100 with width 200 and t 0.25 is clicked at x 150, at its vertical centre.
            var hit = GUI.Drawn.Where(c => c.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(n - 1);
            if (hit == null) { output.WriteLine("pick: no " + kind + " " + n); return false; }
            ClickAt(new Vector2(hit.Rect.x + hit.Rect.width * t, hit.Rect.center.y));
            return true;
        }

        public void Run(string line)
        {
            // Anything after '#' is dropped and the rest is split into a command and one argument
            // string. E.g. "mouse 10 -5 # look" gives the command "mouse" with F(0) 10 and F(1)
            // -5.
            int hash = line.IndexOf('#');
            string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            string arg = w.Length > 1 ? w[1].Trim() : "";
            // Numbers are parsed with the invariant culture, so a decimal point works whatever the
            // machine's locale.
            float F(int i) => float.Parse(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)[i], CultureInfo.InvariantCulture);
            KeyCode Key() => Enum.Parse<KeyCode>(arg, true);
            switch (w[0])
            {
                case "frames": Frames(int.Parse(arg)); break;
                case "hold": Input.SetKey(Key(), true); break;
                case "release": Input.SetKey(Key(), false); break;
                // Two frames: one with the key down and one with it up again.
                case "press": Input.SetKey(Key(), true); Frame(); Input.SetKey(Key(), false); Frame(); break;
                case "mouse": Input.SetMouse(F(0), F(1)); break;
                case "scroll":
                    Input.SetScroll(F(0));
                    // Sets the scroll for Input and queues a ScrollWheel event at the screen
                    // centre with its y delta negated.
                    guiInput.Add(new Event { type = EventType.ScrollWheel, mousePosition = new Vector2(Screen.width / 2f, Screen.height / 2f), delta = new Vector2(0f, -F(0)) });
                    break;
                case "click": Click(arg); break;
                case "pick": { string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries); Pick(p[0], int.Parse(p[1]), F(2)); break; }
                case "type":
                    // Every character becomes its own KeyDown, and all of them are delivered in
                    // one frame.
                    foreach (char ch in arg) guiInput.Add(new Event { type = EventType.KeyDown, character = ch });
                    Frame();
                    break;
                case "gui": foreach (var c in GUI.Drawn) output.WriteLine($"  {c.Kind,-9} {c.Text}" + (c.Value != "" ? "  = " + c.Value : "")); break;
                case "state": State(); break;
                // Loads at once, unlike a load the mod requests, which waits for the next Frame.
                case "scene": LoadLevel(arg); break;
                default: output.WriteLine("unknown command: " + line); break;
            }
        }

        static string Dev(XRDevice d) =>
            $"connected {d.IsConnected}, initialized {d.IsInitialized}, tracking {d.IsTracking}, [{d.Characteristics}]";

        /// <summary>Prints what the mod changed in the game.</summary>
        public void State()
        {
            var hmd = (HmdActionMap)Xr.HMD;
            output.WriteLine("scene: " + Level.Name + "  rig at " + Level.Rig.transform.position);
            output.WriteLine("xr loaders: " + string.Join(", ", XRGeneralSettings.Instance.Manager.loaders.Select(l => l.name)) + "; loader initialized " + Xr.LoaderInitialized);
            var e = hmd._rotation.eulerAngles;
            // DeltaAngle of the negated x angle turns Unity's 0–360 into a signed pitch with up
            // positive, e.g. x 350 prints 10.
            output.WriteLine($"hmd: rotation {hmd._rotation} (yaw {e.y:0.0}, pitch {Mathf.DeltaAngle(0f, -e.x):0.0}); tracking {hmd.IsTracking}");
            string[] side = { "left", "right" };
            for (int i = 0; i < 2; i++)
            {
                var p = (ControllerActionMap)(i == 0 ? Xr.LeftController : Xr.RightController);
                output.WriteLine($"{side[i]} controller: {Dev(p)}");
                output.WriteLine($"  stick {p.Joystick2DAxis} click {p.Joystick2DClick}; A {p.AButton} (down {p.AButtonDown}, up {p.AButtonUp}); B {p.BButton}; grip {p.Grip:0.##} button {p.GripButton} (down {p.GripButtonDown}, up {p.GripButtonUp}); trigger {p.Trigger:0.##}");
                output.WriteLine($"  position {p._position} rotation {p._rotation}");
                GameObject held = Level.Hands[i].m_CurrentAttachedGO;
                output.WriteLine($"  {side[i]} hand holds: " + (held != null ? held.name : "nothing"));
            }
            Camera cam = Level.Camera;
            output.WriteLine($"camera: fov {cam.fieldOfView:0.0}, type {cam.cameraType}, target eye {cam.stereoTargetEye}, position {cam.transform.position}");
            output.WriteLine($"cursor: {Cursor.lockState}, visible {Cursor.visible}; screen {Screen.width}x{Screen.height}");
            var rm = Level.Rig.GetComponent<RigManager>();
            output.WriteLine($"health {rm.health.curr_Health:0}/{rm.health.max_Health:0}; avatar {(rm.AvatarBarcode == "" ? "default" : rm.AvatarBarcode)}");
            foreach (var gun in GameObject.All.SelectMany(g => g.GetComponents<Gun>()))
                output.WriteLine($"gun {gun.name}: magazine {(gun.HasMagazine() ? gun.magazineState.AmmoCount.ToString() : "none")}, chambered {gun.chambered}, shots {gun.shotsFired}");
            foreach (var slot in rm.inventory.bodySlots)
                output.WriteLine($"slot {slot.name}: " + (slot.inventorySlotReceiver.storedItem != null ? slot.inventorySlotReceiver.storedItem.name : "empty"));
            foreach (var go in GameObject.All)
                foreach (var rb in go.GetComponents<Rigidbody>())
                {
                    var now = Level.Body(rb);
                    // A body with no build-time snapshot, i.e. one spawned later, is always
                    // printed. A body equal to its snapshot by value is skipped.
                    if (Level.Start.TryGetValue(rb.GetInstanceID(), out var was) && was.Equals(now)) continue;
                    output.WriteLine($"body {go.name}: velocity {rb.velocity}, gravity {rb.useGravity}, kinematic {rb.isKinematic}, colliders {(now.Item4 ? "on" : "off")}, at {rb.position}");
                }
            // Spawned means a root object whose id was not recorded when the level was built.
            output.WriteLine("spawned: " + string.Join(", ", GameObject.All.Where(g => g.transform.parent == null && !Level.StartObjects.ContainsKey(g.GetInstanceID())).Select(g => g.name + " at " + g.transform.position)));
            var live = GameObject.All.Select(g => g.GetInstanceID()).ToHashSet();
            // Removed objects are listed by the names they had when the level was built.
            output.WriteLine("removed: " + string.Join(", ", Level.StartObjects.Where(o => !live.Contains(o.Key)).Select(o => o.Value)));
            // The flashlight is looked for anywhere under the camera, inactive objects included.
            var light = cam.GetComponentInChildren<Light>(true);
            output.WriteLine(light == null ? "flashlight: none" : $"flashlight: {(light.enabled ? "on" : "off")}, {light.type}, intensity {light.intensity:0.0}, range {light.range:0}");
        }

        public static void Main(string[] args)
        {
            // An existing TRUEDESKTOP_BASE is kept; only an unset one is pointed at the example
            // folder.
            if (Environment.GetEnvironmentVariable("TRUEDESKTOP_BASE") == null) Environment.SetEnvironmentVariable("TRUEDESKTOP_BASE", ExampleDir);
            var host = new Host(Console.Out, !args.Contains("--no-warehouse"));
            host.Start();
            // The first argument not starting with "--" is the script; without one, commands are
            // read from standard input.
            string script = args.FirstOrDefault(a => !a.StartsWith("--"));
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            for (string line; (line = input.ReadLine()) != null;)
            {
                // Only script lines that are not blank and not pure comments are echoed with "> ";
                // commands typed on standard input are not echoed.
                if (script != null && line.Trim() != "" && !line.TrimStart().StartsWith("#")) Console.Out.WriteLine("> " + line.Trim());
                host.Run(line);
            }
        }
    }
}
