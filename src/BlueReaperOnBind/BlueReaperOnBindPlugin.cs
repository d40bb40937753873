/*
 * Turns a copy of an existing game tool into a new equippable item and, while that item is
 * equipped, spawns reaper bundles around the hero when health drops soon after a bind-sized silk
 * spend. Awake patches the tool manager's list methods and name lookup so the copy appears in
 * them, creates the copy, adds it to the manager's private list, and attaches a per-hero watcher
 * one frame later. Every scene load repeats the same three steps, and each step skips work already
 * done. Static fields hold the template, the copy and a weak reference that the getter postfixes
 * use to change values only for the copy. Ctrl+J unlocks the copy, and the watcher polls player
 * data by reflection each frame.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BlueReaperOnBind
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class BlueReaperOnBindPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the id of the main Harmony instance; the text and type patches use a second
        /// instance whose id is this GUID plus ".textoverride".
        /// </summary>
        public const string PluginGuid = "com.calretec.blue.reaper.onbind";
        public const string PluginName = "Blue Reaper Payout (On Bind Health Loss)";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Update needs the modifier held while the grant key goes down in the same frame.
        /// </summary>
        KeyCode _modKey = KeyCode.LeftControl;
        KeyCode _grantKey = KeyCode.J;
        /// <summary>
        /// Set in Awake; static code calls it as Log?. so that nothing is logged before it is
        /// assigned.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// OnDestroy calls UnpatchSelf on this instance, which removes the patches made under this
        /// id.
        /// </summary>
        static Harmony _harmony;
        /// <summary>
        /// Becomes the Unity name of the copy, so the GetToolByName prefix and the watcher's equip
        /// check both match on this exact string.
        /// </summary>
        const string ToolInternalName = "Blue_Reaper_OnBind";

        // Display name and description of the tool (always used)
        const string ToolDisplay = "Prototype Harvester";
        /// <summary>
        /// The verbatim string keeps its leading and trailing line breaks, and they pass unchanged
        /// into the localised description.
        /// </summary>
        const string ToolDesc =
@"
 Abandoned experiment started by the Architects in pursuit to harness wispfire. Distilled with silk, this vial is all that remains of the experiment before it ceased progress.

Getting hit during a bind will result in the bearer's silk being scattered around them rather than being lost.
";

        /// <summary>
        /// The template is the tool the copy is made from; the two ToolItemBasic casts stay null
        /// when the template is not that subtype, and the sprite steps are then skipped.
        /// </summary>
        static ToolItem _templateTool;
        static ToolItem _clonedTool;
        static ToolItemBasic _templateBasic;
        static ToolItemBasic _cloneBasic;

        /// <summary>
        /// Set each time text overrides are applied; IsOurClone compares instances against its
        /// target.
        /// </summary>
        static WeakReference<ToolItem> _cloneRef;
        /// <summary>
        /// Created lazily by whichever override method runs first.
        /// </summary>
        static Harmony _textPatchHarmony;

        /// <summary>
        /// The list patches go in before TryCreateClone calls GetAllTools, but their postfix does
        /// nothing while _clonedTool is still null, so the template search sees only the game's
        /// tools.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(PluginGuid);

            // Only add clone to lists.
            PatchEnumerable(methodName: "GetUnlockedTools");
            PatchEnumerable(methodName: "GetAllTools");

            // Keep GetToolByName alias (harmless).
            _harmony.Patch(
                original: AccessTools.Method(typeof(ToolItemManager), nameof(ToolItemManager.GetToolByName)),
                prefix: new HarmonyMethod(typeof(BlueReaperOnBindPlugin), nameof(Prefix_GetToolByName_Alias))
            );

            // The manager may not exist yet at this point; in that case injection returns false
            // and is tried again on every scene load and on Ctrl+J.
            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The coroutine waits one frame before it looks for the hero.
            StartCoroutine(AttachWatcherSoon());

            Logger.LogInfo("[BlueReaperOnBind] Loaded. Ctrl+J to grant + equip.");
        }

        // ---------- Sprites: PNG load from disk for THIS item only (icon sprites only) ----------
        static Sprite LoadSpriteFromPng(string fullPath, float ppu = 100f, Vector2? pivot01 = null)
        {
            try
            {
                // A missing path or file gives null, and callers then keep the sprites the item
                // already has.
                if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return null;

                // Read and decoded at once: WWW loads asynchronously, and a wait here would block
                // the main thread. An unreadable PNG yields no sprite.
                Texture2D tex = new Texture2D(2, 2);
                // LoadImage resizes the 2x2 placeholder to the PNG's own size and returns false if
                // the bytes cannot be decoded.
                if (!tex.LoadImage(File.ReadAllBytes(fullPath))) return null;

                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                // The rect covers the whole image; at 100 pixels per unit, a 200x200 PNG becomes a
                // 2x2 unit sprite.
                Rect rect = new Rect(0, 0, tex.width, tex.height);
                Vector2 pivot = pivot01 ?? new Vector2(0.5f, 0.5f);

                var spr = Sprite.Create(tex, rect, pivot, ppu);
                spr.name = Path.GetFileName(fullPath) + "_Sprite";
                return spr;
            }
            catch
            {
                // Any exception is turned into null, so a broken icon never stops clone creation.
                return null;
            }
        }

        /// <summary>
        /// Looks up non-public instance fields on the runtime type only, because GetField does not
        /// return private fields declared on base classes; it writes only when the field is exactly
        /// of type Sprite.
        /// </summary>
        static void TrySetPrivateSpriteField(object obj, string field, Sprite value)
        {
            if (obj == null || value == null) return;
            var fi = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi != null && fi.FieldType == typeof(Sprite))
            {
                try { fi.SetValue(obj, value); } catch { }
            }
        }

        // Single-PNG approach: load "reaper_tithe_icon.png" once, use for all icon slots.
        static void TrySwapIconsFromDisk_SinglePng(ToolItemBasic tib, string fileName, float ppu = 100f)
        {
            // Loads one PNG and puts the same Sprite instance into every icon slot, poison
            // variants included.
            if (tib == null) return;

            // Mod folder
            string dir = null;
            try
            {
                // The PNG is expected next to the plugin assembly.
                dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch { }

            if (string.IsNullOrEmpty(dir)) return;

            string path = Path.Combine(dir, fileName);
            var spr = LoadSpriteFromPng(path, ppu);
            // If the file is missing or unreadable, the copy keeps the sprites it took from the
            // template.
            if (spr == null) return;

            // Apply to all likely private fields on ToolItemBasic
            TrySetPrivateSpriteField(tib, "inventorySprite", spr);
            TrySetPrivateSpriteField(tib, "inventorySpritePoison", spr);
            TrySetPrivateSpriteField(tib, "hudSprite", spr);
            TrySetPrivateSpriteField(tib, "hudSpritePoison", spr);
            TrySetPrivateSpriteField(tib, "popupIconOverride", spr);

            // The equipped-changed event is raised after the swap, and any exception from it is
            // ignored.
            try { ToolItemManager.SendEquippedChangedEvent(true); } catch { }
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            try { _harmony?.UnpatchSelf(); } catch { }
        }

        /// <summary>
        /// Safe to repeat: TryCreateClone returns once a live copy exists, injection adds only when
        /// the copy is absent, and the coroutine adds a watcher only when none is present.
        /// </summary>
        void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);
            StartCoroutine(AttachWatcherSoon());
        }

        IEnumerator AttachWatcherSoon()
        {
            // One frame of delay gives the newly loaded scene time to set up the hero.
            yield return null;

            // Falls back to the object tagged Player when the controller singleton is absent; with
            // neither, no watcher is attached.
            var hero = HeroController.instance ? HeroController.instance.gameObject : GameObject.FindWithTag("Player");
            if (!hero) yield break;

            // Checking for an existing watcher first prevents duplicates on a hero that survives
            // scene loads.
            var watcher = hero.GetComponent<BindHealthLossWatcher>();
            if (!watcher)
            {
                // AddComponent runs the watcher's OnEnable before Init, which works because
                // OnEnable only reads player data and none of the values Init sets.
                watcher = hero.AddComponent<BindHealthLossWatcher>();
                // The equip check is a lambda, so the equipped state is read anew on each frame
                // instead of once.
                watcher.Init(
                    isEquipped: () => IsToolEquippedByName(ToolInternalName),
                    getReaperBundlePrefab: ResolveReaperBundlePrefab,
                    bundlesPerTrigger: BUNDLES_PER_TRIGGER,
                    silkCost: BIND_SILK_COST,
                    silkTol: BIND_SILK_TOL,
                    healthWindow: HEALTH_CHECK_WINDOW,
                    spawnRadius: SPAWN_RADIUS
                );
            }
        }

        void Update()
        {
            bool ctrlHeld = Input.GetKey(_modKey);
            if (ctrlHeld && Input.GetKeyDown(_grantKey)) UnlockSelfAndNudge();
        }

        /// <summary>
        /// Only unlocks and does not equip, as the log line states.
        /// </summary>
        void UnlockSelfAndNudge()
        {
            TryCreateClone();
            // True only when this call added the copy to the manager's list; false when it was
            // already there or could not be reached.
            bool injectedNow = EnsureCloneInToolDatabase(_clonedTool);

            if (_clonedTool == null)
            {
                Log?.LogWarning("[Ticker] UnlockSelf: clone not ready.");
                return;
            }

            TryUnlock(_clonedTool);
            Log?.LogInfo($"[Ticker] Unlocked (no auto-equip). Injected={injectedNow}");
        }

        // ---------- Config ----------
        const int BIND_SILK_COST = 9;
        const int BIND_SILK_TOL = 1;
        /// <summary>
        /// Seconds after a detected spend during which a health loss still triggers a payout.
        /// </summary>
        const float HEALTH_CHECK_WINDOW = 0.8f;
        /// <summary>
        /// Number of bundles spawned per trigger.
        /// </summary>
        const int BUNDLES_PER_TRIGGER = 21;
        /// <summary>
        /// Radius of the disk around the hero where bundles are placed.
        /// </summary>
        const float SPAWN_RADIUS = 7f;

        // ---------- Resolve prefab ----------
        static GameObject ResolveReaperBundlePrefab()
        {
            try
            {
                // If no type has this name, the lookup returns null and the scene scan below runs.
                var gsType = AccessTools.TypeByName("GlobalSettings.Gameplay");
                if (gsType != null)
                {
                    var p = gsType.GetProperty("ReaperBundlePrefab", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null && typeof(GameObject).IsAssignableFrom(p.PropertyType))
                    {
                        var val = p.GetValue(null, null) as GameObject;
                        if (val) return val;
                    }
                    var f = gsType.GetField("ReaperBundlePrefab", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null && typeof(GameObject).IsAssignableFrom(f.FieldType))
                    {
                        var val = f.GetValue(null) as GameObject;
                        if (val) return val;
                    }
                }
            }
            catch (Exception e) { Log?.LogWarning($"[BlueReaperOnBind] GlobalSettings.Gameplay.ReaperBundlePrefab reflection failed: {e.Message}"); }

            // Fallback: scene loose prefab named like reaper*bundle*
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets that are in
                // no scene.
                var all = Resources.FindObjectsOfTypeAll<GameObject>();
                for (int i = 0; i < all.Length; i++)
                {
                    var go = all[i];
                    if (!go) continue;
                    string n = go.name.ToLowerInvariant();
                    // An invalid scene marks an asset rather than a live instance. Bundles this
                    // watcher spawns, named ReaperBundle_SpawnedByTool, sit in a valid scene and
                    // are skipped. The first match in array order wins.
                    if (n.Contains("reaper") && n.Contains("bundle") && !go.scene.IsValid())
                        return go;
                }
            }
            catch { }
            return null;
        }

        // ---------- Clone creation ----------
        static void TryCreateClone()
        {
            // Unity's null check treats a destroyed copy as missing, so a destroyed copy gets
            // recreated.
            if (_clonedTool) return;

            try
            {
                var all = ToolItemManager.GetAllTools();
                // Prefers the first non-null Skill tool; otherwise it takes the first non-null
                // tool of any type.
                _templateTool = all.FirstOrDefault(t => t && t.Type == ToolItemType.Skill) ?? all.FirstOrDefault(t => t);
                if (!_templateTool)
                {
                    Log?.LogWarning("[BlueReaperOnBind] No tool template found.");
                    return;
                }

                _templateBasic = _templateTool as ToolItemBasic;

                // Instantiate gives a new object that starts with the template's field values, so
                // the copy begins as a duplicate of the template.
                _clonedTool = UnityEngine.Object.Instantiate(_templateTool);
                _clonedTool.name = ToolInternalName;
                _cloneBasic = _clonedTool as ToolItemBasic;

                if (_cloneBasic && _templateBasic)
                {
                    // Inherit base sprites (will be replaced by custom PNG below)
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "popupIconOverride");

                    // Load our single custom icon once and apply to all likely slots for THIS item only
                    TrySwapIconsFromDisk_SinglePng(_cloneBasic, "reaper_tithe_icon.png"); // ppu fixed to 100
                }

                // Visible & unlocked
                TrySetBoolField(_clonedTool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, true);
                TrySetBoolField(_clonedTool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
                TrySetBoolField(_clonedTool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);

                // Text overrides scoped to this clone
                ApplyTextOverridesForClone(_clonedTool);

                // Force this clone to show as "Blue" type
                ApplyTypeOverrideForClone(_clonedTool);

                Log?.LogInfo($"[BlueReaperOnBind] Created tool clone from '{_templateTool.name}'.");
            }
            catch (Exception e)
            {
                Log?.LogWarning($"[BlueReaperOnBind] Clone creation failed: {e.Message}");
                // Resetting to null lets the next scene load or Ctrl+J try again; the template
                // fields keep whatever was last assigned.
                _clonedTool = null;
            }
        }

        // ---------- Display/Desc/Popup/Type overrides ----------
        static void ApplyTextOverridesForClone(ToolItem clone)
        {
            if (!clone) return;
            // Replaced each time a new copy is made, so the postfixes follow the latest copy.
            _cloneRef = new WeakReference<ToolItem>(clone);
            if (_textPatchHarmony == null) _textPatchHarmony = new Harmony(PluginGuid + ".textoverride");

            var cloneType = clone.GetType();

            // Patches the getter found on the copy's runtime type. When no getter with this name
            // exists, that override is skipped.
            var miDisplayGetter = AccessTools.PropertyGetter(cloneType, "DisplayName");
            if (miDisplayGetter != null)
                _textPatchHarmony.Patch(miDisplayGetter, postfix: new HarmonyMethod(typeof(BlueReaperOnBindPlugin), nameof(Postfix_DisplayName)));

            var miDescGetter = AccessTools.PropertyGetter(cloneType, "Description");
            if (miDescGetter != null)
                _textPatchHarmony.Patch(miDescGetter, postfix: new HarmonyMethod(typeof(BlueReaperOnBindPlugin), nameof(Postfix_Description)));

            // GetPopupName is looked up on ToolItem itself, not on the copy's runtime type.
            var miPopup = AccessTools.Method(typeof(ToolItem), "GetPopupName");
            if (miPopup != null)
                _textPatchHarmony.Patch(miPopup, postfix: new HarmonyMethod(typeof(BlueReaperOnBindPlugin), nameof(Postfix_GetPopupName)));
        }

        static void ApplyTypeOverrideForClone(ToolItem clone)
        {
            if (!clone) return;
            if (_textPatchHarmony == null) _textPatchHarmony = new Harmony(PluginGuid + ".textoverride");

            var cloneType = clone.GetType();

            // Override Type getter for the clone instance
            var miTypeGetter = AccessTools.PropertyGetter(cloneType, "Type");
            if (miTypeGetter != null)
                _textPatchHarmony.Patch(miTypeGetter, postfix: new HarmonyMethod(typeof(BlueReaperOnBindPlugin), nameof(Postfix_Type_Blue)));
        }

        static void Postfix_DisplayName(object __instance, ref LocalisedString __result)
        {
            // When conversion fails, the game's own display name is kept.
            if (!IsOurClone(__instance)) return;
            if (TryMakeLocalisedString(ToolDisplay, out var ls)) __result = ls;
        }

        static void Postfix_Description(object __instance, ref LocalisedString __result)
        {
            if (!IsOurClone(__instance)) return;
            if (TryMakeLocalisedString(ToolDesc, out var ls)) __result = ls;
        }

        static void Postfix_GetPopupName(object __instance, ref string __result)
        {
            if (!IsOurClone(__instance)) return;
            // Strips a leading "@@" when present; the current display name has none, so it is
            // returned as written.
            __result = ToolDisplay.StartsWith("@@") ? ToolDisplay.Substring(2) : ToolDisplay;
        }

        // Override Type only for this clone
        static void Postfix_Type_Blue(object __instance, ref ToolItemType __result)
        {
            if (!IsOurClone(__instance)) return;
            // _forcedTypeForClone is ToolItemType.Blue, so the copy reports Blue whatever the
            // template's type was.
            __result = _forcedTypeForClone;
        }

        /// <summary>
        /// Compares by reference, so an equal-looking tool never matches. Once the weak target is
        /// gone, every postfix leaves the result unchanged.
        /// </summary>
        static bool IsOurClone(object inst)
        {
            if (_cloneRef == null) return false;
            return _cloneRef.TryGetTarget(out var strong) && object.ReferenceEquals(inst, strong);
        }

        /// <summary>
        /// Tries three ways to build the value in order: an implicit conversion from string, a
        /// (string, string) constructor with an empty first argument, then a parameterless
        /// constructor with the Key and Sheet fields set.
        /// </summary>
        static bool TryMakeLocalisedString(string raw, out LocalisedString result)
        {
            var type = typeof(LocalisedString);
            result = default;
            try
            {
                var implicitFromStr = type.GetMethod("op_Implicit", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (implicitFromStr != null) { result = (LocalisedString)implicitFromStr.Invoke(null, new object[] { raw }); return true; }

                var ctor2 = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (ctor2 != null) { result = (LocalisedString)ctor2.Invoke(new object[] { "", raw }); return true; }

                var ctor0 = type.GetConstructor(Type.EmptyTypes);
                if (ctor0 != null)
                {
                    var obj = ctor0.Invoke(null);
                    var keyF = type.GetField("Key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var sheetF = type.GetField("Sheet", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Either field may be missing; the null-conditional calls skip it and the
                    // object is still returned.
                    keyF?.SetValue(obj, raw); sheetF?.SetValue(obj, "");
                    result = (LocalisedString)obj; return true;
                }
            }
            catch (Exception e) { Log?.LogWarning($"[BlueReaperOnBind] LocalisedString conversion failed: {e.Message}"); }
            // Reached when no strategy exists or one throws; callers then keep the original value.
            return false;
        }

        // ---------- Patch enumerables to include clone ----------
        static void PatchEnumerable(string methodName)
        {
            // A method name that is not found is skipped without error.
            var mi = AccessTools.Method(typeof(ToolItemManager), methodName);
            if (mi == null) return;

            // Patches only when the declared return type is built from IEnumerable<>; methods that
            // return a List or an array are left unpatched.
            if (mi.ReturnType.IsGenericType &&
                mi.ReturnType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                _harmony.Patch(mi, postfix: new HarmonyMethod(typeof(BlueReaperOnBindPlugin), nameof(Postfix_AppendCloneToList)));
            }
        }

        /// <summary>
        /// Concat adds the copy lazily at the end, and the Contains check stops a second copy when
        /// the game's own list already holds it, for example after injection.
        /// </summary>
        static void Postfix_AppendCloneToList(ref IEnumerable<ToolItem> __result)
        {
            if (__result == null || _clonedTool == null) return;
            if (!__result.Contains(_clonedTool))
                __result = __result.Concat(new[] { _clonedTool });
        }

        // ---------- Alias resolution ----------
        static bool Prefix_GetToolByName_Alias(string name, ref ToolItem __result)
        {
            // Ordinal comparison is case-sensitive, so a name that differs only in case goes on to
            // the original method.
            if (_clonedTool != null && string.Equals(name, _clonedTool.name, StringComparison.Ordinal))
            {
                __result = _clonedTool;
                // Returning false skips the original lookup and hands back the copy directly.
                return false;
            }
            return true;
        }

        // ---------- REAL DB INJECTION ----------
        static bool EnsureCloneInToolDatabase(ToolItem clone)
        {
            // Reaches the manager's private toolItems field, then that object's List property. It
            // accepts the property only when its type is exactly List<ToolItem>, and then adds the
            // copy to that list.
            if (!clone) return false;
            try
            {
                // The singleton can be missing early in startup; false is returned and later calls
                // try again.
                var mgr = ManagerSingleton<ToolItemManager>.Instance;
                if (!mgr) return false;

                // toolItems (private instance field)
                var fi = typeof(ToolItemManager).GetField("toolItems", BindingFlags.Instance | BindingFlags.NonPublic);
                var toolItemsObj = fi != null ? fi.GetValue(mgr) : null;
                if (toolItemsObj == null) return false;

                // ToolItemList.List property
                System.Collections.IList list = null;
                var propList = toolItemsObj.GetType()
                    .GetProperty("List", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (propList != null &&
                    propList.PropertyType.IsGenericType &&
                    propList.PropertyType.GetGenericTypeDefinition() == typeof(List<>) &&
                    propList.PropertyType.GetGenericArguments()[0] == typeof(ToolItem))
                {
                    list = (System.Collections.IList)propList.GetValue(toolItemsObj, null);
                }
                if (list == null) return false;

                bool injected = false;
                // Adds at most once, and returns true only for the call that added it.
                if (!list.Contains(clone)) { list.Add(clone); injected = true; Log?.LogInfo($"[BlueReaperOnBind] Injected '{clone.name}' into ToolItemList."); }
                return injected;
            }
            catch (Exception e) { Log?.LogWarning($"[BlueReaperOnBind] EnsureCloneInToolDatabase failed: {e.Message}"); return false; }
        }

        static void TryUnlock(ToolItem tool)
        {
            try
            {
                // Unlock tests are marked complete before unlocking, so the unlock call is not
                // gated on progress. An exception is logged, not thrown.
                tool.SetUnlockedTestsComplete();
                // Called with a null first argument and every popup flag set.
                tool.Unlock(null, ToolItem.PopupFlags.All);
            }
            catch (Exception e) { Log?.LogWarning($"[BlueReaperOnBind] Unlock failed: {e.Message}"); }
        }

        /// <summary>
        /// The field is looked up on the destination's type and then read from both objects, so the
        /// source must have the same field; a mismatch throws and is swallowed.
        /// </summary>
        static void CopySpriteField(object dst, object src, string field)
        {
            var t = dst.GetType();
            FieldInfo fi = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi == null || fi.FieldType != typeof(Sprite)) return;

            try
            {
                var srcVal = (Sprite)fi.GetValue(src);
                var dstVal = (Sprite)fi.GetValue(dst);
                if (!dstVal && srcVal) fi.SetValue(dst, srcVal);
            }
            catch { }
        }

        /// <summary>
        /// Looks up both public and non-public fields; a failed write is logged and the loop goes
        /// on to the next name.
        /// </summary>
        static void TrySetBoolField(object obj, string[] names, bool value)
        {
            if (obj == null) return;
            var t = obj.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                var fi = t.GetField(names[i], BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (fi != null && fi.FieldType == typeof(bool))
                {
                    try { fi.SetValue(obj, value); }
                    catch (Exception e) { Log?.LogWarning($"[BlueReaperOnBind] TrySetBoolField '{names[i]}' failed: {e.Message}"); }
                }
            }
        }

        /// <summary>
        /// Two lookups are tried in turn. The second goes through GetToolByName, which the alias
        /// prefix answers with the copy, so it can resolve the copy even when the first check
        /// returns false.
        /// </summary>
        static bool IsToolEquippedByName(string name)
        {
            try { if (ToolItemManager.IsToolEquipped(name)) return true; } catch { }
            try { var tool = ToolItemManager.GetToolByName(name); if (tool) return tool.IsEquipped; } catch { }
            return false;
        }

        // ===== Watcher =====
        sealed class BindHealthLossWatcher : MonoBehaviour
        {
            Func<bool> _isEquipped;
            Func<GameObject> _getPrefab;
            int _bundlesPerTrigger, _silkCost, _silkTol;
            float _healthWindow, _spawnRadius;

            /// <summary>
            /// A value of -1 means no baseline yet, and delta checks wait until one exists.
            /// </summary>
            int _lastSilk = -1, _lastHP = -1;
            /// <summary>
            /// Starts far in the past so the window test fails until a spend is seen.
            /// </summary>
            float _lastBindSilkStamp = -999f;

            /// <summary>
            /// Null delegates become harmless defaults. Bundles are clamped to at least 1,
            /// tolerance and radius to at least 0, and the window to at least 0.05 seconds; the
            /// silk cost is stored as given.
            /// </summary>
            public void Init(Func<bool> isEquipped, Func<GameObject> getReaperBundlePrefab,
                             int bundlesPerTrigger, int silkCost, int silkTol,
                             float healthWindow, float spawnRadius)
            {
                _isEquipped = isEquipped ?? (() => false);
                _getPrefab  = getReaperBundlePrefab ?? (() => null);
                _bundlesPerTrigger = Mathf.Max(1, bundlesPerTrigger);
                _silkCost = silkCost; _silkTol = Mathf.Max(0, silkTol);
                _healthWindow = Mathf.Max(0.05f, healthWindow);
                _spawnRadius = Mathf.Max(0f, spawnRadius);
            }

            void OnEnable()
            {
                // Seeds the baselines when player data is reachable. A missing silk field reads as
                // 0 and a missing health field as 5.
                var pd = HeroController.instance ? HeroController.instance.playerData : null;
                if (pd != null)
                {
                    _lastSilk = ReadInt(pd, new[] { "silk", "Silk", "soul", "Soul", "mp", "MP" }, 0);
                    _lastHP   = ReadInt(pd, new[] { "health", "Health", "hp", "HP" }, 5);
                }
            }

            void Update()
            {
                var hero = HeroController.instance;
                // Nothing is tracked while the tool is unequipped, and the baselines stay as last
                // read.
                if (!hero || !_isEquipped()) return;

                var pd = hero.playerData;
                if (pd == null) return;

                // Silk delta
                int curSilk = ReadInt(pd, new[] { "silk", "Silk", "soul", "Soul", "mp", "MP" }, _lastSilk);
                if (_lastSilk >= 0)
                {
                    // Positive when silk was spent. From 12 to 3 gives 9, inside 8..10, so the
                    // time is stamped; a gain gives a negative value and is ignored.
                    int delta = (_lastSilk - curSilk);
                    if (delta >= (_silkCost - _silkTol) && delta <= (_silkCost + _silkTol))
                    {
                        _lastBindSilkStamp = Time.time;
                        BlueReaperOnBindPlugin.Log?.LogInfo($"[BlueReaperOnBind] Bind silk spend detected (Δ={delta}).");
                    }
                }
                _lastSilk = curSilk;

                // HP delta
                int curHP = ReadInt(pd, new[] { "health", "Health", "hp", "HP" }, _lastHP);
                if (_lastHP >= 0)
                {
                    bool hpLoss = curHP < _lastHP;
                    // With a stamp at 10.0 s and a 0.8 s window, a health drop seen by 10.8 s
                    // triggers a payout.
                    bool withinWindow = Time.time <= (_lastBindSilkStamp + _healthWindow);
                    if (hpLoss && withinWindow)
                    {
                        TrySpawnBundles(_bundlesPerTrigger);
                        // Clearing the stamp means one silk spend can pay out at most once.
                        _lastBindSilkStamp = -999f;
                    }
                }
                _lastHP = curHP;
            }

            void TrySpawnBundles(int count)
            {
                // The prefab is resolved anew on every trigger; if none is found, nothing spawns.
                var prefab = _getPrefab();
                if (!prefab)
                {
                    BlueReaperOnBindPlugin.Log?.LogWarning("[BlueReaperOnBind] ReaperBundlePrefab not found.");
                    return;
                }

                // Without a hero controller, bundles spawn around the world origin.
                var origin = HeroController.instance ? HeroController.instance.transform.position : Vector3.zero;
                for (int i = 0; i < count; i++)
                {
                    // insideUnitCircle samples a point uniformly inside the unit disk; scaling by
                    // 7 spreads bundles up to 7 units away in x and y, with z left as the hero's.
                    Vector2 off = (_spawnRadius <= 0f) ? Vector2.zero : (UnityEngine.Random.insideUnitCircle * _spawnRadius);
                    try
                    {
                        var go = UnityEngine.Object.Instantiate(prefab, origin + (Vector3)off, Quaternion.identity);
                        go.name = "ReaperBundle_SpawnedByTool";
                    }
                    catch (Exception e)
                    {
                        BlueReaperOnBindPlugin.Log?.LogWarning($"[BlueReaperOnBind] Instantiate failed: {e.Message}");
                    }
                }
                // Reports the requested count even when some instantiations failed.
                BlueReaperOnBindPlugin.Log?.LogInfo($"[BlueReaperOnBind] Spawned {count} Reaper bundle(s).");
            }

            /// <summary>
            /// Tries each name in order, a field first and then a property. An int is returned as
            /// is and a float is rounded with Mathf.RoundToInt, which sends .5 to the even
            /// neighbour (2.5 gives 2, 3.5 gives 4). Other value types fall through to the next
            /// name.
            /// </summary>
            static int ReadInt(object obj, string[] names, int fallback)
            {
                if (obj == null) return fallback;
                var t = obj.GetType();
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        var f = t.GetField(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (f != null)
                        {
                            var v = f.GetValue(obj);
                            if (v is int vi) return vi;
                            if (v is float vf) return Mathf.RoundToInt(vf);
                        }
                        var p = t.GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (p != null && p.CanRead)
                        {
                            var v = p.GetValue(obj, null);
                            if (v is int vi) return vi;
                            if (v is float vf) return Mathf.RoundToInt(vf);
                        }
                    }
                    catch { }
                }
                // Update passes the previous reading as the fallback, so an unreadable value
                // counts as no change.
                return fallback;
            }
        }

        // ---------- Fields ----------
        private static ToolItemType _forcedTypeForClone = ToolItemType.Blue;
    }
}
