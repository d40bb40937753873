/*
 * Clones an existing Blue-type tool, renames it, gives it its own icon, text and tool type, and
 * makes the game list and find it as one more tool. Harmony postfixes on GetUnlockedTools and
 * GetAllTools append the clone to their results, a prefix on GetToolByName returns it by its name,
 * and EnsureCloneInToolDatabase also adds it to the manager's private list. Text and type getters
 * are patched for the clone's whole runtime type, and IsOurClone limits the changes to the one
 * clone held in a weak reference. Update polls the equip state and switches a controller on the
 * hero. While active, the controller tints lifeblood orange and runs a coroutine that sends an
 * add-blue-health event whenever current plus queued blue health is below one. TryCreateClone must
 * run before EnsureCloneInToolDatabase, and the text and type patches are only installed once a
 * clone exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TeamCherry.Localization;

namespace PoisonBulwark
{
    /// <summary>
    /// BepInEx loads the plugin under these constants, and PluginGuid also forms the ids of both
    /// Harmony instances, the text one with a suffix.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class PoisonBulwarkPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.calretec.blue.poisonbulwark";
        public const string PluginName = "Poison Bulwark Tool";
        public const string PluginVersion = "2.0.0";

        /// <summary>
        /// Set in Awake; static helpers call Log?. so anything logged before Awake is dropped
        /// instead of throwing.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Holds the enumeration and GetToolByName patches from Awake; OnDestroy unpatches this
        /// instance's id.
        /// </summary>
        private static Harmony _harmony;

        // Internal identity for our clone
        private const string ToolInternalName = "Poison_Bulwark";

        // Runtime objects
        private static ToolItem _templateTool;   // Blue tool prefab to clone
        /// <summary>
        /// Null means no clone yet; TryCreateClone returns early once this is set and resets it to
        /// null on failure, so a failed creation is retried on the next scene load or hotkey press.
        /// Every list and lookup patch reads this field.
        /// </summary>
        private static ToolItem _clonedTool;     // runtime clone added to game DB
        private static ToolItemBasic _templateBasic;
        private static ToolItemBasic _cloneBasic;
        /// <summary>
        /// Compared by reference in IsOurClone so the patched getters change only this one object;
        /// once the clone is collected, every patch passes the original value through.
        /// </summary>
        private static WeakReference<ToolItem> _cloneRef;

        // Single harmony instance for our localisation overrides
        private static Harmony _textPatchHarmony;

        // Toggle state
        private static BlueHealthTickController _controller;
        /// <summary>
        /// Last equip state seen; Update calls SetActive only when the state differs from this, not
        /// every frame.
        /// </summary>
        private bool _lastEquipped;

        /// <summary>
        /// Patches go in first, so the clone is visible to list and lookup calls as soon as it
        /// exists.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(PluginGuid);

            // 1) Make the game SEE our clone in inventory & besiege
            PatchEnumerable("GetUnlockedTools");
            // PatchEnumerable silently skips a method that is missing or does not return
            // IEnumerable<>.
            PatchEnumerable("GetAllTools");
            _harmony.Patch(
                AccessTools.Method(typeof(ToolItemManager), "GetToolByName"),
                prefix: new HarmonyMethod(typeof(PoisonBulwarkPlugin), nameof(Prefix_GetToolByName_Alias))
            );

            // 2) Create clone and push it into the live database
            TryCreateClone();
            // Returns false if the tool manager or its list is not reachable yet; the scene hook
            // and hotkey call it again later.
            EnsureCloneInToolDatabase(_clonedTool);

            // 3) Scene hooks & controller bootstrapping
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The hero may not exist this early, so installation is retried at two delays;
            // EnsureControllerInstalled returns when no hero is found and reuses an existing
            // component, so repeat calls add no duplicate.
            StartCoroutine(Delay(0.25f, EnsureControllerInstalled));
            StartCoroutine(Delay(1.00f, EnsureControllerInstalled));

            // Seeds the equip state so the first Update does not count the starting state as a
            // change.
            _lastEquipped = IsToolEquippedByName(ToolInternalName);
            Log.LogInfo("[PoisonBulwark] Loaded — +1 blue/sec while equipped, lifeblood tinted orange.");
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Any exception while unpatching is swallowed so teardown continues.
            try { _harmony?.UnpatchSelf(); } catch { }
        }

        /// <summary>
        /// Runs on every scene load; TryCreateClone does nothing when a clone already exists, and
        /// the database call re-adds the clone if the manager's list lost it.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Refresh our clone and database link for the new scene context
            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);

            // Ensure we are installed on the current HeroController
            EnsureControllerInstalled();

            var eq = IsToolEquippedByName(ToolInternalName);
            // Unity's bool conversion is false for a missing or destroyed component, so no
            // SetActive call is made until a controller is installed.
            if (_controller) _controller.SetActive(eq);
            _lastEquipped = eq;
        }

        // ---------- Blue health counters ----------
        private static int GetCurrentBlueCount()
        {
            // Tries, in order, a BlueHealthCount int property and a blueHealth or healthBlue int
            // field on the hero, then PlayerData.instance.healthBlue; if all fail it returns 0,
            // which the tick routine reads as below one.
            var hc = HeroController.instance;
            if (hc != null)
            {
                var t = hc.GetType();
                var prop = t.GetProperty("BlueHealthCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.PropertyType == typeof(int))
                {
                    try { return (int)prop.GetValue(hc, null); } catch { }
                }

                var fi = t.GetField("blueHealth", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                      ?? t.GetField("healthBlue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null && fi.FieldType == typeof(int))
                {
                    try { return (int)fi.GetValue(hc); } catch { }
                }
            }

            try
            {
                // Scans every loaded assembly on each call, treating one whose GetTypes throws as
                // empty, and takes the first type named PlayerData in any namespace.
                var pdType = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                    .FirstOrDefault(x => x.Name == "PlayerData");
                var piInstance = pdType?.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                var pd = piInstance != null ? piInstance.GetValue(null, null) : null;
                var fiBlue = pd?.GetType().GetField("healthBlue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fiBlue != null && fiBlue.FieldType == typeof(int))
                    return (int)fiBlue.GetValue(pd);
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Reads the hero's QueuedBlueHealth int field; returns 0 with no hero, a missing or
        /// non-int field, or an exception.
        /// </summary>
        private static int GetQueuedBlueCount()
        {
            try
            {
                var hc = HeroController.instance;
                if (hc == null) return 0;
                var fi = hc.GetType().GetField("QueuedBlueHealth", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null && fi.FieldType == typeof(int)) return (int)fi.GetValue(hc);
            }
            catch { }
            return 0;
        }

        // ---------- Main ----------
        private void Update()
        {
            // 1) Living equip-state sync (handles inventory/besiege equip toggles)
            bool eq = IsToolEquippedByName(ToolInternalName);
            // Polled every frame, so equipping or unequipping in any menu reaches the controller
            // within one frame.
            if (eq != _lastEquipped)
            {
                _lastEquipped = eq;
                if (_controller) _controller.SetActive(eq);
            }

            // 2) Debug hotkey: LCtrl+L recreates the tool if needed and unlocks it
            if (UnityEngine.Input.GetKey(_modKey) && UnityEngine.Input.GetKeyDown(_grantKey))
                UnlockSelfAndNudge();
        }

        /// <summary>
        /// Hotkey path: creates the clone if needed, puts it in the database, then unlocks it
        /// without equipping it.
        /// </summary>
        private void UnlockSelfAndNudge()
        {
            TryCreateClone();
            // True only when this call added the clone to the list, false when it was already
            // there or the list was unreachable.
            bool injected = EnsureCloneInToolDatabase(_clonedTool);

            if (_clonedTool == null)
            {
                Log?.LogWarning("[Ticker] UnlockSelf: clone not ready.");
                return;
            }

            // Runs even when the injection returned false, since the clone may already be in the
            // list.
            TryUnlock(_clonedTool);

            Log?.LogInfo($"[Ticker] Unlocked (no auto-equip). Injected={injected}");
        }

        // ---------- Helpers ----------
        private IEnumerator Delay(float sec, Action action)
        {
            // Waits scaled game time through WaitForSeconds before calling the action once.
            yield return new WaitForSeconds(sec);
            action?.Invoke();
        }

        private static void EnsureControllerInstalled()
        {
            // Falls back to the object tagged Player when HeroController.instance is not set.
            var hero = HeroController.instance
                     ? HeroController.instance.gameObject
                     : GameObject.FindWithTag("Player");
            if (!hero) return;

            // Reuse keeps a second call from stacking another controller on the same hero.
            _controller = hero.GetComponent<BlueHealthTickController>();
            if (!_controller)
            {
                _controller = hero.AddComponent<BlueHealthTickController>();
                // Init clamps tickSeconds to at least 0.05 and the amount to at least 1; with 10
                // seconds, a check runs one second after the hero appears and then every ten
                // seconds while equipped.
                _controller.Init(
                    isEquipped: () => ToolItemManager.IsToolEquipped(ToolInternalName),
                    tickSeconds: 10f,
                    perTickAmount: 1
                );
                // Logged only on the call that adds the component.
                Log?.LogInfo("[PoisonBulwark] Controller installed on Hero.");
            }
            // Leave active state to the wrapper
        }

        // ---- Clone creation ----
        private static void TryCreateClone()
        {
            // Guard that keeps the clone and its Harmony patches to a single creation.
            if (_clonedTool != null) return;

            try
            {
                var all = ToolItemManager.GetAllTools();
                // GetAllTools is already patched here, but _clonedTool is still null, so nothing
                // is appended and only game tools are searched.
                var blue = all?.FirstOrDefault(t => t && t.Type == ToolItemType.Blue);
                // If no Blue tool is listed, these names are looked up in order and the first Blue
                // result is used.
                if (blue == null)
                    blue = new[] { "WebShot Forge", "WebShot Architect", "WebShot Weaver", "Rosary Cannon", "Lightning Rod", "Flintstone" }
                           .Select(ToolItemManager.GetToolByName)
                           .FirstOrDefault(m => m != null && m.Type == ToolItemType.Blue);

                _templateTool = blue;
                if (_templateTool == null)
                {
                    Log?.LogWarning("[PoisonBulwark] No Blue tool template found.");
                    return;
                }

                // Either cast can give null, in which case sprite copying and the disk icon are
                // skipped and only flags, text and type are applied.
                _templateBasic = _templateTool as ToolItemBasic;
                // Instantiate copies the template, and the new name is what
                // Prefix_GetToolByName_Alias matches.
                _clonedTool = UnityEngine.Object.Instantiate(_templateTool);
                _clonedTool.name = ToolInternalName;
                _cloneBasic = _clonedTool as ToolItemBasic;

                // Copy good icons from template
                if (_cloneBasic != null && _templateBasic != null)
                {
                    // CopySpriteField only fills sprite fields that are empty on the clone, so
                    // sprites it already has are kept.
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "popupIconOverride");

                    // Potion-like icon (single PNG). Name must match file in plugin dir.
                    TrySwapIconsFromDisk_SinglePng(_cloneBasic, "poison_bulwark_icon.png");
                }

                // Safe flags
                TrySetBoolField(_clonedTool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, true);
                // Every name in each array that exists as a bool field is set, so several variants
                // can be set at once and absent ones are ignored.
                TrySetBoolField(_clonedTool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
                TrySetBoolField(_clonedTool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);

                // Localized name/desc/type overrides
                ApplyTextOverridesForClone(_clonedTool);
                // The Type patch makes the clone report _forcedToolType instead of the template's
                // Blue type.
                ApplyTypeOverrideForClone(_clonedTool);

                Log?.LogInfo($"[PoisonBulwark] Created tool clone from '{_templateTool.name}'.");
            }
            catch (Exception e)
            {
                // Any exception leaves _clonedTool null, so the early return in the next call does
                // not block a retry.
                Log?.LogWarning($"[PoisonBulwark] Clone creation failed: {e.Message}");
                _clonedTool = null;
            }
        }

        // ---- Localization & type overrides ----
        private static void ApplyTextOverridesForClone(ToolItem clone)
        {
            // The weak reference is set before the patches so IsOurClone can match from the first
            // patched call.
            if (!clone) return;
            _cloneRef = new WeakReference<ToolItem>(clone);

            // Create Harmony once
            if (_textPatchHarmony == null)
                _textPatchHarmony = new Harmony(PluginGuid + ".textoverride");

            var t = clone.GetType();

            // DisplayName (property getter)
            var dn = AccessTools.PropertyGetter(t, "DisplayName");
            // The getter belongs to the runtime type, so every tool of that type runs the postfix,
            // and IsOurClone decides whether to replace the result.
            if (dn != null)
                _textPatchHarmony.Patch(dn, postfix: new HarmonyMethod(typeof(PoisonBulwarkPlugin), nameof(Postfix_DisplayName)));

            // Description (property getter)
            var desc = AccessTools.PropertyGetter(t, "Description");
            if (desc != null)
                _textPatchHarmony.Patch(desc, postfix: new HarmonyMethod(typeof(PoisonBulwarkPlugin), nameof(Postfix_Description)));

            // Popup name
            var pn = AccessTools.Method(typeof(ToolItem), "GetPopupName");
            // GetPopupName is looked up on the base ToolItem, so the postfix runs for every tool's
            // popup name.
            if (pn != null)
                _textPatchHarmony.Patch(pn, postfix: new HarmonyMethod(typeof(PoisonBulwarkPlugin), nameof(Postfix_GetPopupName)));
        }

        private static void ApplyTypeOverrideForClone(ToolItem clone)
        {
            if (!clone) return;

            // Ensure Harmony exists (safe if called after ApplyTextOverrides)
            if (_textPatchHarmony == null)
                _textPatchHarmony = new Harmony(PluginGuid + ".textoverride");

            var t = clone.GetType();
            var typeProp = AccessTools.PropertyGetter(t, "Type");
            if (typeProp != null)
                _textPatchHarmony.Patch(typeProp, postfix: new HarmonyMethod(typeof(PoisonBulwarkPlugin), nameof(Postfix_Type)));
        }

        /// <summary>
        /// Replaces the display name with ToolDisplay for the clone only; if conversion fails, the
        /// original value stays.
        /// </summary>
        private static void Postfix_DisplayName(object __instance, ref LocalisedString __result)
        {
            if (!IsOurClone(__instance)) return;
            if (TryMakeLocalisedString(ToolDisplay, out var ls)) __result = ls;
        }

        private static void Postfix_Description(object __instance, ref LocalisedString __result)
        {
            if (!IsOurClone(__instance)) return;
            // Same pattern for the description, using ToolDesc.
            if (TryMakeLocalisedString(ToolDesc, out var ls)) __result = ls;
        }

        private static void Postfix_GetPopupName(object __instance, ref string __result)
        {
            if (!IsOurClone(__instance)) return;
            // Drops a leading "@@" if there is one; the current ToolDisplay begins with spaces, so
            // it is returned unchanged, spaces included.
            __result = ToolDisplay.StartsWith("@@") ? ToolDisplay.Substring(2) : ToolDisplay;
        }

        private static void Postfix_Type(object __instance, ref ToolItemType __result)
        {
            if (!IsOurClone(__instance)) return;
            // Only the clone reports the forced type; other tools of the same class keep their
            // own.
            __result = _forcedToolType;
        }

        /// <summary>
        /// Reference equality on the live target; false when no clone was registered or it has been
        /// collected.
        /// </summary>
        private static bool IsOurClone(object inst)
            => _cloneRef != null && _cloneRef.TryGetTarget(out var tool) && inst == (object)tool;

        /// <summary>
        /// Tries three ways in order: an implicit conversion from string, a two-string constructor,
        /// then the parameterless constructor with Key and Sheet fields set by reflection.
        /// </summary>
        private static bool TryMakeLocalisedString(string raw, out LocalisedString result)
        {
            var t = typeof(LocalisedString);
            result = default;
            try
            {
                // Prefer implicit(string) if available (simple pattern)
                var implicitFrom = t.GetMethod("op_Implicit", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (implicitFrom != null)
                {
                    result = (LocalisedString)implicitFrom.Invoke(null, new object[] { raw });
                    return true;
                }

                // Fallback: try constructing pairs
                var ctor2 = t.GetConstructor(new[] { typeof(string), typeof(string) });
                // The two-string constructor gets an empty first argument and the text as the
                // second.
                if (ctor2 != null) { result = (LocalisedString)ctor2.Invoke(new object[] { "", raw }); return true; }

                var ctor0 = t.GetConstructor(Type.EmptyTypes);
                if (ctor0 != null)
                {
                    var inst = ctor0.Invoke(null);
                    var fiKey = t.GetField("Key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var fiSheet = t.GetField("Sheet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fiKey != null) fiKey.SetValue(inst, raw);
                    if (fiSheet != null) fiSheet.SetValue(inst, "");
                    // Key or Sheet are set only if those fields exist, and the instance is
                    // returned even when neither was found.
                    result = (LocalisedString)inst; return true;
                }
            }
            catch (Exception ex)
            {
                Log?.LogWarning($"[PoisonBulwark] LocalisedString conversion failed: {ex.Message}");
            }
            // Reached only on an exception or when none of the three forms exists; result stays
            // default and callers keep the original value.
            return false;
        }

        // ---- Enumerable/append & alias ----
        private static void PatchEnumerable(string methodName)
        {
            var m = AccessTools.Method(typeof(ToolItemManager), methodName);
            if (m == null) return;
            if (!(m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(IEnumerable<>))) return;
            // The patched return value is the one the postfix can replace with a longer sequence.
            _harmony.Patch(m, postfix: new HarmonyMethod(typeof(PoisonBulwarkPlugin), nameof(Postfix_AppendCloneToList)));
        }

        private static void Postfix_AppendCloneToList(ref IEnumerable<ToolItem> __result)
        {
            if (__result == null || _clonedTool == null) return;
            // Example: an original result of A, B becomes A, B, clone; the Contains check stops a
            // second copy when the clone is already in the manager's list.
            if (!__result.Contains(_clonedTool)) __result = __result.Concat(new[] { _clonedTool });
        }

        private static bool Prefix_GetToolByName_Alias(string name, ref ToolItem __result)
        {
            // Ordinal match on the clone's name, so only an exact, case-sensitive name gets the
            // clone; returning false skips the original lookup.
            if (_clonedTool != null && string.Equals(name, _clonedTool.name, StringComparison.Ordinal))
            {
                __result = _clonedTool;
                return false; // skip original
            }
            return true;
        }

        /// <summary>
        /// Reaches the manager singleton's private toolItems container, whose List property must be
        /// exactly List&lt;ToolItem&gt;, and adds the clone if absent; any missing link returns
        /// false without throwing.
        /// </summary>
        private static bool EnsureCloneInToolDatabase(ToolItem clone)
        {
            if (clone == null) return false;
            try
            {
                var tim = ManagerSingleton<ToolItemManager>.Instance;
                if (tim == null) return false;

                var fi = typeof(ToolItemManager).GetField("toolItems", BindingFlags.NonPublic | BindingFlags.Instance);
                var container = fi?.GetValue(tim);
                if (container == null) return false;

                IList list = null;
                var pList = container.GetType().GetProperty("List", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pList != null && pList.PropertyType.IsGenericType &&
                    pList.PropertyType.GetGenericTypeDefinition() == typeof(List<>) &&
                    pList.PropertyType.GetGenericArguments()[0] == typeof(ToolItem))
                {
                    list = (IList)pList.GetValue(container);
                }
                if (list == null) return false;

                bool changed = false;
                // Contains keeps repeated calls from scene loads and the hotkey from adding the
                // clone twice.
                if (!list.Contains(clone))
                {
                    list.Add(clone);
                    changed = true;
                    Log?.LogInfo($"[PoisonBulwark] Injected '{clone.name}' into ToolItemList.");
                }
                return changed;
            }
            catch (Exception e)
            {
                Log?.LogWarning($"[PoisonBulwark] EnsureCloneInToolDatabase failed: {e.Message}");
                return false;
            }
        }

        private static void TryUnlock(ToolItem tool)
        {
            try
            {
                // Marks the unlock tests complete before Unlock; the flags ask for the popup
                // message and audio.
                tool.SetUnlockedTestsComplete();
                tool.Unlock(null, ToolItem.PopupFlags.PopupMessage | ToolItem.PopupFlags.PlayAudio);
            }
            catch (Exception e) { Log?.LogWarning($"[PoisonBulwark] Unlock failed: {e.Message}"); }
        }

        // ---------- Reflection helpers (icons & flags) ----------
        private static void CopySpriteField(object dst, object src, string field)
        {
            // Looks only at non-public instance fields of the destination's type and copies the
            // source sprite only when the destination's field is empty.
            var f = dst.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null || f.FieldType != typeof(Sprite)) return;
            try
            {
                var sprite = (Sprite)f.GetValue(src);
                var curr = (Sprite)f.GetValue(dst);
                if (curr == null && sprite != null) f.SetValue(dst, sprite);
            }
            catch { }
        }

        /// <summary>
        /// Each failing name is logged and the loop goes on to the next name.
        /// </summary>
        private static void TrySetBoolField(object obj, string[] names, bool value)
        {
            if (obj == null) return;
            var t = obj.GetType();
            foreach (var n in names)
            {
                var f = t.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null && f.FieldType == typeof(bool))
                {
                    try { f.SetValue(obj, value); } catch (Exception ex) { Log?.LogWarning($"[PoisonBulwark] TrySetBoolField '{n}' failed: {ex.Message}"); }
                }
            }
        }

        // Load a PNG (single file) from disk
        private static Sprite LoadSpriteFromPng(string fullPath, float ppu = 100f, Vector2? pivot01 = null)
        {
            try
            {
                // A missing file returns null, and the caller then keeps the template's icons.
                if (!File.Exists(fullPath)) return null;

                // Read and decoded at once: a WWW load can need frames that a wait here would block.
                var tex = new Texture2D(2, 2);
                // The 2x2 texture is a placeholder; LoadImage replaces its size with the PNG's,
                // and a false result means the bytes did not decode.
                if (!tex.LoadImage(File.ReadAllBytes(fullPath))) { Log?.LogWarning($"[PoisonBulwark] PNG error: {fullPath}"); return null; }

                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                var rect = new Rect(0, 0, tex.width, tex.height);
                // The default pivot is the centre and the default is 100 pixels per unit, so a
                // 200-pixel-wide image is two units wide.
                var pivot = pivot01 ?? new Vector2(0.5f, 0.5f);
                var sprite = Sprite.Create(tex, rect, pivot, ppu);
                sprite.name = Path.GetFileName(fullPath) + "_Sprite";
                return sprite;
            }
            catch (Exception ex)
            {
                Log?.LogWarning($"[PoisonBulwark] LoadSpriteFromPng_WWW failed: {ex}");
                return null;
            }
        }

        /// <summary>
        /// A null sprite is never written, so a failed load cannot blank an existing icon.
        /// </summary>
        private static void TrySetPrivateSpriteField(object obj, string field, Sprite value)
        {
            if (obj == null || value == null) return;
            var f = obj.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(Sprite))
            {
                try { f.SetValue(obj, value); }
                catch (Exception ex) { Log?.LogWarning($"[PoisonBulwark] Set field '{field}' failed: {ex.Message}"); }
            }
        }

        private static void TrySwapIconsFromDisk_SinglePng(ToolItemBasic tib, string fileName, float ppu = 100f)
        {
            if (tib == null) return;

            // The PNG is looked up in the directory of the running plugin assembly; no directory
            // means nothing is swapped.
            string asmPath = Assembly.GetExecutingAssembly().Location;
            string dllDir = null; try { dllDir = Path.GetDirectoryName(asmPath); } catch { }
            if (string.IsNullOrEmpty(dllDir)) return;

            string pngPath = Path.Combine(dllDir, fileName);
            Sprite spr = LoadSpriteFromPng(pngPath, ppu);
            if (spr == null) { Log?.LogInfo($"[PoisonBulwark] Custom icon not found or failed: {pngPath} (keeping template icons)."); return; }

            // The one image fills all five sprite slots, including the poison variants and the
            // popup icon.
            TrySetPrivateSpriteField(tib, "inventorySprite", spr);
            TrySetPrivateSpriteField(tib, "inventorySpritePoison", spr);
            TrySetPrivateSpriteField(tib, "hudSprite", spr);
            TrySetPrivateSpriteField(tib, "hudSpritePoison", spr);
            TrySetPrivateSpriteField(tib, "popupIconOverride", spr);
            Log?.LogInfo($"[PoisonBulwark] Applied custom icon from: {pngPath}");
        }

        /// <summary>
        /// Checks IsToolEquipped first, then the IsEquipped flag of the tool found by name, which
        /// with the alias prefix is the clone; an exception in either counts as not equipped.
        /// </summary>
        private static bool IsToolEquippedByName(string name)
        {
            try { if (ToolItemManager.IsToolEquipped(name)) return true; } catch { }
            try { var t = ToolItemManager.GetToolByName(name); if (t) return t.IsEquipped; } catch { }
            return false;
        }

        /// <summary>
        /// Update reads both keys: the modifier must be held while the grant key goes down in that
        /// frame.
        /// </summary>
        private readonly KeyCode _modKey = KeyCode.LeftControl;
        private readonly KeyCode _grantKey = KeyCode.L;

        // Text + type overrides
        private static readonly string ToolDisplay = "   Plasmium Petri   "; // spaces for line balance
        /// <summary>
        /// The leading and trailing newlines are part of the text shown for the clone.
        /// </summary>
        private static readonly string ToolDesc =
    "\nA confiscated experiment from a would-be architect. The blue fungus growing inside secretes an all too familiar substance. " +
    "\n\nGrants the bearer one Plasmium health, sustained by the luminous blue growth thriving within the glass.\n";
        /// <summary>
        /// Reported by the clone's Type getter, so the clone appears as this type even though its
        /// template was chosen as Blue.
        /// </summary>
        private static ToolItemType _forcedToolType = ToolItemType.Yellow;

        // Internal controller
        private sealed class BlueHealthTickController : MonoBehaviour
        {
            // Orange lifeblood tint
            private static readonly Color ORANGE = new Color(1f, 0.55f, 0.15f, 1f);

            /// <summary>
            /// Evaluated on every loop of TickRoutine and after scene loads; the plugin passes
            /// ToolItemManager.IsToolEquipped for the clone's name.
            /// </summary>
            private Func<bool> _isEquipped;
            private float _tickSeconds;
            private int _perTickAmount;
            /// <summary>
            /// Non-null while a tick routine runs; StartTick checks it so at most one routine runs
            /// at a time.
            /// </summary>
            private Coroutine _tickCR;
            private bool _active;

            public void Init(Func<bool> isEquipped, float tickSeconds, int perTickAmount)
            {
                // A null delegate becomes one that always returns false, so the controller then
                // stays inactive after scene loads.
                _isEquipped = isEquipped ?? (() => false);
                _tickSeconds = Mathf.Max(0.05f, tickSeconds);
                _perTickAmount = Mathf.Max(1, perTickAmount);
                // The controller has its own scene hook, separate from the plugin's, so it
                // re-checks the equip state after each load.
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            }

            private void OnDestroy()
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
                StopTick();
                // Puts the saved tint back when the component goes, for example with the hero.
                LifebloodTintOverride.Restore();
            }

            private void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m)
            {
                // Re-applies tint and ticking after a load, because either may need to change with
                // the new scene's equip state.
                SetActive(_isEquipped());
            }

            // Public switch used by the plugin's Update() & scene hooks
            public void SetActive(bool on)
            {
                _active = on;
                // Apply saves the original tint only once, so calling SetActive(true) again does
                // not overwrite the saved colour.
                if (_active) LifebloodTintOverride.Apply(ORANGE);
                else LifebloodTintOverride.Restore();

                if (_active) StartTick(); else StopTick();
            }

            private void StartTick()
            {
                // Does nothing when a routine is already running.
                if (_tickCR == null) _tickCR = StartCoroutine(TickRoutine());
            }

            private void StopTick()
            {
                if (_tickCR != null)
                {
                    // Clearing the handle after stopping lets a later StartTick start a fresh
                    // routine.
                    StopCoroutine(_tickCR);
                    _tickCR = null;
                }
            }

            private IEnumerator TickRoutine()
            {
                // With no hero yet the routine waits for one: ending here would leave _tickCR
                // set, and StartTick would never start another.
                while (HeroController.instance == null) yield return null;

                // OFFSET: start after ~1 second
                yield return new WaitForSeconds(1f);

                // Ends when the controller is deactivated or the tool is unequipped, checked once
                // per interval.
                while (_active && _isEquipped())
                {
                    // Example: 0 current plus 0 queued is 0, so one is added; 1 plus 0 is 1, so
                    // nothing is added, which keeps the total at one at most from this routine.
                    int totalBlue = GetCurrentBlueCount() + GetQueuedBlueCount();
                    if (totalBlue < 1)  // only gain while below 1
                    {
                        TrueAddBlueHealth();
                
                    }

                    // The next check comes _tickSeconds later, 10 seconds as installed by the
                    // plugin.
                    yield return new WaitForSeconds(_tickSeconds);
                }

                // Clearing the handle on a normal exit lets StartTick begin a new routine on the
                // next activation.
                _tickCR = null;
            }

            /// <summary>
            /// Sends one "ADD BLUE HEALTH" event by its hashed name, no matter what perTickAmount
            /// holds; the actual gain comes from whatever game listener handles that event.
            /// </summary>
            private static void TrueAddBlueHealth()
            {
                try
                {
                    EventRegister.SendEvent(EventRegister.GetEventHashCode("ADD BLUE HEALTH"));
                    Log?.LogInfo("[PoisonBulwark] Blue +1 (event)");
                }
                catch (Exception e)
                {
                    Log?.LogWarning($"[PoisonBulwark] Failed to send ADD BLUE HEALTH event: {e.Message}");
                }
            }


        }

        // Safe runtime field patcher for the game's private static tint (no hard references)
        internal static class LifebloodTintOverride
        {
            /// <summary>
            /// Binding results are cached for the process, so the assembly scan runs until a
            /// binding succeeds.
            /// </summary>
            private static Type _ownerType;
            private static object _singleton;
            private static FieldInfo _fiTint;      // private Color lifebloodTintColour;
            /// <summary>
            /// Set on the first successful Apply and never cleared, so _original always holds the
            /// colour from before the first override.
            /// </summary>
            private static bool _captured;
            private static Color _original;

            /// <summary>
            /// Returns true at once when the field is cached; otherwise it resolves an owner type,
            /// calls its static parameterless Get for the instance, and binds that instance's
            /// private Color field lifebloodTintColour.
            /// </summary>
            private static bool Bind(string explicitTypeName = null)
            {
                if (_fiTint != null) return true;

                try
                {
                    // Optional: let caller specify the exact type name / FQN
                    _ownerType = string.IsNullOrEmpty(explicitTypeName)
                        ? null
                        : (Type.GetType(explicitTypeName, false) ?? AccessTools.TypeByName(explicitTypeName));

                    // Heuristic: find a type that exposes LifebloodTintColour and has a static Get() singleton
                    if (_ownerType == null)
                    {
                        // The scan invokes Get on every candidate type that has a public static
                        // Color property LifebloodTintColour, and keeps the first whose returned
                        // instance has the Color field.
                        _ownerType = AppDomain.CurrentDomain.GetAssemblies()
                            .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                            .FirstOrDefault(t =>
                            {
                                var prop = t.GetProperty("LifebloodTintColour", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                                if (prop == null || prop.PropertyType != typeof(Color) || !prop.CanRead) return false;

                                var getter = t.GetMethod("Get", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                                if (getter == null || getter.GetParameters().Length != 0) return false;

                                object inst = getter.Invoke(null, null);
                                if (inst == null) return false;

                                var f = inst.GetType().GetField("lifebloodTintColour", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                return f != null && f.FieldType == typeof(Color);
                            });
                    }

                    if (_ownerType == null) return false;

                    var getIt = _ownerType.GetMethod("Get", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (getIt == null) return false;

                    // The instance from this call is cached and used for every later Apply and
                    // Restore.
                    _singleton = getIt.Invoke(null, null);
                    if (_singleton == null) return false;

                    _fiTint = _singleton.GetType().GetField("lifebloodTintColour", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (_fiTint == null || _fiTint.FieldType != typeof(Color))
                    {
                        // Both are cleared so a later call tries binding again instead of using
                        // half a result.
                        _fiTint = null; _singleton = null;
                        return false;
                    }

                    return true;
                }
                catch { return false; }
            }

            public static bool Apply(Color newTint, string explicitTypeName = null)
            {
                if (!Bind(explicitTypeName)) return false;

                try
                {
                    // The first Apply saves the current colour; later Applies leave the saved
                    // colour alone.
                    if (!_captured)
                    {
                        _original = (Color)_fiTint.GetValue(_singleton);
                        _captured = true;
                    }

                    // A plain Color copy is written, boxed, through the reflected field.
                    var c = new Color(newTint.r, newTint.g, newTint.b, newTint.a);
                    _fiTint.SetValue(_singleton, c);
                    return true;
                }
                catch { return false; }
            }

            public static bool Restore(string explicitTypeName = null)
            {
                if (!Bind(explicitTypeName)) return false;
                // Without a saved original there is nothing to restore, so a Restore before any
                // Apply changes nothing.
                if (!_captured) return false;

                try
                {
                    // _captured stays true, so Apply after Restore writes the new tint without
                    // re-saving the original.
                    _fiTint.SetValue(_singleton, _original);
                    return true;
                }
                catch { return false; }
            }
        }
    }
}
