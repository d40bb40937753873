/*
 * Adds a custom Blue tool by cloning an existing Blue tool, putting the copy into the tool
 * manager's list, and Harmony-patching tool lookups and the name, description and type getters so
 * the game treats the copy as a tool of its own. Needolin start and stop are caught by hooks on
 * NeedolinMsgBox and, as a second path, on NeedolinAppearTimeline, and both paths funnel into
 * ExternalSetNeedolinPlaying. That method makes sure a NeedolinWispController sits on the hero,
 * then passes the playing flag to it and to WispBus. While the tool is equipped and the Needolin
 * plays, the controller's coroutine repeatedly aims at a nearby enemy or an alternating left/right
 * point, spawns a wisp prefab and spends one silk per wisp. Clone creation, list injection and
 * controller setup are retried on every scene load, and each step returns quietly when what it
 * needs is not there yet.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using GlobalEnums;
using UnityEngine.SceneManagement;
using TeamCherry.Localization;


namespace NeedolinWispfires
{
    /// <summary>
    /// BepInEx creates this component from the attribute's id, name and version. PluginGuid also
    /// names the main Harmony instance, so the tool-list, lookup and Needolin patches are grouped
    /// under it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class NeedolinWispfiresPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.calretec.needolin.wispfires";
        public const string PluginName = "Needolin Wispfires Tool";
        public const string PluginVersion = "3.1.1";

        /// <summary>
        /// Set in Awake. Helpers use Log?. so that a call made before Awake logs nothing instead of
        /// throwing.
        /// </summary>
        internal static ManualLogSource Log;
        private static Harmony _harmony;
        private static readonly string ToolDisplay = "Wisp Father's Melody";
        /// <summary>
        /// Returned as the clone's description by Postfix_Description, with its leading and
        /// trailing newlines kept as they are.
        /// </summary>
        private static readonly string ToolDesc = " \n A slightly smoldering effigy to the Father Of The Flame. This small token sparks fiery chants withtin the bearer's mind, beckoning pyre pixies to the revelry. \n \nAs you play the Needolin, the songs sung bring wisps who erupt around those in the vicinity.\n";
        /// <summary>
        /// Postfix_Type reports this type for the clone only. Every other tool keeps the type its
        /// own getter returns.
        /// </summary>
        private static ToolItemType _forcedToolType = ToolItemType.Blue;

        /// <summary>
        /// Becomes the clone's Unity name. Prefix_GetToolByName_Alias matches it with an ordinal
        /// comparison, and the equip checks look the tool up by it.
        /// </summary>
        private const string ToolInternalName = "Wisp_Fathers_Melody";
        private static ToolItem _templateTool;
        private static ToolItem _clonedTool;
        private static ToolItemBasic _templateBasic;
        private static ToolItemBasic _cloneBasic;
        /// <summary>
        /// Held weakly so the identity check in IsOurClone does not keep the clone alive. If the
        /// clone is collected, every override postfix passes the original result through.
        /// </summary>
        private static WeakReference<ToolItem> _cloneRef;
        /// <summary>
        /// Uses its own Harmony id, so the getter patches made through it are separate from those
        /// under PluginGuid.
        /// </summary>
        private static Harmony _textPatchHarmony;

        // ---------------- Wisp spawn tuning ----------------
        private const float EnemyScanRadius = 12f;
        /// <summary>
        /// Passed as the layer mask to Physics2D.Linecast. Only colliders on layers in this mask
        /// block a shot at an enemy.
        /// </summary>
        private const int TerrainMaskBits = 256;
        /// <summary>
        /// Names of PlayMaker variables looked up on each spawned wisp. A name the FSM lacks leaves
        /// that variable unset, because every lookup result is null-checked.
        /// </summary>
        private const string FsmVar_Target = "Target";
        private const string FsmVar_Spawner = "Spawner";
        private const string FsmVar_TargetPos = "Target Pos";
        /// <summary>
        /// Speed in units per second. It is applied both as the rigidbody velocity and as the
        /// wisp's curveForce.
        /// </summary>
        private const float WispLaunchSpeed = 12f;
        /// <summary>
        /// x is the minimum and y the maximum for Random.Range, so the first wisp after playing
        /// starts waits between 0.35 and 0.6 seconds.
        /// </summary>
        private static readonly Vector2 StartDelayRange = new Vector2(0.35f, 0.6f);
        /// <summary>
        /// Wait after each wisp. At 0.5 to 0.8 seconds this gives about 1.25 to 2 wisps per second,
        /// plus any frames spent skipping blocked or silkless ticks.
        /// </summary>
        private static readonly Vector2 CooldownRange = new Vector2(0.5f, 0.8f);
        /// <summary>
        /// While false, each spawned wisp costs one silk through TakeSilk.
        /// </summary>
        private const bool BYPASS_SILK = false;
        private const bool BYPASS_LOS = false;
        private const bool FALLBACK_LEFT_RIGHT = true;
        /// <summary>
        /// While true, the WispFireballLight's Fire method is invoked after its curveForce is set.
        /// </summary>
        private const bool CALL_FIRE_IF_PRESENT = true;

        // cached wisp prefab
        private static GameObject _wispPrefab = null;

        // ----------------- Tool icons loader -----------------
        private static Sprite LoadSpriteFromPng(string fullPath, float ppu = 100f, Vector2? pivot01 = null)
        {
            // Returns null when the file is missing, the bytes do not decode, or any step throws.
            // Callers treat null as "keep the existing icons".
            try
            {
                if (!File.Exists(fullPath)) return null;
                // Read and decoded at once: a WWW load can need frames that a wait here would block.
                Texture2D tex = new Texture2D(2, 2);
                // LoadImage replaces the 2x2 placeholder size with the image's own size. A false
                // result means the bytes were not a readable image.
                if (!tex.LoadImage(File.ReadAllBytes(fullPath))) { Log?.LogWarning($"[NeedolinWispfires] PNG error: {fullPath}"); return null; }
                // Clamp keeps edge pixels from wrapping around to the opposite side when the
                // sprite is scaled.
                tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
                // The rect covers the whole texture and the pivot defaults to the centre. With ppu
                // 100, a 200-pixel-wide PNG becomes 2 world units wide.
                Rect r = new Rect(0, 0, tex.width, tex.height); Vector2 p = pivot01 ?? new Vector2(0.5f, 0.5f);
                Sprite s = Sprite.Create(tex, r, p, ppu); s.name = Path.GetFileName(fullPath) + "_Sprite"; return s;
            }
            catch (Exception e) { Log?.LogWarning($"[NeedolinWispfires] LoadSpriteFromPng_WWW failed: {e}"); return null; }
        }

        /// <summary>
        /// Looks the field up on the object's runtime type with instance/non-public binding. A
        /// private field declared only on a base class is therefore not found, and the call does
        /// nothing. The field is also skipped when its type is not exactly Sprite.
        /// </summary>
        private static void TrySetPrivateSpriteField(object obj, string field, Sprite value)
        {
            if (obj == null || value == null) return;
            var t = obj.GetType(); var f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f != null && f.FieldType == typeof(Sprite)) { try { f.SetValue(obj, value); } catch (Exception e) { Log?.LogWarning($"[NeedolinWispfires] Set field '{field}' failed: {e.Message}"); } }
        }

        /// <summary>
        /// The PNG is looked for beside the plugin's DLL. One image fills all five sprite slots,
        /// the poison variants included. On any failure, the template sprites copied earlier stay
        /// in place.
        /// </summary>
        private static void TrySwapIconsFromDisk_SinglePng(ToolItemBasic tib, string fileName, float ppu = 100f)
        {
            if (tib == null) return;
            // Location can be an empty string, for example for an assembly loaded from bytes. The
            // empty check below then ends the call.
            string asmLoc = Assembly.GetExecutingAssembly().Location; string baseDir = null;
            try { baseDir = Path.GetDirectoryName(asmLoc); } catch { }
            if (string.IsNullOrEmpty(baseDir)) return;
            string fullPath = Path.Combine(baseDir, fileName);
            Sprite custom = LoadSpriteFromPng(fullPath, ppu);
            if (custom == null) { Log?.LogInfo($"[NeedolinWispfires] Custom icon not found or failed: {fullPath} (keeping template icons)."); return; }
            TrySetPrivateSpriteField(tib, "inventorySprite", custom);
            TrySetPrivateSpriteField(tib, "inventorySpritePoison", custom);
            TrySetPrivateSpriteField(tib, "hudSprite", custom);
            TrySetPrivateSpriteField(tib, "hudSpritePoison", custom);
            TrySetPrivateSpriteField(tib, "popupIconOverride", custom);
            Log?.LogInfo($"[NeedolinWispfires] Applied custom icon from: {fullPath}");
        }

        /// <summary>
        /// The list and lookup patches are applied before the clone exists. Their postfix and
        /// prefix check _clonedTool for null, so until the clone is created they pass results
        /// through unchanged.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(PluginGuid);

            // ---------------- Tool injection & overrides ----------------
            PatchEnumerable("GetUnlockedTools");
            PatchEnumerable("GetAllTools");
            // Makes GetToolByName return the clone for its name and skip the original lookup.
            _harmony.Patch(AccessTools.Method(typeof(ToolItemManager), "GetToolByName"), prefix: new HarmonyMethod(typeof(NeedolinWispfiresPlugin), nameof(Prefix_GetToolByName_Alias)));

            // This can leave _clonedTool null when no Blue template exists yet. OnSceneLoaded and
            // the unlock hotkey call it again.
            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);
            // The MsgBox hooks and the timeline hooks can both fire for one performance. They
            // converge on ExternalSetNeedolinPlaying, whose setters tolerate repeated values.
            PatchNeedolinMsgBox();          // PRIMARY
            PatchNeedolinAppearTimeline();  // FALLBACK
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The hero may not exist yet when Awake runs, and EnsureControllerInstalled returns
            // early in that case. Two delayed attempts give it more chances before the first scene
            // load.
            StartCoroutine(Delay(0.25f, EnsureControllerInstalled));
            StartCoroutine(Delay(1.0f, EnsureControllerInstalled));

            // Seeds the last known equip state so that OnSceneLoaded pushes only real changes to
            // the bus.
            _lastEquipped = IsToolEquippedByName(ToolInternalName);
            WispBus.SetEquipped(_lastEquipped);
            Log.LogInfo("[NeedolinWispfires] Loaded — NeedolinMsgBox-driven; spawns Lantern-style wisps.");
        }

        /// <summary>
        /// UnpatchSelf removes only patches made under PluginGuid. The getter patches applied
        /// through _textPatchHarmony stay in place.
        /// </summary>
        private void OnDestroy() { SceneManager.sceneLoaded -= OnSceneLoaded; try { _harmony?.UnpatchSelf(); } catch { } }

        /// <summary>
        /// Every scene load retries the clone, its injection into the manager list and the
        /// controller setup, because any of these may have failed or been lost since the last
        /// attempt.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryCreateClone();
            EnsureCloneInToolDatabase(_clonedTool);
            EnsureControllerInstalled();

            // The bus is told only when the equip state differs from the last seen value.
            // WispBus.SetEquipped also ignores unchanged values.
            bool equipped = IsToolEquippedByName(ToolInternalName);
            if (equipped != _lastEquipped)
            {
                _lastEquipped = equipped;
                WispBus.SetEquipped(equipped);
            }
        }

        // Controls
        private readonly KeyCode _modKey = KeyCode.LeftControl;
        /// <summary>
        /// The unlock fires when Left Control is held and N goes down in the same frame. GetKeyDown
        /// is true only on the press frame, so holding the keys unlocks once.
        /// </summary>
        private readonly KeyCode _grantKey = KeyCode.N;
        private void Update()
        {
            if (Input.GetKey(_modKey) && Input.GetKeyDown(_grantKey)) UnlockSelfAndNudge();
        }

        /// <summary>
        /// Unlocks the clone without equipping it. Injected is false when the clone was already in
        /// the list as well as when injection failed.
        /// </summary>
        private void UnlockSelfAndNudge()
        {
            TryCreateClone();
            bool injected = EnsureCloneInToolDatabase(_clonedTool);
            if (_clonedTool == null) { Log?.LogWarning("[Ticker] UnlockSelf: clone not ready."); return; }
            TryUnlock(_clonedTool);
            Log?.LogInfo($"[Ticker] Unlocked (no auto-equip). Injected={injected}");
        }

        // ----------------- Coroutine util -----------------
        private IEnumerator Delay(float sec, Action action) { yield return new WaitForSeconds(sec); action?.Invoke(); }

        // --------- Controller installer on Hero ----------
        private static void EnsureControllerInstalled()
        {
            // The bool cast uses Unity's destroyed-object check. If no live HeroController exists,
            // the object tagged "Player" is used instead.
            GameObject heroGO = (bool)HeroController.instance ? HeroController.instance.gameObject : GameObject.FindWithTag("Player");
            if (heroGO == null) return;
            // An existing controller is reused, so the repeated calls from Awake timers, scene
            // loads and every Needolin event never add a second one. Init runs only on a newly
            // added component.
            _controller = heroGO.GetComponent<NeedolinWispController>();
            if (_controller == null)
            {
                _controller = heroGO.AddComponent<NeedolinWispController>();
                // The equip check is passed as a delegate that runs on each use, so the controller
                // sees equip changes without being told. The prefab getter likewise picks up a
                // prefab found later.
                _controller.Init(() => ToolItemManager.IsToolEquipped(ToolInternalName), GetWispPrefab);
                Log?.LogInfo("[NeedolinWispfires] Controller installed on Hero.");
            }
        }
        /// <summary>
        /// Re-read by GetComponent on every EnsureControllerInstalled call, so it follows a new
        /// hero object after one is created.
        /// </summary>
        private static NeedolinWispController _controller;

        // ----------------- PRIMARY: hook NeedolinMsgBox -----------------
        internal static void ExternalSetNeedolinPlaying(bool playing)
        {
            // The controller is installed first so a Needolin event that arrives before any
            // install still reaches it. The bus drops "playing" while unequipped.
            // _lastConsoleState limits the log to actual transitions, since hooks can report the
            // same state many times in a row.
            EnsureControllerInstalled();
            _controller?.SetNeedolinPlaying(playing);
            WispBus.SetPlaying(playing);
            if (playing != _lastConsoleState)
            {
                _lastConsoleState = playing;
                Log?.LogInfo(playing ? "[NeedolinWispfires] Needolin: PLAYING (via NeedolinMsgBox)" : "[NeedolinWispfires] Needolin: STOPPED (via NeedolinMsgBox)");
            }
        }

        /// <summary>
        /// Each method is found by its exact parameter list, and one that is missing is skipped on
        /// its own. CycleTexts gets a prefix that reports playing, while Hide(bool) and
        /// ClearAllText get postfixes that report stopped.
        /// </summary>
        private static void PatchNeedolinMsgBox()
        {
            Type t = AccessTools.TypeByName("NeedolinMsgBox");
            if (t == null) { Log?.LogWarning("[NeedolinWispfires] NeedolinMsgBox class not found; skipping primary hooks."); return; }
            MethodInfo cycle = AccessTools.Method(t, "CycleTexts", Type.EmptyTypes);
            if (cycle != null) _harmony.Patch(cycle, prefix: new HarmonyMethod(typeof(NeedolinMsgBoxHooks), nameof(NeedolinMsgBoxHooks.CycleTexts_Prefix)));
            MethodInfo hide = AccessTools.Method(t, "Hide", new Type[] { typeof(bool) });
            if (hide != null) _harmony.Patch(hide, postfix: new HarmonyMethod(typeof(NeedolinMsgBoxHooks), nameof(NeedolinMsgBoxHooks.Hide_Postfix)));
            MethodInfo clear = AccessTools.Method(t, "ClearAllText", Type.EmptyTypes);
            if (clear != null) _harmony.Patch(clear, postfix: new HarmonyMethod(typeof(NeedolinMsgBoxHooks), nameof(NeedolinMsgBoxHooks.ClearAllText_Postfix)));
            Log?.LogInfo("[NeedolinWispfires] Hooked NeedolinMsgBox (CycleTexts/Hide/ClearAllText).");
        }

        /// <summary>
        /// The hooks take no parameters, so a call on any NeedolinMsgBox instance changes the
        /// playing state.
        /// </summary>
        internal static class NeedolinMsgBoxHooks
        {
            internal static void CycleTexts_Prefix() { ExternalSetNeedolinPlaying(true); Log?.LogInfo("[NeedolinWispfires] NeedolinMsgBox: cycle START -> PLAYING"); }
            internal static void Hide_Postfix() { ExternalSetNeedolinPlaying(false); Log?.LogInfo("[NeedolinWispfires] NeedolinMsgBox: HIDE -> STOPPED"); }
            internal static void ClearAllText_Postfix() { ExternalSetNeedolinPlaying(false); Log?.LogInfo("[NeedolinWispfires] NeedolinMsgBox: CLEAR -> STOPPED"); }
        }

        // ----------------- FALLBACK: Needolin animation timeline start/stop -----------------
        private static void PatchNeedolinAppearTimeline()
        {
            // Second detection path. The start postfix reports playing, and stop comes from
            // CancelAppear or from the timeline's OnFinish event.
            Type t = AccessTools.TypeByName("NeedolinAppearTimeline");
            if (t == null) { Log?.LogWarning("[NeedolinWispfires] NeedolinAppearTimeline not found (fallback skip)."); return; }
            MethodInfo startAppear = AccessTools.Method(t, "StartAppear", Type.EmptyTypes);
            MethodInfo cancelAppear = AccessTools.Method(t, "CancelAppear", Type.EmptyTypes);
            if (startAppear != null) _harmony.Patch(startAppear, postfix: new HarmonyMethod(typeof(NeedolinWispfiresPlugin), nameof(Needolin_StartAppear_Postfix)));
            if (cancelAppear != null) _harmony.Patch(cancelAppear, postfix: new HarmonyMethod(typeof(NeedolinWispfiresPlugin), nameof(Needolin_CancelAppear_Postfix)));
            Log?.LogInfo("[NeedolinWispfires] Fallback hooked: Needolin Start/Cancel.");
        }

        /// <summary>
        /// Playing is reported before the reflection step, so a failure reading OnFinish still
        /// leaves spawning started. Any exception from that step is swallowed.
        /// </summary>
        private static void Needolin_StartAppear_Postfix(object __instance)
        {
            ExternalSetNeedolinPlaying(true);
            try
            {
                FieldInfo onFinishField = __instance.GetType().GetField("OnFinish", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var unityEvent = onFinishField?.GetValue(__instance) as UnityEvent;
                // RemoveListener comes first so that repeated StartAppear calls on the same
                // timeline leave exactly one OnNeedolinFinish listener.
                if (unityEvent != null) { unityEvent.RemoveListener(OnNeedolinFinish); unityEvent.AddListener(OnNeedolinFinish); }
            }
            catch { }
        }
        private static void Needolin_CancelAppear_Postfix() { ExternalSetNeedolinPlaying(false); Log?.LogInfo("[NeedolinWispfires] Needolin: STOPPED (cancelled)"); }
        private static void OnNeedolinFinish() { ExternalSetNeedolinPlaying(false); Log?.LogInfo("[NeedolinWispfires] Needolin: STOPPED (finished)"); }

        // ---------------- TOOL CONTROLLER ----------------
        private sealed class NeedolinWispController : MonoBehaviour
        {
            /// <summary>
            /// Called on each spawn tick and on each playing change, so unequipping stops the loop
            /// at its next check.
            /// </summary>
            private Func<bool> _isEquipped;
            private Func<GameObject> _getWispPrefab;
            /// <summary>
            /// Non-null while the spawn routine runs. StartSpawn checks it to avoid a second
            /// concurrent routine, and StopSpawn and the routine's own exit clear it.
            /// </summary>
            private Coroutine _spawnCR;
            /// <summary>
            /// Set by any scene load and cleared only when SetNeedolinPlaying(true) arrives while
            /// equipped.
            /// </summary>
            private bool _isPaused;
            private bool _isPlaying;

            /// <summary>
            /// Compared against unscaled time, so the scan rate does not change with slow motion or
            /// a paused timescale.
            /// </summary>
            private float _nextScanAt;
            /// <summary>
            /// Enemies found by the last scan, each at most once.
            /// </summary>
            private readonly List<HealthManager> _tracked = new List<HealthManager>();
            /// <summary>
            /// Flipped on every NextLR call to alternate untargeted wisps between sides.
            /// </summary>
            private bool _goRight;

            /// <summary>
            /// Null delegates are replaced with ones returning false and null, so the routine can
            /// always call them: a missing equip check means never spawning. The scene-load
            /// subscription is removed in OnDestroy.
            /// </summary>
            public void Init(Func<bool> isEquipped, Func<GameObject> getWispPrefab)
            {
                _isEquipped = isEquipped ?? (() => false);
                _getWispPrefab = getWispPrefab ?? (() => null);
                SceneManager.sceneLoaded += OnSceneLoaded;
                _isPaused = false;
            }

            private void OnDestroy() { SceneManager.sceneLoaded -= OnSceneLoaded; }

            /// <summary>
            /// Any scene load pauses spawning until the Needolin next starts playing. The routine
            /// waits frame by frame while paused.
            /// </summary>
            private void OnSceneLoaded(Scene s, LoadSceneMode m) { _isPaused = true; }

            /// <summary>
            /// The flag is stored even when unequipped, because the routine's loop condition reads
            /// it. Unequipped always stops spawning, and a start while equipped also lifts any
            /// scene-load pause.
            /// </summary>
            public void SetNeedolinPlaying(bool playing)
            {
                _isPlaying = playing;
                if (!_isEquipped()) { StopSpawn(); return; }
                if (playing) { _isPaused = false; StartSpawn(); } else StopSpawn();
            }

            private void StartSpawn() { if (_spawnCR == null) _spawnCR = StartCoroutine(SpawnWispsRoutine()); }
            private void StopSpawn() { if (_spawnCR != null) { StopCoroutine(_spawnCR); _spawnCR = null; } }

            /// <summary>
            /// The hero is captured once. If it is destroyed, !hc stays true and the routine idles
            /// frame by frame until playing or equip ends. When the loop condition fails, the
            /// routine clears _spawnCR itself.
            /// </summary>
            private IEnumerator SpawnWispsRoutine()
            {
                HeroController hc = HeroController.instance;

                while (_isPaused) yield return null;
                yield return new WaitForSeconds(UnityEngine.Random.Range(StartDelayRange.x, StartDelayRange.y));

                bool pausedYield = _isPaused;

                while (_isEquipped() && _isPlaying)
                {
                    if (!hc) { yield return null; continue; }
                    // An empty silk spool idles the loop instead of ending it, so wisps resume
                    // once silk refills while the Needolin still plays.
                    if (hc.playerData.silk <= 0) { yield return null; continue; }

                    if (_isPaused) { yield return null; continue; }

                    if (pausedYield) yield return new WaitForSeconds(UnityEngine.Random.Range(CooldownRange.x, CooldownRange.y));
                    pausedYield = _isPaused;

                    // With an enemy in range, the wisp aims at that enemy's TargetPoint. Otherwise
                    // it aims one unit to the side, and the first such wisp goes right because
                    // _goRight starts false and is flipped before use.
                    HealthManager hm = GetEnemyInRange(transform.position);
                    Vector3 from = transform.position;
                    Vector3 target = hm ? hm.TargetPoint : (from + (Vector3)NextLR());

                    // Only enemy targets are checked for line of sight. A blocked shot retries
                    // next frame, and a later pick from the cached list may choose another enemy.
                    if (hm && Physics2D.Linecast(from, target, TerrainMaskBits)) { yield return null; continue; }

                    GameObject wispPrefab = _getWispPrefab();
                    if (wispPrefab == null) { Log?.LogWarning("[NeedolinWispfires] Wisp prefab not found."); yield return null; continue; }

                    GameObject wispGO = null;
                    // A static Spawn method found in any loaded assembly is tried first, and plain
                    // Instantiate is used when none gives an object.
                    bool spawned = NeedolinWispfiresPlugin.TryExtensionSpawn(wispPrefab, from, out wispGO);
                    if (!spawned || wispGO == null) { wispGO = UnityEngine.Object.Instantiate(wispPrefab, from, Quaternion.identity); Log?.LogInfo("[NeedolinWispfires] Used Instantiate fallback."); }

                    // The controller lives on the hero, so gameObject is the hero and becomes the
                    // FSM's Spawner. Target is null for a left/right shot.
                    NeedolinWispfiresPlugin.TrySetPlayMakerVars(wispGO, gameObject, hm ? hm.gameObject : null, target);

                    // Targets within 0.01 units (squared distance 0.0001) fall back to right. From
                    // (0,0) to (3,4), dir is (0.6,0.8) and velocity is (7.2,9.6).
                    Vector2 dir = ((Vector2)target - (Vector2)from).sqrMagnitude > 0.0001f ? ((Vector2)target - (Vector2)from).normalized : Vector2.right;
                    Rigidbody2D rb = wispGO.GetComponent<Rigidbody2D>();
                    // Gravity is zeroed so the launch velocity carries the wisp in a straight
                    // line.
                    if (rb != null) { rb.gravityScale = 0f; rb.velocity = dir * WispLaunchSpeed; }
                    Component fb = wispGO.GetComponent("WispFireballLight");
                    if (fb != null)
                    {
                        // The private curveForce field is set to the same velocity as the
                        // rigidbody. A failure of Fire is swallowed so the tick continues.
                        FieldInfo curve = fb.GetType().GetField("curveForce", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (curve != null) curve.SetValue(fb, dir * WispLaunchSpeed);
                        if (CALL_FIRE_IF_PRESENT) { MethodInfo fire = fb.GetType().GetMethod("Fire", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); if (fire != null) { try { fire.Invoke(fb, null); } catch { } } }
                    }

                    // Silk is taken only after a wisp has been spawned and launched.
                    if (!BYPASS_SILK) hc.TakeSilk(1, SilkSpool.SilkTakeSource.Attack);
                    yield return new WaitForSeconds(UnityEngine.Random.Range(CooldownRange.x, CooldownRange.y));
                }
                // Reached only when the loop condition fails. A routine ended by StopCoroutine
                // never gets here, which is why StopSpawn nulls the handle itself.
                _spawnCR = null;
            }

            /// <summary>
            /// Any collider within 12 units whose rigidbody object or own object carries a
            /// HealthManager counts. Contains keeps an enemy with several colliders from being
            /// weighted more. A picked enemy destroyed since the scan yields null, which makes that
            /// tick shoot left or right.
            /// </summary>
            private HealthManager GetEnemyInRange(Vector3 center)
            {
                if (Time.unscaledTime >= _nextScanAt)
                {
                    // The physics scan runs at most every 0.25 s of unscaled time. Between scans,
                    // picks come from the cached list, which each scan rebuilds from the enemies
                    // then in range.
                    _nextScanAt = Time.unscaledTime + 0.25f;
                    _tracked.Clear();
                    Collider2D[] cols = Physics2D.OverlapCircleAll(center, EnemyScanRadius);
                    for (int i = 0; i < cols.Length; i++)
                    {
                        HealthManager hm = TryHM(cols[i]);
                        if (hm != null && !_tracked.Contains(hm)) _tracked.Add(hm);
                    }
                }
                if (_tracked.Count == 0) return null;
                var pick = _tracked[UnityEngine.Random.Range(0, _tracked.Count)];
                return (bool)pick ? pick : null;
            }

            /// <summary>
            /// The rigidbody's object is checked first, since an enemy's colliders can sit on child
            /// objects. The collider's own object is checked last.
            /// </summary>
            private static HealthManager TryHM(Collider2D col)
            {
                if (col == null) return null;
                Rigidbody2D rb = col.attachedRigidbody;
                if (rb != null) { HealthManager hm = rb.GetComponent<HealthManager>(); if (hm != null) return hm; }
                return col.GetComponent<HealthManager>();
            }

            /// <summary>
            /// Returns right, left, right, and so on, across calls.
            /// </summary>
            private Vector2 NextLR() { _goRight = !_goRight; return _goRight ? Vector2.right : Vector2.left; }
        }

        // ---------------- Spawn helpers ----------------
        private static bool TryExtensionSpawn(GameObject prefab, Vector3 pos, out GameObject instance)
        {
            // Searches every loaded assembly on each call for a public static Spawn(GameObject,
            // Vector3, ...) method returning a GameObject. The two-parameter form gets the prefab
            // and position, and a form whose third parameter is a Quaternion also gets identity
            // rotation. The first non-null result wins. An exception anywhere ends the search with
            // false.
            instance = null;
            try
            {
                var allAsms = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < allAsms.Length; a++)
                {
                    Type[] types;
                    // GetTypes can throw for an assembly whose types do not all load. That
                    // assembly is skipped.
                    try { types = allAsms[a].GetTypes(); } catch { continue; }
                    for (int i = 0; i < types.Length; i++)
                    {
                        var tp = types[i];
                        var methods = tp.GetMethods(BindingFlags.Public | BindingFlags.Static);
                        for (int m = 0; m < methods.Length; m++)
                        {
                            var mi = methods[m];
                            if (!mi.Name.Equals("Spawn", StringComparison.Ordinal)) continue;
                            var ps = mi.GetParameters();
                            if (ps.Length >= 2 &&
                                ps[0].ParameterType == typeof(GameObject) &&
                                ps[1].ParameterType == typeof(Vector3) &&
                                typeof(GameObject).IsAssignableFrom(mi.ReturnType))
                            {
                                object result = null;
                                if (ps.Length == 2) result = mi.Invoke(null, new object[] { prefab, pos });
                                else if (ps.Length >= 3 && ps[2].ParameterType == typeof(Quaternion)) result = mi.Invoke(null, new object[] { prefab, pos, Quaternion.identity });
                                else continue;
                                instance = result as GameObject;
                                if (instance != null) { Log?.LogInfo($"[NeedolinWispfires] Spawned via extension: {tp.FullName}.{mi.Name}()"); return true; }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Log?.LogWarning($"[NeedolinWispfires] TryExtensionSpawn exception: {e.Message}"); }
            return false;
        }

        /// <summary>
        /// Works entirely through reflection, so no compile-time PlayMaker reference is needed.
        /// Each variable found is given the spawner, the target (possibly null) and the target
        /// position, and any exception leaves the wisp as spawned.
        /// </summary>
        private static void TrySetPlayMakerVars(GameObject go, GameObject spawner, GameObject target, Vector3 targetPos)
        {
            Component pfsm = go.GetComponent("PlayMakerFSM"); if (pfsm == null) return;
            try
            {
                object fsm = pfsm.GetType().GetProperty("FsmVariables")?.GetValue(pfsm, null); if (fsm == null) return;
                var getVec3 = fsm.GetType().GetMethod("FindFsmVector3");
                var getGO = fsm.GetType().GetMethod("FindFsmGameObject");
                object sp = getGO?.Invoke(fsm, new object[] { FsmVar_Spawner }); sp?.GetType().GetProperty("Value")?.SetValue(sp, spawner, null);
                object tg = getGO?.Invoke(fsm, new object[] { FsmVar_Target }); tg?.GetType().GetProperty("Value")?.SetValue(tg, target, null);
                object pos = getVec3?.Invoke(fsm, new object[] { FsmVar_TargetPos }); pos?.GetType().GetProperty("Value")?.SetValue(pos, targetPos, null);
                Log?.LogInfo("[NeedolinWispfires] FSM vars set via reflection.");
            }
            catch { }
        }

        /// <summary>
        /// Only a successful lookup is cached, so a failed search repeats on every tick. The null
        /// check uses Unity's equality, so a cached object that has since been destroyed also
        /// triggers a fresh search.
        /// </summary>
        private static GameObject GetWispPrefab()
        {
            if (_wispPrefab != null) return _wispPrefab;

            // Preferred: use the real Lantern’s prefab via HeroWispLantern.wispPrefab
            try
            {
                GameObject heroGO = (bool)HeroController.instance ? HeroController.instance.gameObject : GameObject.FindWithTag("Player");
                if (heroGO != null)
                {
                    // Inactive children are included, so the lantern component is found even while
                    // its object is disabled.
                    MonoBehaviour lanternMB = heroGO.GetComponentsInChildren<MonoBehaviour>(true)
                        .FirstOrDefault(mb => mb != null && mb.GetType().Name == "HeroWispLantern");

                    if (lanternMB != null)
                    {
                        FieldInfo f = lanternMB.GetType().GetField("wispPrefab", BindingFlags.Instance | BindingFlags.NonPublic);
                        GameObject lanternWispPrefab = (GameObject)(f != null ? f.GetValue(lanternMB) : null);
                        if (lanternWispPrefab != null)
                        {
                            _wispPrefab = lanternWispPrefab;
                            Log?.LogInfo($"[NeedolinWispfires] Pulled wisp prefab from HeroWispLantern.wispPrefab: {lanternWispPrefab.name}");
                            return _wispPrefab;
                        }
                        else
                        {
                            Log?.LogWarning("[NeedolinWispfires] HeroWispLantern found, but wispPrefab was null.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning($"[NeedolinWispfires] Reading HeroWispLantern.wispPrefab failed: {e.Message}");
            }

            // Fallbacks
            Type wispFireballType = AccessTools.TypeByName("WispFireballLight");
            if (wispFireballType != null)
            {
                UnityEngine.Object[] allWisps = Resources.FindObjectsOfTypeAll(wispFireballType);

                for (int i = 0; i < allWisps.Length; i++)
                {
                    GameObject go = ((Component)allWisps[i]).gameObject;
                    // An object outside any loaded scene is an asset rather than a placed
                    // instance, so it is preferred as the prefab.
                    if (!go.scene.IsValid())
                    {
                        _wispPrefab = go;
                        Log?.LogInfo($"[NeedolinWispfires] Using prefab with WispFireballLight: {go.name}");
                        return _wispPrefab;
                    }
                }

                // With no asset found, the first WispFireballLight object is used even though it
                // belongs to a scene.
                if (allWisps.Length > 0)
                {
                    _wispPrefab = ((Component)allWisps[0]).gameObject;
                    Log?.LogInfo($"[NeedolinWispfires] Using first found WispFireballLight object: {_wispPrefab.name}");
                    return _wispPrefab;
                }
            }

            // Last resort is a case-insensitive name match over every loaded GameObject. Any name
            // containing "WispFire" matches.
            GameObject[] goAll = Resources.FindObjectsOfTypeAll<GameObject>();
            for (int i = 0; i < goAll.Length; i++)
            {
                GameObject go = goAll[i];
                string nm = go.name;
                if (nm.IndexOf("WispFireball", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("WispFire", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _wispPrefab = go;
                    Log?.LogInfo($"[NeedolinWispfires] Using name-matched Wisp object: {go.name}");
                    return _wispPrefab;
                }
            }

            return null;
        }

        // ---------------- Tool injection/clone helpers ----------------
        private static void TryCreateClone()
        {
            // Runs its body only until a clone exists. GetAllTools is already patched here, but
            // with _clonedTool still null its postfix adds nothing. If anything throws, the clone
            // is reset to null so a later call starts over, while patches already applied stay.
            if (_clonedTool != null) return;
            try
            {
                // The bool check skips destroyed entries. The named list below is tried only when
                // no Blue tool comes back from GetAllTools.
                _templateTool = ToolItemManager.GetAllTools().FirstOrDefault(t => t && t.Type == ToolItemType.Blue);
                if (_templateTool == null)
                {
                    _templateTool = new string[] { "WebShot Forge", "WebShot Architect", "WebShot Weaver", "Rosary Cannon", "Lightning Rod", "Flintstone" }
                        .Select(ToolItemManager.GetToolByName)
                        .FirstOrDefault(m => m != null && m.Type == ToolItemType.Blue);
                }
                if (_templateTool == null) { Log?.LogWarning("[NeedolinWispfires] No Blue tool template found."); return; }

                _templateBasic = _templateTool as ToolItemBasic;

                // Instantiate gives a separate copy, so later changes to the clone's fields leave
                // the template untouched.
                _clonedTool = UnityEngine.Object.Instantiate(_templateTool);
                _clonedTool.name = ToolInternalName;
                _cloneBasic = _clonedTool as ToolItemBasic;

                // Template sprites fill only empty slots on the clone. The disk icon is then
                // applied over all five slots if the PNG loads.
                if (_cloneBasic != null && _templateBasic != null)
                {
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "inventorySpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSprite");
                    CopySpriteField(_cloneBasic, _templateBasic, "hudSpritePoison");
                    CopySpriteField(_cloneBasic, _templateBasic, "popupIconOverride");

                    TrySwapIconsFromDisk_SinglePng(_cloneBasic, "wisp_melody_icon.png");
                }

                // Every candidate name that exists as a bool field is set, not just the first one.
                // Names that do not exist are ignored.
                TrySetBoolField(_clonedTool, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, true);
                TrySetBoolField(_clonedTool, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
                TrySetBoolField(_clonedTool, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);

                // The text and type patches depend on _cloneRef, which ApplyTextOverridesForClone
                // sets. Without it IsOurClone is false, so this call has to come first.
                ApplyTextOverridesForClone(_clonedTool);
                ApplyTypeOverrideForClone(_clonedTool);

                Log?.LogInfo($"[NeedolinWispfires] Created tool clone from '{_templateTool.name}'.");
            }
            catch (Exception e)
            {
                Log?.LogWarning($"[NeedolinWispfires] Clone creation failed: {e.Message}");
                _clonedTool = null;
            }
        }

        /// <summary>
        /// The getters are patched on the clone's runtime type, so the postfixes run for every tool
        /// of that type and IsOurClone filters them down to the clone. GetPopupName is patched on
        /// ToolItem itself.
        /// </summary>
        private static void ApplyTextOverridesForClone(ToolItem clone)
        {
            if (!clone) return;
            _cloneRef = new WeakReference<ToolItem>(clone);

            if (_textPatchHarmony == null)
                _textPatchHarmony = new Harmony("com.calretec.needolin.wispfires.textoverride");

            Type cloneType = clone.GetType();
            var pDisplay = AccessTools.PropertyGetter(cloneType, "DisplayName");
            if (pDisplay != null)
                _textPatchHarmony.Patch(pDisplay, postfix: new HarmonyMethod(typeof(NeedolinWispfiresPlugin), nameof(Postfix_DisplayName)));

            var pDesc = AccessTools.PropertyGetter(cloneType, "Description");
            if (pDesc != null)
                _textPatchHarmony.Patch(pDesc, postfix: new HarmonyMethod(typeof(NeedolinWispfiresPlugin), nameof(Postfix_Description)));

            var mGetPopup = AccessTools.Method(typeof(ToolItem), "GetPopupName");
            if (mGetPopup != null)
                _textPatchHarmony.Patch(mGetPopup, postfix: new HarmonyMethod(typeof(NeedolinWispfiresPlugin), nameof(Postfix_GetPopupName)));
        }

        /// <summary>
        /// Forces the clone's reported type to _forcedToolType, whatever the template's type field
        /// holds.
        /// </summary>
        private static void ApplyTypeOverrideForClone(ToolItem clone)
        {
            if (!clone) return;
            if (_textPatchHarmony == null)
                _textPatchHarmony = new Harmony("com.calretec.needolin.wispfires.textoverride");

            Type cloneType = clone.GetType();
            var pType = AccessTools.PropertyGetter(cloneType, "Type");
            if (pType != null)
                _textPatchHarmony.Patch(pType, postfix: new HarmonyMethod(typeof(NeedolinWispfiresPlugin), nameof(Postfix_Type)));
        }

        /// <summary>
        /// If no LocalisedString can be built, the template's own name stays.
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

        /// <summary>
        /// A leading "@@" marker is stripped. ToolDisplay has none, so it is returned whole.
        /// </summary>
        private static void Postfix_GetPopupName(object __instance, ref string __result)
        {
            if (!IsOurClone(__instance)) return;
            __result = ToolDisplay.StartsWith("@@") ? ToolDisplay.Substring(2) : ToolDisplay;
        }

        private static void Postfix_Type(object __instance, ref ToolItemType __result)
        {
            if (!IsOurClone(__instance)) return;
            __result = _forcedToolType;
        }

        /// <summary>
        /// Matches by reference, so another tool that happens to have the same name is never
        /// overridden.
        /// </summary>
        private static bool IsOurClone(object inst)
        {
            if (_cloneRef == null) return false;
            return _cloneRef.TryGetTarget(out var t) && ReferenceEquals(inst, t);
        }

        /// <summary>
        /// Three strategies are tried in order: an implicit conversion from string, a (string,
        /// string) constructor, then a parameterless constructor with Key and Sheet fields. It
        /// returns false only when none is available or one throws.
        /// </summary>
        private static bool TryMakeLocalisedString(string raw, out LocalisedString result)
        {
            Type lsType = typeof(LocalisedString);
            result = default;
            try
            {
                var implicitFrom = lsType.GetMethod(
                    "op_Implicit",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(string) },
                    null);
                if (implicitFrom != null)
                {
                    result = (LocalisedString)implicitFrom.Invoke(null, new object[] { raw });
                    return true;
                }

                var ctor2 = lsType.GetConstructor(new[] { typeof(string), typeof(string) });
                if (ctor2 != null)
                {
                    // The raw text is passed as the second argument and an empty string as the
                    // first.
                    result = (LocalisedString)ctor2.Invoke(new object[] { "", raw });
                    return true;
                }

                var ctorDefault = lsType.GetConstructor(Type.EmptyTypes);
                if (ctorDefault != null)
                {
                    object inst = ctorDefault.Invoke(null);
                    var fKey = lsType.GetField("Key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var fSheet = lsType.GetField("Sheet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fKey != null) fKey.SetValue(inst, raw);
                    if (fSheet != null) fSheet.SetValue(inst, "");
                    result = (LocalisedString)inst;
                    return true;
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning($"[NeedolinWispfires] LocalisedString conversion failed: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Only IEnumerable&lt;&gt; return types are patched, because the postfix takes ref
        /// IEnumerable&lt;ToolItem&gt;. A method returning some other collection type is left
        /// alone.
        /// </summary>
        private static void PatchEnumerable(string methodName)
        {
            var m = AccessTools.Method(typeof(ToolItemManager), methodName);
            if (m == null) return;
            if (m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                _harmony.Patch(m, postfix: new HarmonyMethod(typeof(NeedolinWispfiresPlugin), nameof(Postfix_AppendCloneToList)));
        }

        /// <summary>
        /// Contains prevents a second copy when the clone is already in the manager's list. [A, B]
        /// becomes [A, B, clone], and a result that already holds the clone is unchanged.
        /// </summary>
        private static void Postfix_AppendCloneToList(ref IEnumerable<ToolItem> __result)
        {
            if (__result == null || _clonedTool == null) return;
            if (!__result.Contains(_clonedTool)) __result = __result.Concat(new[] { _clonedTool });
        }

        /// <summary>
        /// Returning false skips the original GetToolByName and hands back the clone. Any other
        /// name runs the original lookup.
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
        /// Adds the clone in place to the List&lt;ToolItem&gt; behind the manager's private
        /// toolItems field. Returns true only when it added the clone. It returns false when the
        /// manager, field or list is missing, when the clone is already present, or on an
        /// exception.
        /// </summary>
        private static bool EnsureCloneInToolDatabase(ToolItem clone)
        {
            if (clone == null) return false;
            try
            {
                ToolItemManager mgr = ManagerSingleton<ToolItemManager>.Instance;
                if (mgr == null) return false;

                FieldInfo toolItemsField = typeof(ToolItemManager).GetField("toolItems", BindingFlags.NonPublic | BindingFlags.Instance);
                object toolItemsObj = toolItemsField != null ? toolItemsField.GetValue(mgr) : null;
                if (toolItemsObj == null) return false;

                System.Collections.IList list = null;
                var listProp = toolItemsObj.GetType().GetProperty("List", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (listProp != null && listProp.PropertyType.IsGenericType && listProp.PropertyType.GetGenericTypeDefinition() == typeof(List<>) && listProp.PropertyType.GetGenericArguments()[0] == typeof(ToolItem))
                {
                    list = (System.Collections.IList)listProp.GetValue(toolItemsObj, null);
                }
                if (list == null) return false;

                bool added = false;
                if (!list.Contains(clone)) { list.Add(clone); added = true; Log?.LogInfo($"[NeedolinWispfires] Injected '{clone.name}' into ToolItemList."); }
                return added;
            }
            catch (Exception e) { Log?.LogWarning($"[NeedolinWispfires] EnsureCloneInToolDatabase failed: {e.Message}"); return false; }
        }

        /// <summary>
        /// SetUnlockedTestsComplete runs before Unlock. If the first call throws, Unlock is
        /// skipped.
        /// </summary>
        private static void TryUnlock(ToolItem tool)
        {
            // Unlock failures are logged, not thrown.
            try { tool.SetUnlockedTestsComplete(); tool.Unlock(null, ToolItem.PopupFlags.All); } catch (Exception e) { Log?.LogWarning($"[NeedolinWispfires] Unlock failed: {e.Message}"); }
        }

        // utility copies
        private static void CopySpriteField(object dst, object src, string field)
        {
            // The field is looked up on the destination's type and read from the source. Here both
            // are the same type because the clone is an Instantiate of the template. A sprite
            // already on the destination is never replaced.
            Type t = dst.GetType();
            FieldInfo f = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null || f.FieldType != typeof(Sprite)) return;
            try { Sprite s = (Sprite)f.GetValue(src); Sprite cur = (Sprite)f.GetValue(dst); if (cur == null && s != null) f.SetValue(dst, s); } catch { }
        }

        /// <summary>
        /// Every listed name that matches a bool instance field, public or not, is set. A failed
        /// set is logged and the remaining names are still tried.
        /// </summary>
        private static void TrySetBoolField(object obj, string[] names, bool value)
        {
            if (obj == null) return;
            Type t = obj.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                FieldInfo f = t.GetField(names[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null && f.FieldType == typeof(bool)) { try { f.SetValue(obj, value); } catch (Exception e) { Log?.LogWarning($"[NeedolinWispfires] TrySetBoolField '{names[i]}' failed: {e.Message}"); } }
            }
        }

        // ---------------- Re-evaluation state ----------------
        private static bool _lastConsoleState = false;
        /// <summary>
        /// Per-instance equip memory used by Awake and OnSceneLoaded. _lastConsoleState above is
        /// static and tracks the playing state for logging.
        /// </summary>
        private bool _lastEquipped = false;

        // ---------------- Equip state ----------------
        private static bool IsToolEquippedByName(string name)
        {
            // The direct equip query is tried first. If it returns false or throws, the tool is
            // looked up by name (the alias prefix returns the clone) and its IsEquipped is used.
            // Both failing gives false.
            try { if (ToolItemManager.IsToolEquipped(name)) return true; } catch { }
            try { var t = ToolItemManager.GetToolByName(name); if (t != null) return t.IsEquipped; } catch { }
            return false;
        }

        // ===== PUBLIC BUS =====
        public static class WispBus
        {
            /// <summary>
            /// Public read-only state for other code. Both events fire only when a value actually
            /// changes.
            /// </summary>
            public static bool IsPlaying { get; private set; }
            public static bool IsEquipped { get; private set; }

            public static event Action<bool> PlayingChanged;
            public static event Action<bool> EquippedChanged;

            /// <summary>
            /// While unequipped, true is turned into false. For example, with IsEquipped false and
            /// IsPlaying false, SetPlaying(true) changes nothing and raises no event.
            /// </summary>
            public static void SetPlaying(bool v)
            {
                if (v && !IsEquipped) v = false; // drop "playing" if equip is OFF
                if (IsPlaying == v) return;
                IsPlaying = v;
                PlayingChanged?.Invoke(v);
            }

            /// <summary>
            /// Unequipping while playing raises EquippedChanged(false) and then
            /// PlayingChanged(false). Equipping again does not restore playing: a later
            /// SetPlaying(true) is needed.
            /// </summary>
            public static void SetEquipped(bool v)
            {
                if (IsEquipped == v) return;
                IsEquipped = v;
                EquippedChanged?.Invoke(v);

                // optional safety
                if (!v && IsPlaying)
                {
                    IsPlaying = false;
                    PlayingChanged?.Invoke(false);
                }
            }
        }
    }
}
