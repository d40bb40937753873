/*
 * Turns an existing game tool item into a new equippable tool with its own name, text, type and
 * icon, then spawns orb prefabs around the hero on a timer while that tool is equipped. Awake
 * patches the tool manager's enumerables and name lookup with Harmony, builds the clone, injects
 * it into the manager's private tool list, and starts a coroutine that attaches the spawner
 * component to the hero. Each scene load repeats the injection and attach steps, and clone
 * creation runs again only until a clone exists. The tool starts locked and is unlocked by Ctrl+K
 * or by the static UnlockFromSpawner entry point. All patches share the static clone fields and
 * pick out the clone by reference identity.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TeamCherry.Localization;

namespace BlueReaperTicker
{
    // Optional link to CoordUnlock
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.calretec.coord.unlock", BepInDependency.DependencyFlags.SoftDependency)]
    public class BlueReaperTickerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this id. The core Harmony instance in Awake uses its
        /// own id string, and the getter patches use a third.
        /// </summary>
        public const string PluginGuid = "com.calretec.blue.reaper.ticker";
        public const string PluginName = "Blue Reaper Orb Ticker";
        public const string PluginVersion = "2.2.0";

        /// <summary>
        /// Assigned in Awake. Static helpers log through Log?. so they write nothing rather than
        /// throw if called before then.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Lets the static UnlockFromSpawner reach the live plugin instance. OnDestroy clears it
        /// only while it still points at that object.
        /// </summary>
        internal static BlueReaperTickerPlugin Instance;

        /// <summary>
        /// Update needs the modifier held and the grant key pressed in the same frame.
        /// </summary>
        readonly KeyCode _modKey = KeyCode.LeftControl;
        readonly KeyCode _grantKey = KeyCode.K;

        /// <summary>
        /// UnpatchSelf in OnDestroy removes the patches registered under this instance's id. The
        /// getter postfixes are registered through _textPatchHarmony instead.
        /// </summary>
        static Harmony _harmony;

        // ---- Our tool ----
        const string ToolInternalName = "Blue_Reaper_Ticker";
        /// <summary>
        /// Returned unchanged by the display-name postfix. The popup-name postfix strips a leading
        /// "@@" before returning it, and this value has none.
        /// </summary>
        const string ToolDisplay = "    Soul Jar    ";
        /// <summary>
        /// Turned into a LocalisedString by the Description postfix on each getter call.
        /// </summary>
        const string ToolDesc = "\n A small cracked vessel leaking the final remnants of soul. The power of this substance, covetted so greatly by one who wished it twisted to violent means, drove that shaman from fiery worship to tyrannical exile. \n\nWhile equipped, coughs up soul orbs every few moments that replenish silk.\n";

        /// <summary>
        /// The template is the first live Blue tool, or the first live tool of any type. The
        /// ToolItemBasic views are null when the runtime type is not ToolItemBasic, and sprite work
        /// is then skipped.
        /// </summary>
        static ToolItem _templateTool;
        static ToolItem _clonedTool;
        static ToolItemBasic _templateBasic;
        static ToolItemBasic _cloneBasic;

        /// <summary>
        /// Lets the postfixes test identity without holding the clone alive. It is set when the
        /// text overrides are applied.
        /// </summary>
        static WeakReference<ToolItem> _cloneRef;
        /// <summary>
        /// Created lazily by whichever apply method runs first, so both patch sets share one
        /// Harmony id.
        /// </summary>
        static Harmony _textPatchHarmony;

        // Spawner timing/location
        const float SPAWN_INTERVAL = 10f;     // every 10s
        /// <summary>
        /// With false, the spawner counts down with Time.deltaTime, so a time scale of 0 stops
        /// spawning and a scale of 0.5 halves its rate.
        /// </summary>
        const bool USE_UNSCALED_TIME = false; // use gameplay time
        /// <summary>
        /// Each orb lands within a circle of this radius. With Y_OFFSET added, y offsets range from
        /// -1.75 to 2.25 around the hero position.
        /// </summary>
        const float SPAWN_RADIUS = 2f;        // random float-off radius
        const float Y_OFFSET = 0.25f;         // float slightly above hero feet

        // Prefab cache + hooks
        static GameObject _cachedOrbPrefab;
        static bool _orbCachePrimed;
        static bool _loggedMissingOnce;

        // Gated equip polling
        static bool _isEquippedCached;
        /// <summary>
        /// Unscaled time at which the next real equip lookup may run. It starts at 0, so the first
        /// check queries immediately.
        /// </summary>
        static float _nextEquipPollTime;

        // ---------- SPAWNER LINK (CoordUnlock) ----------
        public static void UnlockFromSpawner(string internalName)
        {
            // Entry point for another plugin's spawner. Exceptions are swallowed so the caller is
            // never disturbed.
            try
            {
                // Ordinal, case-sensitive match. Any other tool name is ignored.
                if (internalName != ToolInternalName) return;
                Instance?.UnlockSelfAndNudge();
            }
            catch { /* no-op */ }
        }

        /// <summary>
        /// The patches go in before the clone is built. GetAllTools inside TryCreateClone then runs
        /// through the postfix, but that adds nothing while _clonedTool is still null.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Instance = this;

            _harmony = new Harmony("com.calretec.blue.reaper.ticker.core");

            // Expose clone & alias by name
            PatchEnumerable("GetUnlockedTools");
            PatchEnumerable("GetAllTools");

            // The prefix makes lookups by the clone's name return the clone without consulting the
            // manager's own data.
            _harmony.Patch(
                AccessTools.Method(typeof(ToolItemManager), "GetToolByName"),
                prefix: new HarmonyMethod(typeof(BlueReaperTickerPlugin), nameof(Prefix_GetToolByName_Alias))
            );

            // If the manager has no tools yet, the clone is not created and the injection returns
            // false. Both are retried on each scene load and on unlock.
            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);

            // Unsubscribed in OnDestroy so no callback reaches a destroyed plugin.
            SceneManager.sceneLoaded += OnSceneLoaded;
            StartCoroutine(AttachTickerSoon());

            Logger.LogInfo("[Ticker] Loaded. Ctrl+K to unlock (no auto-equip).");
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            try { _harmony?.UnpatchSelf(); } catch { /* no-op */ }
        }

        void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // These flags are reset on each scene load.
            _orbCachePrimed = false;
            _loggedMissingOnce = false;

            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);
            // The hero may be a new object after a load. AttachTickerSoon skips heroes that
            // already carry the component, so repeated loads add no duplicates.
            StartCoroutine(AttachTickerSoon());
        }

        void Update()
        {
            // Manual dev unlock
            if (Input.GetKey(_modKey) && Input.GetKeyDown(_grantKey))
                UnlockSelfAndNudge();
        }

        // ---------- Unlock (no auto-equip) ----------
        void UnlockSelfAndNudge()
        {
            // Order matters here: the clone must exist and sit in the tool list before unlock
            // calls and manager events act on it. injected is true only when this call added it.
            TryCreateClone();
            bool injected = EnsureCloneInToolDatabase(_clonedTool);
            if (_clonedTool == null)
            {
                Log?.LogWarning("[Ticker] UnlockSelf: clone not ready.");
                return;
            }

            TryUnlock(_clonedTool);
            // The events are sent after unlocking so listeners see the unlocked state. The tool is
            // not equipped here.
            TrySendEquippedChangedEvent(true);
            TryShowQueuedReminder();
            Log?.LogInfo("[Ticker] Unlocked (no auto-equip). Injected=" + injected);
        }

        // ---------- Spawner ----------
        IEnumerator AttachTickerSoon()
        {
            // Waits one frame so the hero object from the new scene can register itself.
            yield return null; // let hero exist
            // Falls back to the object tagged "Player" when HeroController has no instance yet.
            GameObject hero = HeroController.instance ? HeroController.instance.gameObject : GameObject.FindWithTag("Player");
            if (!hero) yield break;

            if (!hero.GetComponent<ReaperTicker>())
            {
                var t = hero.AddComponent<ReaperTicker>();
                // The lambdas read the static state at each call, so a clone created later is
                // still seen by the equip check.
                t.Init(
                    isEquippedLazy: () => IsToolEquippedLazy(),
                    prefabGetter: () => _cachedOrbPrefab,
                    interval: SPAWN_INTERVAL,
                    useUnscaledTime: USE_UNSCALED_TIME,
                    spawnRadius: SPAWN_RADIUS,
                    yOffset: Y_OFFSET
                );
            }
        }

        /// <summary>
        /// Throttles real lookups to at most one per 0.5 s of real time. For calls at t=0.0, 0.2
        /// and 0.6, the first polls and sets next=0.5, the second returns the cached value, and the
        /// third polls again and sets next=1.1.
        /// </summary>
        static bool IsToolEquippedLazy()
        {
            float now = Time.unscaledTime;
            if (now >= _nextEquipPollTime)
            {
                _nextEquipPollTime = now + 0.5f;
                _isEquippedCached = IsToolEquippedByName(ToolInternalName);
            }
            return _isEquippedCached;
        }

        /// <summary>
        /// The manager check runs first. If it returns false or throws, the tool is fetched by name
        /// and its IsEquipped is read; that fetch is answered by the alias prefix. The result is
        /// false when both fail.
        /// </summary>
        static bool IsToolEquippedByName(string name)
        {
            try { if (ToolItemManager.IsToolEquipped(name)) return true; } catch { /* no-op */ }
            try
            {
                var t = ToolItemManager.GetToolByName(name);
                if (t != null) return t.IsEquipped;
            }
            catch { /* no-op */ }
            return false;
        }

        // ---------- Reflection: GlobalSettings.Gameplay.ReaperBundlePrefab ----------
        static GameObject ResolveReaperBundlePrefab()
        {
            // Try property first, then field
            try
            {
                var t = AccessTools.TypeByName("GlobalSettings.Gameplay");
                if (t != null)
                {
                    // A static property of any visibility is tried first, then a static field of
                    // the same name. Each must be typed as a GameObject, and a null value falls
                    // through to the next option.
                    var p = t.GetProperty("ReaperBundlePrefab", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (p != null && typeof(GameObject).IsAssignableFrom(p.PropertyType))
                    {
                        var go = p.GetValue(null, null) as GameObject;
                        if (go != null) { Log?.LogInfo("[BlueReaperOnBind] Found prefab via property GlobalSettings.Gameplay.ReaperBundlePrefab."); return go; }
                    }

                    var f = t.GetField("ReaperBundlePrefab", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (f != null && typeof(GameObject).IsAssignableFrom(f.FieldType))
                    {
                        var go = f.GetValue(null) as GameObject;
                        if (go != null) { Log?.LogInfo("[BlueReaperOnBind] Found prefab via field GlobalSettings.Gameplay.ReaperBundlePrefab."); return go; }
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.LogWarning("[BlueReaperOnBind] Reflection for GlobalSettings.Gameplay.ReaperBundlePrefab failed: " + ex.Message);
            }

            // Reached when the type or both members are missing or hold null. The spawner calls
            // this once per cycle, so this warning repeats each cycle in that case.
            Log?.LogWarning("[BlueReaperOnBind] GlobalSettings.Gameplay.ReaperBundlePrefab was null or missing.");
            return null;
        }

        // ---------- Harmony helpers ----------
        static void PatchEnumerable(string methodName)
        {
            // Only methods that exist and return IEnumerable<T> are patched. Other names are
            // skipped without a log.
            var mi = AccessTools.Method(typeof(ToolItemManager), methodName);
            if (mi == null) return;
            if (mi.ReturnType.IsGenericType && mi.ReturnType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                _harmony.Patch(mi, postfix: new HarmonyMethod(typeof(BlueReaperTickerPlugin), nameof(Postfix_AppendCloneToList)));
        }

        /// <summary>
        /// Appends the clone at most once per result. Contains enumerates the original sequence,
        /// and Concat then wraps it lazily.
        /// </summary>
        static void Postfix_AppendCloneToList(ref IEnumerable<ToolItem> __result)
        {
            if (__result == null || _clonedTool == null) return;
            if (!__result.Contains(_clonedTool))
                __result = __result.Concat(new[] { _clonedTool });
        }

        static bool Prefix_GetToolByName_Alias(string name, ref ToolItem __result)
        {
            // The clone's name is ToolInternalName, set in TryCreateClone. Any other name reaches
            // the original method.
            if (_clonedTool != null && string.Equals(name, _clonedTool.name, StringComparison.Ordinal))
            {
                __result = _clonedTool;
                return false; // skip original
            }
            return true;
        }

        /// <summary>
        /// Walks the private toolItems field to its container, then to a List property typed
        /// exactly List&lt;ToolItem&gt;. A missing step returns false. The Contains check means
        /// repeated calls add the clone once and return false afterwards.
        /// </summary>
        static bool EnsureCloneInToolDatabase(ToolItem clone)
        {
            if (clone == null) return false;
            try
            {
                var tim = ManagerSingleton<ToolItemManager>.Instance;
                if (tim == null) return false;

                var field = typeof(ToolItemManager).GetField("toolItems", BindingFlags.NonPublic | BindingFlags.Instance);
                var container = field != null ? field.GetValue(tim) : null;
                if (container == null) return false;

                IList list = null;
                var listProp = container.GetType().GetProperty("List", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (listProp != null && listProp.PropertyType.IsGenericType && listProp.PropertyType.GetGenericTypeDefinition() == typeof(List<>)
                    && listProp.PropertyType.GetGenericArguments()[0] == typeof(ToolItem))
                {
                    list = (IList)listProp.GetValue(container, null);
                }
                if (list == null) return false;

                bool injected = false;
                if (!list.Contains(clone))
                {
                    list.Add(clone);
                    injected = true;
                    Log?.LogInfo("[Ticker] Injected '" + clone.name + "' into ToolItemList.");
                }
                return injected;
            }
            catch (Exception ex)
            {
                Log?.LogWarning("[Ticker] EnsureCloneInToolDatabase failed: " + ex.Message);
                return false;
            }
        }

        // ---------- Clone creation ----------
        static void TryCreateClone()
        {
            // After a successful clone, later calls return at once, so patches and sprite swaps
            // are applied once per process.
            if (_clonedTool != null) return;
            try
            {
                // search for a REAL item type first (visibility/inventory expect a real slot)
                _templateTool = ToolItemManager.GetAllTools()
                                  .FirstOrDefault(t => t && t.Type == ToolItemType.Blue)
                                ?? ToolItemManager.GetAllTools()
                                  .FirstOrDefault(t => (bool)t);

                if (_templateTool == null) { Log?.LogWarning("[Ticker] No tool template found."); return; }

                _templateBasic = _templateTool as ToolItemBasic;

                _clonedTool = UnityEngine.Object.Instantiate(_templateTool);
                // Renaming the copy is what lets the GetToolByName prefix and the name-based equip
                // checks find it.
                _clonedTool.name = ToolInternalName;

                // force the cloned item to a REAL type so it can be shown in inventory
                ForceRealTypeOnClone(_clonedTool, _forcedTypeForClone);

                // Null when the clone is not a ToolItemBasic. The sprite steps below need both
                // views.
                _cloneBasic = _clonedTool as ToolItemBasic;

                // The copy only fills sprite slots the clone left empty. The disk PNG then
                // overwrites all five slots if it loads.
                if (_cloneBasic != null && _templateBasic != null)
                {
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "popupIconOverride");

                    TrySwapIconsFromDisk_SinglePng(
                        _cloneBasic,
                        "reaper_ticker_icon.png",
                        ppu: 100f
                    );
                }

                // The clone is made visible and discovered but left locked, so it appears in menus
                // only to be unlocked by UnlockSelfAndNudge.
                TrySetBoolField(_clonedTool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);
                TrySetBoolField(_clonedTool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
                TrySetBoolField(_clonedTool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, false);

                // Text and type getters are patched after the clone exists because their postfixes
                // compare against this instance.
                ApplyTextOverridesForClone(_clonedTool);
                ApplyTypeOverrideForClone(_clonedTool);

                Log?.LogInfo("[Ticker] Created tool clone from '" + _templateTool.name + "'.");
            }
            catch (Exception ex)
            {
                Log?.LogWarning("[Ticker] Clone creation failed: " + ex.Message);
                // Clearing the clone makes the next call retry from scratch.
                _clonedTool = null;
            }
        }

        /// <summary>
        /// Tries the candidate names on the runtime type first. GetField does not return private
        /// fields declared on base classes, so the loop below then walks each base type. The first
        /// ToolItemType field that accepts the value ends the search. A failing SetValue moves on
        /// to the next candidate.
        /// </summary>
        static void ForceRealTypeOnClone(ToolItem clone, ToolItemType type)
        {
            if (!clone) return;
            var t = clone.GetType();
            string[] candidates = { "type", "_type", "m_Type", "toolType", "ToolType" };

            foreach (var name in candidates)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f != null && f.FieldType == typeof(ToolItemType))
                {
                    try { f.SetValue(clone, type); }
                    catch { continue; }
                    return;
                }
            }
            for (var bt = t.BaseType; bt != null; bt = bt.BaseType)
            {
                foreach (var name in candidates)
                {
                    var f = bt.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (f != null && f.FieldType == typeof(ToolItemType))
                    {
                        try { f.SetValue(clone, type); }
                        catch { continue; }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Harmony patches methods, not instances, so these postfixes run for every tool sharing
        /// the getter. IsOurClone then limits the override to the clone.
        /// </summary>
        static void ApplyTextOverridesForClone(ToolItem clone)
        {
            if (!clone) return;

            _cloneRef = new WeakReference<ToolItem>(clone);
            if (_textPatchHarmony == null)
                _textPatchHarmony = new Harmony("com.calretec.blue.reaper.ticker.textoverride");

            Type t = clone.GetType();

            var getDN = AccessTools.PropertyGetter(t, "DisplayName");
            if (getDN != null)
                _textPatchHarmony.Patch(getDN, postfix: new HarmonyMethod(typeof(BlueReaperTickerPlugin), nameof(Postfix_DisplayName)));

            var getDesc = AccessTools.PropertyGetter(t, "Description");
            if (getDesc != null)
                _textPatchHarmony.Patch(getDesc, postfix: new HarmonyMethod(typeof(BlueReaperTickerPlugin), nameof(Postfix_Description)));

            // Taken from the ToolItem base type rather than the clone's runtime type.
            var getPopup = AccessTools.Method(typeof(ToolItem), "GetPopupName");
            if (getPopup != null)
                _textPatchHarmony.Patch(getPopup, postfix: new HarmonyMethod(typeof(BlueReaperTickerPlugin), nameof(Postfix_GetPopupName)));
        }

        static void ApplyTypeOverrideForClone(ToolItem clone)
        {
            if (!clone) return;

            if (_textPatchHarmony == null)
                _textPatchHarmony = new Harmony("com.calretec.blue.reaper.ticker.textoverride");

            var t = clone.GetType();
            // Patching the Type getter keeps the reported type Blue even where the field write in
            // ForceRealTypeOnClone found no field.
            var getType = AccessTools.PropertyGetter(t, "Type");
            if (getType != null)
                _textPatchHarmony.Patch(getType, postfix: new HarmonyMethod(typeof(BlueReaperTickerPlugin), nameof(Postfix_Type_Blue)));
        }

        // Getter postfixes
        static void Postfix_DisplayName(object __instance, ref LocalisedString __result)
        {
            if (!IsOurClone(__instance)) return;
            // If conversion fails, the game's own display name is left in place.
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
            // Popup text is a plain string, so no LocalisedString conversion is needed.
            __result = ToolDisplay.StartsWith("@@") ? ToolDisplay.Substring(2) : ToolDisplay;
        }

        static void Postfix_Type_Blue(object __instance, ref ToolItemType __result)
        {
            if (!IsOurClone(__instance)) return;
            // Reports the same type that ForceRealTypeOnClone wrote to the clone's field.
            __result = _forcedTypeForClone;
        }

        static bool IsOurClone(object inst)
        {
            if (_cloneRef == null) return false;
            // Reference equality only. Once the weak target is collected, no instance matches.
            return _cloneRef.TryGetTarget(out var clone) && inst == (object)clone;
        }

        /// <summary>
        /// Three strategies are tried in order: an implicit conversion from string, a (string,
        /// string) constructor given an empty string and then the raw text, and a parameterless
        /// constructor followed by setting Key and Sheet fields. It returns false if none exist or
        /// one throws, and the caller then keeps the original value.
        /// </summary>
        static bool TryMakeLocalisedString(string raw, out LocalisedString result)
        {
            var t = typeof(LocalisedString);
            result = default;
            try
            {
                var impl = t.GetMethod("op_Implicit", BindingFlags.Public | BindingFlags.Static, null,
                                       new[] { typeof(string) }, null);
                if (impl != null) { result = (LocalisedString)impl.Invoke(null, new object[] { raw }); return true; }

                var ctor2 = t.GetConstructor(new[] { typeof(string), typeof(string) });
                if (ctor2 != null) { result = (LocalisedString)ctor2.Invoke(new object[] { "", raw }); return true; }

                var ctor0 = t.GetConstructor(Type.EmptyTypes);
                if (ctor0 != null)
                {
                    // Invoke returns a boxed object, so SetValue on the fields below changes that
                    // box before it is cast to the result.
                    var obj = ctor0.Invoke(null);
                    var keyF = t.GetField("Key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var sheetF = t.GetField("Sheet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (keyF != null) keyF.SetValue(obj, raw);
                    if (sheetF != null) sheetF.SetValue(obj, "");
                    result = (LocalisedString)obj;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log?.LogWarning("[Ticker] LocalisedString conversion failed: " + ex.Message);
            }
            return false;
        }

        // ---------- Small reflection helpers ----------
        static void CopySpriteField(object dst, object src, string field)
        {
            // Looks up only non-public instance fields on the destination type and reads the
            // source through the same FieldInfo. A source of an unrelated type throws here, and
            // the catch swallows it.
            var t = dst.GetType();
            var f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null || f.FieldType != typeof(Sprite)) return;
            try
            {
                var srcVal = (Sprite)f.GetValue(src);
                var dstVal = (Sprite)f.GetValue(dst);
                // Only an empty destination slot is filled, so sprites the clone already holds are
                // kept.
                if (dstVal == null && srcVal != null) f.SetValue(dst, srcVal);
            }
            catch { /* no-op */ }
        }

        /// <summary>
        /// Sets every listed name that exists as a bool field, not only the first match.
        /// </summary>
        static void TrySetBoolField(object obj, string[] names, bool value)
        {
            if (obj == null) return;
            var t = obj.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                var f = t.GetField(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(bool))
                {
                    try { f.SetValue(obj, value); } catch { /* no-op */ }
                }
            }
        }

        /// <summary>
        /// Calls the game's unlock methods, then writes the flag fields directly. The direct writes
        /// run even when those calls throw.
        /// </summary>
        static void TryUnlock(ToolItem tool)
        {
            try
            {
                tool.SetUnlockedTestsComplete();
                tool.Unlock(null, ToolItem.PopupFlags.Instant); // 0x3
            }
            catch { /* no-op */ }

            TrySetBoolField(tool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, true);
            TrySetBoolField(tool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
            TrySetBoolField(tool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);
        }

        static void TrySendEquippedChangedEvent(bool v)
        {
            try
            {
                // The single-bool overload is looked up first, then any method with that name. The
                // argument is passed only if the found method takes one parameter. An ambiguous
                // match throws and is caught.
                var sendMethod = typeof(ToolItemManager).GetMethod("SendEquippedChangedEvent",
                                BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(bool) }, null)
                         ?? typeof(ToolItemManager).GetMethod("SendEquippedChangedEvent",
                                BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
                sendMethod?.Invoke(null, sendMethod.GetParameters().Length == 1 ? new object[] { v } : null);
            }
            catch { /* no-op */ }
        }

        static void TryShowQueuedReminder()
        {
            try
            {
                // Same lookup as above, with the parameterless overload looked up first.
                var m = typeof(ToolItemManager).GetMethod("ShowQueuedReminder",
                        BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null)
                     ?? typeof(ToolItemManager).GetMethod("ShowQueuedReminder",
                        BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
                m?.Invoke(null, null);
            }
            catch { /* no-op */ }
        }

        static void TrySetNextOpenToolsPane()
        {
            try
            {
                var m = typeof(InventoryPaneList).GetMethod("SetNextOpen", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
                m?.Invoke(null, new object[] { "Tools" });
            }
            catch { /* no-op */ }
        }

        // ---------- Icons & internal fields ----------
        static Sprite LoadSpriteFromPng(string fullPath, float ppu = 100f, Vector2? pivot01 = null)
        {
            // Returns null for a missing file, an undecodable image or any exception. The 2×2
            // texture is a placeholder that LoadImage resizes. A 200×100 image at ppu 100 becomes
            // a 2×1 world-unit sprite with a centred pivot.
            try
            {
                if (!File.Exists(fullPath)) return null;

                // Read and decoded at once during clone creation: a WWW load can need frames that
                // a wait here would block. An unreadable PNG yields no sprite.
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(File.ReadAllBytes(fullPath))) return null;

                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                var rect = new Rect(0, 0, tex.width, tex.height);
                var piv = pivot01 ?? new Vector2(0.5f, 0.5f);
                var sprite = Sprite.Create(tex, rect, piv, ppu);
                sprite.name = Path.GetFileName(fullPath) + "_Sprite";
                return sprite;
            }
            catch { return null; }
        }

        static void TrySetPrivateSpriteField(object obj, string field, Sprite value)
        {
            // `!value` uses Unity's bool conversion, so a destroyed sprite is also rejected.
            if (obj == null || !value) return;
            var f = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f != null && f.FieldType == typeof(Sprite))
            {
                try { f.SetValue(obj, value); }
                catch { /* no-op */ }
            }
        }

        static void TrySwapIconsFromDisk_SinglePng(ToolItemBasic tib, string fileName, float ppu = 100f)
        {
            if (!tib) return;

            // The PNG is looked up in the same folder as the plugin assembly.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(dir)) return;

            string path = Path.Combine(dir, fileName);
            var sprite = LoadSpriteFromPng(path, ppu);
            if (sprite == null) return;

            // One sprite fills all five slots, covering the inventory, HUD, poison variants and
            // popup icon.
            TrySetPrivateSpriteField(tib, "inventorySprite", sprite);
            TrySetPrivateSpriteField(tib, "inventorySpritePoison", sprite);
            TrySetPrivateSpriteField(tib, "hudSprite", sprite);
            TrySetPrivateSpriteField(tib, "hudSpritePoison", sprite);
            TrySetPrivateSpriteField(tib, "popupIconOverride", sprite);
        }

        // ============== Spawner component ==============
        sealed class ReaperTicker : MonoBehaviour
        {
            // config
            Func<bool> _isEquipped;
            /// <summary>
            /// The config fields are set once by Init. The delegates are re-read on every frame.
            /// </summary>
            Func<GameObject> _prefabGetter;
            float _interval;
            bool _unscaled;
            float _spawnRadius;
            float _yOffset;

            // runtime
            float _timer;
            const float SPAWN_INTERVAL = 10f;
            const bool USE_UNSCALED_TIME = false;
            const float SPAWN_RADIUS = 2f;
            const float Y_OFFSET = 0.25f;
            /// <summary>
            /// Together with the default 10 s interval, this gives three orbs per 10 s of equipped
            /// gameplay time.
            /// </summary>
            const int SPAWN_COUNT = 3; // how many orbs per cycle

            /// <summary>
            /// Null delegates become harmless defaults, and the interval is clamped to at least
            /// 0.25 s. The timer starts full, so the first spawn comes after one whole interval of
            /// equipped time.
            /// </summary>
            public void Init(
                Func<bool> isEquippedLazy,
                Func<GameObject> prefabGetter,
                float interval,
                bool useUnscaledTime,
                float spawnRadius,
                float yOffset)
            {
                _isEquipped = isEquippedLazy ?? (() => false);
                _prefabGetter = prefabGetter ?? (() => null);
                _interval = Mathf.Max(0.25f, interval);
                _unscaled = useUnscaledTime;
                _spawnRadius = Mathf.Max(0f, spawnRadius);
                _yOffset = yOffset;
                _timer = _interval;
            }

            void Update()
            {
                // The countdown runs only while equipped. Unequipping pauses it without resetting
                // it, and the equip state itself may lag by up to 0.5 s.
                if (!_isEquipped()) return;

                _timer -= (_unscaled ? Time.unscaledDeltaTime : Time.deltaTime);
                if (_timer > 0f) return;
                // The timer resets to the full interval rather than carrying the overshoot, so
                // long frames cause no catch-up bursts. With 0.1 s left and a 0.3 s frame, the
                // timer reaches -0.2 and then resets to 10.
                _timer = _interval;

                // The prefab is resolved by reflection on each cycle. If it is missing, the cycle
                // is skipped and the timer has already restarted.
                var prefab = ResolveReaperBundlePrefab();
                if (prefab == null) { Log?.LogWarning("[Ticker] Reaper orb prefab not found."); return; }

                // Falls back to the world origin when no hero controller exists.
                Vector3 basePos = HeroController.instance
                    ? HeroController.instance.transform.position
                    : Vector3.zero;

                for (int i = 0; i < SPAWN_COUNT; i++) // spawn a handful
                {
                    Vector2 off = _spawnRadius <= 0f
                        ? Vector2.zero
                        : UnityEngine.Random.insideUnitCircle * _spawnRadius;

                    // The z coordinate stays at the hero's depth, so orbs share its plane.
                    Vector3 pos = basePos + new Vector3(off.x, off.y + _yOffset, 0f);

                    try
                    {
                        // Each orb is guarded on its own, so one failed instantiation does not
                        // stop the rest of the cycle.
                        var go = Instantiate(prefab, pos, Quaternion.identity);
                        go.name = $"ReaperOrb_SpawnedByTicker_{i}"; // unique names
                    }
                    catch (Exception ex)
                    {
                        Log?.LogWarning("[Ticker] Instantiate failed: " + ex.Message);
                    }
                }

                Log?.LogInfo($"[Ticker] Spawned {SPAWN_COUNT} Reaper orb(s).");
            }
        }

        /// <summary>
        /// A static initializer, so it is set before TryCreateClone reads it, whatever its place in
        /// the class. The field write and the Type getter postfix both use it.
        /// </summary>
        static ToolItemType _forcedTypeForClone = ToolItemType.Blue;
    }
}
