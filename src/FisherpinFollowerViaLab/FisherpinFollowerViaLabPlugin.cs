/*
 * Adds an extra tool by cloning an existing ToolItem at runtime and, while it is equipped, keeps
 * three floating pins behind the hero, launches them as projectiles on attack and shrinks nail
 * attacks. Harmony patches append the clone to ToolItemManager's tool enumerations, resolve its
 * name in GetToolByName and override its name, description, popup name and type, while
 * InjectorLoop keeps it in the manager's private list. Ctrl+W unlocks it. IsToolEquippedLazy,
 * polled at most twice a second, gates pins, attacks and scaling. An attack runs OnAttack,
 * FireSequence, SpawnDashReturnFromIdle and DashThenReturn: each pin hides, its projectile dashes
 * and returns, then the pin reappears.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;     // ListenForAttack
using InControl;                         // InputHandler.inputActions
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FisherpinFollowerViaLab
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.calretec.coord.unlock", BepInDependency.DependencyFlags.HardDependency)]
    public class FisherpinFollowerViaLabPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.calretec.fisherpin.follow.vialab.tool";
        public const string PluginName = "Fisherpin Follower (Idle visuals, spawn-on-attack) — Tool gated";
        public const string PluginVersion = "2.1.0";

        /// <summary>
        /// Both are set in Awake so that static Harmony postfixes and OnAttack can log and start
        /// coroutines on the live plugin object. Instance is cleared in OnDestroy only while it
        /// still points at that object.
        /// </summary>
        internal static ManualLogSource LogS;
        internal static FisherpinFollowerViaLabPlugin Instance;

        /// <summary>
        /// Unlock chord read in Update: _modKey must be held while _grantKey goes down in the same
        /// frame.
        /// </summary>
        private readonly KeyCode _modKey = KeyCode.LeftControl;
        private readonly KeyCode _grantKey = KeyCode.W;

        private Harmony _harmony;

        // Internal name must be unique
        private const string ToolInternalName = "Fisherpin_Follower_AttackSpawn";
        /// <summary>
        /// Returned as-is by the display-name and popup-name postfixes, surrounding spaces
        /// included. The popup postfix strips a leading "@@" only when the string starts with it,
        /// and this one does not.
        /// </summary>
        const string ToolDisplay = "  Weaver's Blades  ";
        const string ToolDesc = "The Weavers used such weapons to great effect and devastation. They require incredible finesse and sacrifice to be wielded properly. \n Needle attacks have less reach and, when you attack, each blade darts forth then returns.\n";
        /// <summary>
        /// Static and shared by every patch. _clonedTool stays null until a template tool exists.
        /// Once it is set, TryCreateClone returns at once, so one clone serves the whole process.
        /// </summary>
        static ToolItem _templateTool, _clonedTool;
        static ToolItemBasic _templateBasic, _cloneBasic;
        /// <summary>
        /// Lets IsOurClone recognise the clone inside postfixes that run for every instance of the
        /// patched types.
        /// </summary>
        static WeakReference<ToolItem> _cloneRef;
        /// <summary>
        /// Second Harmony instance, used only for the getter postfixes. Whichever of the two
        /// override methods runs first creates it.
        /// </summary>
        static Harmony _textPatchHarmony;
        /// <summary>
        /// Type reported for the clone, both through the field written by ForceRealTypeOnClone and
        /// through Postfix_Type_Skill.
        /// </summary>
        private static ToolItemType _forcedTypeForClone = ToolItemType.Skill;

        // ---------- Idle / projectile settings ----------
        static GameObject _idleBakedPrefab;
        /// <summary>
        /// Name passed to ProjectileLab.SpawnProjectile both for the donor the idle prefab is baked
        /// from and for each projectile fired on attack, so idle pins and shots share one look.
        /// </summary>
        private const string BASE_PREFAB_NAME = "Tool Barb Spine";
        /// <summary>
        /// Length of the dash phase in real seconds. At DashSpeedBase 60 units/s a pin covers about
        /// 9 units before it turns back.
        /// </summary>
        private const float DashDuration = 0.15f;
        private const float DashSpeedBase = 60f;
        /// <summary>
        /// Per-pin speed step: speed = DashSpeedBase + index * DashSpeedStep. With 0, pins 0, 1 and
        /// 2 all dash at 60.
        /// </summary>
        private const float DashSpeedStep = 0f;
        /// <summary>
        /// Real-time pause between consecutive pin launches, so three pins leave at 0, 0.1 and 0.2
        /// s.
        /// </summary>
        private const float InterPinGap = 0.1f;
        /// <summary>
        /// Minimum real time between accepted attacks. A press 0.5 s after an accepted one is
        /// dropped, even if that volley has already finished.
        /// </summary>
        private const float AttackDebounce = 0.8f;
        /// <summary>
        /// Both are shared by OnAttack and FireSequence. The flag blocks a new volley while the
        /// staggered launches of the previous one are still being started.
        /// </summary>
        private static float _lastAttackTS;
        private static bool _sequenceRunning;
        /// <summary>
        /// ReadAimDirFallbackFacing treats an input vector shorter than 0.1 as no input. It
        /// compares the squared length against 0.01.
        /// </summary>
        private const float JOY_DEADZONE = 0.1f;
        /// <summary>
        /// Steering rate in radians per second, passed to Vector3.RotateTowards during the dash. At
        /// 60 fps that allows about 0.167 rad, roughly 9.5 degrees, of turn per frame.
        /// </summary>
        private const float STEER_RATE = 10f;
        /// <summary>
        /// Smallest aim y at which DashThenReturn keeps the aim as its starting heading; below it
        /// the pin starts on a down-diagonal toward the facing side. The return phase also uses it
        /// as a 0.4 s cap.
        /// </summary>
        private const float UP_START_THRESHOLD = 0.4f;
        /// <summary>
        /// The donor projectile is posed on this clip and frame before baking, so idle pins show a
        /// still sprite.
        /// </summary>
        private const string IDLE_CLIP_NAME = "Barb Splinter Thunk";
        private const int IDLE_FRAME_INDEX = 0;
        /// <summary>
        /// Cache for IsToolEquippedLazy. The poll time is in unscaled time, so polling keeps going
        /// while game time is paused or slowed.
        /// </summary>
        private static bool _isEquippedCached;
        private static float _nextEquipPollTime;

        // ---------- Idle Pin ----------
        // Idle layout (behind right ear)
        struct IdleLayout
        {
            /// <summary>
            /// HoverFollow multiplies this by the facing sign. The negative values here therefore
            /// put the pins on the side opposite the hero's facing.
            /// </summary>
            public float lateral;   // to the right/left of hero
            public float height;    // above hero
            public float tilt;      // tilt outward
            public float bobAmp;   // base bob amplitude
            public float bobHz;    // base frequency
        }
        /// <summary>
        /// Exactly three entries. The pin builders index Layouts[slot] for slot 0..2, and the loops
        /// that check the pin count expect three.
        /// </summary>
        static readonly IdleLayout[] Layouts = new IdleLayout[]
        {
    // inner
    new IdleLayout { lateral = -0.50f, height = 1.6f, tilt = 18f, bobAmp = 0.12f, bobHz = 2.0f },

    // middle, more tilt, slightly different bob
    new IdleLayout { lateral = -0.30f, height = 1.9f, tilt = 26f, bobAmp = 0.13f, bobHz = 2.05f },

    // outer, most tilt, slightly different bob
    new IdleLayout { lateral = -0.10f, height = 2.2f, tilt = 34f, bobAmp = 0.14f, bobHz = 2.1f },
        };


        /// <summary>
        /// Attached by AttachNailScalerNow to every NailAttackBase. On AttackStarting it waits one
        /// frame, then multiplies that object's scale by scaleFactor unless the hero is
        /// down-attacking. On EndedDamage it puts the saved scale back.
        /// </summary>
        public sealed class ScaleNailAttackIfNotDown : MonoBehaviour
        {
            /// <summary>
            /// The attribute only clamps the inspector slider. The default 0.75 turns a scale of 1
            /// into 0.75.
            /// </summary>
            [Range(0.2f, 1.0f)]
            public float scaleFactor = 0.75f;

            private NailAttackBase _nab;
            private HeroController _hc;
            /// <summary>
            /// Scale recorded before the first shrink; null means there is nothing to restore. Only
            /// the first value is kept: if a second AttackStarting arrives before EndedDamage, the
            /// scale goes 1 → 0.75 → 0.5625, but the restore still returns 1.
            /// </summary>
            private Vector3? _originalScale;
            /// <summary>
            /// Awake and the first OnEnable both call TrySubscribe, so this flag keeps the handlers
            /// from being added twice.
            /// </summary>
            private bool _subscribed;

            void Awake()
            {
                _nab = GetComponent<NailAttackBase>();
                // Falls back to the global hero controller when the attack object has no
                // HeroController above it.
                _hc = GetComponentInParent<HeroController>() ?? HeroController.instance;
                TrySubscribe();
            }
            void OnEnable() => TrySubscribe();
            void OnDisable() => TryUnsubscribe();
            void OnDestroy() => TryUnsubscribe();

            void TrySubscribe()
            {
                // Without a NailAttackBase on this object nothing is subscribed, and the component
                // stays idle.
                if (_subscribed || _nab == null) return;
                _nab.AttackStarting += OnAttackStarting;
                _nab.EndedDamage += OnEndedDamage;
                _subscribed = true;
            }
            void TryUnsubscribe()
            {
                if (!_subscribed || _nab == null) return;
                _nab.AttackStarting -= OnAttackStarting;
                _nab.EndedDamage -= OnEndedDamage;
                _subscribed = false;
            }

            void OnAttackStarting()
            {
                // Uses the cached poll, so equipping or unequipping takes effect here within half
                // a second.
                if (!IsToolEquippedLazy()) return;
                StartCoroutine(ApplyScaleNextFrame());
            }

            IEnumerator ApplyScaleNextFrame()
            {
                yield return null;                 // wait until NailAttackBase is active
                // Checked again after the frame wait, because equipped state or the down-attack
                // flag may have changed during it.
                if (!IsToolEquippedLazy()) yield break;
                if (ShouldSkip()) yield break;

                var t = _nab.transform;
                // Only the first shrink records the scale, so the restore target is the unshrunk
                // value.
                if (_originalScale == null) _originalScale = t.localScale;
                t.localScale = t.localScale * scaleFactor;
            }

            /// <summary>
            /// The bool argument is ignored. The scale is restored whenever one was saved, then the
            /// saved value is cleared so the next attack records it afresh.
            /// </summary>
            void OnEndedDamage(bool value)
            {
                if (_originalScale != null && _nab)
                    _nab.transform.localScale = _originalScale.Value;
                _originalScale = null;
            }


            /// <summary>
            /// Reads HeroController.cState.downAttacking by reflection. A missing controller, field
            /// or state, a non-bool field, or any exception yields false, so the attack is scaled.
            /// </summary>
            bool ShouldSkip()
            {
                try
                {
                    var hc = _hc ?? HeroController.instance;
                    if (hc != null)
                    {
                        var cStateField = hc.GetType().GetField("cState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        var cState = cStateField?.GetValue(hc);
                        if (cState != null)
                        {
                            var f = cState.GetType().GetField("downAttacking", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (f != null && f.FieldType == typeof(bool))
                                return (bool)f.GetValue(cState); // skip when down attack
                        }
                    }
                }
                catch { }
                return false;
            }
        }
          
        #region Lifecycle


        /// <summary>
        /// Set LogS, Instance and _harmony first: PatchEnumerable reaches the Harmony instance
        /// through Instance. PatchAll then applies the nested [HarmonyPatch] class on
        /// ListenForAttack. Clone creation can fail this early if the manager has no tools yet;
        /// InjectorLoop and the scene hook retry it later.
        /// </summary>
        void Awake()
        {
            LogS = Logger; Instance = this;
            _harmony = new Harmony("com.calretec.fisherpin.follow.vialab.tool.core");

            // Enumerable postfixes
            PatchEnumerable("GetUnlockedTools");
            PatchEnumerable("GetAllTools");

            // String lookup
            _harmony.Patch(
                original: AccessTools.Method(typeof(ToolItemManager), "GetToolByName"),
                prefix: new HarmonyMethod(typeof(FisherpinFollowerViaLabPlugin), nameof(Prefix_GetToolByName_Alias))
            );

            // Attach attack listener patch
            _harmony.PatchAll();

            // If no template exists yet, this logs a warning and leaves _clonedTool null.
            // EnsureCloneInToolDatabase then returns false for the null clone.
            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);

            // These coroutines run for the life of the plugin object. Each one checks equipped
            // state on its own where it needs to.
            StartCoroutine(InjectorLoop());
            SceneManager.sceneLoaded += OnSceneLoaded;
            StartCoroutine(AttachNailScalerLoop());

            StartCoroutine(EnsureIdlePinsLoop());

            // Runs the post-load work for the scene already open at startup, which the sceneLoaded
            // handler subscribed above does not see again.
            StartCoroutine(AfterSceneLoaded());

            LogS.LogInfo($"[{PluginName}] Loaded. Ctrl+W to unlock. Only runs while equipped.");
        }

        /// <summary>
        /// UnpatchSelf removes only the patches made through _harmony. The text-override instance
        /// keeps its postfixes.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (Instance == this) Instance = null;
            try { _harmony?.UnpatchSelf(); } catch { }
        }

        void Update()
        {
            // GetKeyDown is true for one frame only, so holding both keys unlocks once per press
            // of W.
            if (Input.GetKey(_modKey) && Input.GetKeyDown(_grantKey)) UnlockSelfAndNudge();
        }
        #endregion

        #region Inventory patching / unlock

        /// <summary>
        /// Runs on every scene load. Clone creation is a no-op once the clone exists; re-injection
        /// adds it back only if it is missing. Pins are then rebuilt.
        /// </summary>
        void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);
            StartCoroutine(AfterSceneLoaded());   // idle will show only if equipped
        }

        /// <summary>
        /// Every two real seconds: recreate the clone if it is missing, re-add it to the manager's
        /// list if absent, and set the visible and discovered flags again under any of the listed
        /// field names. Unlock flags are not touched here.
        /// </summary>
        IEnumerator InjectorLoop()
        {
            var wait = new WaitForSecondsRealtime(2f);
            while (true)
            {
                // True only when this pass actually appended the clone, so the debug line appears
                // only after a re-insertion.
                bool injected = false;

                if (_clonedTool == null) TryCreateClone();
                if (_clonedTool != null) injected = EnsureCloneInToolDatabase(_clonedTool);

                if (_clonedTool != null)
                {
                    // Set again on every pass. Names that are not bool fields on the clone are
                    // skipped.
                    TrySetBoolField(_clonedTool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);
                    TrySetBoolField(_clonedTool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
                }

                if (injected)
                    LogS?.LogDebug("[FisherpinTool] InjectorLoop: ensured clone present.");

                yield return wait;
            }
        }

        /// <summary>
        /// Reads equipped state at most every 0.5 real seconds and otherwise returns the cached
        /// value. For example, after a poll at t=1.0, an unequip at t=1.1 is seen at t=1.5.
        /// </summary>
        static bool IsToolEquippedLazy()
        {
            float now = Time.unscaledTime;
            if (now >= _nextEquipPollTime)
            {
                _nextEquipPollTime = now + 0.5f; // poll twice/sec
                _isEquippedCached = IsToolEquippedByName(ToolInternalName);
            }
            return _isEquippedCached;
        }

        /// <summary>
        /// First asks the manager by name, then looks the tool up and reads IsEquipped. Exceptions
        /// from either path fall through, and an unresolved tool yields false. The GetToolByName
        /// prefix makes the clone's name resolve here.
        /// </summary>
        static bool IsToolEquippedByName(string name)
        {
            try
            {
                if (ToolItemManager.IsToolEquipped(name)) return true;
            }
            catch { }
            try
            {
                var t = ToolItemManager.GetToolByName(name);
                if (t != null) return t.IsEquipped;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The chord ensures the clone exists and is injected, then unlocks it. It raises the
        /// manager's equipped-changed event and queued reminder and marks the Tools pane to open
        /// next, each through reflection and ignored if absent. The tool is never equipped here.
        /// </summary>
        void UnlockSelfAndNudge()
        {
            TryCreateClone();
            bool injected = EnsureCloneInToolDatabase(_clonedTool);
            TryUnlock(_clonedTool);
            TrySendEquippedChangedEvent(true);
            TryShowQueuedReminder();
            TrySetNextOpenToolsPane();
            LogS?.LogInfo($"[FisherpinTool] Unlocked (no auto-equip). Injected={injected}");
        }
        #endregion

        #region Harmony postfixes / helpers

                // ---------- Harmony hooks ----------
        // ---------- Vanilla-Tool clone unlock injector / postfixers ----------

        static void PatchEnumerable(string methodName)
        {
            // Only methods that exist and return a generic IEnumerable get the appending postfix.
            // A missing method is skipped without logging.
            var mi = AccessTools.Method(typeof(ToolItemManager), methodName);
            if (mi == null) return;
            if (mi.ReturnType.IsGenericType && mi.ReturnType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                Instance._harmony.Patch(original: mi, postfix: new HarmonyMethod(typeof(FisherpinFollowerViaLabPlugin), nameof(Postfix_AppendCloneToList)));
        }

        /// <summary>
        /// Concat appends the clone lazily when the original sequence lacks it. Contains enumerates
        /// the result once before the caller does.
        /// </summary>
        static void Postfix_AppendCloneToList(ref IEnumerable<ToolItem> __result)
        {
            if (__result == null || _clonedTool == null) return;
            if (!__result.Contains(_clonedTool)) __result = __result.Concat(new[] { _clonedTool });
        }

        /// <summary>
        /// Returning false skips the original GetToolByName and hands back the clone, but only for
        /// an exact, case-sensitive match on the clone's name. Any other name runs the original.
        /// </summary>
        static bool Prefix_GetToolByName_Alias(string name, ref ToolItem __result)
        {
            if (_clonedTool != null && string.Equals(name, _clonedTool.name, StringComparison.Ordinal))
            {
                __result = _clonedTool;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads the manager's private toolItems field, takes its List property only if its type is
        /// List&lt;ToolItem&gt;, and appends the clone if absent. Returns true only when it added
        /// the clone. A null clone, a missing manager, field or property, an already present clone,
        /// or an exception (logged) all give false.
        /// </summary>
        static bool EnsureCloneInToolDatabase(ToolItem clone)
        {
            if (clone == null) return false;

            try
            {
                var tim = ManagerSingleton<ToolItemManager>.Instance;
                if (tim == null) return false;

                var fi = typeof(ToolItemManager).GetField("toolItems", BindingFlags.NonPublic | BindingFlags.Instance);
                var toolItemsObj = fi != null ? fi.GetValue(tim) : null;
                if (toolItemsObj == null) return false;

                System.Collections.IList listObj = null;

                var listProp = toolItemsObj.GetType().GetProperty("List", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (listProp != null &&
                    listProp.PropertyType.IsGenericType &&
                    listProp.PropertyType.GetGenericTypeDefinition() == typeof(List<>) &&
                    listProp.PropertyType.GetGenericArguments()[0] == typeof(ToolItem))
                {
                    listObj = (System.Collections.IList)listProp.GetValue(toolItemsObj, null);
                }
                            
                if (listObj == null) return false;

                bool added = false;
                if (!listObj.Contains(clone))
                {
                    listObj.Add(clone);
                    added = true;
                    LogS?.LogInfo($"[FisherpinTool] Injected '{clone.name}' into ToolItemList.");
                }

                return added;
            }
            catch (Exception ex)
            {
                LogS?.LogWarning($"[FisherpinTool] EnsureCloneInToolDatabase failed: {ex.Message}");
                return false;
            }
        }

        // Clone maker & text
        static void TryCreateClone()
        {
            if (_clonedTool != null) return;
            try
            {
                // Takes the first live tool of type Blue as template, else the first live tool. `t
                // &&` uses Unity's bool conversion to skip destroyed entries. The GetAllTools
                // postfix appends nothing here, because _clonedTool is still null.
                _templateTool = ToolItemManager.GetAllTools().FirstOrDefault(t => t && t.Type == ToolItemType.Blue)
                                 ?? ToolItemManager.GetAllTools().FirstOrDefault(t => t);
                if (_templateTool == null) { LogS?.LogWarning("[FisherpinTool] No tool template found."); return; }

                _templateBasic = _templateTool as ToolItemBasic;
                // Instantiate copies the template's serialized state. The new name is what
                // GetToolByName, IsToolEquippedByName and the manager see.
                _clonedTool = UnityEngine.Object.Instantiate(_templateTool);
                _clonedTool.name = ToolInternalName;
                ForceRealTypeOnClone(_clonedTool, _forcedTypeForClone);
                _cloneBasic = _clonedTool as ToolItemBasic;

                // Template sprites are copied only into fields the clone left null. A PNG beside
                // the DLL, if present, then replaces all five.
                if (_cloneBasic != null && _templateBasic != null)
                {
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "popupIconOverride");

                    TrySwapIconsFromDisk_SinglePng(_cloneBasic, "fisherpin_follower_icon.png", ppu: 100f);
                }

                TrySetBoolField(_clonedTool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);
                TrySetBoolField(_clonedTool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
                // The clone starts locked; TryUnlock on Ctrl+W sets these flags true.
                TrySetBoolField(_clonedTool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, false);

                // The text overrides need _cloneRef, which ApplyTextOverridesForClone sets;
                // Postfix_Type_Skill relies on that reference as well.
                ApplyTextOverridesForClone(_clonedTool);
                ApplyTypeOverrideForClone(_clonedTool);

                LogS?.LogInfo($"[FisherpinTool] Created tool clone from '{_templateTool.name}'.");
            }
            catch (Exception ex) { LogS?.LogWarning($"[FisherpinTool] Clone creation failed: {ex.Message}"); _clonedTool = null; }
        }
        /// <summary>
        /// Writes the type into the first ToolItemType field found among the candidate names, first
        /// on the runtime type, then on each base class. GetField with these flags does not return
        /// private fields declared on base classes. If a SetValue throws, the next name is tried.
        /// </summary>
        static void ForceRealTypeOnClone(ToolItem clone, ToolItemType type)
        {
            if (!clone) return;
            var t = clone.GetType();
            var names = new[] { "type", "_type", "m_Type", "toolType", "ToolType" };
            foreach (var name in names)
            {
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null && f.FieldType == typeof(ToolItemType))
                {
                    try { f.SetValue(clone, type); } catch { continue; }
                    return;
                }
            }
            // Also check base classes explicitly (in case of inheritance)
            for (var bt = t.BaseType; bt != null; bt = bt.BaseType)
            {
                foreach (var name in names)
                {
                    var f = bt.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null && f.FieldType == typeof(ToolItemType))
                    {
                        try { f.SetValue(clone, type); } catch { continue; }
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Stores the weak reference, then patches DisplayName, Description and GetPopupName. These
        /// postfixes fire for every instance of the patched types, so each one starts with
        /// IsOurClone.
        /// </summary>
        static void ApplyTextOverridesForClone(ToolItem clone)
        {
            if (!clone) return;

            _cloneRef = new WeakReference<ToolItem>(clone);

            if (_textPatchHarmony == null)
                _textPatchHarmony = new Harmony("com.calretec.fisherpin.follow.vialab.tool.textoverride");

            var cloneType = clone.GetType();

            // PropertyGetter on the clone's runtime type also finds a getter declared on a base
            // class.
            var displayGetter = AccessTools.PropertyGetter(cloneType, "DisplayName");
            if (displayGetter != null)
                _textPatchHarmony.Patch(
                    original: displayGetter,
                    postfix: new HarmonyMethod(typeof(FisherpinFollowerViaLabPlugin), nameof(Postfix_DisplayName))
                );

            var descGetter = AccessTools.PropertyGetter(cloneType, "Description");
            if (descGetter != null)
                _textPatchHarmony.Patch(
                    original: descGetter,
                    postfix: new HarmonyMethod(typeof(FisherpinFollowerViaLabPlugin), nameof(Postfix_Description))
                );

            // GetPopupName is looked up on ToolItem itself, not on the clone's runtime type.
            var popupMethod = AccessTools.Method(typeof(ToolItem), "GetPopupName");
            if (popupMethod != null)
                _textPatchHarmony.Patch(
                    original: popupMethod,
                    postfix: new HarmonyMethod(typeof(FisherpinFollowerViaLabPlugin), nameof(Postfix_GetPopupName))
                );
        }

        /// <summary>
        /// Patches the Type getter so the clone reports _forcedTypeForClone even when
        /// ForceRealTypeOnClone found no matching field.
        /// </summary>
        static void ApplyTypeOverrideForClone(ToolItem clone)
        {
            if (!clone) return;
            if (_textPatchHarmony == null)
                _textPatchHarmony = new Harmony("com.calretec.fisherpin.follow.vialab.tool.textoverride");

            var cloneType = clone.GetType();
            var typeGetter = AccessTools.PropertyGetter(cloneType, "Type");
            if (typeGetter != null)
                _textPatchHarmony.Patch(
                    original: typeGetter,
                    postfix: new HarmonyMethod(typeof(FisherpinFollowerViaLabPlugin), nameof(Postfix_Type_Skill))
                );
        }

        static void Postfix_DisplayName(object __instance, ref LocalisedString __result)
        {
            if (!IsOurClone(__instance)) return;
            // If no conversion route works, the game's original LocalisedString is left in place.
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
            // The popup name is a plain string, so the text is returned without LocalisedString
            // conversion.
            __result = ToolDisplay.StartsWith("@@") ? ToolDisplay.Substring(2) : ToolDisplay;
        }
        static void Postfix_Type_Skill(object __instance, ref ToolItemType __result)
        {
            if (!IsOurClone(__instance)) return;
            __result = _forcedTypeForClone;
        }

        /// <summary>
        /// Reference equality with the live clone. False before any clone exists and after the
        /// clone has been collected.
        /// </summary>
        static bool IsOurClone(object inst)
        {
            if (_cloneRef == null) return false;
            ToolItem alive;
            return _cloneRef.TryGetTarget(out alive) && inst == (object)alive;
        }

        /// <summary>
        /// Turns raw text into a LocalisedString by trying, in order: a static implicit string
        /// conversion; a (string, string) constructor with raw as second argument; a parameterless
        /// constructor with Key set to raw and Sheet cleared. Returns false, with a default result,
        /// when none is found or one throws (logged).
        /// </summary>
        static bool TryMakeLocalisedString(string raw, out LocalisedString result)
        {
            var lsType = typeof(LocalisedString);
            result = default;
            try
            {
                var implicitOp = lsType.GetMethod("op_Implicit", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (implicitOp != null) { result = (LocalisedString)implicitOp.Invoke(null, new object[] { raw }); return true; }

                var twoStringCtor = lsType.GetConstructor(new[] { typeof(string), typeof(string) });
                if (twoStringCtor != null) { result = (LocalisedString)twoStringCtor.Invoke(new object[] { "", raw }); return true; }

                var defaultCtor = lsType.GetConstructor(Type.EmptyTypes);
                if (defaultCtor != null)
                {
                    var obj = defaultCtor.Invoke(null);
                    var keyF = lsType.GetField("Key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var sheetF = lsType.GetField("Sheet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (keyF != null) keyF.SetValue(obj, raw);
                    if (sheetF != null) sheetF.SetValue(obj, "");
                    result = (LocalisedString)obj;
                    return true;
                }
            }
            catch (Exception ex) { LogS?.LogWarning($"[FisherpinTool] LocalisedString conversion failed: {ex.Message}"); }
            return false;
        }

        // Reflection helpers
        static void CopySpriteField(object dst, object src, string field)
        {
            var t = dst.GetType();
            var f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null || f.FieldType != typeof(Sprite)) return;
            try
            {
                var srcS = (Sprite)f.GetValue(src);
                var dstS = (Sprite)f.GetValue(dst);
                if (dstS == null && srcS != null) f.SetValue(dst, srcS);
            }
            catch { }
        }
        /// <summary>
        /// Sets every listed name that exists as a bool field, not just the first. The lists cover
        /// several spellings, and any of them may be present.
        /// </summary>
        static void TrySetBoolField(object obj, string[] names, bool value)
        {
            if (obj == null) return;
            var t = obj.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                var f = t.GetField(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(bool)) { try { f.SetValue(obj, value); } catch { } }
            }
        }
        /// <summary>
        /// Calls the tool's own unlock methods, then forces the unlocked, discovered and visible
        /// flags directly. The flag writes run even if the calls throw. With a null tool the calls
        /// throw and are caught, and TrySetBoolField returns on null.
        /// </summary>
        static void TryUnlock(ToolItem tool)
        {
            try
            {
                tool.SetUnlockedTestsComplete();
                tool.Unlock();
            }
            catch { }
            TrySetBoolField(tool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, true);
            TrySetBoolField(tool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
            TrySetBoolField(tool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);
        }
        /// <summary>
        /// Prefers a SendEquippedChangedEvent overload taking one bool, else any method of that
        /// name, and passes v only if that method has one parameter. An ambiguous lookup throws and
        /// is swallowed like any other failure.
        /// </summary>
        static void TrySendEquippedChangedEvent(bool v)
        {
            try
            {
                var mi = typeof(ToolItemManager).GetMethod("SendEquippedChangedEvent",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(bool) }, null)
                    ?? typeof(ToolItemManager).GetMethod("SendEquippedChangedEvent",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                mi?.Invoke(null, mi.GetParameters().Length == 1 ? new object[] { v } : null);
            }
            catch { }
        }
        static void TryShowQueuedReminder()
        {
            try
            {
                var mi = typeof(ToolItemManager).GetMethod("ShowQueuedReminder",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null)
                    ?? typeof(ToolItemManager).GetMethod("ShowQueuedReminder",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                mi?.Invoke(null, null);
            }
            catch { }
        }
        /// <summary>
        /// Static call InventoryPaneList.SetNextOpen("Tools"). It does nothing if the method is
        /// absent.
        /// </summary>
        static void TrySetNextOpenToolsPane()
        {
            try
            {
                var mi = typeof(InventoryPaneList).GetMethod("SetNextOpen",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                mi?.Invoke(null, new object[] { "Tools" });
            }
            catch { }
        }

        // PNG loader (from disk, vanilla-proof)
        static Sprite LoadSpriteFromPng(string fullPath, float ppu = 100f, Vector2? pivot01 = null)
        {
            try
            {
                // Returns null for a missing file, undecodable bytes or any exception, so callers
                // keep their current sprite.
                if (!File.Exists(fullPath)) return null;
                // Read and decoded at once: a WWW load can need frames that a wait here would block.
                var tex = new Texture2D(2, 2); if (!tex.LoadImage(File.ReadAllBytes(fullPath))) return null;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // The whole texture becomes the sprite. At ppu 100, a 200-pixel-wide PNG is 2
                // world units wide.
                var rect = new Rect(0, 0, tex.width, tex.height);
                var pivot = pivot01 ?? new Vector2(0.5f, 0.5f);
                var s = Sprite.Create(tex, rect, pivot, ppu);
                s.name = Path.GetFileName(fullPath) + "_Sprite";
                return s;
            }
            catch { return null; }
        }
        /// <summary>
        /// Writes only a non-null sprite, and only into an existing non-public field of type
        /// Sprite.
        /// </summary>
        static void TrySetPrivateSpriteField(object obj, string field, Sprite value)
        {
            if (obj == null || value == null) return;
            var f = obj.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(Sprite)) { try { f.SetValue(obj, value); } catch { } }
        }

        /// <summary>
        /// Looks for the PNG in the directory of the executing assembly. If it is missing or
        /// unreadable, the method returns quietly and the sprites copied from the template stay.
        /// </summary>
        static void TrySwapIconsFromDisk_SinglePng(ToolItemBasic tib, string fileName, float ppu = 100f)
        {
            if (tib == null) return;

            // Folder of THIS .dll
            var modDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(modDir)) return;

            // Single static icon covers all states
            var fp = Path.Combine(modDir, fileName);
            var sprite = LoadSpriteFromPng(fp, ppu: ppu, pivot01: null);
            if (sprite == null) return;

            // Apply to all icon states
            TrySetPrivateSpriteField(tib, "inventorySprite", sprite);
            TrySetPrivateSpriteField(tib, "inventorySpritePoison", sprite);
            TrySetPrivateSpriteField(tib, "hudSprite", sprite);
            TrySetPrivateSpriteField(tib, "hudSpritePoison", sprite);
            TrySetPrivateSpriteField(tib, "popupIconOverride", sprite);
        }

        #endregion


        #region Nail Attack Patches

        // Periodically attach the reach scaler to every nail attack while equipped
        IEnumerator AttachNailScalerLoop()
        {
            // Once a second while equipped, scans for NailAttackBase objects; the per-object check
            // prevents duplicate scalers. Scalers already added stay after unequip, but their
            // handlers check equipped state themselves.
            var wait = new WaitForSecondsRealtime(1f);
            while (true)
            {
                if (IsToolEquippedLazy()) yield return StartCoroutine(AttachNailScalerNow());
                else yield return null;
                yield return wait;
            }
        }

        IEnumerator AttachNailScalerNow()
        {
            yield return null;
            // Passing true includes inactive objects, so attacks not yet enabled get the scaler
            // too.
            var all = UnityEngine.Object.FindObjectsOfType<NailAttackBase>(true);
            int added = 0;
            for (int i = 0; i < all.Length; i++)
            {
                var nab = all[i];
                if (!nab) continue;
                if (!nab.gameObject.GetComponent<ScaleNailAttackIfNotDown>())
                {
                    nab.gameObject.AddComponent<ScaleNailAttackIfNotDown>();
                    added++;
                }
            }
            if (added > 0) LogS?.LogDebug($"[Fisher] Scaler attached to {added} NailAttackBase objects.");
        }

        // safe accessors
        internal static bool ReadBoolProperty(object obj, string prop)
        {
            // Public properties only. Returns false for a null object (the exception is caught), a
            // missing or non-bool property, or a throwing getter.
            try { var p = obj.GetType().GetProperty(prop); if (p != null && p.PropertyType == typeof(bool)) return (bool)p.GetValue(obj, null); } catch { }
            return false;
        }
        internal static bool ReadBoolField(object obj, string field)
        {
            // Same false fallback, but also reads non-public instance fields.
            try { var f = obj.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); if (f != null && f.FieldType == typeof(bool)) return (bool)f.GetValue(obj); } catch { }
            return false;
        }


        /// <summary>
        /// Applied by PatchAll in Awake. The postfix runs for every active ListenForAttack action
        /// on each update, so one press can be seen several times in a frame. OnAttack's debounce
        /// and running flag reduce these to one volley.
        /// </summary>
        [HarmonyPatch(typeof(ListenForAttack), "OnUpdate")]
        static class Patch_ListenForAttack_OnUpdate
        {
            static void Postfix()
            {
                try
                {
                    if (!IsToolEquippedLazy()) return;
                    var gm = GameManager.instance;
                    // No volley is started while the game is paused.
                    if (gm == null || gm.isPaused) return;

                    var ih = gm.GetComponent<InputHandler>();
                    if (ih == null || ih.inputActions == null) return;

                    // WasPressed is true only on the frame the attack button goes down.
                    if (ih.inputActions.Attack.WasPressed)
                    {
                        var dir = DetectAttackDirection(ih);
                        OnAttack(dir);
                    }
                }
                catch
                {
                }
            }
            /// <summary>
            /// Up wins when Up and Down are both held; if neither is held, the direction is normal.
            /// A missing action or an exception also gives normal.
            /// </summary>
            static GlobalEnums.AttackDirection DetectAttackDirection(InputHandler ih)
            {
                try
                {
                    if (ih.inputActions.Up != null && ih.inputActions.Up.IsPressed) return GlobalEnums.AttackDirection.upward;
                    if (ih.inputActions.Down != null && ih.inputActions.Down.IsPressed) return GlobalEnums.AttackDirection.downward;
                }
                catch { }
                return GlobalEnums.AttackDirection.normal;
            }
        }

        #endregion


        #region Idle Helpers

        // Attach or update the renderer-sorting component
        public sealed class MatchHeroSorting : MonoBehaviour
        {
            /// <summary>
            /// MatchHeroSorting copies the hero renderer's sorting layer, sorting order and
            /// material render queue onto every renderer under its pin, plus the tk2d sorting
            /// properties. It also puts the pin at the hero's z plus 0.0008. This happens on
            /// enable, in each LateUpdate while the hero is not flashing, and once more after a
            /// scene load.
            /// </summary>
            private Renderer[] _myRenders;
            private Renderer _heroRender;
            private GameObject _hero;

            void OnEnable()
            {
                // Child renderers are cached once on enable; renderers added to the pin later are
                // not picked up.
                _myRenders = GetComponentsInChildren<Renderer>(true);
                _hero = FindHero();
                _heroRender = FindHeroRenderer(_hero);
                ApplyNow(forceLayerCopy: true);
            }

            void LateUpdate()
            {
                // Re-resolves the hero every frame until it is found, so pins built before the
                // hero exists start matching once it appears.
                if (_hero == null || _heroRender == null)
                {
                    _hero = FindHero();
                    _heroRender = FindHeroRenderer(_hero);
                    if (_hero == null || _heroRender == null) return;
                }

                // Respect hero invulnerability flash
                if (IsHeroInFlash(_heroRender)) return;

                ApplyNow(forceLayerCopy: false);
            }

            /// <summary>
            /// Waits two frames, then up to 0.6 real seconds while the hero still looks flashing,
            /// then forces one apply. AfterSceneLoaded starts it on each pin.
            /// </summary>
            public System.Collections.IEnumerator ReapplyAfterScene()
            {
                yield return null;                // pass one
                yield return null;                // pass two (some shaders finish binding next frame)
                float t = 0f;
                while (_heroRender && IsHeroInFlash(_heroRender) && t < 0.6f) { t += Time.unscaledDeltaTime; yield return null; }
                ApplyNow(forceLayerCopy: true);
            }

            /// <summary>
            /// Prefers the first SpriteRenderer under the hero, inactive ones included. Otherwise
            /// it takes the first Renderer of any kind, or null.
            /// </summary>
            static Renderer FindHeroRenderer(GameObject hero)
            {
                if (!hero) return null;
                var sr = hero.GetComponentInChildren<SpriteRenderer>(true);
                if (sr) return sr;
                var any = hero.GetComponentsInChildren<Renderer>(true);
                return (any != null && any.Length > 0) ? any[0] : null;
            }

            void ApplyNow(bool forceLayerCopy)
            {
                if (_myRenders == null || _heroRender == null) return;

                // copy ID/Name/Order
                int id = _heroRender.sortingLayerID;
                int order = _heroRender.sortingOrder;
                string name = _heroRender.sortingLayerName;

                for (int i = 0; i < _myRenders.Length; i++)
                {
                    var r = _myRenders[i]; if (!r) continue;
                    r.sortingLayerID = id;
                    r.sortingOrder = order;

                    // also match renderQueue (key for shader stacks)
                    try
                    {
                        var heroMat = _heroRender.sharedMaterial;
                        // Reading Renderer.material gives each renderer its own material instance,
                        // so the render queue change affects only this pin.
                        var myMat = r.material;
                        if (heroMat && myMat) myMat.renderQueue = heroMat.renderQueue;
                    }
                    catch { }
                }

                // If TK2D is present, force its sorting properties too
                try
                {
                    // Looks the tk2d sprite type up by its assembly-qualified name. If that
                    // assembly is not loaded, the lookup is null and this block does nothing.
                    var tk2dType = Type.GetType("tk2dBaseSprite, TeamCherry.TK2D");
                    if (tk2dType != null)
                    {
                        var comps = GetComponentsInChildren(tk2dType, true);
                        var pID = tk2dType.GetProperty("SortingLayerID");
                        var pName = tk2dType.GetProperty("SortingLayerName");
                        var pOrder = tk2dType.GetProperty("SortingOrder");

                        for (int i = 0; i < comps.Length; i++)
                        {
                            var c = comps[i];
                            try { if (pOrder != null) pOrder.SetValue(c, order, null); } catch { }
                            try { if (pID != null) pID.SetValue(c, id, null); } catch { }
                            try { if (pName != null) pName.SetValue(c, name, null); } catch { }
                        }
                    }
                }
                catch { }

                // tiny z-bias so we don’t z-fight with hero
                try
                {
                    var tr = transform;
                    // Runs on every apply, so the pin's z keeps tracking the hero's z while x and
                    // y come from HoverFollow.
                    tr.position = new Vector3(tr.position.x, tr.position.y, _heroRender.transform.position.z + 0.0008f);
                }
                catch { }
            }

            /// <summary>
            /// Returns true if the hero's material or shader name contains "Flash", or if any
            /// component on the hero renderer or its parents has a type name containing Flash,
            /// Blink or Invul, ignoring case.
            /// </summary>
            static bool IsHeroInFlash(Renderer heroR)
            {
                if (!heroR) return false;
                var mat = heroR.sharedMaterial;
                string matName = mat ? mat.name : "";
                string shaderName = mat ? (mat.shader != null ? mat.shader.name : "") : "";
                if (matName.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (shaderName.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) >= 0) return true;

                // look for component names containing Flash/Blink/Invul on hero parents
                var comps = heroR.GetComponentsInParent<Component>(true);
                for (int i = 0; i < comps.Length; i++)
                {
                    var c = comps[i]; if (!c) continue;
                    string tn = c.GetType().Name;
                    if (tn.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (tn.IndexOf("Blink", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (tn.IndexOf("Invul", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Marker on each idle pin. slot sets the launch order in FireSequence, faceTilt keeps the
        /// layout tilt, and hf links to the pin's HoverFollow so EnsureIdlePinsNow can refresh its
        /// hero.
        /// </summary>
        public class IdlePin : MonoBehaviour
        {
            public int slot;
            public float faceTilt;
            [NonSerialized] public HoverFollow hf;

            private Renderer[] _renders;

            void Awake()
            {
                _renders = GetComponentsInChildren<Renderer>(true);
            }

            // show/hide for projectile swap
            public void SetVisible(bool on)
            {
                // Gathers the renderers again if Awake's cache is empty. Hiding only disables
                // renderers, so the object stays active, and HoverFollow keeps moving it while its
                // projectile is out. The return phase flies back to that moving spot.
                if (_renders == null || _renders.Length == 0)
                    _renders = GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < _renders.Length; i++)
                    if (_renders[i]) _renders[i].enabled = on;
            }
        }

        // HoverFollow uses HeroFacingWatcher for robust facing (same approach as ring)
        public class HoverFollow : MonoBehaviour
        {
            /// <summary>
            /// These defaults are overwritten from Layouts by both pin builders.
            /// </summary>
            public float lateralOffset = -0.7f;
            public float heightAboveHead = 1.3f;
            public float smoothTime = 0.08f;
            public float maxSpeed = 25f;   // plenty of headroom for fast moves
            /// <summary>
            /// Beyond this distance (compared squared, against 625) the pin jumps to its target
            /// instead of smoothing, for example after the hero changes rooms.
            /// </summary>
            public float snapTeleportIfFartherThan = 25f;
            public float hoverAmplitude = 0.12f;
            public float hoverFrequency = 2.0f;
            public bool faceHero = true;
            public float tiltDegrees = 18f;

            private Transform _hero;
            private HeroFacingWatcher _watcher;
            private Vector3 _vel;
            private float _t;

            // exposed so the visible pin can be moved to the spawned projectile
            public void RefreshHero() { _hero = FisherpinFollowerViaLabPlugin.FindHero()?.transform; }

            /// <summary>
            /// Finds the hero, reuses or adds a HeroFacingWatcher for facing, and picks a random
            /// bob phase so the three pins don't bob in step.
            /// </summary>
            void OnEnable()
            {
                _hero = FisherpinFollowerViaLabPlugin.FindHero()?.transform;
                if (_hero != null)
                {
                    _watcher = gameObject.GetComponent<HeroFacingWatcher>() ?? gameObject.AddComponent<HeroFacingWatcher>();
                    _watcher.Init(_hero);
                }
                _t = UnityEngine.Random.Range(0f, 10f);
            }

            void Update()
            {
                if (_hero == null)
                {
                    _hero = FisherpinFollowerViaLabPlugin.FindHero()?.transform;
                    if (_hero != null)
                    {
                        _watcher = gameObject.GetComponent<HeroFacingWatcher>() ?? gameObject.AddComponent<HeroFacingWatcher>();
                        _watcher.Init(_hero);
                    }
                    if (_hero == null) return;
                }

                _t += Time.deltaTime;
                // With no watcher, face defaults to 1 (right).
                int face = (_watcher != null ? _watcher.FacingSign : 1);

                // With 2 Hz and 0.12 amplitude, y swings ±0.12 twice a second. Slot 0 facing right
                // aims at hero + (-0.5, 1.6 + bob).
                float bob = Mathf.Sin(_t * Mathf.PI * 2f * hoverFrequency) * hoverAmplitude;

                // place behind current facing using HeroFacingWatcher result
                Vector3 target = _hero.position + new Vector3(face * lateralOffset, heightAboveHead + bob, 0f);

                // Teleport or smooth follow
                if ((target - transform.position).sqrMagnitude > snapTeleportIfFartherThan * snapTeleportIfFartherThan)
                    transform.position = target;
                else
                    transform.position = Vector3.SmoothDamp(transform.position, target, ref _vel, smoothTime, maxSpeed);

                // Mirrors scale x and sprite flipX by facing. A zero x scale is first reset to 1
                // so the sign can be applied.
                if (faceHero)
                {
                    var s = transform.localScale;
                    if (Mathf.Approximately(s.x, 0f)) s.x = 1f;
                    s.x = Mathf.Abs(s.x) * (face >= 0 ? 1f : -1f);
                    transform.localScale = s;

                    var srs = GetComponentsInChildren<SpriteRenderer>(true);
                    for (int i = 0; i < srs.Length; i++)
                        if (srs[i] != null) srs[i].flipX = (face < 0);
                }

                // The tilt sign follows facing: slot 2 (tilt 34) sits at -34° facing right and
                // +34° facing left.
                transform.rotation = Quaternion.Euler(0f, 0f, -tiltDegrees * face);
            }
        }
                      
        // ---------- Idle builder ----------
        IEnumerator EnsureIdlePinsLoop()
        {
            // Every 0.75 real seconds: bake the prefab if missing. When not equipped, destroy all
            // pins. Otherwise rebuild when the list does not hold three entries.
            var wait = new WaitForSecondsRealtime(0.75f);
            while (true)
            {
                if (_idleBakedPrefab == null) yield return StartCoroutine(EnsureIdleBakedPrefab());

                if (!IsToolEquippedLazy())
                {
                    if (_idles.Count > 0)
                    {
                        for (int i = 0; i < _idles.Count; i++)
                            if (_idles[i] && _idles[i].gameObject) UnityEngine.Object.Destroy(_idles[i].gameObject);
                        _idles.Clear();
                    }
                    yield return wait;
                    continue;
                }

                // Counts list entries, including those whose objects were destroyed; pruning
                // happens inside EnsureIdlePinsNow.
                if (_idles.Count != 3)
                    yield return StartCoroutine(EnsureIdlePinsNow());

                yield return wait;
            }
        }

        // After a scene load: rebuild the idle pins and re-sync sorting
        IEnumerator AfterSceneLoaded()
        {
            // Waits one frame after the load, giving the new scene's hero time to appear.
            yield return null;
            if (_idleBakedPrefab == null) yield return StartCoroutine(EnsureIdleBakedPrefab());

            if (IsToolEquippedLazy())
            {
                // The recreate coroutine is started without waiting. Once the prefab exists it
                // reaches its end without yielding, so within this call it replaces the three pins
                // just ensured, and the loop below already sees the new pins.
                yield return StartCoroutine(EnsureIdlePinsNow());
                StartCoroutine(FullRecreateIdlePinsNow());

                // The sorting component sits on each pin, not under the hero.
                foreach (var pin in _idles)
                {
                    var sorter = pin ? pin.GetComponent<MatchHeroSorting>() : null;
                    if (sorter != null) sorter.StartCoroutine(sorter.ReapplyAfterScene());
                }
            }
        }

        /// <summary>
        /// Lookup order: HeroController.instance, then an object tagged "Player", then objects
        /// named "Hornet", "Hero" or "Player". Returns null if none is found.
        /// </summary>
        public static GameObject FindHero()
        {
            try { if (HeroController.instance) return HeroController.instance.gameObject; } catch { }
            var hero = GameObject.FindWithTag("Player");
            if (hero) return hero;
            return GameObject.Find("Hornet") ?? GameObject.Find("Hero") ?? GameObject.Find("Player");
        }

        /// <summary>
        /// Shared list of live idle pins, written by both builders and the idle loop and read by
        /// FireSequence. Capacity 3 matches the slot count.
        /// </summary>
        static readonly List<IdlePin> _idles = new List<IdlePin>(3);

        /// <summary>
        /// Spawns one donor projectile 50 units up and right of the hero, waits a frame, bakes a
        /// still copy of it and destroys the donor. With no hero or a failed spawn the prefab stays
        /// null, and callers try again later.
        /// </summary>
        IEnumerator EnsureIdleBakedPrefab()
        {
            if (_idleBakedPrefab) yield break;

            var hero = FindHero();
            if (!hero) yield break;

            int face = GetFacingSign(hero);
            var dir = face >= 0 ? Vector2.right : Vector2.left;
            var off = hero.transform.position + new Vector3(50f, 50f, 0f);

            GameObject donor = null;
            // An exception from the spawn is swallowed and treated as no donor.
            try { donor = ProjectileLabNS.ProjectileLab.SpawnProjectile(BASE_PREFAB_NAME, off, dir); }
            catch (Exception e) { }
            if (!donor) yield break;

            // One frame lets the donor run its own setup before it is posed and copied.
            yield return null;

            // BakeVisualOnlyCopy returns a new instance, so destroying the donor below leaves the
            // baked copy intact.
            _idleBakedPrefab = BakeVisualOnlyCopy(donor, IDLE_CLIP_NAME, IDLE_FRAME_INDEX);
            if (_idleBakedPrefab)
            {
                _idleBakedPrefab.name = "Fisherpin_IdleBakedPrefab";
                UnityEngine.Object.DontDestroyOnLoad(_idleBakedPrefab);
                // Kept inactive so its own components don't run. Instantiated copies start
                // inactive as well, until SetActive(true).
                _idleBakedPrefab.SetActive(false); // keep it inactive
            }

            UnityEngine.Object.Destroy(donor);
        }

        // after respawn, immediately recreate the flush pins from the baked prefab
        private System.Collections.IEnumerator FullRecreateIdlePinsNow()
{
    

    // Replaces every pin without condition; it is used after a scene load, where the old pins may
    // belong to the previous scene.
    if (!IsToolEquippedLazy()) yield break;
    var hero = FindHero();
    if (!hero) yield break;

    // destroy any stale idle pins from the old scene
    for (int i = 0; i < _idles.Count; i++)
    {
        var old = _idles[i];
        if (old && old.gameObject) UnityEngine.Object.Destroy(old.gameObject);
    }
    // Cleared before the prefab check, so if baking fails no pins remain.
    _idles.Clear();

    // ensure the baked prefab exists
    if (_idleBakedPrefab == null)
    {
        yield return StartCoroutine(EnsureIdleBakedPrefab());
        if (_idleBakedPrefab == null)
        {
            yield break;
        }
    }

    // spawn 3 idle pins
    for (int slot = 0; slot < 3; slot++)
    {
        var go = UnityEngine.Object.Instantiate(_idleBakedPrefab);
        go.name = $"FisherpinIdle_{slot}";
        go.SetActive(true);
        // Added first; the object is already active, so its OnEnable copies the hero sorting at
        // once.
        go.AddComponent<MatchHeroSorting>();

        int face = GetFacingSign(hero);
        // Start spot is on the facing side: 1.2 out and 0.9 up, plus 0.18 per slot. Slot 2 facing
        // left starts at hero + (-1.2, 1.26, -0.1). HoverFollow then glides it to its layout spot.
        go.transform.position = hero.transform.position + new Vector3(1.2f * face, 0.9f + 0.18f * slot, -0.1f);

        var idle = go.AddComponent<IdlePin>();
        idle.slot = slot;
        idle.faceTilt = Layouts[slot].tilt;

        var hf = go.AddComponent<HoverFollow>();
        idle.hf = hf;
        hf.lateralOffset = Layouts[slot].lateral;
        hf.heightAboveHead = Layouts[slot].height;
        hf.hoverAmplitude = Layouts[slot].bobAmp;
        hf.hoverFrequency = Layouts[slot].bobHz;
        hf.tiltDegrees = Layouts[slot].tilt;

        _idles.Add(idle);
    }
}


        /// <summary>
        /// Ensures 3 IdlePin instances exist and point at the current hero.
        /// Recreates pins if they were destroyed during scene load/pooling.
        /// </summary>

        IEnumerator EnsureIdlePinsNow()
{

            // Hero-bound follower (ensure plugin decides visibility)
            var hero = FindHero();
            // Without a hero nothing changes. Apart from these yield breaks, the body has no
            // yields and finishes in the frame it is started.
            if (!hero) yield break;

            // Remove dead references
            _idles.RemoveAll(i => !i || !i.gameObject);

            // If all 3 exist → just refresh hero refs and exit
            if (_idles.Count == 3)
            {
                // All three pins are kept, and only their follow target is re-resolved.
                foreach (var i in _idles)
                    i.hf?.RefreshHero();
                yield break;
            }

            // Destroy leftovers
            foreach (var i in _idles)
                if (i) UnityEngine.Object.Destroy(i.gameObject);
            // Any partial set is discarded so the pins are rebuilt as slots 0..2 in order.
            _idles.Clear();

            // Create exactly three
            for (int slot = 0; slot < 3; slot++)
            {
                // Without a baked prefab the list stays empty; the idle loop calls again on its
                // next pass.
                if (_idleBakedPrefab == null) break;

                var go = UnityEngine.Object.Instantiate(_idleBakedPrefab);
                go.name = $"FisherpinIdle_{slot}";
                go.SetActive(true);
                go.AddComponent<MatchHeroSorting>();

                int face = GetFacingSign(hero);
                go.transform.position = hero.transform.position + new Vector3(1.2f * face, 0.9f + 0.18f * slot, -0.1f);

                var idle = go.AddComponent<IdlePin>();
                idle.slot = slot;
                idle.faceTilt = Layouts[slot].tilt;

                var hf = go.AddComponent<HoverFollow>();
                idle.hf = hf;
                hf.lateralOffset = Layouts[slot].lateral;
                hf.heightAboveHead = Layouts[slot].height;
                hf.hoverAmplitude = Layouts[slot].bobAmp;
                hf.hoverFrequency = Layouts[slot].bobHz;
                hf.tiltDegrees = Layouts[slot].tilt;

                _idles.Add(idle);
            }
        }

        /// <summary>
        /// Poses the donor on the requested clip and frame, copies it at the same transform,
        /// freezes the copy's tk2d animators, strips its colliders and logic, and turns its root
        /// body kinematic and unsimulated. The donor itself is not changed apart from the pose.
        /// </summary>
        static GameObject BakeVisualOnlyCopy(GameObject donor, string clipName, int frameIndex)
        {
            // 0) Ensure the donor is already posed on the right tk2d frame
            if (!string.IsNullOrEmpty(clipName))
                TryForceTk2DClipAndFrame(donor, clipName, frameIndex);

            // 1) Clone the on-frame donor
            var inst = UnityEngine.Object.Instantiate(donor);
            inst.transform.position = donor.transform.position;
            inst.transform.rotation = donor.transform.rotation;
            inst.transform.localScale = donor.transform.localScale;

            // 2) Freeze tk2d AFTER the pose, so playback doesn’t advance
            FreezeTk2DOnCurrentFrame(inst);

            // 3) Strip projectile logic/visuals that misbehave when idle
            StripToVisualsOnly(inst);

            // The root body is kept but switched off, so the baked copy neither falls nor
            // collides.
            var rb = inst.GetComponent<Rigidbody2D>() ?? inst.AddComponent<Rigidbody2D>();
            rb.isKinematic = true;
            rb.simulated = false;
            rb.gravityScale = 0f;
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;

            return inst;
        }

        /// <summary>
        /// Stops and disables every tk2d animator under root. StripToVisualsOnly keeps
        /// tk2dSpriteAnimator by name, so this disable is what stops it.
        /// </summary>
        static void FreezeTk2DOnCurrentFrame(GameObject root)
        {
            try
            {
                var tk2dAnimType = Type.GetType("tk2dSpriteAnimator, TeamCherry.TK2D");
                if (tk2dAnimType == null) return;

                // Find the 'Stop' method once
                var miStop = tk2dAnimType.GetMethod("Stop",
                             System.Reflection.BindingFlags.Instance |
                             System.Reflection.BindingFlags.Public |
                             System.Reflection.BindingFlags.NonPublic);

                var anims = root.GetComponentsInChildren(tk2dAnimType, true);
                for (int i = 0; i < anims.Length; i++)
                {
                    // Stop any playback so the current sprite stays visible
                    try { miStop?.Invoke(anims[i], null); } catch { }

                    // Disable the animator component itself (stops every frame from pushing state)
                    var b = anims[i] as Behaviour;
                    if (b != null) b.enabled = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Plays the clip by name on the first animator only, then sets the frame (clamped to 0 or
        /// more). If SetFrame(int) is missing, it stops the animator instead. Each call is
        /// swallowed if it throws.
        /// </summary>
        static void TryForceTk2DClipAndFrame(GameObject root, string clipName, int frameIndex)
        {
            try
            {
                var tk2dAnimType = Type.GetType("tk2dSpriteAnimator, TeamCherry.TK2D");
                if (tk2dAnimType == null) return;

                // Cache methods
                var miPlay = tk2dAnimType.GetMethod("Play",
                             System.Reflection.BindingFlags.Instance |
                             System.Reflection.BindingFlags.Public |
                             System.Reflection.BindingFlags.NonPublic,
                             null, new[] { typeof(string) }, null);

                var miSetFrame = tk2dAnimType.GetMethod("SetFrame",
                                 System.Reflection.BindingFlags.Instance |
                                 System.Reflection.BindingFlags.Public |
                                 System.Reflection.BindingFlags.NonPublic,
                                 null, new[] { typeof(int) }, null);

                var anims = root.GetComponentsInChildren(tk2dAnimType, true);
                if (anims == null || anims.Length == 0) return;

                var anim = anims[0];

                try { miPlay?.Invoke(anim, new object[] { clipName }); } catch { }

                if (miSetFrame != null)
                {
                    try { miSetFrame.Invoke(anim, new object[] { Mathf.Max(0, frameIndex) }); } catch { }
                }
                else
                {
                    // No SetFrame available; stop to pin the sprite
                    var miStop = tk2dAnimType.GetMethod("Stop",
                                 System.Reflection.BindingFlags.Instance |
                                 System.Reflection.BindingFlags.Public |
                                 System.Reflection.BindingFlags.NonPublic);
                    try { miStop?.Invoke(anim, null); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroys every 2D collider and every child rigidbody, then disables each Behaviour whose
        /// type name is not in the visual list. Renderers are not Behaviours, so they stay on; the
        /// list matters for tk2d script components.
        /// </summary>
        static void StripToVisualsOnly(GameObject root)
        {
            // Kill colliders
            var cols = root.GetComponentsInChildren<Collider2D>(true);
            for (int i = 0; i < cols.Length; i++) UnityEngine.Object.Destroy(cols[i]);

            // Kill rigidbodies on children (keep root’s, which we convert later)
            var rbs = root.GetComponentsInChildren<Rigidbody2D>(true);
            for (int i = 0; i < rbs.Length; i++)
                if (rbs[i].gameObject != root) UnityEngine.Object.Destroy(rbs[i]);

            // Disable non-visual logic like PlayMaker/PlayTweenGroup/your script that may drive pose
            var visuals = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SpriteRenderer","MeshRenderer","SkinnedMeshRenderer",
        "tk2dBaseSprite","tk2dSprite","tk2dClippedSprite","tk2dTiledSprite","tk2dSlicedSprite","tk2dSpriteAnimator"
    };
            var behs = root.GetComponentsInChildren<Behaviour>(true);
            for (int i = 0; i < behs.Length; i++)
            {
                var b = behs[i];
                if (!b) continue;
                var tn = b.GetType().Name;
                if (visuals.Contains(tn)) continue; // keep visual comps
                try { b.enabled = false; } catch { }
            }
        }


        #endregion

        #region Attacked  Spawn  --  behaviour

        // ---------- Attack → sequence ----------
        internal static void OnAttack(GlobalEnums.AttackDirection dir)
        {
            // The gates run in this order. A press dropped by the debounce does not update the
            // timestamp, but a press dropped because a volley is running does. Example: accepted
            // at 0, dropped at 0.5, then at 0.9, during a volley, the stamp moves to 0.9 and the
            // press is dropped.
            if (!IsToolEquippedLazy()) return;

            if (Time.unscaledTime - _lastAttackTS < AttackDebounce) return;
            _lastAttackTS = Time.unscaledTime;

            if (_sequenceRunning) return; // don't spawn a new batch overlapping the previous one

            if (!Instance) return;
            Instance.StartCoroutine(Instance.FireSequence(dir));   // instance method does the work
        }

        /// <summary>
        /// Sets the running flag, makes sure three pins exist, and starts one launch coroutine per
        /// active pin in slot order, 0.1 s apart. The flag is cleared 0.05 s after the last gap,
        /// about 0.35 s for three pins, not when the dashes end.
        /// </summary>
        IEnumerator FireSequence(GlobalEnums.AttackDirection dir)
        {
            _sequenceRunning = true;

            if (!IsToolEquippedLazy()) { _sequenceRunning = false; yield break; }
            // Pins may be rebuilt here, so the snapshot below is taken after this.
            if (_idles.Count != 3) yield return StartCoroutine(EnsureIdlePinsNow());

            var hero = FindHero();
            if (!hero) { _sequenceRunning = false; yield break; }

            // Facing is read once per volley, and every pin uses it.
            int facing = GetFacingSign(hero);

            // Snapshot active pins, left → right by slot
            var ordered = _idles
                .Where(a => a && a.isActiveAndEnabled)
                .OrderBy(b => b.slot)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                // instance coroutine is fine; the vanish happens inside it
                StartCoroutine(SpawnDashReturnFromIdle(ordered[i], facing, i, dir));

                yield return new WaitForSecondsRealtime(InterPinGap);
            }

            yield return new WaitForSecondsRealtime(0.05f);

            _sequenceRunning = false;
        }
        /// <summary>
        /// Spawns at the pin's position at call time, heading up, down or toward the facing side.
        /// For an up attack the pin first turns to 90° over about 0.08 s and holds for another 0.08
        /// s. The pin is then hidden; if no projectile appears it is shown again.
        /// </summary>
        IEnumerator SpawnDashReturnFromIdle(IdlePin idle, int facing, int index, GlobalEnums.AttackDirection dirMode)
        {
            if (!IsToolEquippedLazy()) yield break;

            var hero = FindHero();
            if (!hero) yield break;

            // Spawn where this pin is right now (no teleport required)
            Vector3 spawnPos = idle.transform.position;

            // Direction of the volley
            Vector2 dir =
                dirMode == GlobalEnums.AttackDirection.upward ? Vector2.up :
                dirMode == GlobalEnums.AttackDirection.downward ? Vector2.down :
                (facing >= 0 ? Vector2.right : Vector2.left);


            // Optional tilt before spawning if we're shooting straight up (cosmetic; handler still aligns)
            if (dir == Vector2.up)
            {
                float startZ = idle.transform.eulerAngles.z;
                float endZ = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                float t = 0f;
                while (t < 0.08f)
                {
                    t += Time.deltaTime;
                    float z = Mathf.LerpAngle(startZ, endZ, t / 0.08f);
                    idle.transform.rotation = Quaternion.Euler(0f, 0f, z);
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(0.08f);
            }

            // Pop the pin (hide only; keep it active so it can rejoin)
            idle.SetVisible(false);

            // Spawn projectile from the pin
            GameObject proj = null;
            try
            {
                proj = ProjectileLabNS.ProjectileLab.SpawnProjectile(
                    BASE_PREFAB_NAME,
                    spawnPos,
                    dir,
                    DashSpeedBase + index * DashSpeedStep);
            }
            catch (Exception e) { }

            // A failed or thrown spawn shows the pin again at once, and no return phase runs.
            if (!proj) { idle.SetVisible(true); yield break; }


            // Ensure a Rigidbody stays dynamic and free of gravity.
            var rb = proj.GetComponent<Rigidbody2D>() ?? proj.AddComponent<Rigidbody2D>();
            rb.gravityScale = 0f;
            rb.interpolation = RigidbodyInterpolation2D.Interpolate;

            // Start the dash→return lifecycle
            StartCoroutine(DashThenReturn(proj, rb, facing, idle, index, dirMode));
        }

        /// <summary>
        /// Dash phase: the body moves under physics for DashDuration, its heading steered toward
        /// the current aim. Return phase: physics is off and the transform moves at 50 units/s to
        /// the pin's live position, until it is within 0.03 or 0.4 s has passed. Then the pin is
        /// shown and the projectile destroyed.
        /// </summary>
        IEnumerator DashThenReturn(GameObject proj, Rigidbody2D rb, int facing, IdlePin idle, int slotIndex, GlobalEnums.AttackDirection dirMode)
        {
            if (!proj || !rb) { if (idle) idle.SetVisible(true); yield break; }
            if (!IsToolEquippedLazy()) { if (idle) idle.SetVisible(true); if (proj) UnityEngine.Object.Destroy(proj); yield break; }

            float dashEnd = Time.unscaledTime + DashDuration;
            float spd = DashSpeedBase + slotIndex * DashSpeedStep;

            // Initial heading: fixed to attack direction
            Vector2 desiredStart = ReadAimDirFallbackFacing(facing);
            // An aim of (0,1) is kept as is. Neutral or low aim gives (±1, -0.6) normalized, about
            // (±0.857, -0.514).
            Vector2 heading = (desiredStart.y >= UP_START_THRESHOLD)
                ? desiredStart
                : new Vector2(facing >= 0 ? 1f : -1f, -0.6f).normalized; // biased in facing if aiming neutral/down

            // Physics is turned on for the dash; the heading below overrides any velocity the
            // spawn set.
            rb.isKinematic = false;
            rb.simulated = true;

            // -------- DASH PHASE (steerable) --------
            while (Time.unscaledTime < dashEnd)
            {
                if (!proj || !rb) { if (idle) idle.SetVisible(true); yield break; }
                // Unequipping ends the dash early. The return loop then stops at once, so the pin
                // is shown and the projectile destroyed.
                if (!IsToolEquippedLazy()) break;

                Vector2 desired = ReadAimDirFallbackFacing(facing);
                // maxMagnitudeDelta 999 lets only the direction change, by at most STEER_RATE * dt
                // radians per frame.
                heading = Vector3.RotateTowards(heading, desired, STEER_RATE * Time.unscaledDeltaTime, 999f).normalized;

                Vector2 v = heading * spd;
                try { rb.velocity = v; } catch { yield break; }

                try
                {
                    float z = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
                    proj.transform.rotation = Quaternion.Euler(0f, 0f, z);
                }
                catch { }

                yield return null;
            }

            // Stop free motion
            rb.velocity = Vector2.zero;
            rb.isKinematic = true;
            rb.simulated = false;

            // -------- RETURN PHASE (exact rejoin) --------
            float tStart = Time.unscaledTime;

            while (true)
            {
                if (!proj) { if (idle) idle.SetVisible(true); yield break; }
                if (!IsToolEquippedLazy()) break;

                // Targets the pin's current, still-following spot. If the pin is gone it targets
                // the hero; with no hero it stays put.
                Vector3 targetPos;
                if (idle && idle.gameObject)
                    targetPos = idle.transform.position;
                else
                {
                    var hero = FindHero();
                    targetPos = hero ? hero.transform.position : proj.transform.position;
                }

                Vector3 p = proj.transform.position;
                // Moves at 50 units/s in real time. A projectile 9 units out needs about 0.18 s,
                // well within the 0.4 s cap.
                Vector3 next = Vector3.MoveTowards(p, targetPos, 50f * Time.unscaledDeltaTime);
                proj.transform.position = next;

                Vector2 delta = targetPos - p;
                if (delta.sqrMagnitude > 1e-6f)
                {
                    float z = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
                    proj.transform.rotation = Quaternion.Euler(0f, 0f, z);
                }

                // Stops once within 0.03 units of the target, compared squared.
                if ((next - targetPos).sqrMagnitude <= 0.03f * 0.03f)
                {
                    break; // snapped back to pin
                }

                // Hard cap so we don't linger
                if (Time.unscaledTime - tStart > UP_START_THRESHOLD) // reuse 0.4s window as the "don't linger" caller
                {
                    break;
                }

                yield return null; // <- keep this so we actually move each frame
            }

            // Restore the pin and clean up
            if (idle) idle.SetVisible(true);

            if (proj) UnityEngine.Object.Destroy(proj);
        }


        #endregion

        #region Helper/Fallback functions

        // ---------- Utilities (aim & facing like the ring) ----------
        static Vector2 ReadAimDirFallbackFacing(int facingSign)
        {
            // Aim sources are tried in order: Horizontal/Vertical properties on the input actions,
            // or else their Right/Left/Up/Down bool properties; then the hero state's pressed or
            // attacking flags; then the legacy input axes; then the facing-based down-diagonal.
            // The first vector of length 0.1 or more is normalized and returned.
            try
            {
                var gm = GameManager.instance;
                var ih = gm ? gm.GetComponent<InputHandler>() : null;
                var ia = ih?.inputActions;
                if (ia != null)
                {
                    float X = 0f, Y = 0f;
                    var t = ia.GetType();
                    var pH = t.GetProperty("Horizontal");
                    var pV = t.GetProperty("Vertical");
                    if (pH != null && pV != null)
                    {
                        // A value that cannot be converted throws, and the method moves on to the
                        // hero-state stage.
                        X = Convert.ToSingle(pH.GetValue(ia, null));
                        Y = Convert.ToSingle(pV.GetValue(ia, null));
                    }
                    else
                    {
                        // Each missing or non-bool property reads as false, which yields zero on
                        // that axis.
                        bool r = ReadBoolProperty(ia, "Right"), l = ReadBoolProperty(ia, "Left"), u = ReadBoolProperty(ia, "Up"), d = ReadBoolProperty(ia, "Down");
                        X = (r ? 1f : 0f) - (l ? 1f : 0f);
                        Y = (u ? 1f : 0f) - (d ? 1f : 0f);
                    }
                    var v = new Vector2(X, Y);
                    if (v.sqrMagnitude >= JOY_DEADZONE * JOY_DEADZONE) return v.normalized;
                }
            }
            catch { }

            try
            {
                var hc = HeroController.instance;
                if (hc != null)
                {
                    var cs = hc.GetType().GetField("cState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(hc);
                    if (cs != null)
                    {
                        bool upPressed = ReadBoolField(cs, "upPressed") || ReadBoolField(cs, "upAttacking");
                        bool downPressed = ReadBoolField(cs, "downPressed") || ReadBoolField(cs, "downAttacking");
                        int X = (ReadBoolField(cs, "rightPressed") ? 1 : 0) - (ReadBoolField(cs, "leftPressed") ? 1 : 0);
                        int Y = (upPressed ? 1 : 0) - (downPressed ? 1 : 0);
                        var v = new Vector2(X, Y);
                        // Any nonzero direction passes here. Up plus right gives (0.707, 0.707).
                        if (v.sqrMagnitude >= 0.01f) return v.normalized;
                    }
                }
            }
            catch { }

            float ax = 0f, ay = 0f;
            // GetAxisRaw throws for an axis name not defined in the input settings; the catch
            // leaves that axis at 0.
            try { ax = Input.GetAxisRaw("Horizontal"); } catch { }
            try { ay = Input.GetAxisRaw("Vertical"); } catch { }
            var raw = new Vector2(ax, ay);
            if (raw.sqrMagnitude >= JOY_DEADZONE * JOY_DEADZONE) return raw.normalized;

            // facing-biased fallback (like the ring)
            return new Vector2(facingSign >= 0 ? 1f : -1f, -0.6f).normalized;
        }
        /// <summary>
        /// Checks cState.facingRight, then a facingRight field on the controller, then the hero
        /// SpriteRenderer's flipX, then the sign of scale x. Returns 1 for a null hero. A found
        /// controller without either field falls through to the renderer checks.
        /// </summary>
        public static int GetFacingSign(GameObject hero)
        {
            if (!hero) return 1;
            // Prefer HeroController.cState.facingRight
            try
            {
                // HeroController.instance is used whenever it exists, even if a different hero
                // object was passed in.
                var hc = HeroController.instance != null ? HeroController.instance : hero.GetComponent("HeroController");
                if (hc != null)
                {
                    var cs = hc.GetType().GetField("cState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(hc);
                    if (cs != null)
                    {
                        var stateFacingField = cs.GetType().GetField("facingRight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (stateFacingField != null && stateFacingField.FieldType == typeof(bool)) return ((bool)stateFacingField.GetValue(cs)) ? 1 : -1;
                    }
                    var hcFacingField = hc.GetType().GetField("facingRight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (hcFacingField != null && hcFacingField.FieldType == typeof(bool)) return ((bool)hcFacingField.GetValue(hc)) ? 1 : -1;
                }
            }
            catch { }

            var sr = hero.GetComponent<SpriteRenderer>();
            if (sr) return sr.flipX ? -1 : 1;
            // Mathf.Sign returns 1 for zero, so a zero x scale counts as facing right.
            return Mathf.Sign(hero.transform.localScale.x) >= 0 ? 1 : -1;
        }

        #endregion

    }
}
