/*
 * Turns barcodes into spawned items or level loads, and draws a paged, clickable view of the mod
 * settings menu. A spawn builds a Spawnable from a barcode and registers it. It then finds the
 * widest static Spawn overload by reflection and fills each parameter by its type, taking the
 * position from a camera raycast or the player head. A level load searches loaded assemblies for a
 * SceneStreamer type and tries each two-parameter Load overload, building arguments that match its
 * parameter types. The menu view keeps the current page and scroll offset in shared fields that
 * clicks change, and every action reports its outcome through menuMessage.
 */
using MelonLoader;
using BoneLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Pool;
using Il2CppInterop.Runtime;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TrueDesktopMod
{
    public partial class Core : MelonMod
    {
        private readonly HashSet<string> loggedBoneTypes = new HashSet<string>();
        private string menuMessage = "";

        /// <summary>
        /// Checks run in order, so the first matching group wins: "gun crate" hits "gun" and lands
        /// in Guns before Props is tested. Matching is by substring on lowercased text, so short
        /// words match inside longer ones: "battery" becomes Melee via "bat", and "cardboard"
        /// becomes Vehicles via "car". Null text becomes "" and falls through to Other.
        /// </summary>
        private string CategorizeAsset(string text)
        {
            string t = (text ?? "").ToLowerInvariant();
            if (HasAny(t, "rifle", "pistol", "gun", "shotgun", "smg", "revolver", "launcher", "magazine", "ammo")) return "Guns";
            if (HasAny(t, "sword", "knife", "blade", "axe", "bat", "crowbar", "dagger", "spear", "hammer", "wrench")) return "Melee";
            if (HasAny(t, "npc", "enemy", "ford", "nullbody", "crablet", "skeleton", "zombie", "omni", "security", "agent", "peasant", "cultist")) return "NPCs";
            if (HasAny(t, "vehicle", "car", "kart", "truck", "taxi", "hover", "board", "bike")) return "Vehicles";
            if (HasAny(t, "nimbus", "spawn gun", "spawn_gun", "constrainer", "gadget", "tool", "utility")) return "Tools";
            if (HasAny(t, "money", "dollar", "bill", "coin", "wallet")) return "Money";
            if (HasAny(t, "prop", "crate", "box", "chair", "table", "barrel", "cone", "door")) return "Props";
            return "Other";
        }

        /// <summary>
        /// Contains is case-sensitive here, so callers must pass lowercased text; an empty word
        /// list returns false.
        /// </summary>
        private bool HasAny(string text, params string[] words) => words.Any(w => text.Contains(w));
        /// <summary>
        /// Without a camera, the item goes 1.25 units in front of the head, or at the world origin
        /// if there is no head either. With a camera the default is 2.5 units ahead. A forward hit
        /// within 8 units moves the point 0.15 along the surface normal, so a wall facing the
        /// camera 3 units away gives 2.85 units, and one 6 units away gives 5.85.
        /// </summary>
        private Vector3 GetSpawnPosition()
        {
            if (cam == null) return Player.Head != null ? Player.Head.position + Player.Head.forward * 1.25f : Vector3.zero;
            Vector3 p = cam.transform.position + cam.transform.forward * 2.5f;
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit h, 8f)) p = h.point + h.normal * 0.15f;
            return p;
        }

        /// <summary>
        /// First tries a public one-argument constructor whose parameter type exactly equals the
        /// value's runtime type, ignoring constructors that throw. Otherwise it default-constructs
        /// an empty instance, which is the result for a null value. It then writes the value into
        /// the first member that accepts it, and sets a has-value flag the same way.
        /// </summary>
        private object MakeNullable(Type nullableType, object value)
        {
            if (value != null)
            {
                foreach (ConstructorInfo ctor in nullableType.GetConstructors(BindingFlags.Public | BindingFlags.Instance))
                {
                    ParameterInfo[] ps = ctor.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == value.GetType())
                    {
                        try { return ctor.Invoke(new[] { value }); } catch { }
                    }
                }
            }
            object n = Activator.CreateInstance(nullableType);
            if (value == null) return n;
            // For each name the field is tried before the property, and a field whose write throws
            // still lets the property of the same name be tried; break stops at the first write
            // that succeeds.
            foreach (string valueName in new[] { "value", "_value", "Value" })
            {
                FieldInfo f = nullableType.GetField(valueName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) { try { f.SetValue(n, value); break; } catch { } }
                PropertyInfo p = nullableType.GetProperty(valueName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null && p.CanWrite) { try { p.SetValue(n, value, null); break; } catch { } }
            }
            foreach (string flagName in new[] { "hasValue", "has_value", "_hasValue", "HasValue" })
            {
                FieldInfo f = nullableType.GetField(flagName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) { try { f.SetValue(n, true); break; } catch { } }
                PropertyInfo p = nullableType.GetProperty(flagName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null && p.CanWrite) { try { p.SetValue(n, true, null); break; } catch { } }
            }
            return n;
        }

        /// <summary>
        /// Among the public static Spawn methods whose first parameter is Spawnable and that take
        /// at least three parameters, this picks the one with the most; on a tie the first found is
        /// kept. It returns false only when no candidate exists, and exceptions from the call reach
        /// the caller.
        /// </summary>
        private bool CallSpawn(Spawnable spawnable, Vector3 pos, Quaternion rot)
        {
            MethodInfo spawn = null;
            foreach (MethodInfo candidate in typeof(AssetSpawner).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                ParameterInfo[] candidateParams = candidate.GetParameters();
                if (candidate.Name != "Spawn" || candidateParams.Length < 3 || candidateParams[0].ParameterType != typeof(Spawnable)) continue;
                if (spawn == null || candidateParams.Length > spawn.GetParameters().Length) spawn = candidate;
            }
            if (spawn == null) return false;
            ParameterInfo[] ps = spawn.GetParameters();
            object[] a = new object[ps.Length];
            // v counts Vector3-like parameters: the first receives pos and later ones get
            // Vector3.one or an empty nullable, so (Spawnable, Vector3, Quaternion,
            // Nullable<Vector3>) receives pos, rot and an empty nullable.
            int v = 0;
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                // This matches any generic type whose name starts with "Nullable", not only
                // System.Nullable, so values are built by MakeNullable rather than by a cast.
                bool nullable = t.IsGenericType && t.Name.StartsWith("Nullable");
                // Checks are ordered: a bool gets true, and an Action-like parameter gets a
                // callback only if TryMakeSpawnCallback succeeds. Otherwise it falls through to a
                // default value, which is null for reference types.
                if (t == typeof(Spawnable)) a[i] = spawnable;
                else if (t == typeof(Quaternion)) a[i] = rot;
                else if (t == typeof(Vector3)) a[i] = v++ == 0 ? pos : Vector3.one;
                else if (nullable && t.GetGenericArguments()[0] == typeof(Vector3)) a[i] = v++ == 0 ? MakeNullable(t, pos) : MakeNullable(t, null);
                else if (nullable) a[i] = MakeNullable(t, null);
                else if (t.IsGenericType && t.Name.StartsWith("Action") && TryMakeSpawnCallback(t, out object cb)) a[i] = cb;
                else if (t == typeof(bool)) a[i] = true;
                else a[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            // A failure inside the call arrives wrapped by reflection, which the caller unwraps
            // with GetBaseException.
            spawn.Invoke(null, a);
            return true;
        }

        /// <summary>
        /// Every path sets menuMessage so the menu shows the outcome. True means the Spawn call
        /// returned without throwing, not that an object appeared.
        /// </summary>
        private bool TrySpawnBarcode(string barcode, string displayName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(barcode)) { menuMessage = "This entry has no barcode."; return false; }
                Spawnable spawnable = new() { crateRef = new SpawnableCrateReference(barcode), policyData = null };
                if (spawnable == null) { menuMessage = "Could not create Spawnable for " + displayName + "."; LoggerInstance.Error(menuMessage); return false; }
                Vector3 pos = GetSpawnPosition();
                // Faces the spawn along the camera's view with world up, or uses identity when
                // there is no camera.
                Quaternion rot = cam != null ? Quaternion.LookRotation(cam.transform.forward, Vector3.up) : Quaternion.identity;
                // Each call builds a fresh Spawnable and registers it before Spawn, including
                // repeat spawns of the same barcode.
                AssetSpawner.Register(spawnable);
                if (!CallSpawn(spawnable, pos, rot)) { menuMessage = "Spawn failed: AssetSpawner.Spawn was not found."; LoggerInstance.Error(menuMessage); return false; }
                menuMessage = "Spawn requested: " + displayName;
                LoggerInstance.Msg(menuMessage + " [" + barcode + "]");
                return true;
            }
            catch (Exception e) { menuMessage = "Spawn failed for " + displayName + ": " + e.GetBaseException().Message; LoggerInstance.Error(menuMessage + "\n" + e); return false; }
        }

        /// <summary>
        /// Every call rescans all loaded assemblies, treating any assembly whose GetTypes throws as
        /// empty, and uses the first type simply named SceneStreamer from any namespace. Each
        /// static two-parameter Load is tried in turn. An overload is skipped if either argument
        /// cannot be built, and a failed call is logged as a warning before the next is tried.
        /// </summary>
        private bool TryLoadLevel(string barcode, string title)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(barcode)) { menuMessage = "This level entry has no barcode."; return false; }
                Type streamer = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                    .FirstOrDefault(t => t.Name == "SceneStreamer");
                if (streamer == null) { menuMessage = "Level load failed: SceneStreamer type was not found."; LoggerInstance.Error(menuMessage); return false; }
                MethodInfo[] loads = streamer.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == "Load" && m.GetParameters().Length == 2).ToArray();
                foreach (MethodInfo load in loads)
                {
                    ParameterInfo[] ps = load.GetParameters();
                    object levelArg = MakeBarcodeArgument(ps[0].ParameterType, barcode);
                    // The second argument is a fixed barcode constant, converted by the same
                    // helper as the level barcode.
                    object defaultArg = MakeBarcodeArgument(ps[1].ParameterType, "fa534c5a83ee4ec6bd641fec424c4142.Level.DefaultLoad");
                    if (levelArg == null || defaultArg == null) { continue; }
                    // The first call that does not throw closes both menus, locks the cursor and
                    // returns, so no later overload runs.
                    try { load.Invoke(null, new[] { levelArg, defaultArg }); menuMessage = "Requested level load: " + title; LoggerInstance.Msg(menuMessage + " [" + barcode + "] via " + load); menuOpen = false; spawnOpen = false; LockCursor(true); return true; }
                    catch (Exception ex) { LoggerInstance.Warning("SceneStreamer overload failed: " + ex.GetBaseException().Message); }
                }
                menuMessage = "Level load failed: no compatible SceneStreamer.Load(levelBarcode, defaultLoadBarcode) overload found.";
                LoggerInstance.Error(menuMessage);
                return false;
            }
            catch (Exception e) { menuMessage = "Level load failed for " + title + ": " + e.GetBaseException().Message; LoggerInstance.Error(menuMessage); return false; }
        }

        /// <summary>
        /// Handles only string, types named Barcode and types named LevelCrateReference; any other
        /// type yields null, which makes TryLoadLevel skip that overload. Construction errors are
        /// logged as warnings and also yield null.
        /// </summary>
        private object MakeBarcodeArgument(Type targetType, string barcode)
        {
            try
            {
                if (targetType == typeof(string)) return barcode;
                if (targetType.Name == "Barcode")
                {
                    ConstructorInfo strCtor = targetType.GetConstructor(new[] { typeof(string) });
                    if (strCtor != null) return strCtor.Invoke(new object[] { barcode });
                    // Falls back to letting the runtime binder pick a constructor that accepts the
                    // string; if that throws, the result is null.
                    try { return Activator.CreateInstance(targetType, barcode); } catch { return null; }
                }
                if (targetType.Name == "LevelCrateReference")
                {
                    ConstructorInfo strCtor = targetType.GetConstructor(new[] { typeof(string) });
                    if (strCtor != null) return strCtor.Invoke(new object[] { barcode });
                    // Without a string constructor, it finds a type named Barcode in the same
                    // assembly, builds one from the string and passes it to a constructor that
                    // takes that type.
                    Type barcodeType = targetType.Assembly.GetTypes().FirstOrDefault(t => t.Name == "Barcode");
                    if (barcodeType != null)
                    {
                        ConstructorInfo bCtor = barcodeType.GetConstructor(new[] { typeof(string) });
                        ConstructorInfo levelBarcodeCtor = targetType.GetConstructor(new[] { barcodeType });
                        if (bCtor != null && levelBarcodeCtor != null) return levelBarcodeCtor.Invoke(new[] { bCtor.Invoke(new object[] { barcode }) });
                    }
                }
            }
            catch (Exception ex) { LoggerInstance.Warning("Could not build " + targetType.Name + " for barcode: " + ex.GetBaseException().Message); }
            return null;
        }

        /// <summary>
        /// Strips folder and extension from the build-index path, so "Assets/Scenes/Menu.unity"
        /// gives "Menu". An empty path or a thrown lookup gives "Scene 7" for index 7.
        /// </summary>
        private string SceneLabel(int i)
        {
            try { string p = UnityEngine.SceneManagement.SceneUtility.GetScenePathByBuildIndex(i); if (!string.IsNullOrEmpty(p)) return System.IO.Path.GetFileNameWithoutExtension(p); } catch { }
            return "Scene " + i;
        }

        /// <summary>
        /// The first catalog entry whose title or barcode contains the query, ignoring case, wins,
        /// so a short query like "gun" picks whichever match comes first in spawnCatalog order.
        /// </summary>
        private bool TrySpawnNamedAsset(string assetName) { EnsureCatalog(); var e = spawnCatalog.FirstOrDefault(x => x.Title.IndexOf(assetName, StringComparison.OrdinalIgnoreCase) >= 0 || x.Barcode.IndexOf(assetName, StringComparison.OrdinalIgnoreCase) >= 0); if (e != null) return TrySpawnBarcode(e.Barcode, e.Title); menuMessage = "No installed spawnable matched '" + assetName + "'. Open Spawn Menu and refresh/check the list."; return false; }

        /// <summary>
        /// loggedBoneTypes limits this to one log line per full type name; errors while listing are
        /// ignored.
        /// </summary>
        private void LogBoneMembers(object o) { if (o == null) return; string t = o.GetType().FullName; if (!loggedBoneTypes.Add(t)) return; try { LoggerInstance.Msg("BoneMenu members of " + t + ": " + string.Join(", ", R.MemberNames(o))); } catch { } }
        /// <summary>
        /// Names are tried in order, and a non-empty string is returned with angle-bracket tags
        /// removed, so "&lt;b&gt;Speed&lt;/b&gt;" gives "Speed". A non-string value is used through
        /// ToString only if it is under 80 characters, not from ElementName or Name, and not
        /// prefixed BoneLib or Il2Cpp, which filters out the type names that default ToString
        /// returns. The type hierarchy is then searched from the most derived type up for any
        /// non-empty string property or field.
        /// </summary>
        private string BoneName(object el, string fallback)
        {
            foreach (string n in new[] { "ElementName", "Name", "Title", "Label", "DisplayName", "Text", "_name", "name", "_elementName" })
            {
                object v = R.Get(el, n); if (v is string s && !string.IsNullOrWhiteSpace(s)) return Regex.Replace(s, "<.*?>", "");
                string ts = v != null && !(v is string) ? v.ToString() : null;
                if (ts != null && ts.Length > 0 && ts.Length < 80 && n != "ElementName" && n != "Name" && !ts.StartsWith("BoneLib") && !ts.StartsWith("Il2Cpp")) return Regex.Replace(ts, "<.*?>", "");
            }
            for (Type t = el.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (p.PropertyType == typeof(string) && p.CanRead && p.GetIndexParameters().Length == 0) { try { if (p.GetValue(el, null) is string s && !string.IsNullOrWhiteSpace(s)) return Regex.Replace(s, "<.*?>", ""); } catch { } }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.FieldType == typeof(string)) { try { if (f.GetValue(el) is string s && !string.IsNullOrWhiteSpace(s)) return Regex.Replace(s, "<.*?>", ""); } catch { } }
            }
            return fallback;
        }
        /// <summary>
        /// Returns the first non-null candidate, so a boxed false or zero counts as a value; it
        /// returns null only when all are null.
        /// </summary>
        private object BoneValue(object el) { foreach (string n in new[] { "Value", "CurrentValue", "_value", "value" }) { object v = R.Get(el, n); if (v != null) return v; } return null; }
        /// <summary>
        /// Tries three tiers in order: the caller's preferred method names, then generic action
        /// method names, then delegate-like members. A parameterless delegate is run via
        /// DynamicInvoke, and if it throws, a warning is logged and the search continues; any other
        /// non-null member gets an Invoke attempt. It warns and returns false only when nothing
        /// fires.
        /// </summary>
        private bool TryInvokeBoneElement(object el,params string[] names) { LogBoneMembers(el); foreach (string n in names) if (R.TryCall(el,n,out _)) return true; foreach (string n in new[]{"Do","Press","Select","Click","Toggle","OnPressed","OnSelect","OnSelected","OnClick","OnClicked","OnTriggered","Invoke"})if(R.TryCall(el,n,out _))return true; foreach(string n in new[]{"Callback","callback","_callback","Action","OnPressed","OnClicked","OnSelected","OnChanged","OnValueChanged","OnSelect","OnClick"}){var v=R.Get(el,n);if(v is System.Delegate d&&d.Method.GetParameters().Length==0){try{d.DynamicInvoke();return true;}catch(Exception x){LoggerInstance.Warning("BoneMenu delegate "+n+": "+x.Message);}}else if(v!=null&&R.TryCall(v,"Invoke",out _))return true;} LoggerInstance.Warning("BoneMenu: no usable action found on "+el.GetType().FullName); return false; }
        /// <summary>
        /// Runs on every GUI event, immediate-mode. Clicks that change the page return at once, so
        /// the old page's list is not drawn after boneMenuCurrentPage changes.
        /// </summary>
        private void DrawBoneMenuPage(float x,float y,float w,float bottomY,float scale,GUIStyle button,GUIStyle normal,GUIStyle sub)
        {
            // The root is found lazily from Menu.RootPage (property, then field), then Page.Root.
            // If none is found the field stays null, and the lookup repeats on later calls.
            if(boneMenuCurrentPage==null){Type root=FindType(t=>t.FullName=="BoneLib.BoneMenu.Menu");boneMenuCurrentPage=root?.GetProperty("RootPage",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)?.GetValue(null)??root?.GetField("RootPage",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)?.GetValue(null); if(boneMenuCurrentPage==null){Type pt=FindType(t=>t.FullName=="BoneLib.BoneMenu.Page");boneMenuCurrentPage=pt?.GetProperty("Root",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)?.GetValue(null)??pt?.GetField("Root",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)?.GetValue(null);} }
            if(boneMenuCurrentPage==null){GUI.Label(new Rect(x,y,w,40*scale),"BoneLib BoneMenu not found.",sub);return;}
            // The parent button sits 46 scaled units above the list header; clicking it resets the
            // offset to the top of the parent page.
            object parent=R.Get(boneMenuCurrentPage,"Parent"); if(parent!=null&&GUI.Button(new Rect(x+120*scale,y-46*scale,140*scale,36*scale),"↑ PARENT PAGE",button)){boneMenuCurrentPage=parent;boneMenuOffset=0;return;}
            LogBoneMembers(boneMenuCurrentPage); string pageName=BoneName(boneMenuCurrentPage,"BoneMenu"); GUI.Label(new Rect(x,y,w,28*scale),"BONEMENU  /  "+pageName.ToUpperInvariant(),normal); y+=34*scale;
            // Null entries are dropped, so each row index maps straight onto a drawn element.
            var elements=R.Get(boneMenuCurrentPage,"Elements") as System.Collections.IEnumerable; var list=new List<object>(); if(elements!=null)foreach(var e in elements)if(e!=null)list.Add(e);
            // Rows fill the height left after a 34-unit footer reserve, with at least one row. At
            // scale 1 with y=100 and bottomY=600, (600-100-34)/42 floors to 11 rows, and 30
            // entries clamp the offset to 0..19.
            float rowH=42*scale; int rows=Mathf.Max(1,Mathf.FloorToInt((bottomY-y-34*scale)/rowH)); boneMenuOffset=Mathf.Clamp(boneMenuOffset,0,Mathf.Max(0,list.Count-rows));
            // Each wheel notch moves 3 rows, but only while the pointer is over the list, and Use
            // consumes the event so other controls ignore it.
            Event ev=Event.current; Rect area=new Rect(x,y,w,bottomY-y-34*scale); if(ev!=null&&ev.type==EventType.ScrollWheel&&area.Contains(ev.mousePosition)){boneMenuOffset=Mathf.Clamp(boneMenuOffset+(ev.delta.y>0?3:-3),0,Mathf.Max(0,list.Count-rows));ev.Use();}
            // The control is chosen by simple type name: page links navigate; bools show ON or
            // OFF, with any non-bool value shown as OFF; int, float and enum get separate
            // decrement and increment halves; anything else is one action button.
            for(int r=0;r<rows && boneMenuOffset+r<list.Count;r++){object el=list[boneMenuOffset+r];string label=BoneName(el,el.GetType().Name);string tn=el.GetType().Name;Rect br=new Rect(x,y+r*rowH,w,rowH-4*scale);
                // Returns on any click, even when LinkedPage is null and the page does not change.
                if(tn=="PageLinkElement"){if(GUI.Button(br,label+"  →",button)){object child=R.Get(el,"LinkedPage");if(child!=null){boneMenuCurrentPage=child;boneMenuOffset=0;}return;}}
                else if(tn=="BoolElement"){object v=BoneValue(el);bool b=v is bool bb&&bb;if(GUI.Button(br,label+":  "+(b?"ON":"OFF"),button))TryInvokeBoneElement(el,"OnSelect","Do","Invoke");}
                else if(tn=="IntElement"||tn=="FloatElement"||tn=="EnumElement"){object v=BoneValue(el);float hw=(br.width-8*scale)*.5f;if(GUI.Button(new Rect(br.x,br.y,hw,br.height),"◀  "+label+": "+v,button))TryInvokeBoneElement(el,"OnDecrement","Decrement");if(GUI.Button(new Rect(br.x+hw+8*scale,br.y,hw,br.height),label+": "+v+"  ▶",button))TryInvokeBoneElement(el,"OnIncrement","Increment");}
                else {if(GUI.Button(br,label,button))TryInvokeBoneElement(el,"OnSelect","Do","Invoke");}
            }
            // The footer sits 30 scaled units above bottomY. PREV and NEXT move by a
            // whole page of rows, clamped between 0 and Count minus rows.
            float footerY=bottomY-30*scale; if(GUI.Button(new Rect(x,footerY,100*scale,26*scale),"▲ PREV",button))boneMenuOffset=Mathf.Max(0,boneMenuOffset-rows); GUI.Label(new Rect(x+110*scale,footerY,w-220*scale,26*scale),list.Count+" entries",normal); if(GUI.Button(new Rect(x+w-100*scale,footerY,100*scale,26*scale),"NEXT ▼",button))boneMenuOffset=Mathf.Min(Mathf.Max(0,list.Count-rows),boneMenuOffset+rows);
        }
    }
}
