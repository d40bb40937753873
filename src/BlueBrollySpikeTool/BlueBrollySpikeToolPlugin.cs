/*
 * Adds a new tool by cloning an existing tool item at startup and on each scene load, renaming it,
 * forcing its type and swapping its text and icons, and lets the player unlock it with Ctrl+K.
 * Harmony postfixes append the clone to the manager's tool enumerations, a prefix sends name
 * lookups for the clone's name to it, and getter postfixes rewrite name, description, popup name
 * and type, but only when the instance is the clone. A watcher component on the hero checks at
 * most every half second whether the clone is equipped. On each non-vertical attack press it
 * spawns a copy of a prefab found by name after a short delay, then tints it, flips it to the
 * facing side, pins it to the hero and adjusts its damage flags. Static fields hold the clone, its
 * template and the cached prefab, so TryCreateClone must run before the database injection and the
 * patches that read them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;              // عشان قراءة ملفات الصورة
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BlueBrollySpikeTool
{
    /// <summary>
    /// BepInEx reads the GUID, name and version from this attribute; the three constants below
    /// repeat the same strings and are not tied to it, so both places have to be changed together.
    /// </summary>
    [BepInPlugin("com.calretec.blue.brolly.spike", "Blue Brolly Spike Tool", "1.1.0")]
    public class BlueBrollySpikeToolPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.calretec.blue.brolly.spike";
        public const string PluginName = "Blue Brolly Spike Tool";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Static so the static patch methods and the nested components can log; it is null until
        /// Awake, which is why calls use the null-conditional operator.
        /// </summary>
        internal static ManualLogSource Log;
        internal static BlueBrollySpikeToolPlugin Instance;
        /// <summary>
        /// _harmony holds the list and lookup patches and _textHarmony holds the getter postfixes;
        /// OnDestroy unpatches both ids.
        /// </summary>
        private static Harmony _harmony, _textHarmony;

        // ---------- Public mod identity (keep stable internal name) ----------
        private const string ToolInternalName = "Blue_Brolly_Spike";
        /// <summary>
        /// Returned unchanged, spaces included, by Postfix_GetPopupName, which strips only a
        /// leading "@@" marker.
        /// </summary>
        private const string ToolDisplay = "  Merry Maker  ";
        /// <summary>
        /// Verbatim string, so the leading line break and the trailing space after the second
        /// sentence are part of the text shown.
        /// </summary>
        private const string ToolDesc =
@"
A ritual adornment stitched with thin waxen cords. Tiny candles line its edge, sputtering sparks as the wearer dances. Through motion, a reveler stokes The Flame.

When worn, horizontal attacks trail arcs of flame through the air. 
";

        // ---------- Base/cloned tool ----------
        private static ToolItem _templateTool;
        /// <summary>
        /// Stays null until TryCreateClone succeeds; once set, every later TryCreateClone returns
        /// at once, so the clone is built once per process.
        /// </summary>
        private static ToolItem _clonedTool;
        /// <summary>
        /// ToolItemBasic views of template and clone; they are null when the tool is not of that
        /// subtype, and then sprite copying and icon swapping are skipped.
        /// </summary>
        private static ToolItemBasic _templateBasic;
        private static ToolItemBasic _cloneBasic;
        /// <summary>
        /// Weak reference read by IsOurClone; it is set only in ApplyTextOverridesForClone, so the
        /// postfixes match nothing before that runs.
        /// </summary>
        private static System.WeakReference<ToolItem> _cloneRef;

        // ---------- Equip state (lazy) ----------
        private static bool _isEquippedCached;
        /// <summary>
        /// Unscaled time before which IsToolEquippedLazy returns _isEquippedCached without querying
        /// the manager.
        /// </summary>
        private static float _nextEquipPollTime;

        // ---------- Prefab ----------
        private const string PrefabNameExact = "Tool_brolly_spike";
        /// <summary>
        /// Found once by exact name and then reused; the retry time keeps a failed search from
        /// running more than once every ResolveRetrySeconds.
        /// </summary>
        private static GameObject _cachedSpikePrefab;
        private static float _nextResolveTryTime;
        private const float ResolveRetrySeconds = 5f;

        /// <summary>
        /// Update needs the modifier held and the grant key pressed in the same frame.
        /// </summary>
        private readonly KeyCode _modKey = KeyCode.LeftControl;
        private readonly KeyCode _grantKey = KeyCode.K;

        // Type forcing target
        private static ToolItemType _forcedTypeForClone = ToolItemType.Blue;

        // Light orange tint (applied after ALL spawn steps)
        internal static readonly Color SpikeTint = new Color(1f, 0.647f, 0f, 1f);

        // ============================== Lifecycle ==============================
        private void Awake()
        {
            // Assigned first so warnings logged by TryCreateClone during Awake have a logger.
            Log = Logger;
            Instance = this;

            // Two distinct ids let each set of patches be removed as a group.
            _harmony = new Harmony("com.calretec.blue.brolly.spike.core");
            _textHarmony = new Harmony("com.calretec.blue.brolly.spike.text");

            // Inject into lists/lookups
            PatchEnumerable("GetUnlockedTools");
            // PatchEnumerable only patches methods whose return type is a generic IEnumerable, so
            // a missing or differently shaped method is skipped silently.
            PatchEnumerable("GetAllTools");

            // Name alias redirect -> our clone
            _harmony.Patch(
                original: AccessTools.Method(typeof(ToolItemManager), "GetToolByName", null, null),
                prefix: new HarmonyMethod(typeof(BlueBrollySpikeToolPlugin), nameof(Prefix_GetToolByName_Alias))
            );

            // Create clone & inject into DB
            TryCreateClone();
            // At this point ToolItemManager.Instance may still be null, in which case this returns
            // false; the same call runs again on every scene load.
            EnsureCloneInToolDatabase(_clonedTool);

            // Apply visual/type overrides to our clone only
            ApplyTextOverridesForClone(_clonedTool);
            // The postfix is placed on the getter of the clone's runtime type, so every instance
            // of that type passes through it and IsOurClone filters them.
            ApplyTypeOverrideForClone(_clonedTool);

            // Scene hooks
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The hero usually does not exist yet during Awake; the coroutine waits a frame and
            // returns quietly if it is still missing.
            StartCoroutine(AttachWatcherSoon());

            Logger.LogInfo("[BrollySpike] Loaded. Ctrl+K to unlock (no auto-equip).");
        }

        private void OnDestroy()
        {
            // ReferenceEquals keeps a newer plugin instance from being cleared by an older one
            // being destroyed.
            if (ReferenceEquals(Instance, this)) Instance = null;

            SceneManager.sceneLoaded -= OnSceneLoaded;

            // Failures while unpatching are swallowed so the second Harmony instance is still
            // unpatched.
            try { _harmony?.UnpatchSelf(); } catch { }
            try { _textHarmony?.UnpatchSelf(); } catch { }
        }

        private void Update()
        {
            // GetKeyDown is true only in the frame K goes down, so holding both keys unlocks once
            // rather than every frame.
            if (Input.GetKey(_modKey) && Input.GetKeyDown(_grantKey))
                UnlockSelfAndNudge();
        }

        /// <summary>
        /// After the first scene TryCreateClone returns at once. EnsureCloneInToolDatabase adds the
        /// clone only if the manager's list lacks it, and the watcher is re-attached because the
        /// hero object may be new.
        /// </summary>
        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);
            StartCoroutine(AttachWatcherSoon());
        }

        private IEnumerator AttachWatcherSoon()
        {
            // One frame of delay so a hero created during scene load exists before it is looked
            // up.
            yield return null;

            var hero = HeroController.instance
                ? HeroController.instance.gameObject
                : GameObject.FindWithTag("Player");

            // Without a hero this scene gets no watcher; the next scene load tries again.
            if (!hero) yield break;

            // Awake and OnSceneLoaded can both start this coroutine, and this check keeps the hero
            // from getting two watchers that would each spawn a spike.
            if (!hero.GetComponent<AttackWatcher>())
            {
                // Passes the two static lookups as delegates, so the watcher always reads the
                // current equip cache and prefab cache.
                hero.AddComponent<AttackWatcher>().Init(isEquippedLazy: IsToolEquippedLazy, prefabGetter: ResolveSpikePrefab);
            }
        }

        // ============================== Equip / Unlock ==============================
        private static bool IsToolEquippedLazy()
        {
            // Unscaled time keeps the half-second throttle running while the time scale is zero.
            float now = Time.unscaledTime;
            if (now >= _nextEquipPollTime)
            {
                // A query at 10.2 seconds sets the next poll to 10.7; every call before then
                // returns the value read at 10.2.
                _nextEquipPollTime = now + 0.5f;
                _isEquippedCached = IsToolEquippedByName(ToolInternalName);
            }
            return _isEquippedCached;
        }

        /// <summary>
        /// Two lookups, each in its own try, so an exception from the first still lets the second
        /// run.
        /// </summary>
        private static bool IsToolEquippedByName(string name)
        {
            try
            {
                // 1) direct
                if (ToolItemManager.IsToolEquipped(name))
                    return true;
            }
            catch { /* ignore */ }

            try
            {
                // 2) fallback via lookup by name
                var t = ToolItemManager.GetToolByName(name);
                // GetToolByName passes through Prefix_GetToolByName_Alias, which returns the clone
                // for its exact name even when the manager's own search would not find it.
                if (t != null) return t.IsEquipped;
            }
            catch { /* ignore */ }

            // Reached when both lookups threw or when the direct check was false and no tool came
            // back.
            return false;
        }

        private void UnlockSelfAndNudge()
        {
            // Ensure clone exists & injected
            TryCreateClone();
            // injected is false both when the clone was already present and when the manager list
            // could not be reached; it is only logged.
            bool injected = EnsureCloneInToolDatabase(_clonedTool);

            // Still null when no template tool existed or cloning threw.
            if (_clonedTool == null)
            {
                Log?.LogWarning("[BrollySpike] UnlockSelf: clone not ready.");
                return;
            }

            // Clear locks/flags
            TryUnlock(_clonedTool);

            // No auto-equip. Just refresh UI/events:
            TrySendEquippedChangedEvent(true);
            // Both calls are found by reflection and are skipped without error when the manager
            // lacks them.
            TryShowQueuedReminder();

            Logger.LogInfo($"[BrollySpike] Unlocked (no auto-equip). Injected={injected}");
        }

        // ============================== Cloning (core injection) ==============================
        private static void TryCreateClone()
        {
            // Repeat calls are free after the first success.
            if (_clonedTool != null) return;

            try
            {
                // Prefers the first Blue tool, else the first non-null one. GetAllTools is patched
                // to append _clonedTool only when it is non-null, and it is null here, so the
                // clone never becomes its own template.
                _templateTool = ToolItemManager.GetAllTools()
                    .FirstOrDefault(t => t && t.Type == ToolItemType.Blue)
                    ?? ToolItemManager.GetAllTools().FirstOrDefault(t => t);

                // With no tools loaded yet the clone stays null and the next call tries again.
                if (_templateTool == null)
                {
                    Log?.LogWarning("[BrollySpike] No tool template found.");
                    return;
                }

                _templateBasic = _templateTool as ToolItemBasic;
                // Instantiate returns a separate copy of the template, so the field writes below
                // change only the clone.
                _clonedTool = UnityEngine.Object.Instantiate(_templateTool);
                // This name is the key matched by the alias prefix and passed to the equip
                // lookups.
                _clonedTool.name = ToolInternalName;

                // Writes the underlying type field; the Type getter postfix patched later reports
                // the same value on its own.
                ForceRealTypeOnClone(_clonedTool, _forcedTypeForClone);
                _cloneBasic = _clonedTool as ToolItemBasic;

                // CopySpriteField fills only sprite fields left empty on the clone; a PNG found
                // next to the plugin then overwrites all five.
                if (_cloneBasic != null && _templateBasic != null)
                {
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "popupIconOverride");

                    // replace icons from a single PNG if present
                    TrySwapIconsFromDisk_SinglePng(_cloneBasic, "brolly_spike_icon.png", 100f);
                }

                // Make visible pre-unlock inside DB
                TrySetBoolField(_clonedTool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);
                // TrySetBoolField writes every listed name that exists as a bool field, so several
                // spellings can be set at once, while absent names are ignored.
                TrySetBoolField(_clonedTool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
                // Starts locked, so the tool stays visible but unusable until TryUnlock runs from
                // Ctrl+K.
                TrySetBoolField(_clonedTool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, false);

                // Runs again in Awake after this, so the getters can receive the same postfix more
                // than once.
                ApplyTextOverridesForClone(_clonedTool);
                ApplyTypeOverrideForClone(_clonedTool);

                Log?.LogInfo($"[BrollySpike] Created tool clone from '{_templateTool.name}'.");
            }
            catch (Exception e)
            {
                // Resetting to null makes the next TryCreateClone start over instead of keeping a
                // half-configured clone.
                Log?.LogWarning($"[BrollySpike] Clone creation failed: {e.Message}");
                _clonedTool = null;
            }
        }

        /// <summary>
        /// Returns true only when the clone was added by this call; false covers already present,
        /// manager missing, unexpected field shape and exceptions.
        /// </summary>
        private static bool EnsureCloneInToolDatabase(ToolItem clone)
        {
            if (clone == null) return false;

            try
            {
                var mgr = ToolItemManager.Instance;   // <-- نستخدم الـSingleton
                if (mgr == null) return false;

                // Reaches the private toolItems field on the singleton by reflection because the
                // list is not exposed.
                var f = typeof(ToolItemManager).GetField("toolItems", BindingFlags.Instance | BindingFlags.NonPublic);
                var tic = f != null ? f.GetValue(mgr) : null;
                if (tic == null) return false;

                System.Collections.IList list = null;

                // Accepts only a property named List whose type is exactly List<ToolItem>;
                // anything else ends the injection with false.
                var prop = tic.GetType().GetProperty("List", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null && prop.PropertyType.IsGenericType &&
                    prop.PropertyType.GetGenericTypeDefinition() == typeof(List<>) &&
                    prop.PropertyType.GetGenericArguments()[0] == typeof(ToolItem))
                {
                    list = (System.Collections.IList)prop.GetValue(tic, null);
                }

                if (list == null) return false;

                bool added = false;
                // The Contains check stops repeated scene loads from adding the clone twice.
                if (!list.Contains(clone))
                {
                    list.Add(clone);
                    added = true;
                    Log?.LogInfo($"[BrollySpike] Injected '{clone.name}' into ToolItemList.");
                }
                return added;
            }
            catch (Exception e)
            {
                Log?.LogWarning($"[BrollySpike] EnsureCloneInToolDatabase failed: {e.Message}");
                return false;
            }
        }


        // ============================== Force real type on clone ==============================
        private static void ForceRealTypeOnClone(ToolItem clone, ToolItemType type)
        {
            if (!clone) return;

            var t = clone.GetType();
            // Names are tried in this order on the runtime type; the first ToolItemType field
            // whose write succeeds ends the method, and a failed write moves on to the next name.
            string[] names = { "type", "_type", "m_Type", "toolType", "ToolType" };

            foreach (var n in names)
            {
                var f = t.GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(ToolItemType))
                {
                    try { f.SetValue(clone, type); } catch { continue; }
                    return;
                }
            }

            // GetField does not return private fields declared in base classes, so each ancestor
            // type is searched in turn with the same name list.
            var bases = clone.GetType().BaseType;
            while (bases != null)
            {
                foreach (var n in names)
                {
                    var f = bases.GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null && f.FieldType == typeof(ToolItemType))
                    {
                        try { f.SetValue(clone, type); } catch { continue; }
                        return;
                    }
                }
                bases = bases.BaseType;
            }
        }

        // ============================== Visual overrides ==============================
        private static void ApplyTextOverridesForClone(ToolItem clone)
        {
            if (!clone) return;

            // A weak reference lets the postfixes recognise the clone without keeping it alive.
            _cloneRef = new WeakReference<ToolItem>(clone);

            var runtimeType = clone.GetType();

            // Getters are looked up on the clone's runtime type, so when the clone is a subtype
            // the patch lands on that type's getter.
            var mDisp = AccessTools.PropertyGetter(runtimeType, nameof(ToolItem.DisplayName));
            if (mDisp != null)
                _textHarmony.Patch(original: mDisp,
                    postfix: new HarmonyMethod(typeof(BlueBrollySpikeToolPlugin), nameof(Postfix_DisplayName)));

            var mDesc = AccessTools.PropertyGetter(runtimeType, nameof(ToolItem.Description));
            if (mDesc != null)
                _textHarmony.Patch(original: mDesc,
                    postfix: new HarmonyMethod(typeof(BlueBrollySpikeToolPlugin), nameof(Postfix_Description)));

            // GetPopupName is looked up on ToolItem itself, unlike the two property getters above.
            var mPop = AccessTools.Method(typeof(ToolItem), "GetPopupName");
            if (mPop != null)
                _textHarmony.Patch(original: mPop,
                    postfix: new HarmonyMethod(typeof(BlueBrollySpikeToolPlugin), nameof(Postfix_GetPopupName)));
        }

        private static void ApplyTypeOverrideForClone(ToolItem clone)
        {
            if (!clone) return;

            var runtimeType = clone.GetType();
            var mType = AccessTools.PropertyGetter(runtimeType, nameof(ToolItem.Type));
            if (mType != null)
                _textHarmony.Patch(original: mType,
                    postfix: new HarmonyMethod(typeof(BlueBrollySpikeToolPlugin), nameof(Postfix_Type_Blue)));
        }

        /// <summary>
        /// Identity test: false when the reference is unset or its target has been collected, so an
        /// equal-named copy never matches.
        /// </summary>
        private static bool IsOurClone(object inst)
        {
            if (_cloneRef == null) return false;
            if (!_cloneRef.TryGetTarget(out var kept)) return false;
            return ReferenceEquals(inst, kept);
        }

        /// <summary>
        /// Runs after the original getter; the result is replaced only if a LocalisedString could
        /// be built, otherwise the template's text stays.
        /// </summary>
        private static void Postfix_DisplayName(object __instance, ref LocalisedString __result)
        {
            if (!IsOurClone(__instance)) return;
            if (TryMakeLocalisedString(ToolDisplay, out var ls)) __result = ls;
        }

        private static void Postfix_Description(object __instance, ref LocalisedString __result)
        {
            if (!IsOurClone(__instance)) return;
            if (TryMakeLocalisedString(ToolDesc, out var ls)) __result = ls;
        }

        private static void Postfix_GetPopupName(object __instance, ref string __result)
        {
            if (!IsOurClone(__instance)) return;
            // With the current value, which has no "@@" prefix, the padded display string is
            // returned as is.
            __result = ToolDisplay.StartsWith("@@") ? ToolDisplay.Substring(2) : ToolDisplay;
        }

        private static void Postfix_Type_Blue(object __instance, ref ToolItemType __result)
        {
            if (!IsOurClone(__instance)) return;
            // Keeps the reported type in line with the field written by ForceRealTypeOnClone.
            __result = _forcedTypeForClone;
        }

        // helpers
        private static bool TryMakeLocalisedString(string raw, out LocalisedString result)
        {
            // Tries three ways of building the value in order: an implicit conversion from string,
            // a two-string constructor with an empty first argument and the raw text second, and a
            // parameterless constructor followed by writing the Key and Sheet fields.
            var t = typeof(LocalisedString);
            result = default;
            try
            {
                var miImp = t.GetMethod("op_Implicit", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (miImp != null)
                {
                    result = (LocalisedString)miImp.Invoke(null, new object[] { raw });
                    return true;
                }

                var cSS = t.GetConstructor(new[] { typeof(string), typeof(string) });
                if (cSS != null)
                {
                    // The raw text goes in as the second constructor argument.
                    result = (LocalisedString)cSS.Invoke(new object[] { "", raw });
                    return true;
                }

                var cEmpty = t.GetConstructor(Type.EmptyTypes);
                if (cEmpty != null)
                {
                    // Fields are written on the object that Invoke returned and then cast; if
                    // LocalisedString is a struct, that object is the boxed copy, so the writes
                    // carry into the result.
                    var obj = cEmpty.Invoke(null);
                    var fKey = t.GetField("Key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var fSheet = t.GetField("Sheet", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fKey != null) fKey.SetValue(obj, raw);
                    if (fSheet != null) fSheet.SetValue(obj, "");
                    result = (LocalisedString)obj;
                    return true;
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning($"[BrollySpike] LocalisedString conversion failed: {e.Message}");
            }
            // Reached when no strategy applies or one throws; callers then leave the original
            // text.
            return false;
        }

        /// <summary>
        /// The field is looked up on dst's runtime type with NonPublic only, so a public field of
        /// that name is not found and nothing is copied.
        /// </summary>
        private static void CopySpriteField(object dst, object src, string field)
        {
            var f = dst.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null || f.FieldType != typeof(Sprite)) return;

            try
            {
                var srcSp = (Sprite)f.GetValue(src);
                var dstSp = (Sprite)f.GetValue(dst);
                // The null tests use Unity's operator on Sprite, so a destroyed sprite also counts
                // as empty; a sprite already on the clone is never overwritten.
                if (dstSp == null && srcSp != null) f.SetValue(dst, srcSp);
            }
            catch { }
        }

        /// <summary>
        /// Looks only on the runtime type, so private fields declared in base classes are not
        /// found, unlike the ancestor walk in ForceRealTypeOnClone.
        /// </summary>
        private static void TrySetBoolField(object obj, string[] names, bool value)
        {
            if (obj == null) return;
            var t = obj.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                var f = t.GetField(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(bool))
                {
                    try { f.SetValue(obj, value); } catch { }
                }
            }
        }

        private static void TryUnlock(ToolItem tool)
        {
            // Both game calls share one try, so if SetUnlockedTestsComplete throws, Unlock is
            // skipped; the reflective flag writes below still run either way.
            try { tool.SetUnlockedTestsComplete(); tool.Unlock(null, ToolItem.PopupFlags.Animated | ToolItem.PopupFlags.NoBluebg); } catch { }

            TrySetBoolField(tool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, true);
            TrySetBoolField(tool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
            TrySetBoolField(tool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);
        }

        private static void TrySendEquippedChangedEvent(bool v)
        {
            try
            {
                // Prefers a one-bool overload and otherwise takes any method of that name; if
                // several overloads match the name-only lookup, the ambiguity exception is
                // swallowed.
                var mi = typeof(ToolItemManager).GetMethod("SendEquippedChangedEvent", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null)
                       ?? typeof(ToolItemManager).GetMethod("SendEquippedChangedEvent", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // The argument array follows the parameter count, so a parameterless version gets
                // null; any other shape makes Invoke throw, which is swallowed.
                mi?.Invoke(null, mi.GetParameters().Length == 1 ? new object[] { v } : null);
            }
            catch { }
        }

        private static void TryShowQueuedReminder()
        {
            try
            {
                // Same two-step lookup as TrySendEquippedChangedEvent, here preferring the
                // parameterless version.
                var mi = typeof(ToolItemManager).GetMethod("ShowQueuedReminder", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                       ?? typeof(ToolItemManager).GetMethod("ShowQueuedReminder", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                mi?.Invoke(null, null);
            }
            catch { }
        }

        // ------------------------------------------------------------
        // Disk PNG → Sprite (single file) + swap for 5 fields
        // ------------------------------------------------------------
        private static Sprite LoadSpriteFromPng(string fullPath, float ppu = 100f, Vector2? pivot01 = default)
        {
            try
            {
                // A missing file returns null, and the caller keeps the sprites copied from the
                // template.
                if (!File.Exists(fullPath)) return null;
                // Read and decoded at once: a WWW load can need frames that a wait here would block.
                var tex = new Texture2D(2, 2);
                // The 2x2 size is only a placeholder because LoadImage resizes the texture to the
                // decoded image; it returns false for data it cannot decode.
                if (!tex.LoadImage(File.ReadAllBytes(fullPath))) return null;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                // Uses the whole texture. With ppu 100 a 200-pixel-wide image is two world units
                // wide; the default pivot is the centre.
                var rect = new Rect(0, 0, tex.width, tex.height);
                var pivot = pivot01 ?? new Vector2(0.5f, 0.5f);
                var sp = Sprite.Create(tex, rect, pivot, ppu);
                sp.name = Path.GetFileName(fullPath) + "_Sprite";
                return sp;
            }
            catch { return null; }
        }

        private static void TrySetPrivateSpriteField(object obj, string field, Sprite value)
        {
            // A null sprite is ignored, so a failed load never clears a field.
            if (obj == null || value == null) return;
            var f = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f != null && f.FieldType == typeof(Sprite))
            {
                try { f.SetValue(obj, value); } catch { }
            }
        }

        /// <summary>
        /// Reads the PNG from the folder of this plugin's own assembly and writes the same sprite
        /// into all five icon fields, replacing any sprites CopySpriteField placed there.
        /// </summary>
        private static void TrySwapIconsFromDisk_SinglePng(ToolItemBasic tib, string fileName, float ppu = 100f)
        {
            if (tib == null) return;
            var dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Location can be empty for an assembly loaded from bytes, and then no icon is loaded.
            if (string.IsNullOrEmpty(dir)) return;

            var abs = Path.Combine(dir, fileName);
            var sp = LoadSpriteFromPng(abs, ppu);
            if (sp == null) return;

            TrySetPrivateSpriteField(tib, "inventorySprite", sp);
            TrySetPrivateSpriteField(tib, "inventorySpritePoison", sp);
            TrySetPrivateSpriteField(tib, "hudSprite", sp);
            TrySetPrivateSpriteField(tib, "hudSpritePoison", sp);
            TrySetPrivateSpriteField(tib, "popupIconOverride", sp);
        }

        // ============================== Utilities ==============================
        private static GameObject ResolveSpikePrefab()
        {
            // Unity's bool check treats a destroyed prefab as missing, which triggers a new
            // search.
            if (_cachedSpikePrefab) return _cachedSpikePrefab;
            // A failed search at 12 seconds blocks the next one until 17; calls in between return
            // null without scanning.
            if (Time.unscaledTime < _nextResolveTryTime) return null;
            _nextResolveTryTime = Time.unscaledTime + ResolveRetrySeconds;

            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets that are
                // not in a scene, so the prefab is found even though nothing spawned it; the first
                // exact name match wins.
                foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (!go) continue;
                    if (go.name == PrefabNameExact)
                    {
                        _cachedSpikePrefab = go;
                        Log?.LogInfo($"[BrollySpike] Using prefab: {go.name}");
                        return _cachedSpikePrefab;
                    }
                }
            }
            catch { }

            Log?.LogWarning("[BrollySpike] Prefab 'Tool_brolly_spike' not found yet (will retry).");
            return null;
        }

        private static void PatchEnumerable(string methodName)
        {
            var m = AccessTools.Method(typeof(ToolItemManager), methodName);
            if (m == null) return;
            // Only IEnumerable<> return types get the postfix, because it replaces the result with
            // another IEnumerable<ToolItem>.
            if (m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                _harmony.Patch(m, postfix: new HarmonyMethod(typeof(BlueBrollySpikeToolPlugin), nameof(Postfix_AppendCloneToList)));
        }

        // Inject clone into lists
        private static void Postfix_AppendCloneToList(ref IEnumerable<ToolItem> __result)
        {
            // Before the clone exists, or when the original returned null, the result is left
            // untouched.
            if (__result == null || _clonedTool == null) return;
            // Contains enumerates the original result once; Concat is lazy, so the clone is
            // yielded after the original items each time the caller enumerates.
            if (!__result.Contains(_clonedTool))
                __result = __result.Concat(new[] { _clonedTool });
        }

        // Name alias → clone
        private static bool Prefix_GetToolByName_Alias(string name, ref ToolItem __result)
        {
            // Exact ordinal comparison with the clone's name. Returning false skips the original
            // GetToolByName, so the manager never searches for this name itself.
            if (_clonedTool != null && string.Equals(name, _clonedTool.name, StringComparison.Ordinal))
            {
                __result = _clonedTool;
                return false;
            }
            // Any other name runs the original lookup unchanged.
            return true;
        }

        // ============================== Watcher (tint at spawn + follow) ==============================
        private sealed class AttackWatcher : MonoBehaviour
        {
            /// <summary>
            /// Delegates supplied by Init; they stay null until Init runs, so Update depends on
            /// Init being called right after AddComponent.
            /// </summary>
            private Func<bool> _isEquipped;
            private Func<GameObject> _prefabGetter;

            /// <summary>
            /// A press at 3.00 seconds spawns at about 3.20, and presses before 3.10 are ignored,
            /// so spikes from quick presses can overlap.
            /// </summary>
            private const float DelaySeconds = 0.20f;
            private const float AntiSpam = 0.10f;
            private float _nextAllowedTime;
            /// <summary>
            /// Starts facing positive, which is used until input or the hero's scale gives a
            /// direction.
            /// </summary>
            private int _lastFacing = 1;

            /// <summary>
            /// Shadows the outer SpikeTint inside this class: unqualified SpikeTint here is opaque
            /// white and is what TryTintFast receives, while the spawn code names the orange one
            /// through the outer class.
            /// </summary>
            private static readonly Color SpikeTint = new Color(1f, 1f, 1f, 1f);

            // small offset towards the facing side
            private static readonly Vector3 FollowOffset = new Vector3(0.10f, 0f, 0f);
            /// <summary>
            /// A vertical axis of -1 (a down attack) or 0.5 cancels the spawn, while 0.3 still
            /// counts as a horizontal attack.
            /// </summary>
            private const float VerticalDeadZone = 0.4f;
            private const bool StickToHero = true;

            public void Init(Func<bool> isEquippedLazy, Func<GameObject> prefabGetter)
            {
                // Null arguments become delegates that report not equipped and no prefab, so
                // Update never calls a null delegate.
                _isEquipped = isEquippedLazy ?? (() => false);
                _prefabGetter = prefabGetter ?? (() => null);
            }

            private void Update()
            {
                // The cheap cached equip check runs before any input is read.
                if (!_isEquipped()) return;
                if (!Input.GetButtonDown("Attack")) return;

                float hx = Input.GetAxisRaw("Horizontal");
                float vx = Input.GetAxisRaw("Vertical");

                if (Mathf.Abs(vx) >= VerticalDeadZone) return;   // no up/down attacks

                // The anti-spam window is measured from the last accepted press, not from the
                // spawn.
                if (Time.unscaledTime >= _nextAllowedTime)
                {
                    _nextAllowedTime = Time.unscaledTime + AntiSpam;
                    // Passes _lastFacing by ref so a direction found now is remembered for later
                    // presses without horizontal input.
                    int facing = DetermineFacing(hx, transform, ref _lastFacing);
                    StartCoroutine(SpawnAfterDelay(DelaySeconds, facing));
                }
            }

            /// <summary>
            /// With horizontal input beyond 0.01 the input's sign is used and stored. Otherwise it
            /// stores the sign of the hero's x scale and returns its opposite, so a positive scale
            /// yields -1; it falls back to the remembered value only when the scale is near zero or
            /// the hero is gone.
            /// </summary>
            private static int DetermineFacing(float inputHX, Transform hero, ref int lastFacing)
            {
                if (Mathf.Abs(inputHX) >= 0.01f)
                {
                    lastFacing = inputHX >= 0f ? 1 : -1;
                    return lastFacing;
                }
                else
                {
                    if (hero)
                    {
                        float sx = hero.localScale.x;
                        if (Mathf.Abs(sx) >= 0.001f)
                        {
                            lastFacing = sx >= 0f ? 1 : -1;
                            return -lastFacing;
                        }
                    }
                    if (lastFacing == 0) lastFacing = 1;
                    return lastFacing; // بدون إدخال: نكرّر آخر اتجاه
                }
            }

            private static int DetermineFacing(float inputHX, Transform hero)
            {
                if (Mathf.Abs(inputHX) >= 0.01f)
                    return inputHX >= 0f ? 1 : -1;

                float sx = hero ? hero.localScale.x : 1f;
                if (Mathf.Abs(sx) < 0.001f) sx = 1f;
                return sx >= 0f ? 1 : -1;
            }

            // -------- TINT (aggressive) ----------
            private static void ApplyTint(GameObject root, Color tint)
            {
                // Sets colour through every route it knows: sprite colour plus property blocks,
                // tk2d colour by reflection, particle start colour and mesh renderer property
                // blocks, each in its own try so one failure does not stop the others.
                if (!root) return;

                // Sprite renderers
                var srs = root.GetComponentsInChildren<SpriteRenderer>(true);
                // Inactive children are included, so parts enabled later by the prefab's animation
                // are tinted too.
                for (int i = 0; i < srs.Length; i++)
                {
                    var sr = srs[i];
                    try { sr.color = tint; } catch { }
                    try
                    {
                        // Setting a property name the shader does not use has no effect, so four
                        // common tint names are written to cover different shaders.
                        var mpb = new MaterialPropertyBlock();
                        sr.GetPropertyBlock(mpb);
                        mpb.SetColor("_Color", tint);
                        mpb.SetColor("_BaseColor", tint);
                        mpb.SetColor("_TintColor", tint);
                        mpb.SetColor("_Tint", tint);
                        sr.SetPropertyBlock(mpb);
                    }
                    catch { }
                }

                // tk2d sprites (via reflection, no hard dependency)
                try
                {
                    // The tk2d types are reached only by name, with no compile-time reference;
                    // when neither name resolves, this step does nothing.
                    var tk2dbase = Type.GetType("tk2dBaseSprite") ?? Type.GetType("tk2dSprite");
                    if (tk2dbase != null)
                    {
                        var tkSprites = root.GetComponentsInChildren(tk2dbase, true);
                        for (int i = 0; i < tkSprites.Length; i++)
                        {
                            var tk = tkSprites[i];
                            // Tries both the color property and a SetColor method on each
                            // component; either may exist.
                            var prop = tk2dbase.GetProperty("color", BindingFlags.Public | BindingFlags.Instance);
                            if (prop != null && prop.CanWrite) { try { prop.SetValue(tk, tint, null); } catch { } }
                            var set = tk2dbase.GetMethod("SetColor", BindingFlags.Public | BindingFlags.Instance);
                            if (set != null) { try { set.Invoke(tk, new object[] { tint }); } catch { } }
                        }
                    }
                }
                catch { }

                // Particles
                var parts = root.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < parts.Length; i++)
                {
                    try
                    {
                        // The main module is a handle to the native particle system, so setting
                        // startColor through this local copy changes the system; it affects only
                        // particles emitted afterwards.
                        var main = parts[i].main;
                        main.startColor = new ParticleSystem.MinMaxGradient(tint);
                    }
                    catch { }
                }

                // MeshRenderers (fallback)
                var mrs = root.GetComponentsInChildren<MeshRenderer>(true);
                // Mesh renderers get the same four property names as the sprite renderers above.
                for (int i = 0; i < mrs.Length; i++)
                {
                    try
                    {
                        var mr = mrs[i];
                        var mpb = new MaterialPropertyBlock();
                        mr.GetPropertyBlock(mpb);
                        mpb.SetColor("_Color", tint);
                        mpb.SetColor("_BaseColor", tint);
                        mpb.SetColor("_TintColor", tint);
                        mpb.SetColor("_Tint", tint);
                        mr.SetPropertyBlock(mpb);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Waits on unscaled time, checked once per frame, so the delay is real seconds; frames
            /// still have to advance for it to finish.
            /// </summary>
            private IEnumerator SpawnAfterDelay(float sec, int facingSign)
            {
                float end = Time.unscaledTime + sec;
                while (Time.unscaledTime < end) yield return null;

                // Can be null while ResolveSpikePrefab is inside its five-second retry window, and
                // then this press spawns nothing.
                var prefab = _prefabGetter();
                if (!prefab)
                {
                    BlueBrollySpikeToolPlugin.Log?.LogWarning("[BrollySpike] Spawn skipped: prefab missing.");
                    yield break;
                }

                Vector3 heroPos = transform.position;
                // Mirrors the follow offset by facing: facing -1 gives (-0.10, 0, 0), placing the
                // spike on the hero's left.
                Vector3 offset = new Vector3(FollowOffset.x * facingSign, FollowOffset.y, FollowOffset.z);

                GameObject go;
                try
                {
                    // The spike is spawned at the hero's position when the delay ends, not at the
                    // moment of the press.
                    go = Instantiate(prefab, heroPos + offset, Quaternion.identity);
                    go.name = prefab.name + "_Spawned";
                    ApplyTint(go, BlueBrollySpikeToolPlugin.SpikeTint);
                    // TintKeeper re-applies the orange tint for half a second, covering colour
                    // changes made by the prefab's own components after spawn.
                    go.AddComponent<TintKeeper>().Init(tint: BlueBrollySpikeToolPlugin.SpikeTint, seconds: 0.5f); // keeps re-tinting briefly
                }
                catch (Exception e)
                {
                    BlueBrollySpikeToolPlugin.Log?.LogWarning($"[BrollySpike] Instantiate failed: {e.Message}");
                    yield break;
                }

                // These steps are outside the try, so an exception here ends the coroutine after
                // the spike already exists. The follower is added before the hero collisions are
                // ignored.
                TryFlip(go, facingSign);
                TryTintFast(go, SpikeTint);
                AttachFollower(go, transform, offset);
                TryFavorEnemiesNotPlayer(go, gameObject);           // AFTER instantiation
            }

            // quick after-instantiate tint + flip for all known renderers
            private static void TryFlip(GameObject spike, int facingSign)
            {
                // Keeps the prefab's scale size and sets only the x sign, so the result is the
                // same however often it is applied.
                try
                {
                    var t = spike.transform;
                    Vector3 s = t.localScale;
                    s.x = Mathf.Abs(s.x) * (facingSign >= 0 ? 1f : -1f);
                    t.localScale = s;
                }
                catch { }
            }

            /// <summary>
            /// Unlike ApplyTint there is no try around the sprite and renderer loops, and the
            /// renderer loop covers every Renderer, sprite renderers included.
            /// </summary>
            private static void TryTintFast(GameObject root, Color tint)
            {
                // SpriteRenderer
                var srs = root.GetComponentsInChildren<SpriteRenderer>(true);
                for (int i = 0; i < srs.Length; i++) if (srs[i]) srs[i].color = tint;

                // tk2d
                try
                {
                    var tk = Type.GetType("tk2dSprite");
                    if (tk != null)
                    {
                        var comps = root.GetComponentsInChildren(tk, true);
                        var prop = tk.GetProperty("color", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        if (prop != null) for (int i = 0; i < comps.Length; i++) if (comps[i] != null) prop.SetValue(comps[i], tint, null);
                    }
                }
                catch { }

                // Renderer + MPB
                var rens = root.GetComponentsInChildren<Renderer>(true);
                // One block is reused: GetPropertyBlock overwrites it with each renderer's current
                // values before the two colours are set, so nothing carries over between
                // renderers.
                var mpb = new MaterialPropertyBlock();
                for (int i = 0; i < rens.Length; i++)
                {
                    var r = rens[i]; if (!r) continue;
                    r.GetPropertyBlock(mpb);
                    mpb.SetColor("_Color", tint);
                    mpb.SetColor("_TintColor", tint);
                    r.SetPropertyBlock(mpb);
                }
            }

            private static void AttachFollower(GameObject spike, Transform hero, Vector3 lockedOffset)
            {
                try
                {
                    spike.AddComponent<FollowHeroLock>().Init(hero, lockedOffset);
                }
                catch { }
            }

            /// <summary>
            /// Works in two passes: physics collisions between spike and hero colliders are
            /// switched off, then any DamageEnemies component gets its flags set by field name.
            /// </summary>
            private static void TryFavorEnemiesNotPlayer(GameObject spike, GameObject hero)
            {
                // 0) ignore collisions between spike colliders and hero colliders
                try
                {
                    // Without a hero the array is empty and no collision pair is ignored.
                    var heroCols = hero ? hero.GetComponentsInChildren<Collider2D>(true) : Array.Empty<Collider2D>();
                    var spikeCols = spike.GetComponentsInChildren<Collider2D>(true);
                    for (int i = 0; i < spikeCols.Length; i++)
                    {
                        var sc = spikeCols[i];
                        if (!sc) continue;
                        for (int j = 0; j < heroCols.Length; j++)
                        {
                            var hc = heroCols[j];
                            if (!hc) continue;
                            // One call per pair, so 3 spike colliders and 4 hero colliders make 12
                            // calls; colliders added to either object later are not covered.
                            Physics2D.IgnoreCollision(sc, hc, true);
                        }
                    }
                }
                catch { }

                // 1) ضبط حقل DamageEnemies لو مربوط
                try
                {
                    // Components are matched by the short type name only, with no reference to the
                    // type itself, so a type in any namespace with that name is changed.
                    var comps = spike.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < comps.Length; i++)
                    {
                        var c = comps[i]; if (!c) continue;
                        var t = c.GetType();
                        if (t.Name != "DamageEnemies") continue;

                        SetFieldIfExists(t, c, "isHeroDamage", false);     // ما يعتبرها ضرر للبطل
                        SetFieldIfExists(t, c, "onlyDamageEnemies", true); // رسميًا “يضرب الأعداء فقط”
                        SetFieldIfExists(t, c, "onlyDamageEnemiesChance", 100); // إجبار 100%
                    }
                }
                catch { }
            }

            /// <summary>
            /// يضبط أي حقل موجود (حتى لو غير عام) بأول توافق: bool/int/float.
            /// </summary>

            private static void SetFieldIfExists(Type t, object obj, string field, object value)
            {
                try
                {
                    // Looks on the component's runtime type; private fields declared in its base
                    // classes are not found and are skipped.
                    var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f == null) return;

                    // لو النوع مختلف، حاول تحويل بسيط
                    if (!f.FieldType.IsAssignableFrom(value.GetType()))
                    {
                        // Only int to float and float to int are converted; for example a bool
                        // value for an int field leaves the field unchanged.
                        if (f.FieldType == typeof(int) && value is float ff) value = (int)ff;
                        else if (f.FieldType == typeof(float) && value is int ii) value = (float)ii;
                        else return; // ما فينا نحول
                    }

                    // A null value would throw at value.GetType() above; that exception and any
                    // failed write are swallowed.
                    f.SetValue(obj, value);
                }
                catch { }
            }

            // ---------- Keep tint through a few frames ----------
            private sealed class TintKeeper : MonoBehaviour
            {
                /// <summary>
                /// Colour to re-apply and the unscaled time at which re-applying stops.
                /// </summary>
                private Color _tint;
                private float _until;

                public void Init(Color tint, float seconds)
                {
                    _tint = tint;
                    // At least 0.01 seconds, so a zero or negative duration still keeps the tint
                    // for about a frame.
                    _until = Time.unscaledTime + Mathf.Max(0.01f, seconds);
                    // Applies once at once so the first rendered frame already shows the tint.
                    BlueBrollySpikeToolPlugin.AttackWatcher.ApplyTint(gameObject, _tint);
                }

                /// <summary>
                /// Runs in LateUpdate, after the Update calls of the spike's own components, so
                /// colours set there are overwritten before rendering.
                /// </summary>
                private void LateUpdate()
                {
                    // Removes only this component; the spike and its last tint remain.
                    if (Time.unscaledTime > _until) { Destroy(this); return; }
                    BlueBrollySpikeToolPlugin.AttackWatcher.ApplyTint(gameObject, _tint);
                }
            }

            private sealed class FollowHeroLock : MonoBehaviour
            {
                /// <summary>
                /// The hero transform and the offset fixed at spawn; the offset keeps the
                /// spawn-time facing even if the hero turns.
                /// </summary>
                private Transform _target;
                private Vector3 _offset;

                public void Init(Transform target, Vector3 offset)
                {
                    _target = target;
                    _offset = offset;
                }

                /// <summary>
                /// LateUpdate places the spike after the hero has moved this frame, so it does not
                /// lag a frame behind.
                /// </summary>
                private void LateUpdate()
                {
                    // When the hero is destroyed this component removes itself and the spike stays
                    // at its last position.
                    if (!_target) { Destroy(this); return; }
                    transform.position = _target.position + _offset;
                }
            }
        }
    }
}
