/*
 * Draws the whole desktop pause menu in one IMGUI pass and picks what to show from menuPage. A
 * scale factor taken from the screen size sizes and centres a panel. The decorative frame is
 * painted only on Repaint events, while controls run on every event so clicks register. Page 0 is
 * a button grid whose delegates set menuPage and reset page state such as menuMessage, list
 * offsets and search focus. The spawn, level and avatar pages call EnsureCatalog and page through
 * the spawnCatalog, levelCatalog and avatarCatalog lists with clamped offsets, wheel scrolling and
 * PREV/NEXT buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;
using SYSIO = System.IO;
using BoneLib;

namespace TrueDesktopMod
{
    public partial class Core : MelonMod
    {
        private static readonly string[] HudModeNames = { "OFF", "COMPACT", "FULL" };
        private static readonly string[] MenuTitles = { "PAUSED", "SETTINGS", "INVENTORY", "DEV TOOLS", "SPAWN MENU", "LEVEL SELECT", "AVATARS", "BONELIB MENU", "QUICK COMMANDS", "THEME / STYLE" };
        private readonly List<CatalogEntry> avatarCatalog = new List<CatalogEntry>();
        private bool gunFireMode = true;
        private int menuPage = 0;
        private string spawnCategory = "All", spawnSearch = "", spawnSubcategory = "";

        private void DrawScreenMenu()
        {
            float sw = Screen.width, sh = Screen.height;
            // The scale follows the tighter of the two axes against 1280x720, clamped to 0.75–1.5.
            // For example, 1920x1080 gives min(1.5, 1.5) = 1.5, 2560x1440 gives 2 and is clamped
            // to 1.5, and 1024x600 gives min(0.8, 0.833) = 0.8.
            float s = Mathf.Clamp(Mathf.Min(sw / 1280f, sh / 720f), 0.75f, 1.5f);
            // The panel is 850x620 times the scale but never larger than the screen minus 32 px,
            // which leaves at least 16 px per side. At s = 1.5 on 1920x1080 it is 1275x930, inside
            // the 1888x1048 limit.
            float w = Mathf.Min(850f * s, sw - 32f), h = Mathf.Min(620f * s, sh - 32f);
            Rect rect = new Rect((sw - w) * 0.5f, (sh - h) * 0.5f, w, h);
            // The colour is saved here and restored at the end, so later GUI drawing is not left
            // tinted.
            Color oldColor = GUI.color;
            EnsureMenuStyles(s);
            GUIStyle title = menuTitle, button = menuButton, normal = menuNormal, sub = menuSub;
            float t = Time.unscaledTime;
            // Fill calls are limited to Repaint. On layout and input events they would do nothing
            // useful, and the controls below still run on those events.
            bool drawing = Event.current.type == EventType.Repaint;
            // ----- HUD overlay: dim scene, corner brackets, scanner band -----
            if (drawing)
            {
                // Slight dim of the game world with a cool violet wash.
                Fill(new Rect(0, 0, sw, sh), Mul(ThAccent, 0.03f, 0.84f));
                // Thin bands along the top and bottom edges.
                Fill(new Rect(0, 0, sw, 3f * s), ThDim); Fill(new Rect(0, sh - 3f * s, sw, 3f * s), ThDim);
                // Panel fill + interior scanlines.
                Fill(rect, ThPanel);
                // One 1 px scanline is drawn every 4*s px down the panel, so the count grows with
                // panel height.
                if (themeScanlines) for (float ly = rect.y; ly < rect.yMax; ly += 4f * s) Fill(new Rect(rect.x, ly, rect.width, 1f), Mul(ThAccent, 1f, 0.035f));
                Rect headerRect = new Rect(rect.x, rect.y, rect.width, 56f * s);
                Fill(headerRect, Mul(ThAccent, 0.50f, 0.28f));
                Fill(new Rect(rect.x, headerRect.yMax, rect.width, 2f), ThDim);
                // scanner light sweeping across the header (clipped to the panel)
                float bandW = 140f * s;
                // Mathf.Repeat turns time into a 0..1 phase that wraps about every 2.86 s
                // (1/0.35). The band starts bandW left of the panel and ends at its right edge, so
                // it slides fully in and fully out.
                float sweep = rect.x - bandW + Mathf.Repeat(t * 0.35f, 1f) * (rect.width + bandW);
                // The band is clipped to the panel. At phase 0, x1 equals rect.x and x0 also
                // equals rect.x, so the x1 > x0 test draws nothing.
                float x0 = Mathf.Max(sweep, rect.x), x1 = Mathf.Min(sweep + bandW, rect.xMax);
                if (themeAnimated && x1 > x0) Fill(new Rect(x0, headerRect.yMax, x1 - x0, 2f), ThAccent);
                // pulsing border + outer rim + corner brackets
                float pulse = themeAnimated ? 0.55f + 0.25f * Mathf.Sin(t * 2f) : 0.7f;
                Frame(rect, 1f, ThMid);
                // The outer rim sits 6*s outside the panel on every side, and the brackets are
                // drawn on this rim.
                Rect outer = new Rect(rect.x - 6f * s, rect.y - 6f * s, rect.width + 12f * s, rect.height + 12f * s);
                Frame(outer, 1f, Mul(ThAccent, 0.9f, 0.25f * pulse));
                if (themeBrackets) Brackets(outer, 22f * s, 3f, Mul(ThAccent, 1f, Mathf.Clamp01(pulse + 0.2f)));
            }
            // Clamping menuPage keeps an unexpected page value from indexing past MenuTitles.
            GUI.Label(new Rect(rect.x + 24f * s, rect.y + 6f * s, rect.width - 48f * s, 44f * s), "BONELAB  //  " + MenuTitles[Mathf.Clamp(menuPage, 0, MenuTitles.Length - 1)], title);
            Rect tag = new Rect(rect.xMax - 24f * s - 300f * s, rect.y + 6f * s, 300f * s, 44f * s);
            GUI.Label(tag, "TRUEDESKTOP  //  LINK ACTIVE", menuTag);
            // When animated, the dot shows only while sin(t*4) is positive, which is half of each
            // cycle of about 1.57 s. When animation is off, it stays lit.
            if (drawing && (!themeAnimated || Mathf.Sin(t * 4f) > 0f))
            {
                // Measuring the text width lets the square sit tw + 16*s in from the tag's right
                // edge, so it tracks the label's length at any scale.
                float tw = menuTag.CalcSize(new GUIContent("TRUEDESKTOP  //  LINK ACTIVE")).x;
                Fill(new Rect(tag.xMax - tw - 16f * s, rect.y + 24f * s, 8f * s, 8f * s), ThAccent);
            }
            // These values are the layout cursor: x and y are the top-left of the content area, lw
            // is its width, and gap and bh set the spacing and height of main buttons.
            float x = rect.x + 24f * s, y = rect.y + 66f * s, lw = rect.width - 48f * s, gap = 10f * s, bh = 48f * s;
            // Every page except the main one gets a Back button, and y moves down by 46*s. The
            // settings tabs later use y - 46*s to share that same row.
            if (menuPage != 0)
            {
                MenuButton(new Rect(x, y, 110f * s, 36f * s), "← BACK", button, BackToPause);
                y += 46f * s;
            }
            if (menuPage == 0)
            {
                string[] labels = { "RESUME", "SETTINGS", "BONELIB MENU", "INVENTORY", "DEV TOOLS", "SPAWN MENU", "LEVEL SELECT", "AVATARS", "QUICK COMMANDS  (C)", "THEME / STYLE", "RETURN ITEMS / ARMS TO SIDES" };
                for (int i = 0; i < labels.Length; i++)
                {
                    // The grid uses two columns: i % 2 picks the column and i / 2 the row. The
                    // right column starts at x + (lw+gap)/2, leaving a gap between buttons. With
                    // 11 labels, the last index 10 is even and alone in its row, so it spans the
                    // full width.
                    Rect r = new Rect(x + (i % 2) * (lw + gap) / 2f, y + (i / 2) * (bh + gap), (i == labels.Length - 1 && i % 2 == 0) ? lw : (lw - gap) / 2f, bh);
                    // The loop index is copied so each delegate keeps its own value rather than
                    // sharing the for variable.
                    int choice = i;
                    MenuButton(r, (i + 1).ToString("00") + "  //  " + labels[i], button, delegate
                    {
                        // The choices map to pages: 1 settings, 7 BoneMenu with its page and
                        // offset reset, 2 inventory, 3 dev tools, 4 spawn with search focus
                        // requested, 5 levels, 6 avatars, 8 commands and 9 theme. The last choice
                        // stays on page 0 and only reports the request.
                        if (choice == 0) { menuOpen = false; LockCursor(true); }
                        else if (choice == 1) menuPage = 1;
                        else if (choice == 2) { boneMenuCurrentPage = null; boneMenuOffset = 0; menuMessage = ""; menuPage = 7; }
                        else if (choice == 3) menuPage = 2;
                        else if (choice == 4) menuPage = 3;
                        else if (choice == 5) { menuPage = 4; menuMessage = ""; EnsureCatalog(); focusSpawnSearch = true; }
                        else if (choice == 6) { menuPage = 5; menuMessage = ""; EnsureCatalog(); }
                        else if (choice == 7) { menuPage = 6; menuMessage = ""; EnsureCatalog(); }
                        else if (choice == 8) { menuPage = 8; menuMessage = ""; }
                        else if (choice == 9) { menuPage = 9; menuMessage = ""; }
                        else { ReturnAllToInventory(); menuMessage = "Return-to-inventory requested."; }
                    });
                }
                GUI.Label(new Rect(x, rect.yMax - 40f * s, lw, 24f * s), "ESC: resume / pause  •  1–4: holsters  •  6: arms to sides  •  C: commands  •  L: flashlight", sub);
            }
            else if (menuPage == 1)
            {
                // The tabs sit on the Back button's row, starting 124*s right of x so they clear
                // the 110*s Back button.
                float ty = y - 46f * s;
                // GUI.Toggle returns true when the tab is clicked or already on. The settingsTab
                // check means only a click on a different tab changes it, and clicking the active
                // tab leaves it selected.
                if (GUI.Toggle(new Rect(x + 124f * s, ty, 150f * s, 36f * s), settingsTab == 0, "CONTROLS", button) && settingsTab != 0) settingsTab = 0;
                if (GUI.Toggle(new Rect(x + 284f * s, ty, 150f * s, 36f * s), settingsTab == 1, "TUNING", button) && settingsTab != 1) settingsTab = 1;
                if (GUI.Toggle(new Rect(x + 444f * s, ty, 150f * s, 36f * s), settingsTab == 2, "ASSISTS", button) && settingsTab != 2) settingsTab = 2;
                if (settingsTab == 0)
                {
                    GUI.Label(new Rect(x, y, lw, 28f * s), "Mouse sensitivity: " + lookSpeed.ToString("0.0"), normal);
                    y += 30f * s;
                    lookSpeed = MenuSlider(new Rect(x, y, lw, 24f * s), lookSpeed, 1f, 15f);
                    y += (30f + 8f) * s;
                    GUI.Label(new Rect(x, y, lw, 28f * s), "Field of view: " + fov.ToString("0"), normal);
                    y += 30f * s;
                    fov = MenuSlider(new Rect(x, y, lw, 24f * s), fov, 60f, 120f);
                    y += (30f + 8f) * s;
                    // Reach runs from 1/3 to 1. Below 0.5 it reads Short, below 0.9 Medium, and
                    // otherwise Long; for example, 0.7 shows Medium.
                    GUI.Label(new Rect(x, y, lw, 28f * s), "Arm reach: " + (extend < 0.5f ? "-  Short" : (extend < 0.9f ? "–  Medium" : "—  Long")), normal);
                    y += 30f * s;
                    extend = MenuSlider(new Rect(x, y, lw, 24f * s), extend, ScrollStep, 1f);
                    y += (30f + 15f) * s;
                    GUI.Label(new Rect(x, y, lw, 28f * s), "Walk speed: " + walkSpeed.ToString("0"), normal);
                    y += 30f * s;
                    walkSpeed = MenuSlider(new Rect(x, y, lw, 24f * s), walkSpeed, 4f, 40f);
                    y += (30f + 4f) * s;
                    GUI.Label(new Rect(x, y, lw, 28f * s), "Sprint speed (Shift): " + sprintSpeed.ToString("0"), normal);
                    y += 30f * s;
                    sprintSpeed = MenuSlider(new Rect(x, y, lw, 24f * s), sprintSpeed, 4f, 60f);
                    y += (30f + 8f) * s;
                    gunFireMode = GUI.Toggle(new Rect(x, y, lw, 44f * s), gunFireMode, (gunFireMode ? "[ ON ]  " : "[ OFF ]  ") + "WEAPON MODE:  grip locks on, Left Click fires / swings, Right Click zooms (guns), G drops", menuToggle);
                    y += 52f * s;
                    GUI.Label(new Rect(x, y, lw, 24f * s), "Applies to the desktop controls. SAVE SETTINGS keeps it for next launch.", sub);
                }
                else if (settingsTab == 1)
                {
                    // Each tuning row is given 42*s of height, so the eight rows take 336*s before
                    // the HUD button.
                    NoclipSpeed = TuneRow(x, y, lw, s, normal, "Noclip speed (V): ", NoclipSpeed, 1f, 30f, "0.0"); y += 42f * s;
                    NoclipFastSpeed = TuneRow(x, y, lw, s, normal, "Noclip fast (Shift): ", NoclipFastSpeed, 3f, 60f, "0.0"); y += 42f * s;
                    FlashlightIntensity = TuneRow(x, y, lw, s, normal, "Flashlight brightness: ", FlashlightIntensity, 0.5f, 12f, "0.0"); y += 42f * s;
                    FlashlightRange = TuneRow(x, y, lw, s, normal, "Flashlight range: ", FlashlightRange, 10f, 150f, "0"); y += 42f * s;
                    ZoomFov = TuneRow(x, y, lw, s, normal, "Zoom FOV (right-click): ", ZoomFov, 20f, 75f, "0"); y += 42f * s;
                    PullRange = TuneRow(x, y, lw, s, normal, "Pull range: ", PullRange, 2f, 25f, "0.0"); y += 42f * s;
                    SwingBoostSpeed = TuneRow(x, y, lw, s, normal, "Melee swing power: ", SwingBoostSpeed, 0f, 60f, "0"); y += 42f * s;
                    ThrowPower = TuneRow(x, y, lw, s, normal, "Throw power (X): ", ThrowPower, 5f, 40f, "0"); y += 42f * s;
                    // A click steps hudMode through the names and wraps with modulo; with three
                    // names, 2 goes to 0. The display index is clamped so a stored value out of
                    // range still shows a name.
                    if (GUI.Button(new Rect(x, y, lw, 40f * s), "HUD LAYOUT:  " + HudModeNames[Mathf.Clamp(hudMode, 0, HudModeNames.Length - 1)] + "   (click to change)", button)) hudMode = (hudMode + 1) % HudModeNames.Length;
                }
                else
                {
                    // The assist toggles form two columns, each half of lw less the 10*s gutter
                    // between them.
                    float cw = (lw - 10f * s) / 2f;
                    vehicleAssist = OnOff(new Rect(x, y, cw, 40f * s), vehicleAssist, "VEHICLE ASSIST");
                    climbAssist = OnOff(new Rect(x + cw + 10f * s, y, cw, 40f * s), climbAssist, "CLIMB / VAULT");
                    y += 50f * s;
                    pokeAssist = OnOff(new Rect(x, y, cw, 40f * s), pokeAssist, "POKE KEY (E)");
                    throwAssist = OnOff(new Rect(x + cw + 10f * s, y, cw, 40f * s), throwAssist, "THROW (X)");
                    y += 56f * s;
                    GUI.Label(new Rect(x, y, lw, 170f * s), "Vehicles: sit in a seat. Hands ride the steering wheel, A/D steer, W/S throttle and brake. The camera locks forward; hold Alt or middle mouse to look around, Home recentres.\nClimb: hold W / S on a ladder, pipe or ledge grip. Jump into a ledge while holding W to vault over it.\nPoke: hold E with an empty right hand to press whatever is under the crosshair.\nThrow: hold X while holding a prop, release to throw it.\nF5 = third person.   B = freeze the held prop in the air / unfreeze the one you aim at.", sub);
                }
                // The save row is pinned 76*s above the panel bottom and is shared by all three
                // tabs.
                DrawSaveRow(x, rect.yMax - 76f * s, lw, s, button, false);
            }
            else if (menuPage == 2)
            {
                GUI.Label(new Rect(x, y, lw, 28f * s), "BODY SLOTS / HOLSTERS", normal); y += 34f * s;
                object inv = R.Get(BoneLib.Player.RigManager, "inventory");
                // If the value is not an IEnumerable, the as-cast yields null, the loop is
                // skipped, slotCount stays 0, and the fallback text appears.
                IEnumerable slots = R.Get(inv, "bodySlots") as IEnumerable;
                int slotCount = 0;
                if (slots != null)
                {
                    foreach (object slot in slots)
                    {
                        // Each slot starts with a numbered default label that is replaced by the
                        // receiver's name when one is found.
                        string label = "Body slot " + (slotCount + 1);
                        object receiver = R.Get(slot, "inventorySlotReceiver");
                        object nm = R.Get(receiver, "name");
                        if (nm != null) label = nm.ToString();
                        GUI.Label(new Rect(x, y, lw * 0.68f, 28f * s), (slotCount + 1).ToString() + ". " + label, normal);
                        // Hotbar receives the zero-based slot index, while the label shows it
                        // one-based.
                        if (GUI.Button(new Rect(x + lw * 0.72f, y, lw * 0.28f, 30f * s), "EQUIP", button)) Hotbar(slotCount);
                        y += 34f * s;
                        slotCount++;
                    }
                }
                if (slotCount == 0) GUI.Label(new Rect(x, y, lw, 48f * s), "Inventory body slots are not exposed yet in this scene.", sub);
                if (GUI.Button(new Rect(x, rect.yMax - 66f * s, lw, 42f * s), "RETURN ITEMS / ARMS TO SIDES", button)) ReturnAllToInventory();
            }
            else if (menuPage == 3)
            {
                GUI.Label(new Rect(x, y, lw, 36f * s), "DEV TOOLS  —  spawn utility tools", normal); y += 44f * s;
                // The y step after each if is outside the if's body. It runs every pass, so the
                // next button's position does not depend on a click.
                if (GUI.Button(new Rect(x, y, lw, bh), "SPAWN NIMBUS GUN", button)) TrySpawnNamedAsset("Nimbus"); y += bh + gap;
                if (GUI.Button(new Rect(x, y, lw, bh), "SPAWN SPAWN GUN", button)) TrySpawnNamedAsset("Spawn Gun"); y += bh + gap;
                // This only switches page and sets a hint; page 4 calls EnsureCatalog itself on
                // every pass.
                if (GUI.Button(new Rect(x, y, lw, bh), "OPEN SPAWN MENU", button)) { menuPage = 4; menuMessage = "Enter an asset name to request a spawn."; }
                y += bh + gap;
                GUI.Label(new Rect(x, y, lw, 90f * s), "Spawn tool availability depends on BONELAB's installed content and exposed spawn APIs. This mod does not unlock locked content.", sub);
            }
            else if (menuPage == 4) // spawn menu: category buttons, optional NPC sub-filters, search and a paged list.
            {
                EnsureCatalog();
                GUI.Label(new Rect(x, y, lw * 0.70f, 26f * s), "SPAWN MENU  /  SEARCH INSTALLED CONTENT", normal);
                // REFRESH clears catalogScanned before calling EnsureCatalog. That flag change is
                // what separates it from the per-pass call above.
                if (GUI.Button(new Rect(x + lw * 0.73f, y, lw * 0.27f, 26f * s), "REFRESH", button)) { catalogScanned = false; EnsureCatalog(); }
                y += 30f * s;
                // Naming the text field lets FocusControl below target it.
                GUI.SetNextControlName("SpawnSearch");
                spawnSearch = GUI.TextField(new Rect(x, y, lw, 34f * s), spawnSearch, menuField);
                // Tab characters typed while the field has focus are removed, so they never reach
                // the filter.
                if (spawnSearch.IndexOf('\t') >= 0) spawnSearch = spawnSearch.Replace("\t", "");
                // Focus is applied once, on a Repaint, after the main menu requests it, and then
                // the flag is cleared. This keeps the field from grabbing focus on every pass.
                if (focusSpawnSearch && Event.current.type == EventType.Repaint) { GUI.FocusControl("SpawnSearch"); focusSpawnSearch = false; }
                y += 42f * s;
                string[] cats = { "All", "Guns", "Melee", "NPCs", "Vehicles", "Tools", "Money", "Props", "Other" };
                float buttonGap = 8f * s, buttonW = (lw - buttonGap) / 3f;
                for (int i = 0; i < cats.Length; i++)
                {
                    // The nine categories form three columns and three rows 30*s apart, which is
                    // why y then advances by 90*s.
                    string c = cats[i]; Rect br = new Rect(x + (i % 3) * (buttonW + 4f * s), y + (i / 3) * 30f * s, buttonW, 27f * s);
                    // A new category clears the NPC sub-filter and returns the list to its first
                    // row.
                    if (GUI.Button(br, (spawnCategory == c ? "• " : "") + c, button)) { spawnCategory = c; spawnSubcategory = ""; spawnListOffset = 0; }
                }
                y += 90f * s + 6f * s;
                if (spawnCategory == "NPCs")
                {
                    string[] npcCats = { "NPC", "Enemy", "Ford", "NullBody", "Crablet", "Skeleton", "Zombie", "Omni", "Security", "Agent", "Peasant", "Cultist" };
                    // There are four columns with three 6*s gaps between them. The twelve buttons
                    // make three rows, which again matches the 90*s advance.
                    float ng = (lw - 6f * s * 3f) / 4f;
                    for (int i = 0; i < npcCats.Length; i++)
                    {
                        string c = npcCats[i]; Rect br = new Rect(x + (i % 4) * (ng + 6f * s), y + (i / 4) * 30f * s, ng, 27f * s);
                        // A sub-filter clears the search text so both do not narrow the list at
                        // once.
                        if (GUI.Button(br, (spawnSubcategory == c ? "• " : "") + c, button)) { spawnSubcategory = c; spawnSearch = ""; spawnListOffset = 0; }
                    }
                    y += 90f * s + 6f * s;
                }
                // The list fills the space down to 58*s above the panel bottom, leaving room for
                // the footer line.
                float listH = rect.yMax - y - 58f * s;
                // An entry passes when the category matches or is All. The sub-filter then passes
                // when empty; "NPC" means any NPCs-category entry, and any other value must appear
                // case-insensitively in title, barcode and source joined. Finally, the search must
                // be blank or appear in title, barcode or source. Choosing Zombie keeps entries
                // whose joined text contains "zombie".
                List<CatalogEntry> rows = spawnCatalog.Where(e => (spawnCategory == "All" || e.Category == spawnCategory) && (string.IsNullOrWhiteSpace(spawnSubcategory) || (spawnSubcategory == "NPC" ? e.Category == "NPCs" : (e.Title + " " + e.Barcode + " " + e.Source).IndexOf(spawnSubcategory, StringComparison.OrdinalIgnoreCase) >= 0)) && (string.IsNullOrWhiteSpace(spawnSearch) || e.Title.IndexOf(spawnSearch, StringComparison.OrdinalIgnoreCase) >= 0 || e.Barcode.IndexOf(spawnSearch, StringComparison.OrdinalIgnoreCase) >= 0 || e.Source.IndexOf(spawnSearch, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                // The rows that fit are the list height minus the 30*s pager, divided by the row
                // height, with at least one. At s = 1 with listH = 300 that is floor(270/40) = 6.
                // With 20 matches, maxOffset is 14.
                float rowH = 40f * s, topPager = 30f * s; int rowsPerPage = Mathf.Max(1, Mathf.FloorToInt((listH - topPager) / rowH)); int maxOffset = Mathf.Max(0, rows.Count - rowsPerPage);
                // The offset is re-clamped each pass because changing a filter can shrink the list
                // below the current offset.
                spawnListOffset = Mathf.Clamp(spawnListOffset, 0, maxOffset);
                Rect listRect = new Rect(x, y, lw, listH - topPager); Event wheel = Event.current;
                // A wheel over the list moves three rows per notch and consumes the event, so
                // nothing else reacts to it.
                if (wheel != null && wheel.type == EventType.ScrollWheel && listRect.Contains(wheel.mousePosition))
                { spawnListOffset = Mathf.Clamp(spawnListOffset + (wheel.delta.y > 0 ? 3 : -3), 0, maxOffset); wheel.Use(); }
                for (int i = 0; i < rowsPerPage && spawnListOffset + i < rows.Count; i++)
                {
                    CatalogEntry entry = rows[spawnListOffset + i]; Rect br = new Rect(x, y + i * rowH, lw, rowH - 3f * s);
                    if (GUI.Button(br, entry.Title + "  ·  " + entry.Source, button)) TrySpawnBarcode(entry.Barcode, entry.Title);
                }
                float pagerY = y + listH - topPager;
                // PREV and NEXT move by a page. NEXT stops at maxOffset, so the last page is full:
                // with 20 items and 6 per page, the offsets go 0, 6, 12, 14.
                if (GUI.Button(new Rect(x, pagerY, 100f * s, 26f * s), "▲ PREV", button)) spawnListOffset = Mathf.Max(0, spawnListOffset - rowsPerPage);
                // The range is shown one-based, for example "15-20 of 20" at offset 14.
                GUI.Label(new Rect(x + 106f * s, pagerY, lw - 212f * s, 26f * s), rows.Count == 0 ? "0 items" : (spawnListOffset + 1) + "-" + Mathf.Min(spawnListOffset + rowsPerPage, rows.Count) + " of " + rows.Count, normal);
                if (GUI.Button(new Rect(x + lw - 100f * s, pagerY, 100f * s, 26f * s), "NEXT ▼", button)) spawnListOffset = Mathf.Min(maxOffset, spawnListOffset + rowsPerPage);
                GUI.Label(new Rect(x, rect.yMax - 48f * s, lw, 24f * s), rows.Count.ToString() + " matching items  |  Click an asset to spawn at crosshair  |  " + menuMessage, sub);
                // An empty catalog takes precedence over a filter that matches nothing.
                if (spawnCatalog.Count == 0) GUI.Label(new Rect(x, y + 12f * s, lw, 54f * s), "No spawnable pallet entries were found. The category buttons are filters; actual spawning requires matching installed assets.", sub);
                else if (rows.Count == 0) GUI.Label(new Rect(x, y + 12f * s, lw, 54f * s), "No installed spawnable matched this filter. Choose another NPC button or use Search.", sub);
            }
            else if (menuPage == 5)
            {
                EnsureCatalog();
                GUI.Label(new Rect(x, y, lw * 0.7f, 28f * s), "LEVEL SELECT  /  INSTALLED LEVEL CRATES", normal);
                if (GUI.Button(new Rect(x + lw * 0.73f, y, lw * 0.27f, 28f * s), "REFRESH", button)) { catalogScanned = false; EnsureCatalog(); }
                y += 34f * s;
                // The level list reserves 34*s below it for the message line, plus a 30*s pager
                // inside its height.
                float listH = rect.yMax - y - 34f * s;
                float rowH = 42f * s;
                int rowsPerPage = Mathf.Max(1, Mathf.FloorToInt((listH - 30f * s) / rowH));
                int maxOffset = Mathf.Max(0, levelCatalog.Count - rowsPerPage);
                levelListOffset = Mathf.Clamp(levelListOffset, 0, maxOffset);
                Rect listRect = new Rect(x, y, lw, listH - 30f * s);
                Event wheel = Event.current;
                if (wheel != null && wheel.type == EventType.ScrollWheel && listRect.Contains(wheel.mousePosition))
                {
                    levelListOffset = Mathf.Clamp(levelListOffset + (wheel.delta.y > 0f ? 3 : -3), 0, maxOffset);
                    wheel.Use();
                }
                for (int i = 0; i < rowsPerPage && levelListOffset + i < levelCatalog.Count; i++)
                {
                    CatalogEntry entry = levelCatalog[levelListOffset + i];
                    // Clicking a row hands the entry's barcode and title to TryLoadLevel.
                    if (GUI.Button(new Rect(x, y + i * rowH, lw, rowH - 3f * s), entry.Title + "  ·  " + entry.Source, button)) TryLoadLevel(entry.Barcode, entry.Title);
                }
                float pagerY = y + listH - 30f * s;
                if (GUI.Button(new Rect(x, pagerY, 100f * s, 26f * s), "▲ PREV", button)) levelListOffset = Mathf.Max(0, levelListOffset - rowsPerPage);
                GUI.Label(new Rect(x + 106f * s, pagerY, lw - 212f * s, 26f * s), levelCatalog.Count == 0 ? "0 levels" : (levelListOffset + 1) + "-" + Mathf.Min(levelListOffset + rowsPerPage, levelCatalog.Count) + " of " + levelCatalog.Count, normal);
                if (GUI.Button(new Rect(x + lw - 100f * s, pagerY, 100f * s, 26f * s), "NEXT ▼", button)) levelListOffset = Mathf.Min(maxOffset, levelListOffset + rowsPerPage);
                if (levelCatalog.Count == 0) GUI.Label(new Rect(x, y + 10f * s, lw, 58f * s), "No level crates were found in pallet JSON files. The old list was empty because BONELAB levels are loaded through its crate/scene system, not Unity Build Settings.", sub);
                GUI.Label(new Rect(x, rect.yMax - 30f * s, lw, 24f * s), menuMessage, sub);
            }
            // Pages 6 to 9 use separate if statements rather than else-if. Because menuPage holds
            // one value, at most one of them draws.
            if (menuPage == 6)
            {
                EnsureCatalog();
                GUI.Label(new Rect(x, y, lw * 0.7f, 28f * s), "AVATARS  /  INSTALLED AVATAR CRATES", normal);
                if (GUI.Button(new Rect(x + lw * 0.73f, y, lw * 0.27f, 28f * s), "REFRESH", button)) { catalogScanned = false; EnsureCatalog(); }
                y += 34f * s;
                float listH = rect.yMax - y - 34f * s;
                float rowH = 42f * s;
                int rowsPerPage = Mathf.Max(1, Mathf.FloorToInt((listH - 30f * s) / rowH));
                int maxOffset = Mathf.Max(0, avatarCatalog.Count - rowsPerPage);
                avatarListOffset = Mathf.Clamp(avatarListOffset, 0, maxOffset);
                Rect listRect = new Rect(x, y, lw, listH - 30f * s);
                Event wheel = Event.current;
                if (wheel != null && wheel.type == EventType.ScrollWheel && listRect.Contains(wheel.mousePosition))
                {
                    avatarListOffset = Mathf.Clamp(avatarListOffset + (wheel.delta.y > 0f ? 3 : -3), 0, maxOffset);
                    wheel.Use();
                }
                for (int i = 0; i < rowsPerPage && avatarListOffset + i < avatarCatalog.Count; i++)
                {
                    CatalogEntry entry = avatarCatalog[avatarListOffset + i];
                    // Clicking a row hands the entry's barcode and title to TrySwapAvatar.
                    if (GUI.Button(new Rect(x, y + i * rowH, lw, rowH - 3f * s), entry.Title + "  ·  " + entry.Source, button)) TrySwapAvatar(entry.Barcode, entry.Title);
                }
                float pagerY = y + listH - 30f * s;
                if (GUI.Button(new Rect(x, pagerY, 100f * s, 26f * s), "▲ PREV", button)) avatarListOffset = Mathf.Max(0, avatarListOffset - rowsPerPage);
                GUI.Label(new Rect(x + 106f * s, pagerY, lw - 212f * s, 26f * s), avatarCatalog.Count == 0 ? "0 avatars" : (avatarListOffset + 1) + "-" + Mathf.Min(avatarListOffset + rowsPerPage, avatarCatalog.Count) + " of " + avatarCatalog.Count, normal);
                if (GUI.Button(new Rect(x + lw - 100f * s, pagerY, 100f * s, 26f * s), "NEXT ▼", button)) avatarListOffset = Mathf.Min(maxOffset, avatarListOffset + rowsPerPage);
                if (avatarCatalog.Count == 0) GUI.Label(new Rect(x, y + 10f * s, lw, 58f * s), "No crate-avatar entries were found in pallet JSON files.", sub);
            }
            if (menuPage == 7) // BONELIB: BoneMenu drawn into the screen panel
            {
                // The BoneMenu page gets the panel bottom less 8*s as its lower limit.
                DrawBoneMenuPage(x, y, lw, rect.yMax - 8f * s, s, button, normal, sub);
            }
            if (menuPage == 8) DrawQuickCommands(x, y, lw, bh, gap, s, button, normal, sub);
            if (menuPage == 9) DrawThemePage(x, y, lw, s, rect.yMax, button, normal, sub);
            // The shared message footer is skipped on page 4, which prints the message in its own
            // footer, and on page 7.
            if (!string.IsNullOrEmpty(menuMessage) && menuPage != 4 && menuPage != 7)
                GUI.Label(new Rect(x, rect.yMax - 30f * s, lw, 24f * s), menuMessage, sub);
            GUI.color = oldColor;
        }
    }
}
