/*
 * Clones an existing tool item into the game's tool database as a custom tool, and while that tool
 * is equipped turns a charged dash into a longer, invisible, invulnerable dash framed by flame
 * bursts. Awake creates and injects the clone, patches the tool manager so enumeration and name
 * lookup return it, installs Harmony hooks on wisp and bind methods, and after each scene load
 * attaches three components to the hero object. Charge state lives in the static PhaseStepCharge
 * class. Wisp hooks grant an untimed charge, while bind hooks and a silk-spend heuristic grant a
 * timed one. The dash watcher reads the charge at each dash start and ticks its expiry, the ring
 * indicator follows its ChargeChanged event, and Ctrl+F unlocks the clone.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using TeamCherry.Localization;

namespace PhaseStepDash
{
    /// <summary>
    /// BepInEx finds and loads the plugin through this attribute; the same GUID also names the main
    /// Harmony instance created in Awake.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class PhaseStepPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.calretec.phasestep";
        public const string PluginName = "Phase Step (Blue Dash)";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Static so that the nested static helpers and Harmony patch methods can log. It is only
        /// assigned in Awake, so code that could run earlier uses Log?. and does nothing when it is
        /// null.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Shared by PatchToolEnumerables, PatchGetToolByNameAlias and the hook installers; it must
        /// be set in Awake before any of them runs.
        /// </summary>
        private static Harmony _harmony;

        // ---- Config ----
        private readonly KeyCode _modKey = KeyCode.LeftControl;
        /// <summary>
        /// Fires only together with _modKey: Update needs the modifier held and this key pressed on
        /// the same frame.
        /// </summary>
        private readonly KeyCode _grantKey = KeyCode.F;
        private bool _grantPressed = false;

        // ---- Bind tuning ----
        private const float BIND_WINDOW_SECONDS = 10f;
        /// <summary>
        /// The bind heuristic accepts a silk drop between two frames inside BIND_SILK_COST ±
        /// BIND_SILK_TOLERANCE: with 9 and 1, drops of 8, 9 or 10 count and 7 or 11 do not. A
        /// match, like a bind end hook, grants a timed charge lasting BIND_WINDOW_SECONDS.
        /// </summary>
        private const int BIND_SILK_COST = 9;
        private const int BIND_SILK_TOLERANCE = 1;
        private const int BIND_MIN_HEAL_DELTA = 1;
        private const float BIND_HEAL_WINDOW = 1.25f;

        // ---- Tool in ToolItemManager (cloned) ----
        internal const string ToolInternalName = "Phase_Step";
        /// <summary>
        /// Returned in place of the template's text by the DisplayName and popup-name postfixes,
        /// and only for the clone instance.
        /// </summary>
        private const string ToolDisplayName = "Thread Igniter";
        /// <summary>
        /// Passed raw through TryMakeLocalisedString by the Description postfix; when no conversion
        /// route exists, the template's description stays.
        /// </summary>
        private const string ToolDesc =
            "\n A small candle, lit with wispfire. The smoke curls into frolicking figures who dance around The Father of the Flame. \n " +
            "\nAfter binding, for a brief time, dashing causes you to disappear in a gout of flame. \n";

        /// <summary>
        /// The first Blue-typed tool in the manager's list, or failing that the first live tool;
        /// the clone starts as a copy of its data.
        /// </summary>
        private static ToolItem _templateTool;     // template we cloned
        /// <summary>
        /// The single runtime clone. TryCreateClone returns early once this is set, so each scene
        /// load reuses it unless Unity's null check reports it destroyed.
        /// </summary>
        private static ToolItem _clonedTool;        // injected clone used at runtime

        // the template as a ToolItemBasic (if it is one)
        private static ToolItemBasic _templateBasic;

        /// <summary>
        /// Patched getters run for every instance of the patched type, so this reference is how the
        /// postfixes pick out the clone; holding it weakly does not keep the clone alive.
        /// </summary>
        private static WeakReference<ToolItem> _cloneRef;
        /// <summary>
        /// A second Harmony ID so that the text patches are kept apart from the main instance;
        /// created on first use.
        /// </summary>
        private static Harmony _textPatchHarmony;

        /// <summary>
        /// Loaded once from PNG files beside the DLL. A failed load leaves the field null, so the
        /// next call tries the load again.
        /// </summary>
        private static Sprite _iconNormal;
        private static Sprite _iconCharged;

        // ---- Hotkey watcher ----
        private void Update()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding both keys unlocks
            // once per press, not once per frame.
            if (Input.GetKey(_modKey) && Input.GetKeyDown(_grantKey))
                UnlockSelfAndNudge();
        }

        // ============================================================
        // Ctrl+F: PERMANENT UNLOCK ONLY.
        // No auto-equip; the player places the tool in a crest slot
        // through the inventory (vanilla pickup/place flow).
        // ============================================================
        private void UnlockSelfAndNudge()
        {
            // The clone may not exist yet if Awake ran before the manager had tools, so the hotkey
            // makes another attempt first.
            TryCreateClone();
            // Returns false both when the clone was already in the list and when injection failed,
            // so the logged flag shows whether this press added it.
            bool injected = EnsureCloneInToolDatabase(_clonedTool);

            if (_clonedTool == null)
            {
                Log?.LogWarning("[Ticker] UnlockSelf: clone not ready.");
                return;
            }

            // Safe to repeat: each unlock step is guarded, and the bool fields are only forced to
            // true again.
            TryUnlock(_clonedTool);

            Log?.LogInfo($"[Ticker] Unlocked (no auto-equip). Injected={injected}");
        }

        // Grant + unlock + auto-equip routine; not invoked by the hotkey.
        private IEnumerator GrantAndEquipRoutine()
        {
            Log?.LogInfo("[PhaseStep] Hotkey pressed: grant + unlock + AUTO-EQUIP");

            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);
            TryUnlock(_clonedTool);

            // Make sure icons are applied (if available)
            TryLoadAndApplyIcons(initial: true);

            // Wait until the game has data bound (HeroController & PlayerData)
            while (HeroController.instance == null || HeroController.instance.gameObject == null)
                yield return null;
            // Casting to object compares the raw reference, so the loop waits only for an instance
            // to exist, whatever equality operator the type defines.
            while ((object)PlayerData.instance == null)
                yield return null;

            // Ensure some visible crest is current
            if (string.IsNullOrEmpty(PlayerData.instance.CurrentCrestID))
            {
                // FirstOrDefault returns null when no crest is visible, and the as-cast also gives
                // null for a non-ToolCrest element; either case takes the else branch and ends the
                // routine.
                var crest = ToolItemManager.GetAllCrests()?.FirstOrDefault(c => c != null && c.IsVisible) as ToolCrest;
                if (crest != null)
                {
                    // AutoEquip below works against the current crest, so a crest has to be
                    // current before it is called.
                    ToolItemManager.SetEquippedCrest(crest.name);
                    Log?.LogInfo($"[PhaseStep] Current crest was empty → set to '{crest.name}'.");
                }
                else
                {
                    Log?.LogWarning("[PhaseStep] No visible crest found; cannot AutoEquip tool.");
                    // soft delay then exit
                    yield return new WaitForSecondsRealtime(0.25f);
                    _grantPressed = false;
                    yield break;
                }
            }

            // Auto-equip our tool (ToolItemManager.AutoEquip handles slot state for the current crest)
            if (_clonedTool == null)
            {
                Log?.LogWarning("[PhaseStep] Clone is null; cannot AutoEquip.");
            }
            else
            {
                try
                {
                    // A throw here is logged and the routine goes on, so the UI nudge and the
                    // final check still run.
                    ToolItemManager.AutoEquip(_clonedTool);
                    Log?.LogInfo("[PhaseStep] AutoEquip(tool) called.");
                }
                catch (Exception ex)
                {
                    Log?.LogWarning("[PhaseStep] AutoEquip failed: " + ex.Message);
                }
            }

            // Nudge manager UI (helps the Inventory refresh right away)
            try
            {
                // Raising the changed event with poolChanged set lets the inventory and HUD
                // rebuild without waiting for a later game event.
                ToolItemManager.SendEquippedChangedEvent(poolChanged: true);
                ToolItemManager.ShowQueuedReminder();
            }
            catch { /* not fatal */ }


            // Simple verification: is our tool reported as equipped for the active crest?
            bool nowEquipped = IsToolEquippedByName(ToolInternalName);
            // Goes through IsToolEquippedByName, which tries the manager's check and then the
            // tool's own IsEquipped flag.
            Log?.LogInfo(nowEquipped
                ? "[PhaseStep] Equipped 'Phase_Step' successfully via AutoEquip."
                : "[PhaseStep] AutoEquip ran but tool is not reported as equipped (check crest slot type & visibility).");

            // tiny delay so nothing else runs this frame
            yield return new WaitForSecondsRealtime(0.25f);
            _grantPressed = false;
        }

        // ============================================================
        // Awake / scene hooks
        // ============================================================
        private void Awake()
        {
            // Assigned first so that every step after it, including the audio load and hook
            // installs, can log.
            Log = Logger;
            _harmony = new Harmony(PluginGuid);

            // optional external audio
            PhaseStepExternalAudio.TryLoad(Logger, this);

            // Tool clone + injection into ToolItemManager database
            TryCreateClone();
            // The manager may not be populated this early; both calls are retried on every scene
            // load and on the hotkey.
            EnsureCloneInToolDatabase(_clonedTool);

            // Ensure the manager's enumerables include our clone (safety after hotkey)
            PatchToolEnumerables();
            // The alias prefix makes GetToolByName("Phase_Step") return the clone even when the
            // manager's own lookup would not find it.
            PatchGetToolByNameAlias();

            // Wisp spawn hooks grant the charge
            PhaseStepWispHooks.Install(_harmony, Logger);
            // Runs on every scene load: retries clone creation and injection, then starts a fresh
            // attach coroutine. Because the coroutine skips components the hero already has,
            // repeated loads never stack duplicates.
            SceneManager.sceneLoaded += (_, __) =>
            {
                TryCreateClone();
                EnsureCloneInToolDatabase(_clonedTool);
                StartCoroutine(AttachWatcherAfterHeroReady());
            };
            // Covers the scene that is already loaded when Awake runs, since sceneLoaded only
            // fires for later loads.
            StartCoroutine(AttachWatcherAfterHeroReady());

            PhaseStepBindHooks.Install(_harmony, Logger);

            Log.LogInfo("[PhaseStep] Loaded. Press Ctrl+F to grant & equip.");
        }

        /// <summary>
        /// Polls once a frame until the hero object exists, then adds the dash watcher, charge ring
        /// and bind heuristic components, each only if it is missing. If the hero is never created,
        /// the coroutine keeps waiting.
        /// </summary>
        private IEnumerator AttachWatcherAfterHeroReady()
        {
            while (HeroController.instance == null || HeroController.instance.gameObject == null)
                yield return null;

            var hero = HeroController.instance.gameObject;
            if (!hero.GetComponent<PhaseStepDashWatcher>())
                hero.AddComponent<PhaseStepDashWatcher>();
            if (!hero.GetComponent<PhaseStepChargeIndicator>())
                hero.AddComponent<PhaseStepChargeIndicator>();


            // heuristic bind watcher (silk-spend while focus-related → 10s charge)
            if (!hero.GetComponent<PhaseStepBindHeuristicWatcher>())
                hero.AddComponent<PhaseStepBindHeuristicWatcher>();
        }

        // ============================================================
        // Tool clone creation / injection
        // ============================================================
        private static void TryCreateClone()
        {
            // Makes the method idempotent; it is called from Awake, from every scene load and from
            // the hotkey.
            if (_clonedTool != null) return;

            try
            {
                // The lambda's t && uses Unity's object-to-bool test, so destroyed entries are
                // skipped. A Blue-typed tool is preferred so that the clone starts from blue-tool
                // data.
                var template = ToolItemManager.GetAllTools().FirstOrDefault(t => t && t.Type == ToolItemType.Blue);
                // A plain reference test on FirstOrDefault's result: null here means no tool
                // matched the Blue filter.
                if ((object)template == null)
                    template = ToolItemManager.GetAllTools().FirstOrDefault(t => t);

                _templateTool = template;
                if (_templateTool == null)
                {
                    Log?.LogWarning("[PhaseStep] No Tool template found.");
                    return;
                }

                _templateBasic = _templateTool as ToolItemBasic;
                // Instantiate makes a separate copy of the template, so later field and text
                // changes touch only the clone.
                _clonedTool = UnityEngine.Object.Instantiate(_templateTool);
                // This name is the key that the GetToolByName alias, IsToolEquippedByName and
                // every equip check in the components match against.
                _clonedTool.name = ToolInternalName;

                // Sets each listed name that exists as a bool field; names that are absent are
                // passed over silently.
                TrySetBoolField(_clonedTool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, true);
                TrySetBoolField(_clonedTool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
                TrySetBoolField(_clonedTool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);

                // Registers the text patches and the weak clone reference; the icons are applied
                // right after, once the clone exists.
                ApplyTextOverridesForClone(_clonedTool);
                TryLoadAndApplyIcons(initial: true);

                Log?.LogInfo($"[PhaseStep] Created tool clone from '{_templateTool.name}'.");
            }
            catch (Exception e)
            {
                Log?.LogWarning("[PhaseStep] Clone creation failed: " + e.Message);
                // Clearing the field lets the next call start over from the template instead of
                // keeping a half-set-up clone.
                _clonedTool = null;
            }
        }

        /// <summary>
        /// Patches a method only if its declared return type is built on IEnumerable&lt;&gt;,
        /// because the postfix takes ref IEnumerable&lt;ToolItem&gt;. A method that returns a list
        /// or an array fails the generic-definition check and is left alone.
        /// </summary>
        private static void PatchToolEnumerables()
        {
            var names = new[] { "GetUnlockedTools", "GetAllTools" };
            for (int i = 0; i < names.Length; i++)
            {
                var mi = AccessTools.Method(typeof(ToolItemManager), names[i]);
                if (mi == null) continue;

                if (mi.ReturnType.IsGenericType && mi.ReturnType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    _harmony.Patch(mi, postfix: new HarmonyMethod(typeof(PhaseStepPlugin), nameof(Postfix_AppendCloneToList)));
            }
        }

        private static void PatchGetToolByNameAlias()
        {
            var mi = AccessTools.Method(typeof(ToolItemManager), "GetToolByName");
            if (mi != null)
                _harmony.Patch(mi, prefix: new HarmonyMethod(typeof(PhaseStepPlugin), nameof(Prefix_GetToolByName_Alias)));
        }

        /// <summary>
        /// Example: if the manager yields [A, B], the postfix hands back [A, B, clone]. If the list
        /// the manager yields already holds the clone, for instance after EnsureCloneInToolDatabase
        /// added it, the result is left as it is, so the clone never appears twice.
        /// </summary>
        private static void Postfix_AppendCloneToList(ref IEnumerable<ToolItem> __result)
        {
            if (__result == null || _clonedTool == null) return;
            if (!__result.Contains(_clonedTool))
                __result = __result.Concat(new[] { _clonedTool });
        }

        /// <summary>
        /// Returning false skips the original method and uses __result. The name must match the
        /// clone's name exactly and with case; every other name runs the original lookup.
        /// </summary>
        private static bool Prefix_GetToolByName_Alias(string name, ref ToolItem __result)
        {
            if (_clonedTool != null && string.Equals(name, _clonedTool.name, StringComparison.Ordinal))
            {
                __result = _clonedTool;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reaches the manager singleton's private toolItems field and that object's List property
        /// by reflection, then adds the clone if it is absent. It returns true only when this call
        /// added the clone, and false on any missing piece or exception.
        /// </summary>
        private static bool EnsureCloneInToolDatabase(ToolItem clone)
        {
            if (clone == null) return false;

            try
            {
                var manager = ManagerSingleton<ToolItemManager>.Instance;
                if (manager == null) return false;

                var fiItems = typeof(ToolItemManager).GetField("toolItems", BindingFlags.Instance | BindingFlags.NonPublic);
                var items = fiItems != null ? fiItems.GetValue(manager) : null;
                if (items == null) return false;

                IList list = null;
                var piList = items.GetType().GetProperty("List", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Checks that the property is a List<ToolItem> before casting, so the IList cast
                // holds and Add receives the right element type.
                if (piList != null && piList.PropertyType.IsGenericType &&
                    piList.PropertyType.GetGenericTypeDefinition() == typeof(List<>) &&
                    piList.PropertyType.GetGenericArguments()[0] == typeof(ToolItem))
                {
                    list = (IList)piList.GetValue(items, null);
                }
                if (list == null) return false;

                // Stops duplicates, because this runs from Awake, from every scene load and from
                // the hotkey.
                if (!list.Contains(clone))
                {
                    list.Add(clone);
                    Log?.LogInfo($"[PhaseStep] Injected '{clone.name}' into ToolItemList.");
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Log?.LogWarning("[PhaseStep] EnsureCloneInToolDatabase failed: " + e.Message);
                return false;
            }
        }

        // ============================================================
        // Text overrides for the clone
        // ============================================================
        private static void ApplyTextOverridesForClone(ToolItem clone)
        {
            // Unity's bool test also turns away a destroyed clone, and in that case no patches are
            // installed.
            if (!clone) return;

            _cloneRef = new WeakReference<ToolItem>(clone);
            if (_textPatchHarmony == null)
                _textPatchHarmony = new Harmony("com.calretec.phasestep.textoverride");

            // The getters are patched on the clone's runtime type, which every tool of that type
            // shares; this is why each postfix first checks IsOurClone.
            var type = clone.GetType();

            var displayGetter = AccessTools.PropertyGetter(type, "DisplayName");
            if (displayGetter != null)
                _textPatchHarmony.Patch(displayGetter, postfix: new HarmonyMethod(typeof(PhaseStepPlugin), nameof(Postfix_DisplayName)));

            var descGetter = AccessTools.PropertyGetter(type, "Description");
            if (descGetter != null)
                _textPatchHarmony.Patch(descGetter, postfix: new HarmonyMethod(typeof(PhaseStepPlugin), nameof(Postfix_Description)));

            // Looked up on the ToolItem base type rather than the runtime type, so the postfix
            // covers the method as ToolItem declares it.
            var popupName = AccessTools.Method(typeof(ToolItem), "GetPopupName");
            if (popupName != null)
                _textPatchHarmony.Patch(popupName, postfix: new HarmonyMethod(typeof(PhaseStepPlugin), nameof(Postfix_GetPopupName)));
        }

        /// <summary>
        /// If no string-to-LocalisedString route exists, the original name is kept, not replaced
        /// with a default value.
        /// </summary>
        private static void Postfix_DisplayName(object __instance, ref LocalisedString __result)
        {
            if (!IsOurClone(__instance)) return;
            if (TryMakeLocalisedString(ToolDisplayName, out var ls)) __result = ls;
        }

        private static void Postfix_Description(object __instance, ref LocalisedString __result)
        {
            if (!IsOurClone(__instance)) return;
            if (TryMakeLocalisedString(ToolDesc, out var ls)) __result = ls;
        }

        private static void Postfix_GetPopupName(object __instance, ref string __result)
        {
            if (!IsOurClone(__instance)) return;
            __result = ToolDisplayName;
        }

        private static bool IsOurClone(object inst)
        {
            if (_cloneRef == null) return false;
            // Identity, not name: TryGetTarget fails once the clone has been collected, and
            // ReferenceEquals rules out any other instance, even one with the same name.
            return _cloneRef.TryGetTarget(out var target) && ReferenceEquals(inst, target);
        }

        private static bool TryMakeLocalisedString(string raw, out LocalisedString result)
        {
            // Tries three ways to build a LocalisedString from plain text in order, and the first
            // that exists wins: an implicit string conversion, a (sheet, key) constructor with an
            // empty sheet and the text as key, or a parameterless constructor followed by setting
            // Key and Sheet fields. It returns false if none exists or the chosen one throws.
            var t = typeof(LocalisedString);
            result = default(LocalisedString);
            try
            {
                // implicit string → LocalisedString
                var implicitOp = t.GetMethod("op_Implicit", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
                if (implicitOp != null)
                {
                    result = (LocalisedString)implicitOp.Invoke(null, new object[] { raw });
                    return true;
                }

                // (sheet, key) constructor
                var ctor = t.GetConstructor(new[] { typeof(string), typeof(string) });
                if (ctor != null)
                {
                    result = (LocalisedString)ctor.Invoke(new object[] { "", raw });
                    return true;
                }

                // parameterless constructor + Key/Sheet fields
                var emptyCtor = t.GetConstructor(Type.EmptyTypes);
                if (emptyCtor != null)
                {
                    // The fields are set on the boxed object, so writes persist even if
                    // LocalisedString is a value type; the unboxing cast below then copies the
                    // changed value out.
                    object boxed = emptyCtor.Invoke(null);
                    var fiKey = t.GetField("Key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var fiSheet = t.GetField("Sheet", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fiKey != null) fiKey.SetValue(boxed, raw);
                    if (fiSheet != null) fiSheet.SetValue(boxed, "");
                    result = (LocalisedString)boxed;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Unlike a first-match search, every listed name that exists as a bool field is set; a
        /// failing SetValue is ignored and the loop moves on.
        /// </summary>
        private static void TrySetBoolField(object obj, string[] names, bool value)
        {
            if (obj == null) return;
            var t = obj.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                var fi = t.GetField(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null && fi.FieldType == typeof(bool))
                {
                    try { fi.SetValue(obj, value); } catch { }
                }
            }
        }

        // ============================================================
        // Icons
        // ============================================================
        private static void TryLoadAndApplyIcons(bool initial)
        {
            // Without a clone there is nothing to apply the icons to, so nothing is loaded either.
            if (_clonedTool == null) return;

            if (_iconNormal == null)
                _iconNormal = LoadSpriteFromPng(Path.Combine(GetDllDir(), "phasestep_icon.png"));
            if (_iconCharged == null)
                _iconCharged = LoadSpriteFromPng(Path.Combine(GetDllDir(), "phasestep_icon_charged.png"));

            // Only the normal icon is applied here; the charged icon is swapped in later by
            // TrySwapToolIcon when an untimed charge is granted.
            if (initial) TryApplyToolSprites(_iconNormal);
        }

        private static void TryApplyToolSprites(Sprite sprite)
        {
            // A missing PNG gives a null sprite, and the clone then keeps the sprites it copied
            // from the template.
            if (_clonedTool == null || sprite == null) return;

            // The sprite fields exist only on ToolItemBasic, so a clone of any other type keeps
            // its template icons.
            var basic = _clonedTool as ToolItemBasic;
            if (basic == null) return;

            // The same sprite goes into the normal and poison variants of both the inventory and
            // HUD slots and into the popup override, so every view shows one image.
            TrySetPrivateSpriteField(basic, "inventorySprite", sprite);
            TrySetPrivateSpriteField(basic, "inventorySpritePoison", sprite);
            TrySetPrivateSpriteField(basic, "hudSprite", sprite);
            TrySetPrivateSpriteField(basic, "hudSpritePoison", sprite);
            TrySetPrivateSpriteField(basic, "popupIconOverride", sprite);

            // An equipped-changed event is raised so the HUD and inventory pick up the new sprite.
            // It marks the pool changed, as the unlock nudge does, so the inventory refreshes.
            try { ToolItemManager.SendEquippedChangedEvent(poolChanged: true); } catch { }
        }

        /// <summary>
        /// Called with true by PhaseStepCharge.Grant and with false when a timed charge expires.
        /// </summary>
        private static void TrySwapToolIcon(bool charged)
        {
            if (charged) TryApplyToolSprites(_iconCharged);
            else TryApplyToolSprites(_iconNormal);
        }

        /// <summary>
        /// Returns null if the assembly location cannot be read.
        /// </summary>
        private static string GetDllDir()
        {
            try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
            catch { return null; }
        }

        /// <summary>
        /// Returns null for an empty path, a missing file, undecodable bytes or an exception.
        /// LoadImage resizes the 2x2 placeholder texture to the image size, the rect spans the
        /// whole texture, and ppu sets world size: a 128x128 PNG at 100 pixels per unit is 1.28
        /// units wide.
        /// </summary>
        private static Sprite LoadSpriteFromPng(string fullPath, float ppu = 100f, Vector2? pivot01 = null)
        {
            try
            {
                if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return null;

                // Read and decoded at once: a WWW load can need frames that a wait here would block.
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(File.ReadAllBytes(fullPath)))
                {
                    Log?.LogWarning("[PhaseStep] PNG error: " + fullPath);
                    return null;
                }

                // Clamp stops edge pixels from wrapping around and bleeding in when the sprite is
                // sampled bilinearly.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                var rect = new Rect(0f, 0f, tex.width, tex.height);
                var pivot = pivot01 ?? new Vector2(0.5f, 0.5f);
                var sprite = Sprite.Create(tex, rect, pivot, ppu);
                sprite.name = Path.GetFileName(fullPath) + "_Sprite";
                return sprite;
            }
            catch (Exception e)
            {
                Log?.LogWarning("[PhaseStep] LoadSpriteFromPng_WWW failed: " + e);
                return null;
            }
        }

        /// <summary>
        /// Only sets a non-public instance field of type Sprite. GetField sees non-public fields
        /// declared on the runtime type itself, not private ones inherited from a base class.
        /// </summary>
        private static void TrySetPrivateSpriteField(object obj, string field, Sprite value)
        {
            if (obj == null || value == null) return;
            var fi = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi != null && fi.FieldType == typeof(Sprite))
            {
                try { fi.SetValue(obj, value); }
                catch (Exception e)
                {
                    Log?.LogWarning($"[PhaseStep] Set field '{field}' failed: " + e.Message);
                }
            }
        }

        // ============================================================
        // Equip / unlock helpers
        // ============================================================
        internal static bool IsToolEquippedByName(string name)
        {
            // Tries the manager's IsToolEquipped first. If that returns false or throws, it
            // fetches the tool by name, which for the clone's name goes through the alias prefix,
            // and reads IsEquipped. Several components call this every frame.
            try
            {
                if (ToolItemManager.IsToolEquipped(name)) return true;
            }
            catch { }

            try
            {
                var tool = ToolItemManager.GetToolByName(name);
                if (tool != null) return tool.IsEquipped;
            }
            catch { }

            return false;
        }

        private static void TryUnlock(ToolItem tool)
        {
            if (tool == null) return;

            // Each game call has its own try, so a throw from the first does not skip the second.
            // The bool fields are then forced to true whatever the calls did.
            try { tool.SetUnlockedTestsComplete(); } catch { }
            try { tool.Unlock(null, ToolItem.PopupFlags.ItemGet | ToolItem.PopupFlags.Text); } catch { }

            TrySetBoolField(tool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, true);
            TrySetBoolField(tool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
            TrySetBoolField(tool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);
        }

        /// <summary>
        /// Sets every one of the three common tint properties that the material's shader has; a
        /// shader without them is left untouched.
        /// </summary>
        private static void TrySetMaterialColor(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
        }

        /* ========== Audio one-shot one-shot (DontDestroyOnLoad & single-shot gate) ========== */
        private static class PhaseStepExternalAudio
        {
            /// <summary>
            /// Set before the first attempt, so the load runs at most once per process even when
            /// every file fails.
            /// </summary>
            private static bool _tried;
            public static AudioClip ChantDrumsClip { get; private set; }

            public static void TryLoad(ManualLogSource log, BaseUnityPlugin plugin)
            {
                if (_tried) return;
                _tried = true;

                string pluginDir = null;
                try { pluginDir = Path.GetDirectoryName(plugin.Info.Location); } catch { }
                if (string.IsNullOrEmpty(pluginDir)) { log?.LogWarning("[PhaseStep] No plugin dir; cannot load chantdrums."); return; }

                // Tried in this order, and the first file that loads becomes the clip; if all
                // three fail, the clip stays null and chant playback is skipped.
                string[] names = new[] { "chantdrums.wav", "chantdrums.ogg", "chantdrums.mp3" };
                foreach (var n in names)
                {
                    var c = LoadClip(log, Path.Combine(pluginDir, n));
                    if (c != null) { ChantDrumsClip = c; break; }
                }

                if (ChantDrumsClip) log?.LogInfo("[PhaseStep] Loaded chantdrums audio.");
                else log?.LogWarning("[PhaseStep] Could not find chantdrums.(wav/ogg/mp3) next to DLL.");
            }

            private static AudioClip LoadClip(ManualLogSource log, string path)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    AudioType t = GuessType(path);
                    string uri = "file://" + path.Replace("\\", "/");
                    // Disposed on every path; the clip taken from it stays valid.
                    using var req = UnityWebRequestMultimedia.GetAudioClip(uri, t);
                    var op = req.SendWebRequest();
                    while (!op.isDone) { /* spin-locked load (startup only) */ }
                    if (req.isNetworkError || req.isHttpError) { log?.LogWarning($"[PhaseStep] chantdrums load failed: {req.error}"); return null; }
                    return DownloadHandlerAudioClip.GetContent(req);
                }
                catch (Exception e) { log?.LogWarning($"[PhaseStep] chantdrums exception: {e.Message}"); return null; }
            }

            /// <summary>
            /// Matches by lower-cased extension; any other extension gives UNKNOWN.
            /// </summary>
            private static AudioType GuessType(string path)
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".wav") return AudioType.WAV;
                if (ext == ".ogg") return AudioType.OGGVORBIS;
                if (ext == ".mp3") return AudioType.MPEG;
                return AudioType.UNKNOWN;
            }
        }

        private static class PhaseStepAudioOneShot
        {
            /// <summary>
            /// Unscaled time at which the last clip plus its margin ends. Example: a 2.0 s clip
            /// started at t=10 sets this to 12.15, so a request at 12.05 is dropped (below 12.10)
            /// and one at 12.12 plays.
            /// </summary>
            private static float _playingUntil;
            public static void PlayChantDrumsOnce()
            {
                // With no clip loaded, timed grants run without sound.
                if (!PhaseStepExternalAudio.ChantDrumsClip) return;
                if (Time.unscaledTime < _playingUntil - 0.05f) return; // avoid double play

                var go = new GameObject("PhaseStep_ChantDrums_OneShot");
                // Kept across scene loads so that a clip is not cut off when a charge is granted
                // just before a transition; the delayed Destroy below removes it.
                UnityEngine.Object.DontDestroyOnLoad(go);

                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                // Keeps playing while the listener is paused. spatialBlend 0 makes the source
                // fully 2D, so the distance and rolloff settings do not change its volume.
                src.ignoreListenerPause = true;
                src.dopplerLevel = 0f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 1f;
                src.maxDistance = 100000f;
                src.spatialBlend = 0f;
                src.loop = false;
                src.volume = 1.0f;

                src.PlayOneShot(PhaseStepExternalAudio.ChantDrumsClip);

                // schedule destroy after clip length (with small margin)
                float len = Mathf.Max(PhaseStepExternalAudio.ChantDrumsClip.length, 0.25f) + 0.15f;
                _playingUntil = Time.unscaledTime + len;
                UnityEngine.Object.Destroy(go, len);
            }
        }

        // Detects wisps via a periodic scan (by WispFireballLight type, or by name).
        private sealed class PhaseStepWispSniffer : MonoBehaviour
        {
            // Coarse poll while equipped
            private const float SCAN_INTERVAL = 0.25f;

            // For finding things
            private const bool PROBE_LOG = true;

            /// <summary>
            /// Next unscaled time at which a scan may run; scans happen at most every SCAN_INTERVAL
            /// seconds.
            /// </summary>
            private float _nextScanAt;
            /// <summary>
            /// Instance IDs of wisp objects already counted, so each object grants at most once per
            /// scene; cleared on every scene load.
            /// </summary>
            private readonly HashSet<int> _seenGoIds = new HashSet<int>(256);
            private System.Type _wispType; // WispFireballLight (via reflection)

            private void OnEnable()
            {
                // Resolved by name at runtime; null when the type does not exist, which sends
                // Update down the name-matching path.
                _wispType = AccessTools.TypeByName("WispFireballLight");
                SceneManager.sceneLoaded += OnSceneLoaded;
            }

            private void OnDisable()
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }

            private void OnSceneLoaded(Scene s, LoadSceneMode m)
            {
                // New scene → wisps re-created. Clear seen so we can detect again.
                _seenGoIds.Clear();
                UnityEngine.Debug.Log("[PhaseStep][Probe] Scene loaded → cleared seen set.");
            }

            private void Update()
            {
                // Uses unscaled time, so scans keep their pace when the game's timescale changes.
                if (Time.unscaledTime < _nextScanAt) return;
                _nextScanAt = Time.unscaledTime + SCAN_INTERVAL;

                // Only when our tool is equipped
                if (!PhaseStepPlugin.IsToolEquippedByName(PhaseStepPlugin.ToolInternalName)) return;

                try
                {
                    if (_wispType != null)
                    {
                        // Exact type path (works even if type is in an assembly we don’t reference directly)
                        var found = Resources.FindObjectsOfTypeAll(_wispType); // no generics
                        for (int i = 0; i < found.Length; i++)
                        {
                            var comp = found[i] as Component;
                            if (!comp) continue;

                            var go = comp.gameObject;
                            if (!go || !go.scene.IsValid()) continue; // skip prefabs/templates

                            int id = go.GetInstanceID();
                            // HashSet.Add returns false for an ID already seen, so only the first
                            // sighting of each object calls Grant.
                            if (_seenGoIds.Add(id))
                            {
                                // New wisp instance
                                UnityEngine.Debug.Log("[PhaseStep][Probe] New Wisp by type: " + Hier(go));
                                PhaseStepPlugin.PhaseStepCharge.Grant(); // ONLY charge
                            }
                        }
                        // The name path runs only when the type could not be resolved, never in
                        // addition to the type path.
                        return;
                    }

                    // Name-based fallback
                    var all = Resources.FindObjectsOfTypeAll<GameObject>();
                    for (int i = 0; i < all.Length; i++)
                    {
                        var go = all[i];
                        if (!go || !go.scene.IsValid()) continue; // prefab/asset
                        var nm = go.name;
                        if (string.IsNullOrEmpty(nm)) continue;
                        var lower = nm.ToLowerInvariant();
                        // Case-insensitive substring test: for example "Wisp Lantern(Clone)" and
                        // "LanternPost" both match.
                        if (!(lower.Contains("wisp") || lower.Contains("lantern"))) continue;

                        int id = go.GetInstanceID();
                        if (_seenGoIds.Add(id))
                        {
                            UnityEngine.Debug.Log("[PhaseStep][Probe] New Wisp by name: " + Hier(go));
                            PhaseStepPlugin.PhaseStepCharge.Grant(); // ONLY charge
                        }
                    }
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[PhaseStep][Probe] Scan exception: " + ex.Message);
                }
            }

            // For human-readable hierarchy path
            private static string Hier(GameObject go)
            {
                // Walks from the object up to the root and joins the names in reverse: an object
                // "Flame" under "Wisp" under "Room" gives "Room/Wisp/Flame".
                try
                {
                    var t = go.transform;
                    var stack = new List<string>(8);
                    while (t != null) { stack.Add(t.name); t = t.parent; }
                    stack.Reverse();
                    return string.Join("/", stack.ToArray());
                }
                catch { return go ? go.name : "<null>"; }
            }
        }

        // Heuristic bind detector via silk + HeroController flags
        // Works even if our explicit hooks aren't the ones the game uses.
        private sealed class PhaseStepBindHeuristicWatcher : MonoBehaviour
        {
            /// <summary>
            /// -1 means no baseline yet; Update only records a value and skips detection while this
            /// is negative.
            /// </summary>
            private int _lastSilk = -1;

            // Reflection helpers for HeroController.playerData (currency)
            private FieldInfo _fiPlayerData;
            /// <summary>
            /// Cached once found; CachePlayerData returns early after that and does not read it
            /// again.
            /// </summary>
            private object _playerData;
            /// <summary>
            /// All fields of the cState type, read once by reflection and reused on every probe.
            /// </summary>
            private FieldInfo[] _cstateFields;

            private const bool PROBE_LOG = true; // Track HeroController things

            private void OnEnable()
            {
                // Takes a baseline at enable time, so the first frame of Update does not mistake
                // the full silk amount for a spend.
                CachePlayerData();
                // initialize silk last-seen
                _lastSilk = ReadIntFromPD(new[] { "silk", "Silk", "mp", "MP", "soul", "Soul" }, -1);
            }

            private void Update()
            {
                var hc = HeroController.instance;
                if (hc == null) return;

                // Only while equipped so it's tied to the relic
                if (!PhaseStepPlugin.IsToolEquippedByName(PhaseStepPlugin.ToolInternalName))
                    return;

                // Hook PlayerData if not cached yet
                CachePlayerData();

                // Falls back to the previous value when nothing can be read, which gives a spend
                // of 0 and no grant.
                int nowSilk = ReadIntFromPD(new[] { "silk", "Silk", "mp", "MP", "soul", "Soul" }, _lastSilk);
                if (_lastSilk < 0) { _lastSilk = nowSilk; return; }

                // Example: silk 12 last frame and 3 now gives 9, inside the 8–10 band. A gain
                // gives a negative number and never matches.
                int spent = _lastSilk - nowSilk; // positive when spending

                // Silk-spending while a "focus/bind" state is active = highly likely binding
                if (spent >= PhaseStepPlugin.BIND_SILK_COST - PhaseStepPlugin.BIND_SILK_TOLERANCE &&
                    spent <= PhaseStepPlugin.BIND_SILK_COST + PhaseStepPlugin.BIND_SILK_TOLERANCE)
                {
                    // A matching silk drop alone is not enough; some bool cState field with "bind"
                    // or "focus" in its name must also be true on the same frame.
                    if (ProbeIsBindingNow(hc))
                    {
                        PhaseStepPlugin.PhaseStepCharge.GrantTimed(PhaseStepPlugin.BIND_WINDOW_SECONDS);
                        UnityEngine.Debug.Log($"[PhaseStep][BindHeur] Silk spend {spent} while binding → grant 10s window.");
                    }
                }

                // Updated only on frames where the tool is equipped. After a stretch unequipped,
                // the first comparison covers the whole gap as if it were one frame.
                _lastSilk = nowSilk;
            }

            /// <summary>
            /// Reads the hero's playerData field by reflection. Until both the hero and the field
            /// exist, _playerData stays null and ReadIntFromPD returns its fallback.
            /// </summary>
            private void CachePlayerData()
            {
                if (_playerData != null) return;
                var hc = HeroController.instance;
                if (hc == null) return;

                if (_fiPlayerData == null)
                    _fiPlayerData = hc.GetType().GetField("playerData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                _playerData = _fiPlayerData != null ? _fiPlayerData.GetValue(hc) : null;
            }

            /// <summary>
            /// For each name in order, checks a field and then a property, and returns the first
            /// int or float value found; floats are rounded, so 8.6 gives 9.
            /// </summary>
            private int ReadIntFromPD(string[] names, int fallback)
            {
                if (_playerData == null) return fallback;
                var t = _playerData.GetType();
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        var fi = t.GetField(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (fi != null)
                        {
                            var val = fi.GetValue(_playerData);
                            if (val is int iv) return iv;
                            if (val is float f) return Mathf.RoundToInt(f);
                        }
                        var pi = t.GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (pi != null && pi.CanRead)
                        {
                            var val = pi.GetValue(_playerData, null);
                            if (val is int iv) return iv;
                            if (val is float f) return Mathf.RoundToInt(f);
                        }
                    }
                    catch { }
                }
                return fallback;
            }

            /// <summary>
            /// Scans every bool field of cState and returns true if any whose lower-cased name
            /// contains "bind" or "focus" is set. Reflection errors give false.
            /// </summary>
            private bool ProbeIsBindingNow(HeroController hc)
            {
                try
                {
                    var cs = hc.cState;
                    var t = cs.GetType();
                    if (_cstateFields == null)
                        _cstateFields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    for (int i = 0; i < _cstateFields.Length; i++)
                    {
                        var fi = _cstateFields[i];
                        if (fi.FieldType != typeof(bool)) continue;
                        var low = fi.Name.ToLowerInvariant();
                        if ((low.Contains("bind") || low.Contains("focus")) && (bool)fi.GetValue(cs))
                            return true;
                    }
                }
                catch { }
                return false;
            }
        }

        // ============================================================
        // Tool Equipped Charge = WISP 
        // Spawn/Fire → charge, NO on-screen popups.
        // ============================================================
        internal static class PhaseStepCharge
        {
            /// <summary>
            /// Whether a charge is active; the dash watcher reads this through ConsumeIfAvailable
            /// at the start of each dash.
            /// </summary>
            private static bool _has;
            /// <summary>
            /// A charge with _expireAt 0 is untimed and TickExpire leaves it alone; a positive
            /// value is the time at which a timed charge ends.
            /// </summary>
            private static float _expireAt; // 0 = no timed charge

            public static bool Has => _has;

            // Let listeners know when charge turns on/off
            public static event Action<bool> ChargeChanged;

            /// <summary>Grant a temporary charge for N seconds (e.g., after Binding).</summary>
            public static void GrantTimed(float seconds)
            {
                // Clamping to a tiny positive value keeps _expireAt above 0, so even a zero or
                // negative request stays timed and ends on the next tick.
                if (seconds <= 0f) seconds = 0.0001f;
                _has = true;
                // Scaled game time, so the window does not count down while timeScale is 0.
                // Example: GrantTimed(10) at t=30 ends the charge on the first tick at or after
                // t=40.
                _expireAt = Time.time + seconds;
                Debug.Log("[PhaseStep] Charge granted (timed).");
                PhaseStepAudioOneShot.PlayChantDrumsOnce(); // external chant on pickup
                SafeChargeChanged(true);

            }

            /// <summary>
            /// Only runs from the dash watcher's Update, so a timed charge ends only while that
            /// component is running.
            /// </summary>
            public static void TickExpire()
            {
                if (_has && _expireAt > 0f && Time.time >= _expireAt)
                {
                    _has = false;
                    _expireAt = 0f;
                    Debug.Log("[PhaseStep] Charge expired.");
                    TrySwapToolIcon(charged: false);
                    SafeChargeChanged(false);
                }
            }

            public static bool ConsumeIfAvailable()
            {
                // No consuming; we keep Has true until duration expires.
                return _has;
            }

            /// <summary>
            /// Does nothing if a charge is already active, so repeated wisp hooks in one spawn swap
            /// the icon and raise the event only once. After a timed charge expires, _expireAt is
            /// back at 0 and this grant is untimed.
            /// </summary>
            public static void Grant()
            {
                if (_has) return;
                _has = true;
                Debug.Log("[PhaseStep] Charge granted.");
                TrySwapToolIcon(charged: true);
                SafeChargeChanged(true);
            }

            /// <summary>
            /// A throwing listener stops the invocation list; catching the exception keeps it from
            /// reaching the granting code, which can be a Harmony postfix.
            /// </summary>
            private static void SafeChargeChanged(bool v)
            {
                try { ChargeChanged?.Invoke(v); } catch { /* ignore */ }
            }
        }

        internal static class PhaseStepBindHooks
        {
            /// <summary>
            /// Candidate method names looked up on the hero type at install; names that do not
            /// exist are skipped.
            /// </summary>
            private static readonly string[] StartNames = new[]
            {
                "StartBind", "BeginBind", "TryBind", "DoBind", "BindStart",
                "StartFocus", "BeginFocus"
            };

            private static readonly string[] EndNames = new[]
            {
                "EndBind", "FinishBind", "CancelBind", "StopBind",
                "EndFocus", "FinishFocus", "CancelFocus"
            };

            /// <summary>
            /// Patches every candidate name that resolves on HeroController and logs how many were
            /// patched, possibly 0. Any exception during install is logged and stops the remaining
            /// patches.
            /// </summary>
            public static void Install(Harmony h, ManualLogSource log)
            {
                try
                {
                    var hcType = AccessTools.TypeByName("HeroController");
                    if (hcType == null) { log?.LogWarning("[PhaseStep] HeroController not found for Bind hooks."); return; }

                    int patched = 0;

                    // Start
                    for (int i = 0; i < StartNames.Length; i++)
                    {
                        var mi = AccessTools.Method(hcType, StartNames[i]);
                        if (mi == null) continue;
                        h.Patch(mi, postfix: new HarmonyMethod(typeof(PhaseStepBindHooks), nameof(Post_BindStart)));
                        patched++;
                    }

                    // End (grant window)
                    for (int i = 0; i < EndNames.Length; i++)
                    {
                        var mi = AccessTools.Method(hcType, EndNames[i]);
                        if (mi == null) continue;
                        h.Patch(mi, postfix: new HarmonyMethod(typeof(PhaseStepBindHooks), nameof(Post_BindEnd)));
                        patched++;
                    }

                    log?.LogInfo($"[PhaseStep] Bind hooks installed ({patched} method(s)).");
                }
                catch (Exception e)
                {
                    log?.LogWarning("[PhaseStep] Bind hook install failed: " + e.Message);
                }
            }

            // Keep lightweight; actual state changes happen at End for best timing
            public static void Post_BindStart() { /* no-op */ }

            /// <summary>
            /// Takes no parameters, so the same postfix can be attached to each end method whatever
            /// its signature.
            /// </summary>
            public static void Post_BindEnd()
            {
                // If our tool is equipped, give a timed window
                if (PhaseStepPlugin.IsToolEquippedByName(ToolInternalName))
                    PhaseStepCharge.GrantTimed(BIND_WINDOW_SECONDS);
            }
        }

        internal static class PhaseStepWispHooks
        {
            /// <summary>
            /// Attaches one postfix to both Fire and OnEnable of the wisp type when they exist;
            /// Grant ignores the second call while a charge is active.
            /// </summary>
            public static void Install(Harmony h, ManualLogSource log)
            {
                try
                {
                    var t = AccessTools.TypeByName("WispFireballLight");
                    if (t == null) { log?.LogWarning("[PhaseStep] WispFireballLight not found; charge hook skipped."); return; }

                    var fire = AccessTools.Method(t, "Fire");
                    if (fire != null) h.Patch(fire, postfix: new HarmonyMethod(typeof(PhaseStepWispHooks), nameof(Post_WispSpawned)));

                    var onEn = AccessTools.Method(t, "OnEnable");
                    if (onEn != null) h.Patch(onEn, postfix: new HarmonyMethod(typeof(PhaseStepWispHooks), nameof(Post_WispSpawned)));

                    log?.LogInfo("[PhaseStep] Wisp spawn hooks installed.");
                }
                catch (Exception e) { log?.LogWarning("[PhaseStep] Hook install failed: " + e.Message); }
            }

            /// <summary>
            /// Grants an untimed charge only while the clone is equipped; at other times wisp
            /// activity has no effect.
            /// </summary>
            public static void Post_WispSpawned()
            {
                if (IsToolEquippedByName(ToolInternalName)) PhaseStepCharge.Grant();
            }
        }

        // Dash watcher (blue dash when charged; consume on dash)
        private sealed class PhaseStepDashWatcher : MonoBehaviour
        {
            // --- DASH/IFRAME HANDLING ---
            private const float DASH_DURATION_SCALE = 1.6f; // make your dash feel slightly longer
            private const float DASH_EXTRA_SECONDS = 0.10f; // (kept for potential future tweaks)
            /// <summary>
            /// A charged dash lasts the game's base dash length times DASH_DURATION_SCALE, capped
            /// by this value. Collisions and the mod's invulnerability stay off for
            /// INVULN_EXTRA_GRACE seconds after the dash ends.
            /// </summary>
            private const float MAX_DASH_DURATION = 0.6f;  // never exceed this
            private const bool MAKE_INVULNERABLE = true;   // no damage during the extended dash
            /// <summary>
            /// The delay after the dash ends before collisions come back and the second burst
            /// spawns.
            /// </summary>
            private const float INVULN_EXTRA_GRACE = 0.10f;  // tiny post-dash grace before clearing

            // who owns the invulnerable we set during this dash, so we don't fight the game's iframes
            private bool _ownsInvul = false;


            // Make the Knight sprite disappear for the duration of the blue dash
            private const bool MAKE_INVISIBLE_WHILE_DASHING = true;

            /// <summary>
            /// The burst spawns this far above the hero's transform position, scaled down by
            /// BURST_PREFAB_SCALE, and is destroyed after its particle lifetime or
            /// BURST_TTL_FALLBACK seconds.
            /// </summary>
            private const float BURST_Y_OFFSET = 0.5f;      // center onto knight
            private const float BURST_PREFAB_SCALE = 0.10f;  // match vanilla double-flame
            private const float BURST_TTL_FALLBACK = 1.2f;   // if we can't detect particle TTL

            /// <summary>
            /// Only the renderers this component turned off, so restoring does not enable renderers
            /// that were already off.
            /// </summary>
            private readonly List<Renderer> _hiddenRenderers = new List<Renderer>(32);
            private bool _wasDashing;
            /// <summary>
            /// Decided once at the rising edge of a dash and held until the falling edge.
            /// </summary>
            private bool _activeThisDash;     // whether we extended & consumed charge
            /// <summary>
            /// 0 means nothing is pending; otherwise the time at which collisions and
            /// invulnerability are restored after a charged dash.
            /// </summary>
            private float _restoreInvulnAt;      // re-enable collisions at this time (post-dash grace)

            // Track dash timing so we can clamp/extend gracefully
            private float _dashStartTime;
            /// <summary>
            /// Set at dash start from the probed base duration; ReassertDashDuration writes it back
            /// every frame of the dash.
            /// </summary>
            private float _dashTargetDuration;

            // Disable enemy collisions only during blue dash, then re-enable
            private Collider2D[] _enemyColliders;
            /// <summary>
            /// Saved with the enemy list so that the restore step undoes exactly the pairs that
            /// were ignored.
            /// </summary>
            private Collider2D _heroCollider;
            private bool _disabledCollisions;

            // prefer these, in order; first match by name (case-insensitive) wins
            private static readonly string[] FireFxCandidates = new[] {
    "Flint_Slate_Fire_Loop","Flintstone_Fire_Loop","Flintstone_Fire_Trail",
    "Flame_effect_generic_loop_lerp","Flame_effect_generic_loop","Hero_Fire_Aura_Loop"
};

            /// <summary>
            /// Multiplies each channel: red is raised by 20% and green and blue cut by 15%, so
            /// white (1,1,1) becomes (1.2, 0.85, 0.85).
            /// </summary>
            private static readonly Color RED_TINT_MUL = new Color(1.20f, 0.85f, 0.85f, 1f);

            /// <summary>
            /// Static, so the search runs once and every watcher instance shares its result.
            /// </summary>
            private static GameObject _cachedBurstPrefab;

            // ---------- Runtime ----------
            private void Update()
            {
                // Tick charge timer
                PhaseStepCharge.TickExpire();

                // The expiry tick above runs before this check, so timed charges expire even when
                // the hero is missing.
                var hc = HeroController.instance;
                if (hc == null || hc.gameObject == null) return;

                // Runs every frame while the clone is unequipped; each undo step is a no-op when
                // there is nothing to undo.
                if (!IsToolEquippedByName(ToolInternalName))
                {
                    // Best-effort tidy up if unequipped mid-dash
                    CleanupAll();
                    return;
                }

                // Edge detection compares this with the previous frame's value in _wasDashing, so
                // each dash is handled once at its start and once at its end.
                bool dashing = hc.cState.dashing;

                // Detect rising edge: start of a dash
                if (dashing && !_wasDashing)
                {
                    // Because the expiry tick ran earlier this frame, a charge that expires on
                    // this very frame is not used.
                    _activeThisDash = PhaseStepCharge.ConsumeIfAvailable();
                    if (_activeThisDash) OnDashStart(hc);
                }
                // Detect falling edge: end of dash
                else if (!dashing && _wasDashing)
                {
                    if (_activeThisDash) OnDashEnd(hc);
                    _activeThisDash = false;
                }

                // Reassert while still dashing with the charge active
                if (dashing && _activeThisDash)
                {
                    // Keep setting the same cap so the game’s ticker can’t end early
                    ReassertDashDuration(hc);
                }


                // Updated after the edge checks so that the next frame compares against this
                // frame's state.
                _wasDashing = dashing;

                // Re-enable collisions once dash fully ends (+ tiny grace)
                if (!dashing && _restoreInvulnAt > 0f && Time.time >= _restoreInvulnAt)
                {
                    // A charged dash ends with collisions back on, the mod's invulnerability
                    // cleared where it owns it, and a second flame burst at the hero's final
                    // position.
                    RestoreEnemyCollision();
                    SafeClearInvulIfOurs();
                    SpawnFlameBurstAtHero();
                    _restoreInvulnAt = 0f;
                }
                // Game i-frames that outlast the grace keep ours on; it is cleared once they run out.
                else if (!dashing && _restoreInvulnAt == 0f && _ownsInvul) SafeClearInvulIfOurs();
            }
            /// <summary>
            /// Undoes invulnerability, collision suppression and invisibility, then clears dash
            /// tracking so the next equip starts with no dash in progress.
            /// </summary>
            private void CleanupAll()
            {
                SafeClearInvulIfOurs();
                RestoreEnemyCollision();
                MakeHeroInvisible(false);
                _wasDashing = false;
                _activeThisDash = false;
                _restoreInvulnAt = 0f;
            }

            // ---------- Dash handlers ----------
            private void OnDashStart(HeroController hc)
            {
                // The reference time for the pinned stop time; pinning stops at _dashStartTime +
                // _dashTargetDuration.
                _dashStartTime = Time.time;
                // The charged dash runs the game's own length scaled up, never past the cap.
                _dashTargetDuration = Mathf.Min(ProbeDashBaseDuration(hc) * DASH_DURATION_SCALE, MAX_DASH_DURATION);

                // Start suppressing enemy collisions immediately
                DisableEnemyCollision();

                if (MAKE_INVULNERABLE) { SetInvulnerable(true); _ownsInvul = true; }
                if (MAKE_INVISIBLE_WHILE_DASHING) MakeHeroInvisible(true);

                // Big burst up front
                SpawnFlameBurstAtHero();
            }

            // Helper: read a float from HeroController either as a field/property with several possible names
            private static float GetAnyTimer(HeroController hc)
            {
                // Reads the first remaining-time float that exists on the hero. Failing that, it
                // turns a stop-time field into time left, clamped at 0. It returns 0 when nothing
                // is found.
                var names = new[] {
                "timeInvincible", "damageImmunityTimer",
                "invulTimer", "iFrameTimer", "hurtInvulnTime", "invincibleTime"
                };

                if (TryGetFloat(hc, names, out var val)) return val;

                // Some builds store a stop‐time instead of “time remaining”
                if (TryGetFloat(hc, new[] { "invulnStopTime", "invincibleStopTime" }, out var stopTime))
                    return Mathf.Max(0f, stopTime - Time.time);

                return 0f;
            }

            private void SafeClearInvulIfOurs()
            {
                // Clears invulnerability only if this component turned it on and no game timer
                // shows more than 0.02 s left; otherwise the flag stays owned and a later frame
                // tries again.
                var hc = HeroController.instance;
                if (!hc) return;
                if (!_ownsInvul) return;            // we didn't turn it ON
                if (GetAnyTimer(hc) > 0.02f) return;  // a real hit i-frame is still active
                SetInvulnerable(false);
                _ownsInvul = false;
            }
            /// <summary>
            /// Visibility comes back right at the falling edge, while collisions and
            /// invulnerability wait for the grace delay handled in Update.
            /// </summary>
            private void OnDashEnd(HeroController hc)
            {

                // Restore visibility immediately
                MakeHeroInvisible(false);

                // Small grace to leave dash i-frames briefly and avoid a zero-iframe window
                _restoreInvulnAt = Time.time + INVULN_EXTRA_GRACE;
            }

            // Probe the game’s base dash duration from either properties or fields:
            // dashDuration, dashTimeMax, dashMaxTime, dashTotalTime, dashStopTime
            private float ProbeDashBaseDuration(HeroController hc)
            {
                // Tries four fixed-duration names first. Next it uses a stop time, if that is
                // 0.01–1.0 s in the future. Then it estimates from a running timer, using 1.2× its
                // value clamped to 0.10–0.50 s: a timer of 0.05 gives 0.06, raised to 0.10. Last
                // it falls back to 0.18 s.
                if (TryGetFloat(hc, new[] { "dashDuration", "dashTimeMax", "dashMaxTime", "dashTotalTime" }, out var dur) && dur > 0.01f)
                    return dur;

                if (TryGetFloat(hc, new[] { "dashStopTime" }, out var stopT)) // some builds use stop time
                {
                    float remain = stopT - Time.time;
                    if (remain > 0.01f && remain < 1.0f) return remain; // rough fallback
                }
                if (TryGetFloat(hc, new[] { "dashTimer", "dashTime", "dashStateTimer", "dashElapsed" }, out var running) && running > 0.01f)
                    return Mathf.Clamp(running * 1.2f, 0.10f, 0.50f);

                return 0.18f; // safe conservative default (~vanilla dash-ish)
            }

            // Set duration fields/properties if present
            private void SetDashDurationFields(HeroController hc, float target)
            {
                // Writes the target into every duration name that exists, not only the first.
                TrySetFloat(hc, new[] { "dashDuration", "dashTimeMax", "dashMaxTime", "dashTotalTime" }, target);

                // If the game uses a stopTime approach, pin it to the dash start + target
                TrySetFloat(hc, new[] { "dashStopTime" }, _dashStartTime + target);
            }

            // Reset any running timers so the ticker actually runs the longer time
            private void ResetDashRunningTimers(HeroController hc)
            {
                // Sets every elapsed-timer name that exists back to 0.
                TrySetFloat(hc, new[] { "dashTimer", "dashTime", "dashStateTimer", "dashElapsed" }, 0f);
            }

            // If the mod sees dashing true, enforce our final cap to win against the ticker
            private void ReassertDashDuration(HeroController hc)
            {
                // Use the game's own dash stop time so there's no mismatch
                TrySetFloat(hc, new[] { "dashStopTime" }, _dashStartTime + _dashTargetDuration);

                // Only lowers the elapsed timer, never raises it. Example: a target of 0.288 s
                // gives a ceiling of 0.2304 s, so a reading of 0.25 is pulled back to 0.2304 while
                // a reading of 0.1 is left alone.
                var elapsedKeys = new[] { "dashTimer", "dashTime", "dashStateTimer", "dashElapsed" };
                if (TryGetFloat(hc, elapsedKeys, out var elapsed))
                {
                    // keep the built-in timer below 80% of the target duration
                    float stockEndElapsed = Mathf.Max(0.01f, _dashTargetDuration * 0.8f);
                    if (elapsed > stockEndElapsed)
                        TrySetFloat(hc, elapsedKeys, stockEndElapsed);
                }
                // Pin the final cap every frame so the built-in ticker can't cut us off
                SetDashDurationFields(hc, _dashTargetDuration);
            }

            // ---------- Collision suppression helpers ----------
            private void DisableEnemyCollision()
            {
                // The flag stops a second call in the same dash from collecting colliders again
                // before the restore.
                if (_disabledCollisions) return;

                // Resolve hero collider
                _heroCollider = GetHeroCollider();
                // With no hero collider, no pairs are ignored and the flag stays false, so the
                // restore has nothing to undo.
                if (!_heroCollider) return;

                // Find enemy colliders
                _enemyColliders = FindEnemyColliders();

                if (_enemyColliders != null)
                {
                    for (int i = 0; i < _enemyColliders.Length; i++)
                    {
                        var col = _enemyColliders[i];
                        if (!col) continue;

                        // Ignore collisions between hero and each enemy
                        Physics2D.IgnoreCollision(_heroCollider, col, true);
                    }
                    // FindEnemyColliders always returns an array, possibly empty, so the flag is
                    // set even when no enemies were found.
                    _disabledCollisions = true;
                }
            }

            private void RestoreEnemyCollision()
            {
                // Each pair is turned back on for the hero collider saved at disable time;
                // colliders destroyed since then are skipped by Unity's null test.
                if (!_disabledCollisions || _enemyColliders == null || !_heroCollider) return;

                for (int i = 0; i < _enemyColliders.Length; i++)
                {
                    var col = _enemyColliders[i];
                    if (!col) continue;

                    // Re-enable collisions
                    Physics2D.IgnoreCollision(_heroCollider, col, false);
                }

                _disabledCollisions = false;
                _enemyColliders = null;
            }

            // Get the main hero collider
            private Collider2D GetHeroCollider()
            {
                // Returns the hero's own Collider2D, or else the first one in its children in
                // hierarchy order, or null.
                var hc = HeroController.instance;
                if (!hc) return null;

                // Prefer a collider on the same GameObject as HeroController
                var selfCol = hc.GetComponent<Collider2D>();
                if (selfCol) return selfCol;

                // Otherwise, search children (e.g. if collider is on a sub-object)
                var childCols = hc.GetComponentsInChildren<Collider2D>();
                return (childCols != null && childCols.Length > 0) ? childCols[0] : null;
            }

            // Find colliders that belong to enemy "HealthManager" objects
            private Collider2D[] FindEnemyColliders()
            {
                // Matches the type name exactly as a string, so the class needs no compile-time
                // reference. This walks every active MonoBehaviour in the scene at each charged
                // dash start, and enemies spawned later in the dash are not covered.
                var allBehaviours = FindObjectsOfType<MonoBehaviour>();
                var list = new List<Collider2D>(128);

                for (int i = 0; i < allBehaviours.Length; i++)
                {
                    var mb = allBehaviours[i];
                    if (!mb) continue;

                    string tn = mb.GetType().Name; // e.g. HealthManager
                    if (tn != "HealthManager") continue;

                    // Grab all colliders on this object and its children
                    var cols = mb.gameObject.GetComponentsInChildren<Collider2D>(true);
                    for (int c = 0; c < cols.Length; c++)
                    {
                        var col = cols[c];
                        if (col) list.Add(col);
                    }
                }

                return list.ToArray();
            }

            // ---------- Reflection / invulnerability performance ----------
            // Set invulnerability – reflection
            private void SetInvulnerable(bool on)
            {
                // Sets a field named "invincible" on the hero and one named "invulnerable" on its
                // cState, whichever exist; a failed write is logged, not thrown.
                try
                {
                    HeroController hc = HeroController.instance;
                    if (hc == null) return;
                    FieldInfo invincibleField = hc.GetType().GetField("invincible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (invincibleField != null) invincibleField.SetValue(hc, on);

                    var cs = hc.cState;
                    FieldInfo invulnField = cs.GetType().GetField("invulnerable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (invulnField != null) invulnField.SetValue(cs, on);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[PhaseStep] Could not toggle invulnerability: " + ex.Message);
                }
            }

            // ---------- Visibility / FX ----------
            // Toggle hero visibility during dash
            private void MakeHeroInvisible(bool on)
            {
                // Turning on rebuilds the list from renderers that are currently enabled; turning
                // off re-enables only those listed and then empties the list.
                var go = HeroController.instance ? HeroController.instance.gameObject : null;
                if (go == null) return;

                if (on)
                {
                    _hiddenRenderers.Clear();
                    var rends = go.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < rends.Length; i++)
                    {
                        var r = rends[i];
                        if (!r) continue;

                        if (r.enabled)
                        {
                            r.enabled = false;
                            _hiddenRenderers.Add(r);
                        }
                    }
                    return;
                }

                // restore
                for (int i = 0; i < _hiddenRenderers.Count; i++)
                {
                    var r = _hiddenRenderers[i];
                    if (r) r.enabled = true;
                }
                _hiddenRenderers.Clear();
            }

            // Spawn a flame burst at the hero
            private void SpawnFlameBurstAtHero()
            {
                // No prefab found means no burst; the dash itself goes ahead unchanged.
                GameObject prefab = GetBurstPrefab();
                if (!prefab) return;

                var hc = HeroController.instance;
                if (!hc) return;

                Vector3 pos = hc.transform.position + new Vector3(0f, BURST_Y_OFFSET, 0f);
                // Spawned in world space, not parented to the hero, so the burst stays where the
                // dash began or ended.
                var go = Instantiate(prefab, pos, Quaternion.identity);
                go.name = "PhaseStep_Burst";

                // tiny scale, like the little double-flame
                try { go.transform.localScale *= BURST_PREFAB_SCALE; } catch { }

                // Tint it redder
                TintPrefabRedder(go, RED_TINT_MUL);

                // Make sure every emitter is on and playing
                SetAllParticleEmission(go, true);
                PlayAllParticles(go);


                // Compute once-per-clone duration, with fallback
                float ttl = ComputeParticleTTL(go, BURST_TTL_FALLBACK);

                // Single coroutine lifetime
                StartCoroutine(DestroyAfter(go, ttl));
            }

            /// <summary>
            /// Searches three sources in order: a prefab field or property on the hero, a search by
            /// high-confidence names, then the fire effect candidates. The first hit is cached;
            /// when all fail, the cache stays null and the search runs again on the next burst.
            /// </summary>
            private static GameObject GetBurstPrefab()
            {
                if (_cachedBurstPrefab) return _cachedBurstPrefab;

                // 1) HeroController-exposed takeHit prefab
                _cachedBurstPrefab = ProbeHeroDoubleFlameFX();

                string chosen;

                // 2) Global high-confidence names
                if (_cachedBurstPrefab == null)
                {
                    _cachedBurstPrefab = FindPrefabByNameAny(new[] {
                        "takeHitDoubleFlameEffectPrefab",
                        "Double_Flame", "Flame_Burst"
                    }, out chosen);
                }

                // 3) Guaranteed vanilla visuals
                if (_cachedBurstPrefab == null)
                {
                    _cachedBurstPrefab = FindPrefabByNameAny(FireFxCandidates, out chosen);
                }

                return _cachedBurstPrefab;
            }

            // Tint everything inside the FX so it’s definitely bright/red.
            private static void TintPrefabRedder(GameObject root, Color mul)
            {
                // Multiplies colours in three passes: particle start colours by gradient mode,
                // SpriteRenderer colours, then each renderer's first tint property out of
                // _BaseColor, _Color and _TintColor through a property block. A SpriteRenderer is
                // also a Renderer, so it goes through the third pass as well. Start-colour modes
                // not listed in the switch are left alone.
                if (!root) return;

                // 1) Tint particle systems
                var systems = root.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    var ps = systems[i];
                    if (!ps) continue;

                    var main = ps.main;
                    var mm = main.startColor;
                    switch (mm.mode)
                    {
                        case ParticleSystemGradientMode.Color:
                            main.startColor = new ParticleSystem.MinMaxGradient(MulColor(mm.color, mul));
                            break;
                        case ParticleSystemGradientMode.TwoColors:
                            main.startColor = new ParticleSystem.MinMaxGradient(
                                MulColor(mm.colorMin, mul), MulColor(mm.colorMax, mul));
                            break;
                        case ParticleSystemGradientMode.Gradient:
                            main.startColor = new ParticleSystem.MinMaxGradient(TintGradient(mm.gradient, mul));
                            break;
                        case ParticleSystemGradientMode.TwoGradients:
                            main.startColor = new ParticleSystem.MinMaxGradient(
                                TintGradient(mm.gradientMin, mul), TintGradient(mm.gradientMax, mul));
                            break;
                    }
                }

                // 2) Tint SpriteRenderers (2D FX)
                var srs = root.GetComponentsInChildren<SpriteRenderer>(true);
                for (int i = 0; i < srs.Length; i++)
                    if (srs[i]) srs[i].color = MulColor(srs[i].color, mul);

                // 3) Tint generic Renderers via MaterialPropertyBlock (URP/Built-in safe)
                var rnds = root.GetComponentsInChildren<Renderer>(true);
                var mpb = new MaterialPropertyBlock();
                for (int i = 0; i < rnds.Length; i++)
                {
                    var r = rnds[i];
                    if (!r || r.sharedMaterial == null) continue;

                    // GetPropertyBlock overwrites mpb with this renderer's current block, so
                    // values from the previous renderer never carry over.
                    r.GetPropertyBlock(mpb);
                    if (r.sharedMaterial.HasProperty("_BaseColor"))
                        mpb.SetColor("_BaseColor", MulColor(GetMatColor(r, "_BaseColor", Color.white), mul));
                    else if (r.sharedMaterial.HasProperty("_Color"))
                        mpb.SetColor("_Color", MulColor(GetMatColor(r, "_Color", Color.white), mul));
                    else if (r.sharedMaterial.HasProperty("_TintColor"))
                        mpb.SetColor("_TintColor", MulColor(GetMatColor(r, "_TintColor", Color.white), mul));

                    r.SetPropertyBlock(mpb);
                }
            }

            // Color and Gradient helpers
            private static Color MulColor(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);

            /// <summary>
            /// Builds a new gradient instead of editing the input. Colour keys are multiplied by
            /// mul, alpha keys by mul.a and clamped to 0–1, and the blend mode is copied. The key
            /// arrays are copies, so the source gradient is unchanged.
            /// </summary>
            private static Gradient TintGradient(Gradient g, Color mul)
            {
                if (g == null) return null;
                var ng = new Gradient();
                var colorKeys = g.colorKeys;
                for (int i = 0; i < colorKeys.Length; i++)
                {
                    var k = colorKeys[i];
                    k.color = MulColor(k.color, mul);
                    colorKeys[i] = k;
                }
                var alphaKeys = g.alphaKeys;
                for (int i = 0; i < alphaKeys.Length; i++)
                {
                    var k = alphaKeys[i];
                    k.alpha = Mathf.Clamp01(k.alpha * mul.a);
                    alphaKeys[i] = k;
                }
                ng.SetKeys(colorKeys, alphaKeys);
                ng.mode = g.mode;
                return ng;
            }

            /// <summary>
            /// Reads the shared material's value, not any property-block override, and falls back
            /// when the property is missing or reading throws.
            /// </summary>
            private static Color GetMatColor(Renderer r, string prop, Color fallback)
            {
                try
                {
                    var m = r.sharedMaterial;
                    if (m != null && m.HasProperty(prop)) return m.GetColor(prop);
                }
                catch { }
                return fallback;
            }


            // --- generic helpers ---

            private static float ComputeParticleTTL(GameObject root, float fallback)
            {
                // Per system, takes duration plus the largest start lifetime plus 0.20 s, then
                // keeps the longest across systems. For curve modes, the larger of the two
                // constants is used as the lifetime.
                float maxTTL = 0f;
                var systems = root.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    var ps = systems[i];
                    if (!ps) continue;

                    var main = ps.main;
                    float dur = main.duration; // loop length is fine
                    float life = 0f;

                    var ml = main.startLifetime; // MinMaxCurve
                    switch (ml.mode)
                    {
                        case ParticleSystemCurveMode.Constant: life = ml.constant; break;
                        case ParticleSystemCurveMode.TwoConstants: life = ml.constantMax; break;
                        default: life = Mathf.Max(ml.constant, ml.constantMax); break;
                    }

                    maxTTL = Mathf.Max(maxTTL, dur + life + 0.20f); // small safety pad
                }
                return maxTTL > 0.05f ? maxTTL : fallback;
            }

            /// <summary>
            /// WaitForSeconds counts scaled time, and the coroutine runs on this component, so it
            /// stops if the component is disabled or destroyed.
            /// </summary>
            private System.Collections.IEnumerator DestroyAfter(GameObject go, float sec)
            {
                yield return new WaitForSeconds(sec);
                if (go) Destroy(go);
            }

            // --- reflection helpers for numeric fields/properties (float only) ---

            private static bool TryGetFloat(object obj, string[] names, out float val)
            {
                // For each name, a float property is tried before a field of the same name, and
                // the first readable hit wins; an exception for one name just moves on to the
                // next.
                val = 0f;
                if (obj == null) return false;
                var t = obj.GetType();
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        var pi = t.GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (pi != null && pi.CanRead && pi.PropertyType == typeof(float))
                        {
                            val = (float)pi.GetValue(obj, null);
                            return true;
                        }
                        var fi = t.GetField(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (fi != null && fi.FieldType == typeof(float))
                        {
                            val = (float)fi.GetValue(obj);
                            return true;
                        }
                    }
                    catch { }
                }
                return false;
            }

            /// <summary>
            /// Unlike TryGetFloat, this writes every name that exists, and returns true if at least
            /// one write succeeded. A writable property takes precedence over a field of the same
            /// name.
            /// </summary>
            private static bool TrySetFloat(object obj, string[] names, float value)
            {
                if (obj == null) return false;
                bool any = false;
                var t = obj.GetType();
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        var pi = t.GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (pi != null && pi.CanWrite && pi.PropertyType == typeof(float))
                        {
                            pi.SetValue(obj, value, null);
                            any = true;
                            continue;
                        }
                        var fi = t.GetField(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (fi != null && fi.FieldType == typeof(float))
                        {
                            fi.SetValue(obj, value);
                            any = true;
                        }
                    }
                    catch { }
                }
                return any;
            }

            // Turn emission of every particle system on or off
            private static void SetAllParticleEmission(GameObject root, bool on)
            {
                // The true argument includes inactive children, so every emitter in the spawned
                // effect is switched.
                var systems = root.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    var ps = systems[i];
                    if (!ps) continue;
                    var em = ps.emission;
                    em.enabled = on;
                }
            }

            // Play every particle system
            private static void PlayAllParticles(GameObject root)
            {
                var systems = root.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    var ps = systems[i];
                    if (!ps) continue;
                    ps.Play(true);
                }
            }

            /// <summary>
            /// Two passes over all loaded objects, assets and scene objects alike: first an exact
            /// case-insensitive match for each name in order, then a substring match. Example: with
            /// "Flame_Burst" listed, an object "flame_burst" wins in the first pass before
            /// "Double_Flame(Clone)" could match in the second.
            /// </summary>
            private static GameObject FindPrefabByNameAny(string[] names, out string chosen)
            {
                chosen = null;
                try
                {
                    var objs = Resources.FindObjectsOfTypeAll<GameObject>();

                    // 1) exact match first
                    for (int i = 0; i < names.Length; i++)
                    {
                        var target = names[i];
                        for (int j = 0; j < objs.Length; j++)
                        {
                            var o = objs[j];
                            if (!o) continue;
                            if (string.Equals(o.name, target, StringComparison.OrdinalIgnoreCase))
                            {
                                chosen = o.name; // log the exact name we found
                                return o;
                            }
                        }
                    }

                    // 2) fallback: contains() match
                    for (int i = 0; i < names.Length; i++)
                    {
                        var target = names[i].ToLowerInvariant();
                        for (int j = 0; j < objs.Length; j++)
                        {
                            var o = objs[j];
                            if (!o) continue;
                            if (o.name.ToLowerInvariant().Contains(target))
                            {
                                chosen = o.name; // which candidate key actually hit
                                return o;
                            }
                        }
                    }
                }
                catch { }
                return null;
            }

            /// <summary>
            /// For each candidate name it tries a field and then a property, accepting a GameObject
            /// or a Component's gameObject; it returns null if none resolves to a live object.
            /// </summary>
            private static GameObject ProbeHeroDoubleFlameFX()
            {
                var hc = HeroController.instance;
                if (hc == null) return null;

                var t = hc.GetType();
                string[] candidateNames = new[]
                {
                    "takeHitDoubleFlameEffectPrefab",
                    "takeHitFlameEffectPrefab",
                    "doubleFlameEffectPrefab",
                    "hitDoubleFlameEffectPrefab"
                };

                // Try fields
                for (int i = 0; i < candidateNames.Length; i++)
                {
                    string nm = candidateNames[i];
                    FieldInfo fi = t.GetField(nm, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fi != null)
                    {
                        var val = fi.GetValue(hc) as GameObject;
                        if (val) return val;

                        // In some builds the field might be a Component; support it:
                        var comp = fi.GetValue(hc) as Component;
                        if (comp) return comp.gameObject;
                    }

                    // Try properties too
                    PropertyInfo pi = t.GetProperty(nm, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (pi != null && pi.CanRead)
                    {
                        var val = pi.GetValue(hc, null) as GameObject;
                        if (val) return val;

                        var comp = pi.GetValue(hc, null) as Component;
                        if (comp) return comp.gameObject;
                    }
                }

                return null;
            }


        } // Dash Ignition

        // =================================================================
        // CHARGE the game's Charm Items Indicator Style
        // =================================================================
        private sealed class PhaseStepChargeIndicator : MonoBehaviour
        {
            /// <summary>
            /// The hero transform the ring follows; null when the hero was missing at enable time,
            /// and then Update does nothing.
            /// </summary>
            private Transform _root;
            private LineRenderer _lr;
            /// <summary>
            /// Starts at the world origin, so the ring eases in from there over its first frames
            /// before settling over the hero.
            /// </summary>
            private Vector3 _anchor;                // smoothed position

            // circle visuals (hover above head)
            private const float RADIUS = 0.18f;
            private const float WIDTH = 0.03f;
            /// <summary>
            /// The ring's centre sits HOVER_Y above the anchor and bobs by ±BOB_AMP at BOB_SPEED
            /// radians per second of unscaled time.
            /// </summary>
            private const float HOVER_Y = 1.05f;  // lift above the head
            private const float BOB_AMP = 0.10f;  // subtle bob (no rotation)
            private const float BOB_SPEED = 3.0f;
            /// <summary>
            /// Light blue, slightly transparent; applied to both the material tint and the line's
            /// start and end colours.
            /// </summary>
            private static readonly Color COL = new Color(0.6f, 0.9f, 1f, 0.95f);

            private bool _subscribed;

            /// <summary>
            /// ChargeChanged is a static event, so this component subscribes on enable and
            /// unsubscribes on disable to keep calls from reaching a disabled or destroyed
            /// instance.
            /// </summary>
            private void OnEnable()
            {
                _root = HeroController.instance ? HeroController.instance.transform : null;
                EnsureCircle();

                // Subscribe to the charge setter's event
                PhaseStepCharge.ChargeChanged += OnChargeChanged;
                _subscribed = true;

                // Sync initial state
                RefreshActive();
            }

            private void OnDisable()
            {
                if (_subscribed) PhaseStepCharge.ChargeChanged -= OnChargeChanged;
                _subscribed = false;
                if (_lr) _lr.gameObject.SetActive(false);
            }

            /// <summary>
            /// Visibility is checked again every frame because equipping and unequipping raise no
            /// event here; the charge event alone would miss those changes.
            /// </summary>
            private void Update()
            {
                // pin to knight; gentle follow by lerping our anchor
                if (_root == null || _lr == null) return;

                // At 60 fps the factor is about 0.2, so the anchor closes about a fifth of the
                // remaining gap to the hero each frame.
                _anchor = Vector3.Lerp(_anchor, _root.position, Time.unscaledDeltaTime * 12f);

                // no spin; only subtle bob so the ring stays “face-on”
                float bob = Mathf.Sin(Time.unscaledTime * BOB_SPEED) * BOB_AMP;

                _lr.transform.position = _anchor + new Vector3(0f, HOVER_Y + bob, 0f);

                // Uses the first SpriteRenderer found under the hero; the +10 draws the ring above
                // it on the same sorting layer.
                var sr = HeroController.instance?.GetComponentInChildren<SpriteRenderer>();
                if (sr)
                {
                    _lr.sortingLayerID = sr.sortingLayerID;
                    _lr.sortingOrder = sr.sortingOrder + 10;
                }

                bool show = IsToolEquippedByName(ToolInternalName) && PhaseStepCharge.Has;
                if (_lr.gameObject.activeSelf != show)
                    _lr.gameObject.SetActive(show);
            }

            private void OnChargeChanged(bool has) => RefreshActive();

            private void RefreshActive()
            {
                if (_lr)
                    _lr.gameObject.SetActive(IsToolEquippedByName(ToolInternalName) && PhaseStepCharge.Has);
            }

            /// <summary>
            /// Builds the ring once as a child of this object: 64 local-space points on a circle of
            /// radius RADIUS, joined into a closed loop and drawn facing the camera. The first
            /// shader found is used, and the ring starts hidden.
            /// </summary>
            private void EnsureCircle()
            {
                if (_lr) return;

                var go = new GameObject("PhaseStep_ChargeCircle");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.zero;

                _lr = go.AddComponent<LineRenderer>();
                _lr.loop = true;
                _lr.useWorldSpace = false;               // points follow the ring's transform
                _lr.alignment = LineAlignment.View;      // faces the camera
                _lr.textureMode = LineTextureMode.Stretch;
                _lr.positionCount = 64;
                _lr.widthMultiplier = WIDTH;

                // unlit material for visibility
                var sh = Shader.Find("Universal Render Pipeline/Unlit");
                if (sh == null) sh = Shader.Find("Sprites/Default");
                if (sh == null) sh = Shader.Find("Unlit/Color");
                _lr.material = new Material(sh);
                TrySetMaterialColor(_lr.material, COL);
                _lr.startColor = COL;
                _lr.endColor = COL;

                // circle points
                float step = (Mathf.PI * 2f) / _lr.positionCount;
                for (int i = 0; i < _lr.positionCount; i++)
                {
                    float a = i * step;
                    _lr.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * RADIUS);
                }

                go.SetActive(false);
            }
        }


    } // PhaseStepPlugin
}
