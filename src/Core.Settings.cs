/*
 * Handles the sandbox quick commands, saved settings, the theme editor and the raycast and rig
 * helpers for the mod's main class. The NPC commands look up the brain component type once at
 * runtime and gather every live instance. They then either despawn each one's pooled root or flip
 * its enabled flag, keeping a record of which ones they turned off. Each setting is registered
 * through Bind as a pair of load and save closures: InitConfig runs the loaders and then clamps,
 * and SaveConfig runs the savers before writing the file. The IMGUI drawing methods write slider
 * and toggle results straight back into the fields those closures read. The raycast helpers drop
 * hits on the player's rig, the camera and held objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueDesktopMod
{
    public partial class Core : MelonMod
    {
        // Theme and layout choices, indexed by the saved settings.
        static readonly Color[] AccentPresets = { new Color(1f, 0.16f, 0.16f), new Color(1f, 0.55f, 0.1f), new Color(0.2f, 0.9f, 0.35f), new Color(0.15f, 0.75f, 1f), new Color(0.62f, 0.35f, 1f) };
        static readonly string[] TextPresetNames = { "AUTO", "WHITE", "AMBER", "MINT" };
        static readonly string[] FontChoices = { "Default", "Arial", "Consolas", "Verdana" };
        static readonly string[] BtnStyleNames = { "SOLID", "OUTLINE", "ACCENT BAR" };
        // Tuning values, bound to the config in InitConfig.
        float lookSpeed = 6f, fov = 90f, walkSpeed = StickSpeed, sprintSpeed = 25f;
        float NoclipSpeed = 6f, NoclipFastSpeed = 18f, FlashlightIntensity = 3.5f, FlashlightRange = 45f;
        float ZoomFov = 50f, PullRange = 8f, SwingBoostSpeed = 20f, ThrowPower = StickSpeed;
        bool vehicleAssist = true, climbAssist = true, pokeAssist = true, throwAssist = true;
        int hudMode = 1;
        float themeR = 1f, themeG = 0.16f, themeB = 0.16f, themeFontScale = 1f, themeOpacity = 0.96f;
        string themeFont = "Default";
        bool themeBold = true, themeScanlines = true, themeAnimated = true, themeBrackets = true;
        readonly List<Action> cfgLoad = new List<Action>(), cfgSave = new List<Action>();
        readonly HashSet<int> aiDisabledByUs = new HashSet<int>();

        // ---------- quick commands ----------
        List<Component> FindBrains()
        {
            // The lookup runs only once because the flag is set before searching, so a missing
            // type is warned about a single time and is not searched for again on later calls.
            if (!aiBrainLooked)
            {
                aiBrainLooked = true;
                // The match needs both the short name and a full name starting with "Il2Cpp", so a
                // managed type that merely shares the name does not qualify.
                aiBrainType = FindType(t => t.Name == "AIBrain" && (t.FullName ?? "").StartsWith("Il2Cpp"));
                if (aiBrainType == null) LoggerInstance.Warning("AIBrain type not found; NPC commands unavailable");
            }
            // Null, rather than an empty list, means the type is missing, which lets callers tell
            // "no such type" apart from "no NPCs in the scene".
            if (aiBrainType == null) return null;
            var list = new List<Component>();
            // FindObjectsOfType needs an Il2Cpp type object, so the managed wrapper type is
            // converted first; each result comes back as a generic Object and must be TryCast to
            // Component.
            var arr = UnityEngine.Object.FindObjectsOfType(Il2CppType.From(aiBrainType));
            if (arr == null) return list;
            foreach (var o in arr)
            {
                if (o == null) continue;
                var comp = o.TryCast<Component>();
                if (comp != null) list.Add(comp);
            }
            return list;
        }

        // Pooled NPCs can be destroyed from underneath us while we iterate
        // (queued coroutines, rig-manager links, marker cleanup), so despawn
        // each distinct Poolee once and swallow whatever each call throws.
        void ClearAllNpcs()
        {
            try
            {
                var brains = FindBrains();
                if (brains == null) { menuMessage = "Clear NPCs failed: AIBrain type not found on this build."; return; }
                // Holds instance ids of Poolees already despawned, because several brains under
                // one pooled root would otherwise despawn that root more than once.
                var done = new HashSet<int>();
                int killed = 0, failed = 0;
                foreach (var c in brains)
                {
                    // A brain with no Poolee above it counts as failed and is only reported in the
                    // message, never destroyed.
                    var pool = c.GetComponentInParent<Poolee>();
                    if (pool == null) { failed++; continue; }
                    // HashSet.Add returns false for an id already present, so a repeat root is
                    // skipped without being counted again.
                    if (!done.Add(pool.GetInstanceID())) continue;
                    // A throw from one despawn is logged and the loop goes on; killed counts only
                    // the calls that returned normally.
                    try { pool.Despawn(); killed++; }
                    catch (Exception e) { LoggerInstance.Warning("clear npc: " + e.GetBaseException().Message); }
                }
                // Example: three brains where two share one Poolee and one has none gives "Cleared
                // 1 NPC(s) (1 not pooled, skipped)".
                menuMessage = "Cleared " + killed + " NPC(s)" + (failed > 0 ? " (" + failed + " not pooled, skipped)" : "");
                LoggerInstance.Msg(menuMessage);
            }
            catch (Exception e)
            {
                menuMessage = "Clear NPCs failed: " + e.GetBaseException().Message;
                LoggerInstance.Warning(menuMessage);
            }
        }

        // Returns count changed, or -1 if the AIBrain type isn't found.
        int ApplyNpcAi()
        {
            try
            {
                var brains = FindBrains();
                // -1 tells ToggleNpcAi to undo its flag flip; an exception instead returns 0 and
                // leaves the flag flipped.
                if (brains == null) return -1;
                int changed = 0;
                foreach (var comp in brains)
                {
                    var b = comp.TryCast<Behaviour>();
                    if (b == null) { continue; }
                    int id = b.GetInstanceID();
                    // Turning off disables only brains that are currently enabled and records
                    // their ids, so brains already disabled for other reasons stay disabled when
                    // AI is turned back on.
                    if (npcAiOff)
                    {
                        if (b.enabled) { b.enabled = false; aiDisabledByUs.Add(id); changed++; }
                    }
                    else
                    {
                        // Remove is true only for recorded ids, so turning AI back on re-enables
                        // just the brains this code disabled.
                        if (aiDisabledByUs.Remove(id)) { b.enabled = true; changed++; }
                    }
                }
                // Drops ids of recorded brains that were not found this pass, such as despawned
                // NPCs, so the set starts empty before the next turn-off.
                if (!npcAiOff) aiDisabledByUs.Clear();
                return changed;
            }
            catch (Exception e) { LoggerInstance.Warning("npc ai: " + e.GetBaseException().Message); return 0; }
        }

        void ToggleNpcAi()
        {
            // The flag flips before ApplyNpcAi because that method reads npcAiOff to choose a
            // direction; on -1 it is flipped back so the state matches reality.
            npcAiOff = !npcAiOff;
            int n = ApplyNpcAi();
            if (n < 0) { npcAiOff = !npcAiOff; menuMessage = "NPC AI toggle failed: AIBrain type not found on this build."; return; }
            menuMessage = "NPC AI " + (npcAiOff ? "OFF" : "ON") + " (" + n + " NPC(s) changed)";
            LoggerInstance.Msg(menuMessage);
        }

        void DrawQuickCommands(float x, float y, float w, float bh, float gap, float scale,
                               GUIStyle button, GUIStyle normal, GUIStyle sub)
        {
            GUI.Label(new Rect(x, y, w, 30f * scale), "QUICK COMMANDS  -  sandbox testing", normal);
            // Each row moves y down by its height plus gap; the header advances a fixed 40 units
            // scaled.
            y += 40f * scale;
            // GUI.Button returns true only in the event pass for the click, so each command runs
            // once per click inside OnGUI.
            if (GUI.Button(new Rect(x, y, w, bh), "CLEAR ALL NPCS", button)) ClearAllNpcs();
            y += bh + gap;
            if (GUI.Button(new Rect(x, y, w, bh), "NPC AI:  " + (npcAiOff ? "OFF (blind)  -  click to turn back on" : "ON  -  click to turn off / blind NPCs"), button)) ToggleNpcAi();
            y += bh + gap;
            if (GUI.Button(new Rect(x, y, w, bh), "GOD MODE:  " + (godMode ? "ON" : "OFF"), button)) ToggleGodMode();
            y += bh + gap;
            if (GUI.Button(new Rect(x, y, w, bh), "UNFREEZE ALL PROPS  (" + frozen.Count + " frozen,  B freezes the held prop)", button)) UnfreezeAll();
            y += bh + gap;
            GUI.Label(new Rect(x, y, w, 60f * scale), "C opens / closes this page.  L toggles the flashlight in-game.", sub);
        }

        // ---------- persistent config ----------
        void Bind<T>(string id, T def, Func<T> get, Action<T> set)
        {
            // The id is the key in the preferences file, and def is used when the file has no
            // value; the closures capture the entry so load and save need no lookup by id.
            var entry = cfg.CreateEntry(id, def);
            cfgLoad.Add(() => set(entry.Value));
            cfgSave.Add(() => entry.Value = get());
        }

        void InitConfig()
        {
            try
            {
                cfg = MelonPreferences.CreateCategory("TrueDesktopMod");
                Bind("LookSpeed", 6f, () => lookSpeed, v => lookSpeed = v);
                Bind("Fov", 90f, () => fov, v => fov = v);
                // Walk speed and ThrowPower both default to StickSpeed, and ResetControls uses the
                // same value.
                Bind("WalkSpeed", StickSpeed, () => walkSpeed, v => walkSpeed = v);
                Bind("SprintSpeed", 25f, () => sprintSpeed, v => sprintSpeed = v);
                Bind("WeaponMode", true, () => gunFireMode, v => gunFireMode = v);
                Bind("NoclipSpeed", 6f, () => NoclipSpeed, v => NoclipSpeed = v);
                Bind("NoclipFastSpeed", 18f, () => NoclipFastSpeed, v => NoclipFastSpeed = v);
                Bind("FlashlightBrightness", 3.5f, () => FlashlightIntensity, v => FlashlightIntensity = v);
                Bind("FlashlightRange", 45f, () => FlashlightRange, v => FlashlightRange = v);
                Bind("ZoomFov", 50f, () => ZoomFov, v => ZoomFov = v);
                Bind("PullRange", 8f, () => PullRange, v => PullRange = v);
                Bind("MeleeSwingPower", 20f, () => SwingBoostSpeed, v => SwingBoostSpeed = v);
                Bind("VehicleAssist", true, () => vehicleAssist, v => vehicleAssist = v);
                Bind("ClimbAssist", true, () => climbAssist, v => climbAssist = v);
                Bind("PokeAssist", true, () => pokeAssist, v => pokeAssist = v);
                Bind("ThrowAssist", true, () => throwAssist, v => throwAssist = v);
                Bind("ThrowPower", StickSpeed, () => ThrowPower, v => ThrowPower = v);
                Bind("HudLayout", 1, () => hudMode, v => hudMode = v);
                Bind("ThemeR", 1f, () => themeR, v => themeR = v);
                Bind("ThemeG", 0.16f, () => themeG, v => themeG = v);
                Bind("ThemeB", 0.16f, () => themeB, v => themeB = v);
                Bind("ThemeTextColor", 0, () => themeTextMode, v => themeTextMode = v);
                Bind("ThemeFont", "Default", () => themeFont, v => themeFont = v);
                Bind("ThemeTextSize", 1f, () => themeFontScale, v => themeFontScale = v);
                Bind("ThemeBold", true, () => themeBold, v => themeBold = v);
                Bind("ThemeScanlines", true, () => themeScanlines, v => themeScanlines = v);
                Bind("ThemeAnimation", true, () => themeAnimated, v => themeAnimated = v);
                Bind("ThemeBrackets", true, () => themeBrackets, v => themeBrackets = v);
                Bind("ThemeButtonStyle", 0, () => themeBtnStyle, v => themeBtnStyle = v);
                Bind("ThemeOpacity", 0.96f, () => themeOpacity, v => themeOpacity = v);
                // Loaders run only after every entry exists; each copies the entry's value into
                // its field.
                foreach (var f in cfgLoad) f();
                // Clamping after loading keeps hand-edited out-of-range values from reaching the
                // game and seeds the live fov and move speed.
                ClampConfig();
                LoggerInstance.Msg("Config loaded");
            }
            catch (Exception e) { LoggerInstance.Warning("config: " + e.GetBaseException().Message); }
        }

        void SaveConfig()
        {
            try
            {
                // cfg stays null when InitConfig threw before CreateCategory returned, so there
                // are no entries to save.
                if (cfg == null) { menuMessage = "Save failed: config was not created."; return; }
                // Pushes the current field values into the entries first; without this step the
                // file would get back the values it was loaded with.
                foreach (var f in cfgSave) f();
                cfg.SaveToFile(false);
                menuMessage = "Saved to UserData/MelonPreferences.cfg";
                LoggerInstance.Msg(menuMessage);
            }
            catch (Exception e) { menuMessage = "Save failed: " + e.GetBaseException().Message; LoggerInstance.Warning(menuMessage); }
        }

        // Clamp every setting, including ones hand-edited into the config file.
        void ClampConfig()
        {
            lookSpeed = Mathf.Clamp(lookSpeed, 1f, 15f);
            fov = Mathf.Clamp(fov, 60f, 120f);
            walkSpeed = Mathf.Clamp(walkSpeed, 4f, 40f);
            sprintSpeed = Mathf.Clamp(sprintSpeed, 4f, 60f);
            NoclipSpeed = Mathf.Clamp(NoclipSpeed, 1f, 30f);
            NoclipFastSpeed = Mathf.Clamp(NoclipFastSpeed, 3f, 60f);
            FlashlightIntensity = Mathf.Clamp(FlashlightIntensity, 0.5f, 12f);
            FlashlightRange = Mathf.Clamp(FlashlightRange, 10f, 150f);
            ZoomFov = Mathf.Clamp(ZoomFov, 20f, 75f);
            PullRange = Mathf.Clamp(PullRange, 2f, 25f);
            SwingBoostSpeed = Mathf.Clamp(SwingBoostSpeed, 0f, 60f);
            ThrowPower = Mathf.Clamp(ThrowPower, 5f, 40f);
            // Index settings are clamped to their name arrays; for example, with three HUD names a
            // stored 7 becomes 2.
            hudMode = Mathf.Clamp(hudMode, 0, HudModeNames.Length - 1);
            themeR = Mathf.Clamp01(themeR); themeG = Mathf.Clamp01(themeG); themeB = Mathf.Clamp01(themeB);
            themeTextMode = Mathf.Clamp(themeTextMode, 0, TextPresetNames.Length - 1);
            themeFontScale = Mathf.Clamp(themeFontScale, 0.8f, 1.4f);
            themeBtnStyle = Mathf.Clamp(themeBtnStyle, 0, BtnStyleNames.Length - 1);
            themeOpacity = Mathf.Clamp(themeOpacity, 0.5f, 1f);
            // A font name not in FontChoices, including an edited or removed one, falls back to
            // "Default".
            if (System.Array.IndexOf(FontChoices, themeFont) < 0) themeFont = "Default";
            // The live values curFov and curMoveSpeed are reset from the clamped base settings.
            curFov = fov;
            curMoveSpeed = walkSpeed;
        }

        void ResetControls()
        {
            // These values match the Bind defaults for the control settings; theme fields are not
            // touched, and nothing is written to disk until SaveConfig runs.
            lookSpeed = 6f; fov = 90f; walkSpeed = StickSpeed; sprintSpeed = 25f; gunFireMode = true;
            NoclipSpeed = 6f; NoclipFastSpeed = 18f; FlashlightIntensity = 3.5f; FlashlightRange = 45f;
            ZoomFov = 50f; PullRange = 8f; SwingBoostSpeed = 20f;
            vehicleAssist = true; climbAssist = true; pokeAssist = true; throwAssist = true;
            ThrowPower = StickSpeed;
            hudMode = 1;
            menuMessage = "Defaults restored. Press SAVE SETTINGS to keep them.";
        }

        void ResetTheme()
        {
            // These match the Theme* Bind defaults and change only fields in memory.
            themeR = 1f; themeG = 0.16f; themeB = 0.16f;
            themeTextMode = 0;
            themeFont = "Default"; themeFontScale = 1f; themeBold = true;
            themeScanlines = true; themeAnimated = true; themeBrackets = true;
            themeBtnStyle = 0; themeOpacity = 0.96f;
            menuMessage = "Theme reset to red sci-fi. Press SAVE SETTINGS to keep it.";
        }

        // ---------- menu ----------
        void DrawSaveRow(float x, float y, float w, float scale, GUIStyle button, bool theme)
        {
            // Two buttons split the width minus a 10-unit gap: with w=500 and scale 1, each is 245
            // wide and the second starts at x+255.
            float half = (w - 10f * scale) * 0.5f;
            if (GUI.Button(new Rect(x, y, half, 40f * scale), "SAVE SETTINGS", button)) SaveConfig();
            // The theme flag picks which reset the right button runs, while SAVE always writes
            // every setting, controls and theme alike.
            if (GUI.Button(new Rect(x + half + 10f * scale, y, half, 40f * scale), theme ? "RESET THEME" : "RESET DEFAULTS", button))
            { if (theme) ResetTheme(); else ResetControls(); }
        }
        float TuneRow(float x, float y, float w, float scale, GUIStyle normal, string label, float v, float min, float max, string fmt)
        {
            // The label takes 46% of the width and the slider starts at 48%; fmt "0.00" shows 1.2
            // as "1.20".
            GUI.Label(new Rect(x, y, w * 0.46f, 28f * scale), label + v.ToString(fmt), normal);
            // MenuSlider returns the new value and callers assign it back, so the field itself is
            // the only state kept.
            return MenuSlider(new Rect(x + w * 0.48f, y + 2f * scale, w * 0.52f, 24f * scale), v, min, max);
        }
        float ChannelRow(float x, float y, float w, float scale, GUIStyle normal, string name, float v)
        {
            // Channels are stored from 0 to 1 and shown from 0 to 255: 0.16 gives 40.8, which
            // rounds to 41.
            GUI.Label(new Rect(x, y, w * 0.3f, 28f * scale), name + ":  " + Mathf.RoundToInt(v * 255f), normal);
            return MenuSlider(new Rect(x + w * 0.32f, y + 2f * scale, w * 0.68f, 24f * scale), v, 0f, 1f);
        }
        bool OnOff(Rect r, bool v, string label)
        {
            // The prefix reflects the value passed in, and GUI.Toggle returns the new state for
            // the caller to store.
            return GUI.Toggle(r, v, (v ? "[ ON ]  " : "[ OFF ]  ") + label, menuToggle);
        }

        void DrawThemePage(float x, float y, float w, float scale, float bottom,
                           GUIStyle button, GUIStyle normal, GUIStyle sub)
        {
            // two sub-tabs: color vs font/style, so it never turns into a wall of sliders
            float tabY = y - 46f * scale;
            // A toggle used as a tab returns false when an active tab is clicked, and the extra
            // test only switches on a click of the inactive tab, so one tab always stays selected.
            if (GUI.Toggle(new Rect(x + 124f * scale, tabY, 150f * scale, 36f * scale), themeTab == 0, "COLOR", button) && themeTab != 0) themeTab = 0;
            if (GUI.Toggle(new Rect(x + 284f * scale, tabY, 190f * scale, 36f * scale), themeTab == 1, "FONT & STYLE", button) && themeTab != 1) themeTab = 1;
            float gap = 10f * scale;
            if (themeTab == 0)
            {
                GUI.Label(new Rect(x, y, w, 24f * scale), "ACCENT COLOR  -  pick a preset or mix your own", normal);
                y += 30f * scale;
                float pg = 8f * scale;
                // Swatches share the width after gaps: w=600 with five presets and pg=8 gives
                // (600-32)/5 = 113.6 each.
                float pw = (w - pg * (AccentPresets.Length - 1)) / AccentPresets.Length;
                for (int i = 0; i < AccentPresets.Length; i++)
                {
                    var rr = new Rect(x + i * (pw + pg), y, pw, 34f * scale);
                    var ac = AccentPresets[i];
                    // A summed channel difference under 0.03 counts as selected, so a preset stays
                    // highlighted after small slider drift.
                    bool chosen = Mathf.Abs(ac.r - themeR) + Mathf.Abs(ac.g - themeG) + Mathf.Abs(ac.b - themeB) < 0.03f;
                    // Painting happens only in the Repaint pass; the invisible button over the
                    // same rect then handles the click.
                    if (Event.current.type == EventType.Repaint)
                    {
                        Fill(rr, Mul(ac, 0.9f, 1f));
                        Frame(rr, chosen ? 3f : 1f, chosen ? Color.white : Mul(ac, 0.45f, 1f));
                    }
                    if (GUI.Button(rr, GUIContent.none, GUIStyle.none)) { themeR = ac.r; themeG = ac.g; themeB = ac.b; }
                }
                y += 46f * scale;
                themeR = ChannelRow(x, y, w, scale, normal, "Red", themeR); y += 38f * scale;
                themeG = ChannelRow(x, y, w, scale, normal, "Green", themeG); y += 38f * scale;
                themeB = ChannelRow(x, y, w, scale, normal, "Blue", themeB); y += 46f * scale;
                GUI.Label(new Rect(x, y, w, 24f * scale), "TEXT COLOR", normal);
                y += 30f * scale;
                float tw = (w - gap * (TextPresetNames.Length - 1)) / TextPresetNames.Length;
                for (int i = 0; i < TextPresetNames.Length; i++)
                {
                    var rr = new Rect(x + i * (tw + gap), y, tw, 38f * scale);
                    if (GUI.Toggle(rr, themeTextMode == i, TextPresetNames[i], button) && themeTextMode != i) themeTextMode = i;
                }
                y += 48f * scale;
                GUI.Label(new Rect(x, y, w, 28f * scale), "Sample text  //  0123456789  //  ALERT", normal);
            }
            else
            {
                // Max(0, ...) maps an unknown font to index 0 so the label and arrows still have a
                // valid position.
                int curFont = Mathf.Max(0, System.Array.IndexOf(FontChoices, themeFont));
                GUI.Label(new Rect(x, y, w, 24f * scale), "FONT  -  any font installed on your PC works", normal);
                y += 30f * scale;
                // Adding Length-1 before the modulo keeps the index non-negative: from index 0
                // with four fonts it wraps to 3.
                if (GUI.Button(new Rect(x, y, 70f * scale, 38f * scale), "<", button)) themeFont = FontChoices[(curFont + FontChoices.Length - 1) % FontChoices.Length];
                // Clicking the name steps forward exactly like ">".
                if (GUI.Button(new Rect(x + 80f * scale, y, w - 160f * scale, 38f * scale), FontChoices[curFont].ToUpperInvariant(), button)) themeFont = FontChoices[(curFont + 1) % FontChoices.Length];
                if (GUI.Button(new Rect(x + w - 70f * scale, y, 70f * scale, 38f * scale), ">", button)) themeFont = FontChoices[(curFont + 1) % FontChoices.Length];
                y += 48f * scale;
                GUI.Label(new Rect(x, y, w, 30f * scale), "The quick brown fox jumps over 0123456789  //  ALERT", normal);
                y += 38f * scale;
                themeFontScale = TuneRow(x, y, w, scale, normal, "Text size: ", themeFontScale, 0.8f, 1.4f, "0.00"); y += 42f * scale;
                float hw = (w - 2f * gap) / 3f;
                themeBold = OnOff(new Rect(x, y, hw, 40f * scale), themeBold, "BOLD");
                themeScanlines = OnOff(new Rect(x + hw + gap, y, hw, 40f * scale), themeScanlines, "SCANLINES");
                themeAnimated = OnOff(new Rect(x + 2f * (hw + gap), y, hw, 40f * scale), themeAnimated, "ANIMATION");
                y += 50f * scale;
                themeBrackets = OnOff(new Rect(x, y, hw, 40f * scale), themeBrackets, "BRACKETS");
                // The index is clamped only for display; a click cycles it with wraparound.
                if (GUI.Button(new Rect(x + hw + gap, y, 2f * hw + gap, 40f * scale), "BUTTON STYLE:  " + BtnStyleNames[Mathf.Clamp(themeBtnStyle, 0, BtnStyleNames.Length - 1)] + "   (click to change)", button))
                    themeBtnStyle = (themeBtnStyle + 1) % BtnStyleNames.Length;
                y += 50f * scale;
                themeOpacity = TuneRow(x, y, w, scale, normal, "Panel opacity: ", themeOpacity, 0.5f, 1f, "0.00");
            }
            // The save row is pinned to the panel bottom whatever height the chosen sub-tab used.
            DrawSaveRow(x, bottom - 76f * scale, w, scale, button, true);
        }

        // ---------- utilities ----------
        Transform RigRoot()
        {
            try
            {
                // Any exception reaching the physics rig is swallowed and yields null, so callers
                // must handle a missing rig.
                var rig = Player.PhysicsRig;
                if (rig != null) return rig.transform.root;
            }
            catch { }
            return null;
        }

        Vector3 EyePos()
        {
            // In third person the eye is the tpAnchor point, not the camera; with no camera the
            // result is the world origin.
            if (thirdPerson) return tpAnchor;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        Transform HeadTransform()
        {
            try
            {
                // The static property "Head" is found by reflection, and the result is null if it
                // is absent or its value is not a Transform.
                var p = typeof(Player).GetProperty("Head", BindingFlags.Public | BindingFlags.Static);
                var head = p != null ? p.GetValue(null) as Transform : null;
                if (head != null) return head;
            }
            catch { }
            return null;
        }

        // ---------- raycasts ----------
        // staticOnly: climb/vehicle paths only accept static or kinematic
        // contacts. smallTriggers: poke also takes thin trigger colliders
        // (buttons/sensors) but never giant trigger volumes.
        bool Probe(Vector3 origin, Vector3 dir, float dist, bool staticOnly, bool smallTriggers, out RaycastHit best)
        {
            // Assigned up front so the out parameter is valid when nothing qualifies.
            best = default;
            var rigRoot = RigRoot();
            // Roots of the objects held in both cached slots are excluded, so the ray passes
            // through what the hands carry.
            var heldRoot0 = heldCache[0] != null ? heldCache[0].transform.root : null;
            var heldRoot1 = heldCache[1] != null ? heldCache[1].transform.root : null;
            // RaycastNonAlloc writes into the shared rayBuf, returns at most its length and gives
            // hits in no set order, hence the manual nearest search; ~0 tests every layer, and
            // triggers are hit only when smallTriggers is set.
            int n = Physics.RaycastNonAlloc(origin, dir, rayBuf, dist, ~0,
                smallTriggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore);
            float bestD = float.MaxValue;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                var col = rayBuf[i].collider;
                // Hits at almost zero distance are skipped, such as a ray that starts inside a
                // collider.
                if (col == null || rayBuf[i].distance <= 0.001f) continue;
                // Triggers whose bounds diagonal is over 0.8 units are dropped, so only small
                // triggers count.
                if (col.isTrigger && col.bounds.size.magnitude > 0.8f) continue; // never grab wide hazard zones
                var root = col.transform.root;
                if (rigRoot != null && root == rigRoot) continue;
                if (cam != null && root == cam.transform.root) continue;
                if (heldRoot0 != null && root == heldRoot0) continue;
                if (heldRoot1 != null && root == heldRoot1) continue;
                if (staticOnly)
                {
                    var rb = col.attachedRigidbody;
                    // In static mode, colliders with no rigidbody or a kinematic one are kept and
                    // free dynamic bodies are skipped.
                    if (rb != null && !rb.isKinematic) continue;
                }
                // Keeps the nearest hit that passed every filter.
                if (rayBuf[i].distance < bestD) { bestD = rayBuf[i].distance; best = rayBuf[i]; found = true; }
            }
            return found;
        }

        // Climb/vehicle path only: reject objects that can move (free dynamic props).
        bool IsStaticGrab(GameObject go)
        {
            if (go == null) return false;
            try
            {
                var rb = go.GetComponentInParent<Rigidbody>();
                // The rigidbody is searched from the object upward, so a child collider of a
                // dynamic prop is still caught.
                if (rb == null) return true; // no rigidbody = static geometry
                // The frozen check comes before isKinematic, so a frozen prop is rejected even
                // when its body is kinematic.
                if (frozen.ContainsKey(rb.GetInstanceID())) return false; // frozen
                return rb.isKinematic;
            }
            catch { return false; }
        }

        Transform ObjectScope(GameObject go)
        {
            if (go == null) return null;
            // The scope prefers the pooled root, then the nearest rigidbody, then the object
            // itself.
            var pool = go.GetComponentInParent<Poolee>();
            if (pool != null) return pool.transform;
            var rb = go.GetComponentInParent<Rigidbody>();
            return rb != null ? rb.transform : go.transform;
        }

        void SetRigVelocity(Vector3 vel)
        {
            var rig = Player.PhysicsRig;
            if (rig == null) return;
            // Every non-kinematic body under the physics rig gets the same velocity, and kinematic
            // bodies are left as they are.
            foreach (var r in rig.GetComponentsInChildren<Rigidbody>())
                if (r != null && !r.isKinematic) r.velocity = vel;
        }

        List<Component> FindAllOf(Type t)
        {
            var list = new List<Component>();
            // A null type gives an empty list here, unlike FindBrains, which returns null.
            if (t == null) return list;
            var arr = UnityEngine.Object.FindObjectsOfType(Il2CppType.From(t));
            if (arr == null) return list;
            foreach (var o in arr)
            {
                if (o == null) continue;
                var comp = o.TryCast<Component>();
                if (comp != null) list.Add(comp);
            }
            return list;
        }

        bool VehWheelActive()
        { return vehicleAssist && seated && wheelComp != null && !noclip; }

        int SeatOccupancy(Component seat)
        {
            // Names are tried in order, and the first one for which R.Get yields a bool decides
            // between 1 and 0.
            string[] flags = { "isOccupied", "_isOccupied", "IsOccupied", "occupied", "hasOccupant", "isSeated", "_isSeated" };
            foreach (var n in flags)
            {
                var v = R.Get(seat, n);
                if (v is bool b) return b ? 1 : 0;
            }
            string[] refs = { "rigManager", "_rigManager", "RigManager", "occupant", "_occupant", "rig", "_rig" };
            // Otherwise any non-null value under a reference name means occupied, and -1 means no
            // name matched, so occupancy is unknown.
            foreach (var n in refs) if (R.Get(seat, n) != null) return 1;
            return -1;
        }
    }
}
