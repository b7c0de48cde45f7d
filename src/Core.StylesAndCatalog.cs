/*
 * Draws the mod's IMGUI menus and builds its spawnable, level and avatar catalogs. Styling flows
 * from a handful of theme fields. EnsureMenuStyles compares a signature of those fields and the UI
 * scale, and when either changes it runs ApplyTheme to derive the palette, then BuildThemeTextures
 * to turn that palette into bordered 8x8 textures, and then it rebuilds every menu GUIStyle and
 * assigns the chosen font. EnsureCatalog scans once while catalogScanned stays set. It tries the
 * warehouse crate list first and falls back to pallet JSON files on disk only if that yields
 * nothing. Both paths dedupe by barcode and end in FinishCatalog, which sorts by title.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueDesktopMod
{
    // One spawnable, level or avatar in the menu lists.
    public class CatalogEntry
    {
        public string Title, Barcode, Source, Category;
        public bool IsLevel;
    }

    public partial class Core : MelonMod
    {
        static readonly Color[] TextPresets = { Color.white, Color.white, new Color(1f, 0.78f, 0.35f), new Color(0.6f, 1f, 0.8f) };
        readonly Dictionary<string, Font> fontCache = new Dictionary<string, Font>();
        readonly List<CatalogEntry> levelCatalog = new List<CatalogEntry>(), spawnCatalog = new List<CatalogEntry>();
        float menuStyleScale = -1f;
        // The HUD panels' translucent dark fill.
        static readonly Color HudBack = new Color(0f, 0f, 0f, 0.55f);
        string themeSig;

        /// <summary>
        /// Runs once per IMGUI event: the pause menu while it is open, otherwise the HUD in the
        /// chosen layout (1 compact: the magazine box; 2 full: the box plus a status line).
        /// </summary>
        public override void OnGUI()
        {
            if (menuOpen) { DrawScreenMenu(); return; }
            if (!HudReady() || hudMode == 0) return;
            if (labelStyle == null) BuildStyles();
            float sw = Screen.width, sh = Screen.height;
            Color amber = new Color(1f, 0.82f, 0f, 1f);
            if (hudMode == 2)
            {
                string status = (gunFireMode ? "WEAPON MODE" : "FREE HANDS") + (noclip ? "  //  NOCLIP" : "") + (flashlightOn ? "  //  LIGHT" : "") + (thirdPerson ? "  //  3RD PERSON" : "");
                Rect top = new Rect(20f, 20f, 420f, 34f);
                Box(top);
                Text(new Rect(top.x + 10f, top.y, top.width - 20f, top.height), status, labelStyle, amber, TextAnchor.MiddleLeft);
            }
            // The magazine box shows only while a gun is held.
            if (string.IsNullOrEmpty(magText)) return;
            Rect r = new Rect(sw - 200f, sh - 100f, 180f, 80f);
            Box(r);
            Text(new Rect(r.x + 12f, r.y + 6f, r.width - 24f, 22f), "AMMO", smallStyle, amber, TextAnchor.UpperLeft);
            Text(new Rect(r.x + 12f, r.y + 26f, r.width - 24f, 48f), magText, bigStyle, Color.white, TextAnchor.MiddleRight);
        }

        /// <summary>
        /// Draws a panel: a HudBack-tinted fill plus a one-pixel outline at 0.25 alpha, all inside
        /// r. It tints one shared white texture through GUI.color and restores the caller's color
        /// at the end.
        /// </summary>
        void Box(Rect r)
        {
            // The 1x1 white texture is created lazily on first use and then reused for every later
            // Box call.
            if (whiteTex == null)
            {
                whiteTex = new Texture2D(1, 1);
                whiteTex.SetPixel(0, 0, Color.white);
                whiteTex.Apply();
            }
            Color prev = GUI.color;
            GUI.color = HudBack;
            GUI.DrawTexture(r, whiteTex);
            GUI.color = new Color(1f, 0.82f, 0f, 0.25f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1), whiteTex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 1, r.width, 1), whiteTex);
            GUI.DrawTexture(new Rect(r.x, r.y, 1, r.height), whiteTex);
            GUI.DrawTexture(new Rect(r.xMax - 1, r.y, 1, r.height), whiteTex);
            GUI.color = prev;
        }

        /// <summary>
        /// Draws a one-pixel drop shadow in 60% black, then the real text over it. The passed style
        /// is changed in place, so afterward it keeps this anchor and its normal text color stays
        /// c.
        /// </summary>
        void Text(Rect r, string text, GUIStyle style, Color c, TextAnchor anchor)
        {
            style.alignment = anchor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.6f);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, style);
            style.normal.textColor = c;
            GUI.Label(r, text, style);
        }
        /// <summary>
        /// Creates three bold, non-wrapping copies of the skin's label style. Reading GUI.skin
        /// means this has to run during OnGUI.
        /// </summary>
        void BuildStyles()
        {
            labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.fontStyle = FontStyle.Bold;
            labelStyle.wordWrap = false;

            bigStyle = new GUIStyle(GUI.skin.label);
            bigStyle.fontStyle = FontStyle.Bold;
            bigStyle.wordWrap = false;

            smallStyle = new GUIStyle(GUI.skin.label);
            smallStyle.fontStyle = FontStyle.Bold;
            smallStyle.wordWrap = false;
            // Setting the scale to -1 never matches a real positive scale, so the next
            // EnsureMenuStyles call is forced to rebuild.
            menuStyleScale = -1f;
        }
        // 8x8 box texture: filled inside with a one-pixel border ring.
        Texture2D MakeBoxTex(Color fill, Color border)
        {
            Texture2D t = new Texture2D(8, 8);
            // Point filtering keeps the one-pixel ring sharp when the texture is stretched.
            // HideAndDontSave keeps it out of the scene, so it has to be destroyed explicitly.
            t.filterMode = FilterMode.Point;
            t.hideFlags = HideFlags.HideAndDontSave;
            bool IsBorder(int x, int y) => x == 0 || y == 0 || x == 7 || y == 7;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    t.SetPixel(x, y, IsBorder(x, y) ? border : fill);
            t.Apply();
            return t;
        }
        /// <summary>
        /// Fills all eight IMGUI states. The on* states apply while a toggle is on; onActive reuses
        /// the pressed texture rather than onTex. Only the resting and focused states use the theme
        /// text color, and every other state shows white text.
        /// </summary>
        void SetStates(GUIStyle st, Texture2D normalTex, Texture2D hoverTex, Texture2D activeTex, Texture2D onTex, Color text)
        {
            st.normal.background = normalTex;
            st.focused.background = normalTex;
            st.hover.background = hoverTex;
            st.active.background = activeTex;
            st.onNormal.background = onTex;
            st.onFocused.background = onTex;
            st.onHover.background = onTex;
            st.onActive.background = activeTex;
            st.normal.textColor = text;
            st.focused.textColor = text;
            st.hover.textColor = Color.white;
            st.active.textColor = Color.white;
            st.onNormal.textColor = Color.white;
            st.onFocused.textColor = Color.white;
            st.onHover.textColor = Color.white;
            st.onActive.textColor = Color.white;
        }
        /// <summary>
        /// Scales the RGB channels and clamps each to 0..1, then replaces alpha instead of scaling
        /// it. Example: (0.5, 1, 0.2) times 1.5 gives (0.75, 1, 0.3) with alpha 1.
        /// </summary>
        static Color Mul(Color c, float k, float alpha = 1f) =>
            new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), alpha);

        /// <summary>
        /// Cache key for the styles: every theme field that affects the styles, joined with '|'.
        /// Floats are fixed to three or two decimals, so very small slider changes do not trigger a
        /// rebuild.
        /// </summary>
        string ThemeSignature() =>
            themeR.ToString("F3") + "|" + themeG.ToString("F3") + "|" + themeB.ToString("F3") + "|" + themeTextMode + "|" +
            themeFont + "|" + themeFontScale.ToString("F2") + "|" + themeBold + "|" + themeBtnStyle + "|" + themeOpacity.ToString("F2");

        // Derive the whole UI palette from the single accent color.
        void ApplyTheme()
        {
            // The accent is clamped and then lifted so it is never too dark. Near-black becomes
            // mid grey, and a dim color is scaled until its brightest channel reaches 0.35.
            // Example: (0.2, 0.1, 0) has peak 0.2, so it is multiplied by 1.75 and becomes (0.35,
            // 0.175, 0).
            Color e = new Color(Mathf.Clamp01(themeR), Mathf.Clamp01(themeG), Mathf.Clamp01(themeB), 1f);
            float peak = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
            if (peak < 0.01f)
                e = new Color(0.35f, 0.35f, 0.35f, 1f);
            else if (peak < 0.35f)
                e = Mul(e, 0.35f / peak, 1f);
            ThAccent = e;
            // Continuing that example, ThMid is (0.273, 0.137, 0) and ThDim is (0.14, 0.07, 0).
            ThMid = Mul(e, 0.78f, 1f);
            ThDim = Mul(e, 0.40f, 1f);
            // Text color presets: 0 derives near-white from the accent, the rest are handpicked.
            ThText = themeTextMode <= 0
                ? Color.Lerp(Color.white, e, 0.2f)
                : TextPresets[Mathf.Clamp(themeTextMode, 0, TextPresets.Length - 1)];
            // With text mode 0, ThText for that accent is white moved 20% toward it, giving about
            // (0.87, 0.835, 0.8). ThSub then blends that 55% toward the accent and darkens it
            // slightly.
            ThSub = Mul(Color.Lerp(ThText, e, 0.55f), 0.92f, 1f);
            // The panel color is the accent at 5% brightness. Its alpha comes from themeOpacity,
            // clamped to 0.4..1 so the panel never falls below 40% opaque.
            ThPanel = Mul(e, 0.05f, Mathf.Clamp(themeOpacity, 0.4f, 1f));
        }

        /// <summary>
        /// Destroys the eight theme textures before they are rebuilt. Because they are
        /// HideAndDontSave, each rebuild would otherwise leave the previous set alive.
        /// </summary>
        void DestroyThemeTextures()
        {
            Texture2D[] all = { texBtn, texBtnHover, texBtnActive, texBtnOn, texField, texFieldFocus, texThumb, texThumbHover };
            foreach (Texture2D t in all)
                if (t != null) Object.Destroy(t);
            texBtn = texBtnHover = texBtnActive = texBtnOn = texField = texFieldFocus = texThumb = texThumbHover = null;
        }

        void BuildThemeTextures()
        {
            // Needs ThAccent from ApplyTheme, so EnsureMenuStyles calls ApplyTheme first.
            DestroyThemeTextures();
            Color a = ThAccent;
            Color strong = Color.Lerp(a, Color.white, 0.15f);
            Color glow = Color.Lerp(a, Color.white, 0.70f);
            Color top, bottom, hoverTop, hoverBottom;
            // Picks the fill and ring colors for the idle and hover button textures. MakeBoxTex
            // takes the first color as the inside and the second as the one-pixel ring. Unknown
            // style numbers fall through to Solid.
            switch (themeBtnStyle)
            {
                case 1: // Outline
                    top = Mul(a, 0.05f, 0.35f); bottom = Mul(a, 0.8f, 1f);
                    hoverTop = Mul(a, 0.25f, 0.9f); hoverBottom = strong;
                    break;
                case 2: // Accent bar
                    top = Mul(a, 0.22f, 1f); bottom = top;
                    hoverTop = Mul(a, 0.45f, 1f); hoverBottom = hoverTop;
                    break;
                default: // Solid
                    top = Mul(a, 0.16f, 0.92f); bottom = Mul(a, 0.62f, 1f);
                    hoverTop = Mul(a, 0.4f, 0.98f); hoverBottom = strong;
                    break;
            }
            texBtn = MakeBoxTex(top, bottom);
            texBtnHover = MakeBoxTex(hoverTop, hoverBottom);
            // The pressed, toggled-on, field and slider-thumb textures share one recipe across
            // every button style.
            texBtnActive = MakeBoxTex(Mul(a, 0.85f, 1f), glow);
            texBtnOn = MakeBoxTex(Mul(a, 0.55f, 1f), strong);
            texField = MakeBoxTex(Mul(a, 0.07f, 0.95f), Mul(a, 0.62f, 1f));
            texFieldFocus = MakeBoxTex(Mul(a, 0.10f, 0.98f), strong);
            texThumb = MakeBoxTex(Mul(a, 0.95f, 1f), Color.Lerp(a, Color.white, 0.6f));
            texThumbHover = MakeBoxTex(Color.Lerp(a, Color.white, 0.4f), Color.Lerp(a, Color.white, 0.9f));
        }

        /// <summary>
        /// Returns null for an empty name or "Default"; a null style font makes IMGUI use the
        /// skin's font. A cached font that Unity has since destroyed compares equal to null, so it
        /// is created again. A failed lookup is logged and not cached, so it is retried, and logged
        /// again, on the next rebuild.
        /// </summary>
        Font GetThemeFont()
        {
            string name = themeFont;
            if (string.IsNullOrEmpty(name) || name == "Default") return null;
            if (fontCache.TryGetValue(name, out Font f) && f != null) return f;
            try
            {
                f = Font.CreateDynamicFontFromOSFont(name, 16);
                fontCache[name] = f;
                return f;
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("font '" + name + "': " + e.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds only when a core style or the button texture is missing, the scale has changed,
        /// or the theme signature differs. On other calls this is a cheap check, so it can run
        /// every frame.
        /// </summary>
        void EnsureMenuStyles(float scale)
        {
            string sig = ThemeSignature();
            if (menuTitle != null && menuButton != null && menuNormal != null && menuSub != null && menuTag != null &&
                texBtn != null && Mathf.Approximately(menuStyleScale, scale) && sig == themeSig)
                return;
            menuStyleScale = scale;
            themeSig = sig;
            ApplyTheme();
            BuildThemeTextures();
            // Font sizes use the scale times the user font factor, clamped to 0.7..1.6, while
            // padding follows the scale alone. Example: scale 1.5 with factor 2 clamps to 1.6, so
            // f is 2.4 and the title is 27 × 2.4 = 64.8, rounded to 65. Padding is 8 × 1.5 = 12.
            float f = scale * Mathf.Clamp(themeFontScale, 0.7f, 1.6f);
            FontStyle fs = themeBold ? FontStyle.Bold : FontStyle.Normal;
            int padding = Mathf.RoundToInt(8f * scale);
            int padV = Mathf.RoundToInt(4f * scale);

            menuTitle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(27f * f), fontStyle = fs, alignment = TextAnchor.MiddleLeft };
            menuTitle.normal.textColor = ThAccent;

            menuNormal = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(15f * f), wordWrap = true };
            menuNormal.normal.textColor = ThText;

            // Copied from menuNormal, so it has the same size and wrapping and only a different
            // color.
            menuSub = new GUIStyle(menuNormal);
            menuSub.normal.textColor = ThSub;

            menuTag = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(12f * f), fontStyle = fs, alignment = TextAnchor.MiddleRight, wordWrap = false };
            menuTag.normal.textColor = ThMid;

            // Built from an empty GUIStyle, so no skin defaults carry over. A one-pixel border
            // makes IMGUI stretch only the inside of the 8x8 texture and keeps the ring one pixel
            // wide.
            menuButton = new GUIStyle { fontSize = Mathf.RoundToInt(16f * f), fontStyle = fs, wordWrap = true, alignment = TextAnchor.MiddleCenter };
            menuButton.border = new RectOffset(1, 1, 1, 1);
            menuButton.padding = new RectOffset(padding, padding, padV, padV);
            SetStates(menuButton, texBtn, texBtnHover, texBtnActive, texBtnOn, ThText);

            // Copies the button's state textures and colors, then switches to left-aligned text
            // with its own padding.
            menuToggle = new GUIStyle(menuButton) { fontSize = Mathf.RoundToInt(14f * f), alignment = TextAnchor.MiddleLeft };
            menuToggle.padding = new RectOffset(Mathf.RoundToInt(14f * scale), Mathf.RoundToInt(10f * scale), padV, padV);

            menuField = new GUIStyle(GUI.skin.textField) { fontSize = Mathf.RoundToInt(16f * f), alignment = TextAnchor.MiddleLeft };
            menuField.border = new RectOffset(1, 1, 1, 1);
            menuField.padding = new RectOffset(Mathf.RoundToInt(10f * scale), Mathf.RoundToInt(10f * scale), Mathf.RoundToInt(6f * scale), Mathf.RoundToInt(6f * scale));
            menuField.normal.background = texField;
            menuField.hover.background = texField;
            menuField.focused.background = texFieldFocus;
            menuField.active.background = texFieldFocus;
            menuField.normal.textColor = ThText;
            menuField.hover.textColor = ThText;
            menuField.focused.textColor = Color.white;
            menuField.active.textColor = Color.white;

            // Sliders are drawn fully custom (see MenuSlider): an empty track and a flat-box thumb.
            menuSliderTrack = new GUIStyle();
            // The thumb width matches the 14 × scale that MenuSlider uses to position its fill and
            // tick marks.
            menuThumb = new GUIStyle { fixedWidth = 14f * scale };
            menuThumb.border = new RectOffset(1, 1, 1, 1);
            menuThumb.normal.background = texThumb;
            menuThumb.focused.background = texThumb;
            menuThumb.hover.background = texThumbHover;
            menuThumb.active.background = texThumbHover;

            Font themeFontObj = GetThemeFont();
            // Only text styles get the font. The slider styles draw no text.
            GUIStyle[] themed = { menuTitle, menuNormal, menuSub, menuTag, menuButton, menuToggle, menuField };
            foreach (GUIStyle st in themed) st.font = themeFontObj;
        }

        /// <summary>
        /// Tints Unity's built-in white texture through GUI.color, then restores the previous color
        /// so later drawing is not tinted.
        /// </summary>
        void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Four strips of thickness th along the inside edges of r.
        /// </summary>
        void Frame(Rect r, float th, Color c)
        {
            Fill(new Rect(r.x, r.y, r.width, th), c);
            Fill(new Rect(r.x, r.yMax - th, r.width, th), c);
            Fill(new Rect(r.x, r.y, th, r.height), c);
            Fill(new Rect(r.xMax - th, r.y, th, r.height), c);
        }

        /// <summary>
        /// Eight strips form an L of length len at each corner. Example: a 100 × 60 rect with len
        /// 12 and th 2 leaves 76 pixels bare along the top edge and 36 along each side.
        /// </summary>
        void Brackets(Rect r, float len, float th, Color c)
        {
            Fill(new Rect(r.x, r.y, len, th), c);
            Fill(new Rect(r.x, r.y, th, len), c);
            Fill(new Rect(r.xMax - len, r.y, len, th), c);
            Fill(new Rect(r.xMax - th, r.y, th, len), c);
            Fill(new Rect(r.x, r.yMax - th, len, th), c);
            Fill(new Rect(r.x, r.yMax - len, th, len), c);
            Fill(new Rect(r.xMax - len, r.yMax - th, len, th), c);
            Fill(new Rect(r.xMax - th, r.yMax - len, th, len), c);
        }

        // A flat bar slider with tick marks and a small solid marker box.
        float MenuSlider(Rect r, float v, float min, float max)
        {
            // Custom drawing happens only on Repaint. The HorizontalSlider call below still runs
            // for every event type so it can handle input and return the new value.
            if (Event.current.type == EventType.Repaint)
            {
                float th = 14f * menuStyleScale;
                // Gives the value's fraction of the range. The Max guard avoids dividing by zero
                // when min equals max.
                float fr = Mathf.Clamp01((v - min) / Mathf.Max(0.0001f, max - min));
                float barY = r.y + r.height * 0.5f;
                Fill(new Rect(r.x, barY - 2f, r.width, 4f), Mul(ThAccent, 0.22f, 1f));
                // The thumb's center moves from th/2 to width − th/2, and the fill ends there.
                // Example: width 200, scale 1 and v 0.5 on 0..1 give 0.5 × 186 + 7 = 100 pixels.
                Fill(new Rect(r.x, barY - 2f, fr * (r.width - th) + th * 0.5f, 4f), ThMid);
                for (int i = 0; i <= 10; i++)
                    Fill(new Rect(r.x + th * 0.5f + i * (r.width - th) / 10f - 0.5f, barY + 7f * menuStyleScale, 1f, 4f * menuStyleScale), ThDim);
            }
            return GUI.HorizontalSlider(r, v, min, max, menuSliderTrack, menuThumb);
        }

        void MenuButton(Rect r, string label, GUIStyle style, Action action)
        {
            // GUI.Button returns true only for the click that completes on this rect, so the
            // action runs once per click.
            if (GUI.Button(r, label, style))
                action();
        }

        void BackToPause()
        {
            // Sets menuPage to 0 and clears the scroll offset so the next page opens at the top.
            menuPage = 0;
            menuScroll = Vector2.zero;
        }

        bool TryOpenBoneLibMenu()
        {
            try
            {
                // The rig singleton is found by reflection. A static Instance property is tried
                // first and a static field second, with non-public members included.
                Type uiRigType = FindType(t => t.Name == "UIRig");
                object rig = uiRigType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
                    ?? uiRigType?.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                if (rig == null)
                {
                    menuMessage = "UIRig instance not found on this build.";
                    return false;
                }

                object popup = R.Get(rig, "popUpMenu");
                // The three Activate attempts go from two transform arguments, to one, to none.
                // They are chained with ||, so a later attempt runs only if the earlier one
                // returned false.
                if (R.TryCall(popup, "Activate", out _, cam.transform, cam.transform) ||
                    R.TryCall(popup, "Activate", out _, cam.transform) ||
                    R.TryCall(popup, "Activate", out _))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and reported as false, the same as a failed activation.
                LoggerInstance.Warning("BoneLib menu: " + e.Message);
            }
            return false;
        }
        void EnsureCatalog()
        {
            // The flag is set before scanning, so an empty or failed scan is not retried on later
            // calls.
            if (catalogScanned) return;
            catalogScanned = true;
            spawnCatalog.Clear();
            levelCatalog.Clear();
            avatarCatalog.Clear();
            // The pallet file scan runs only when the warehouse scan returns false, so the two
            // sources are never merged.
            if (TryScanWarehouse())
            {
                FinishCatalog("AssetWarehouse");
                return;
            }
            LoggerInstance.Warning("Catalog: AssetWarehouse not ready or empty, falling back to pallet JSON scan");
            ScanPalletFiles();
        }

        // Enumerates the catalog from the AssetWarehouse crate lists, filtered by crate type.
        bool TryScanWarehouse()
        {
            try
            {
                AssetWarehouse wh = AssetWarehouse.Instance;
                if (wh == null) return false;
                IEnumerable crates = WarehouseCrates(wh);
                if (crates == null) return false;
                HashSet<string> seenSpawn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> seenLevel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> seenAvatar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int redacted = 0;
                foreach (object raw in crates)
                {
                    // Kind 0 is spawnable, 1 is level and 2 is avatar. The casts are tried in that
                    // order, and any other crate type is skipped.
                    if (!(raw is Il2CppObjectBase io))
                        continue;
                    int kind;
                    if (io.TryCast<SpawnableCrate>() != null) kind = 0;
                    else if (io.TryCast<LevelCrate>() != null) kind = 1;
                    else if (io.TryCast<AvatarCrate>() != null) kind = 2;
                    else continue;
                    // A redacted crate is counted for the log line and left out of every catalog.
                    if (R.Get(io, "Redacted") is bool red && red)
                    {
                        redacted++;
                        continue;
                    }
                    object bc = R.Get(io, "Barcode");
                    // Uses the barcode object's ID string if there is one, otherwise its ToString.
                    // A crate with a blank barcode is dropped.
                    string barcode = (R.Get(bc, "ID") as string) ?? (bc != null ? bc.ToString() : "");
                    if (string.IsNullOrWhiteSpace(barcode))
                        continue;
                    string title = R.Get(io, "Title") as string;
                    // A blank title falls back to the barcode, and a missing pallet title leaves
                    // the source as "".
                    if (string.IsNullOrWhiteSpace(title)) title = barcode;
                    string source = (R.Get(R.Get(io, "Pallet"), "Title") as string) ?? "";
                    if (kind == 1)
                    {
                        // Each catalog keeps its own case-insensitive seen-set, so the same
                        // barcode can appear in two catalogs but only once in each, with the first
                        // crate winning.
                        if (seenLevel.Add(barcode))
                            levelCatalog.Add(new CatalogEntry { Title = title, Barcode = barcode, Source = source, Category = "Levels", IsLevel = true });
                    }
                    else if (kind == 2)
                    {
                        if (seenAvatar.Add(barcode))
                            avatarCatalog.Add(new CatalogEntry { Title = title, Barcode = barcode, Source = source, Category = "Avatars", IsLevel = false });
                    }
                    else if (seenSpawn.Add(barcode))
                    {
                        List<string> tags = new List<string>();
                        if (R.Get(io, "Tags") is IEnumerable tl) foreach (object o in tl) if (o != null) tags.Add(o.ToString());
                        // Only spawnables get a category. It is computed from the title, barcode
                        // and tag strings joined by spaces.
                        spawnCatalog.Add(new CatalogEntry
                        {
                            Title = title,
                            Barcode = barcode,
                            Source = source,
                            Category = CategorizeAsset(title + " " + barcode + " " + string.Join(" ", tags)),
                            IsLevel = false
                        });
                    }
                }
                if (redacted > 0)
                    LoggerInstance.Msg("Catalog: skipped " + redacted + " redacted crates");
                // Succeeds if at least one entry exists in any of the three catalogs. For example,
                // only avatars still counts as success and skips the file fallback.
                return spawnCatalog.Count + levelCatalog.Count + avatarCatalog.Count > 0;
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Catalog warehouse scan: " + e.GetBaseException().Message);
                // Partial results are cleared so the fallback scan starts from empty lists.
                spawnCatalog.Clear();
                levelCatalog.Clear();
                avatarCatalog.Clear();
                return false;
            }
        }

        // AssetWarehouse.GetCrates may be generic; find the zero-argument overload and open it.
        IEnumerable WarehouseCrates(AssetWarehouse wh)
        {
            // Checks every public parameterless GetCrates overload. A generic one is closed over
            // Crate, and the first overload that returns an IEnumerable is used.
            foreach (MethodInfo m in typeof(AssetWarehouse).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "GetCrates" || m.GetParameters().Length != 0)
                    continue;
                try
                {
                    MethodInfo target = m.IsGenericMethodDefinition
                        ? m.MakeGenericMethod(typeof(Crate))
                        : m;
                    if (target.Invoke(wh, null) is IEnumerable e)
                        return e;
                }
                catch (Exception e)
                {
                    // A failing overload is logged and the search moves on to the next candidate.
                    // If none works, the result is null.
                    LoggerInstance.Warning("GetCrates: " + e.GetBaseException().Message);
                }
            }
            return null;
        }

        void FinishCatalog(string via)
        {
            // Each catalog is sorted by title, ignoring case. Entries with equal titles are not
            // guaranteed to keep their scan order.
            spawnCatalog.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            levelCatalog.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            avatarCatalog.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            LoggerInstance.Msg("Catalog scan via " + via + ": " + spawnCatalog.Count + " spawnables, " + levelCatalog.Count + " levels, " + avatarCatalog.Count + " avatars");
            // A warning message is shown when spawnables or levels are empty. Avatars are not
            // checked. Otherwise only a message that starts with "Scanning" is cleared, so any
            // other message stays.
            if (spawnCatalog.Count == 0 || levelCatalog.Count == 0)
                menuMessage = "Catalog scan: " + spawnCatalog.Count + " spawnables, " + levelCatalog.Count + " levels. Check Latest.log for scan warnings.";
            else if (menuMessage.StartsWith("Scanning"))
                menuMessage = "";
        }

        void ScanPalletFiles()
        {
            List<string> palletFiles = new List<string>();
            try
            {
                // The two folders are searched in separate try blocks, so an error in one does not
                // stop the other. Mod folders are searched recursively, but the base game folder
                // is searched at the top level only.
                string modsPath = Path.Combine(Application.persistentDataPath, "Mods");
                if (Directory.Exists(modsPath))
                    palletFiles.AddRange(Directory.GetFiles(modsPath, "*.pallet.json", SearchOption.AllDirectories));
            }
            catch (Exception e) { LoggerInstance.Warning("Catalog mods scan: " + e.Message); }
            try
            {
                string defaults = Path.Combine(MelonEnvironment.UnityGameDataDirectory, "StreamingAssets", "aa", "StandaloneWindows64");
                if (Directory.Exists(defaults))
                    palletFiles.AddRange(Directory.GetFiles(defaults, "*.pallet.json", SearchOption.TopDirectoryOnly));
            }
            catch (Exception e) { LoggerInstance.Warning("Catalog base scan: " + e.Message); }

            int parsed = 0;
            // Files are read in list order, mods before base game. Because dedupe keeps the first
            // entry, a mod pallet wins over a base pallet with the same barcode. Distinct drops
            // only exact repeats of a path string.
            foreach (string palletPath in palletFiles.Distinct())
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(palletPath));
                    JsonElement root = doc.RootElement;
                    // A file without an "objects" object is skipped and not counted as parsed.
                    if (!root.TryGetProperty("objects", out JsonElement objects) || objects.ValueKind != JsonValueKind.Object)
                        continue;
                    parsed++;
                    // The source defaults to the file name without ".pallet.json". It is replaced
                    // by the root object's title when root.ref names an entry in objects that has
                    // a non-blank string title.
                    string source = Path.GetFileName(palletPath).Replace(".pallet.json", "");
                    if (root.TryGetProperty("root", out JsonElement rootRef) && rootRef.ValueKind == JsonValueKind.Object &&
                        rootRef.TryGetProperty("ref", out JsonElement refName) && refName.ValueKind == JsonValueKind.String &&
                        objects.TryGetProperty(refName.GetString(), out JsonElement rootObj) &&
                        rootObj.TryGetProperty("title", out JsonElement rootTitle) && rootTitle.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(rootTitle.GetString()))
                        source = rootTitle.GetString();
                    foreach (JsonProperty obj in objects.EnumerateObject())
                    {
                        JsonElement value = obj.Value;
                        if (value.ValueKind != JsonValueKind.Object) continue;
                        string type = "";
                        // The crate type is read from isa.type, or from a plain type string if
                        // that is missing. Only the three crate type strings below are kept.
                        if (value.TryGetProperty("isa", out JsonElement isa) && isa.ValueKind == JsonValueKind.Object &&
                            isa.TryGetProperty("type", out JsonElement isaType) && isaType.ValueKind == JsonValueKind.String)
                            type = isaType.GetString();
                        if (string.IsNullOrEmpty(type) && value.TryGetProperty("type", out JsonElement plainType) && plainType.ValueKind == JsonValueKind.String)
                            type = plainType.GetString();
                        bool isSpawnable = type == "crate-spawnable#0";
                        bool isLevel = type == "crate-level#0";
                        bool isAvatar = type == "crate-avatar#0";
                        if (!isSpawnable && !isLevel && !isAvatar) continue;
                        string barcode = ReadJsonString(value, "barcode");
                        if (string.IsNullOrWhiteSpace(barcode)) continue;
                        string title = ReadJsonString(value, "title");
                        // A blank title falls back to the object's key in the objects map.
                        if (string.IsNullOrWhiteSpace(title)) title = obj.Name;
                        List<string> tags = new List<string>();
                        if (value.TryGetProperty("tags", out JsonElement tagArray) && tagArray.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement t in tagArray.EnumerateArray())
                                if (t.ValueKind == JsonValueKind.String) tags.Add(t.GetString());
                        if (isAvatar)
                        {
                            // Duplicates are found by a linear, case-insensitive barcode search of
                            // each list, across all files scanned so far.
                            if (!avatarCatalog.Any(e => string.Equals(e.Barcode, barcode, StringComparison.OrdinalIgnoreCase)))
                                avatarCatalog.Add(new CatalogEntry { Title = title, Barcode = barcode, Source = source, Category = "Avatars", IsLevel = false });
                        }
                        else if (isLevel)
                        {
                            if (!levelCatalog.Any(e => string.Equals(e.Barcode, barcode, StringComparison.OrdinalIgnoreCase)))
                                levelCatalog.Add(new CatalogEntry { Title = title, Barcode = barcode, Source = source, Category = "Levels", IsLevel = true });
                        }
                        else if (!spawnCatalog.Any(e => string.Equals(e.Barcode, barcode, StringComparison.OrdinalIgnoreCase)))
                            spawnCatalog.Add(new CatalogEntry
                            {
                                Title = title,
                                Barcode = barcode,
                                Source = source,
                                Category = CategorizeAsset(title + " " + barcode + " " + string.Join(" ", tags)),
                                IsLevel = false
                            });
                    }
                }
                catch (Exception e)
                {
                    // A file that cannot be read or parsed is logged and skipped, and the
                    // remaining files are still scanned.
                    LoggerInstance.Warning("Could not parse pallet " + Path.GetFileName(palletPath) + ": " + e.Message);
                }
            }
            // The log line reports the distinct file count next to how many files had an objects
            // map.
            FinishCatalog("pallet JSON (" + palletFiles.Distinct().Count() + " files, " + parsed + " parsed)");
        }

        /// <summary>
        /// Returns "" when the element is not an object, or the property is missing or not a
        /// string. Callers can therefore test the result with IsNullOrWhiteSpace.
        /// </summary>
        string ReadJsonString(JsonElement element, string propertyName)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.String)
                return value.GetString() ?? "";
            return "";
        }
    }
}
