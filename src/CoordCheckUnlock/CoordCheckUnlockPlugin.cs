/*
 * Places unlock triggers at fixed 2D positions in named scenes and grants each one once when the
 * player walks into it. A persistent CoordRunner rebuilds a procedural glow marker for every
 * unclaimed spot whenever the scene changes. Each frame it tests the player's distance to the
 * current scene's spots. On entry it records the spot's save flag through PD, calls the spot's
 * optional hook, and then calls every public static UnlockFromSpawner(string) found in the loaded
 * assemblies. When no such call succeeds, it falls back to GenericUnlock's reflective
 * flag-setting. RightShift+R clears the claims for the current scene, and adding LeftShift clears
 * the claims for every spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CoordCheckUnlock
{
    // ======================================================================
    //  Plugin + Runtime
    // ======================================================================
    [BepInPlugin("com.calretec.coord.unlock", "Coord Check Unlock", "4.1.0")]
    public class CoordCheckUnlockPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The runner lives on its own DontDestroyOnLoad object so it survives scene loads.
        /// AddComponent already runs the runner's OnEnable, and so a first rebuild, before Init
        /// supplies the logger.
        /// </summary>
        private void Awake()
        {
            // The runner is kept off the plugin's own object, so disabling the runner for its
            // short pause only affects this host.
            var host = new GameObject("CoordCheckUnlock.Host");
            UnityEngine.Object.DontDestroyOnLoad(host);
            var runner = host.AddComponent<CoordRunner>();
            runner.Init(Logger);
            Logger.LogInfo("[CoordUnlock] Loaded v4.1.0 (reflect UnlockFromSpawner; generic fallback)");
        }
    }

    // ======================================================================
    //  Runtime MonoBehaviour
    // ======================================================================
    public class CoordRunner : MonoBehaviour
    {
        /// <summary>
        /// This stays null until Init runs, so every use goes through ?. to cover the rebuild that
        /// OnEnable triggers during AddComponent.
        /// </summary>
        private ManualLogSource _log;

        /// <summary>
        /// All three keys are used in one chord: _modKey plus _resetKey resets the active scene,
        /// and also holding _resetAllMod resets all spots.
        /// </summary>
        private readonly KeyCode _modKey = KeyCode.RightShift;
        private readonly KeyCode _resetKey = KeyCode.R;
        private readonly KeyCode _resetAllMod = KeyCode.LeftShift;

        /// <summary>
        /// Spots are matched by exact, case-sensitive comparison against this name.
        /// </summary>
        private string _activeScene = "";

        /// <summary>
        /// The cached player transform is cleared on every scene change. While it is null, Update
        /// only searches for the player, at most once per 0.5 s of the timer.
        /// </summary>
        private Transform _playerTf;
        private float _playerFindTimer;

        // ---------------------------
        // Spots
        // ---------------------------
        private static readonly List<Spot> Spots = new List<Spot>
        {
            new Spot { Scene="Ward_01",     Pos=new Vector2(65.59f, 98.57f),     Radius=0.75f,
                SaveKey="Seed/Ward_01/PrototypeHarvester_01",
                ToolInternal="Blue_Reaper_OnBind",  ShowPopup=true, CustomPopupTitle="You find a fiery glowing injector vial...",
                FxName="ProtoHarvester_Marker", FxScale=2.0f, FxYOffset=0.0f, FxHue=0.66f,
                InvokeType="BlueReaperOnBind.BlueReaperOnBindPlugin", InvokeMethod="UnlockSelfAndNudge", InvokeIsInstance=true, InvokePassInternalName=false
            },
            new Spot { Scene="Under_17",     Pos=new Vector2(107.81f, 35.57f),     Radius=0.75f,
                SaveKey="Seed/Under_17/PlasmiumPetri_01",
                ToolInternal="Poison_Bulwark",  ShowPopup=true, CustomPopupTitle="You find a small dish...", CustomPopupBody="",
                FxName="PlasmiumPetri_Marker", FxScale=2.0f, FxYOffset=-1.0f, FxHue=0.9f,
                InvokeType="PoisonBulwark.PoisonBulwarkPlugin", InvokeMethod="UnlockSelfAndNudge", InvokeIsInstance=true, InvokePassInternalName=false
            },
            new Spot { Scene="Shadow_18",     Pos=new Vector2(10.36f, 10.84f),   Radius=0.75f,
                SaveKey="Seed/Shadow_18/SoulJar_01",
                ToolInternal="Blue_Reaper_Ticker",  ShowPopup=true, CustomPopupTitle="You find a small dish...", CustomPopupBody="",
                FxName="SoulJar_Marker", FxScale=2.0f, FxYOffset=-2.0f, FxHue=0.9f,
                InvokeType="BlueReaperTicker.BlueReaperTickerPlugin", InvokeMethod="UnlockSelfAndNudge", InvokeIsInstance=true, InvokePassInternalName=false
            },
            new Spot { Scene="Greymoor_06",     Pos=new Vector2(23.79f, 195.57f),    Radius=0.75f,
                SaveKey="Seed/Greymoor_06/Melody_01",
                ToolInternal="Wisp_Fathers_Melody",  ShowPopup=true, CustomPopupTitle="You find a small dish...", CustomPopupBody="",
                FxName="Melody_Marker", FxScale=2.0f, FxYOffset=0.0f, FxHue=0.9f,
                InvokeType="NeedolinWispfires.NeedolinWispfiresPlugin", InvokeMethod="UnlockSelfAndNudge", InvokeIsInstance=true, InvokePassInternalName=false
            },
            new Spot { Scene="Bone_19",     Pos=new Vector2(121.07f, 16.61f),    Radius=0.75f,
                SaveKey="Seed/Bone_19/Igniter_01",
                ToolInternal="Phase_Step",  ShowPopup=true, CustomPopupTitle="You find a small dish...", CustomPopupBody="",
                FxName="Phasestep_Marker", FxScale=2.0f, FxYOffset=1.0f, FxHue=0.30f,
                InvokeType="PhaseStepDash.PhaseStepPlugin", InvokeMethod="UnlockSelfAndNudge", InvokeIsInstance=true, InvokePassInternalName=false
            },
            new Spot { Scene="Greymoor_16",     Pos=new Vector2(99.28f, 21.57f),   Radius=0.75f,
                SaveKey="Seed/Greymoor_16/Igniter_01",
                ToolInternal="Blue_Brolly_Spike",  ShowPopup=true, CustomPopupTitle="You find a small dish...", CustomPopupBody="",
                FxName="Blue_Brolly_Spike_Marker", FxScale=2.0f, FxYOffset=-2.0f, FxHue=0.30f,
                InvokeType="BlueBrollySpikeTool.BlueBrollySpikeToolPlugin", InvokeMethod="UnlockSelfAndNudge", InvokeIsInstance=true, InvokePassInternalName=false
            },
            new Spot { Scene="Library_08",     Pos=new Vector2(25.17f, 34.46f),    Radius=0.75f,
                SaveKey="Seed/Library_08/Igniter_01",
                ToolInternal="Fisherpin_Follower_AttackSpawn",  ShowPopup=true, CustomPopupTitle="You find a small dish...", CustomPopupBody="",
                FxName="Fisherpin_Follower_AttackSpawn_Marker", FxScale=2.5f, FxYOffset=0.0f, FxHue=0.30f,
                InvokeType="FisherpinFollowerViaLab.FisherpinFollowerViaLabPlugin", InvokeMethod="UnlockSelfAndNudge", InvokeIsInstance=true, InvokePassInternalName=false
            },
        };

        /// <summary>
        /// These fallbacks are read by BuildLanternGlow. Scale applies when a spot's FxScale is not
        /// positive, and Z, SortingLayer and SortingOrder apply to every marker.
        /// </summary>
        private static readonly EffectDefaults Effect = new EffectDefaults
        {
            Scale = 0.9f,
            YOffset = 0.0f,
            Z = 0.00f,
            SortingLayer = "Foreground",
            SortingOrder = 150
        };

        /// <summary>
        /// Live markers are keyed by SaveKey so Update can destroy the one it just claimed. A spot
        /// with an empty SaveKey still gets a marker built, but the marker is not stored here.
        /// </summary>
        private readonly Dictionary<string, GameObject> _fxBySaveKey = new Dictionary<string, GameObject>();
        /// <summary>
        /// Claims made in this session are kept in memory, so a spot stays claimed even when PD
        /// cannot read the saved flag back, because GetBoolSafe then returns false.
        /// </summary>
        private readonly HashSet<string> _claimedLocal = new HashSet<string>();

        // ======================================================================
        //  Init & Event Wiring
        // ======================================================================
        public void Init(ManualLogSource log) { _log = log; }

        /// <summary>
        /// This runs on AddComponent and again after every Reenable, so each pause ends with a
        /// fresh scene read and a marker rebuild.
        /// </summary>
        private void OnEnable()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnSceneChanged;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            CacheSceneAndRebuildFx();
        }

        /// <summary>
        /// Unity also calls this when Update sets enabled to false, which is how claiming a spot
        /// removes every marker until Reenable.
        /// </summary>
        private void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnSceneChanged;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            ClearAllFx();
        }

        /// <summary>
        /// A single scene transition can raise both events. The repeated rebuild is harmless
        /// because RebuildSceneFx clears all markers first.
        /// </summary>
        private void OnSceneChanged(Scene a, Scene b) => CacheSceneAndRebuildFx();
        private void OnSceneLoaded(Scene s, LoadSceneMode m) => CacheSceneAndRebuildFx();

        /// <summary>
        /// This is the single entry point for scene-dependent state, and the order is fixed: scene
        /// name, then player cache reset, then markers.
        /// </summary>
        private void CacheSceneAndRebuildFx()
        {
            _activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? "";
            // The old transform belongs to the previous scene. A zero timer makes Update search
            // again on its next frame.
            _playerTf = null; _playerFindTimer = 0f;
            _log?.LogInfo("[CoordUnlock] Scene = " + _activeScene);
            RebuildSceneFx();
        }

        // ======================================================================
        //  FX management
        // ======================================================================
        private void RebuildSceneFx()
        {
            // Clearing first keeps repeated rebuilds from stacking duplicate markers.
            ClearAllFx();

            foreach (var s in Spots)
            {
                if (s.Scene != _activeScene) continue;

                // A spot counts as claimed when its saved flag is true or when it is in
                // _claimedLocal. Claimed spots get no marker.
                bool claimed =
                    (!string.IsNullOrEmpty(s.SaveKey) && PD.GetBoolSafe(s.SaveKey)) ||
                    _claimedLocal.Contains(s.SaveKey);
                if (claimed) continue;

                // BuildLanternGlow returns null on failure, and a null result is never stored.
                var fx = BuildLanternGlow(s);
                if (!string.IsNullOrEmpty(s.SaveKey) && fx != null)
                    _fxBySaveKey[s.SaveKey] = fx;
            }
        }

        private void ClearAllFx()
        {
            // Markers may already be gone with their scene, so destroyed entries, which compare
            // equal to null, are skipped before Destroy.
            foreach (var kv in _fxBySaveKey)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            _fxBySaveKey.Clear();
        }

        // ======================================================================
        //  Main loop (proximity activate + hotkeys)
        // ======================================================================
        private void Update()
        {
            // Reset hotkeys
            if (Input.GetKey(_modKey) && Input.GetKeyDown(_resetKey))
            {
                // The return skips player lookup and proximity checks for the frame that handles a
                // reset.
                if (Input.GetKey(_resetAllMod)) ResetAllSpots();
                else ResetSceneSpots(_activeScene);
                return;
            }

            // Find player
            if (_playerTf == null)
            {
                // Unscaled time keeps the search timer running while the game's time scale is
                // zero.
                _playerFindTimer -= Time.unscaledDeltaTime;
                if (_playerFindTimer <= 0f)
                {
                    // The timer starts at 0, so the first search happens at once. After that, a
                    // missing player is searched for every 0.5 s.
                    _playerFindTimer = 0.5f;
                    _playerTf = TryFindPlayerTransform();
                }
                // The frame ends even when the player was just found, so proximity testing starts
                // on the following frame.
                return;
            }

            var p = _playerTf.position;

            foreach (var s in Spots)
            {
                if (s.Scene != _activeScene) continue;
                // This is the same claimed test as in RebuildSceneFx, except that a spot with an
                // empty SaveKey is never treated as claimed here.
                if (!string.IsNullOrEmpty(s.SaveKey) && (PD.GetBoolSafe(s.SaveKey) || _claimedLocal.Contains(s.SaveKey)))
                    continue;

                // A non-positive radius falls back to 0.5 world units.
                float r = (s.Radius > 0f) ? s.Radius : 0.5f;
                float dx = p.x - s.Pos.x, dy = p.y - s.Pos.y;
                // The test compares squared distances and ignores z. With Radius 0.75, r*r is
                // 0.5625, so a player offset by (0.5, 0.5) gives 0.5 and triggers, while an offset
                // of (0.6, 0.5) gives 0.61 and does not.
                if (dx * dx + dy * dy <= r * r)
                {
                    // Claim immediately
                    if (!string.IsNullOrEmpty(s.SaveKey))
                    {
                        // The claim is recorded before any unlock call, so a hook or broadcast
                        // that throws cannot leave the spot triggerable again.
                        PD.SetBoolSafe(s.SaveKey, true);
                        _claimedLocal.Add(s.SaveKey);
                    }

                    // Optional: call spot-specific plugin hook FIRST (if configured)
                    TryInvokeSpotHook(s);

                    // The result of the spot hook is ignored. Only the broadcast decides whether
                    // the generic fallback runs, and the broadcast is true when at least one
                    // UnlockFromSpawner call returned without throwing.
                    bool unlocked = ReflectionUnlock.BroadcastUnlockFromSpawner(s.ToolInternal);
                    if (!unlocked)
                    {
                        // The fallback is best-effort and reports nothing, so the log line only
                        // means the fallback was attempted.
                        GenericUnlock.TryGenericUnlock(s.ToolInternal);
                        _log?.LogInfo($"[CoordUnlock] Fallback generic unlock for '{s.ToolInternal}'");
                    }

                    // remove the FX immediately
                    if (!string.IsNullOrEmpty(s.SaveKey))
                    {
                        // Removing the entry even when no marker existed keeps the dictionary in
                        // step with the claimed set.
                        if (_fxBySaveKey.TryGetValue(s.SaveKey, out var fxObj) && fxObj != null)
                            UnityEngine.Object.Destroy(fxObj);
                        _fxBySaveKey.Remove(s.SaveKey);
                    }

                    // Make sure we don't keep running this frame
                    enabled = false;
                    // Disabling fires OnDisable, which clears all markers and unhooks the scene
                    // events. Invoke still fires on a disabled component, and Reenable's OnEnable
                    // rebuilds markers only for spots that are still unclaimed. The break limits
                    // activation to one spot per frame.
                    Invoke(nameof(Reenable), 0.25f);
                    break;
                }
            }
        }

        /// <summary>
        /// Setting enabled to true triggers OnEnable, which resubscribes the scene events and calls
        /// CacheSceneAndRebuildFx.
        /// </summary>
        private void Reenable() => enabled = true;

        // ======================================================================
        //  Spot hook: invoke another type/method if defined on the Spot
        // ======================================================================
        private static bool TryInvokeSpotHook(Spot s)
        {
            // A spot without both names configured is skipped. Update ignores every return value
            // of this method.
            if (string.IsNullOrEmpty(s.InvokeType) || string.IsNullOrEmpty(s.InvokeMethod)) return false;

            try
            {
                // The first type whose FullName matches exactly is used. Assemblies whose GetTypes
                // throws are treated as empty.
                var t = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                    .FirstOrDefault(x => x.FullName == s.InvokeType);
                if (t == null)
                {
                    Debug.LogWarning($"[CoordUnlock] Invoke: type '{s.InvokeType}' not found");
                    return false;
                }

                // instance resolution
                object instance = null;
                if (s.InvokeIsInstance)
                {
                    // The instance is resolved in order: a public static Instance or instance
                    // property, then a field with either name, then a scan of all loaded Unity
                    // objects, including inactive ones. The scan matches only objects whose
                    // runtime type equals t, not subclasses.
                    var prop = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static) ?? t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                    if (prop != null) instance = prop.GetValue(null, null);
                    if (instance == null)
                    {
                        var f = t.GetField("Instance", BindingFlags.Public | BindingFlags.Static) ?? t.GetField("instance", BindingFlags.Public | BindingFlags.Static);
                        if (f != null) instance = f.GetValue(null);
                    }
                    // as fallback: try to find any UnityEngine.Object whose type is exactly t
                    if (instance == null)
                    {
                        foreach (var o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) if (o != null && o.GetType() == t) { instance = o; break; }
                    }

                    if (instance == null)
                    {
                        Debug.LogWarning($"[CoordUnlock] Invoke: no instance of '{s.InvokeType}' found");
                        return false;
                    }
                }

                // find method
                var flags = BindingFlags.Public | BindingFlags.NonPublic |
                            (s.InvokeIsInstance ? BindingFlags.Instance : BindingFlags.Static);
                // The overload is chosen by exact signature: one string parameter when the tool
                // name is passed, otherwise no parameters. Every spot in the table uses the
                // no-argument form.
                var mi = s.InvokePassInternalName
                    ? t.GetMethod(s.InvokeMethod, flags, null, new[] { typeof(string) }, null)
                    : t.GetMethod(s.InvokeMethod, flags, null, Type.EmptyTypes, null);
                if (mi == null)
                {
                    Debug.LogWarning($"[CoordUnlock] Invoke: method '{s.InvokeMethod}' not found on {s.InvokeType}");
                    return false;
                }

                // call (either with internalName or without)
                if (s.InvokePassInternalName)
                    mi.Invoke(s.InvokeIsInstance ? instance : null, new object[] { s.ToolInternal });
                else
                    mi.Invoke(s.InvokeIsInstance ? instance : null, null);

                // True means only that the call returned. Any return value of the invoked method
                // is discarded.
                Debug.Log($"[CoordUnlock] Invoked {s.InvokeType}.{s.InvokeMethod} (instance={s.InvokeIsInstance}, passInternal={s.InvokePassInternalName})");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the invoked method arrive wrapped in a
                // TargetInvocationException, so only the wrapper's message is logged here.
                Debug.LogWarning($"[CoordUnlock] Invoke error: {ex.Message}");
                return false;
            }
        }

        // ======================================================================
        //  Reset helpers
        // ======================================================================
        private void ResetSceneSpots(string scene)
        {
            // The count covers spots with a SaveKey in this scene, whether or not their flag was
            // actually set.
            int cleared = 0;
            foreach (var s in Spots)
                if (s.Scene == scene && !string.IsNullOrEmpty(s.SaveKey)) { PD.SetBoolSafe(s.SaveKey, false); cleared++; }

            // This empties all in-memory claims, not only this scene's, so claims in other scenes
            // then rest on their saved flags alone.
            _claimedLocal.Clear();
            // This ends a pending post-claim pause early. If the runner was disabled, OnEnable
            // rebuilds too, before the explicit rebuild below.
            enabled = true;
            CacheSceneAndRebuildFx();
            _log?.LogInfo($"[CoordUnlock] Reset scene '{scene}' ({cleared} cleared).");
        }

        /// <summary>
        /// This works the same way as ResetSceneSpots, but clears the saved flag of every keyed
        /// spot regardless of scene.
        /// </summary>
        private void ResetAllSpots()
        {
            int cleared = 0;
            foreach (var s in Spots)
                if (!string.IsNullOrEmpty(s.SaveKey)) { PD.SetBoolSafe(s.SaveKey, false); cleared++; }

            _claimedLocal.Clear();
            enabled = true;
            CacheSceneAndRebuildFx();
            _log?.LogInfo($"[CoordUnlock] Reset ALL spots ({cleared} cleared).");
        }

        // ======================================================================
        //  Player & FX helpers
        // ======================================================================
        private static Transform TryFindPlayerTransform()
        {
            // FindGameObjectWithTag throws when the tag is not defined, hence the empty catch. The
            // name fallbacks are then tried in order, and GameObject.Find only sees active
            // objects.
            try { var byTag = GameObject.FindGameObjectWithTag("Player"); if (byTag) return byTag.transform; } catch { }
            foreach (var name in new[] { "Hero", "Hornet", "Player", "HeroController" })
            {
                var go = GameObject.Find(name);
                if (go) return go.transform;
            }
            return null;
        }

        /// <summary>
        /// The marker is a parent at the spot's position plus FxYOffset, holding one child sprite
        /// that is stretched and slightly raised. Any exception yields null, and the caller then
        /// tracks nothing for that spot.
        /// </summary>
        private GameObject BuildLanternGlow(Spot s)
        {
            try
            {
                // A null FxName falls back to a fixed default object name.
                var go = new GameObject(s.FxName ?? "CoordUnlock_Glow");
                go.transform.position = new Vector3(s.Pos.x, s.Pos.y + s.FxYOffset, Effect.Z);

                var core = new GameObject("Glow");
                core.transform.SetParent(go.transform, false);
                var sr = core.AddComponent<SpriteRenderer>();
                sr.sprite = GetGlowSprite();

                // Color: pick hue and soften
                var hueColor = Color.HSVToRGB(Mathf.Repeat(s.FxHue, 1f), 0.15f, 1f);
                // Saturation 0.15 keeps the tint close to white, and alpha 0.55 keeps the glow
                // translucent. Mathf.Repeat wraps the hue, so 1.2 behaves as 0.2.
                sr.color = new Color(hueColor.r, hueColor.g, hueColor.b, 0.55f);
                sr.sortingLayerName = GetSafeSortingLayer();
                // With the default of 150, the glow draws at order 149.
                sr.sortingOrder = Effect.SortingOrder - 1;

                // Stretched glow
                core.transform.localScale = new Vector3(2.0f, 1.3f, 1f);
                // The glow sprite is one world unit square. The child scale of 2 by 1.3, times
                // FxScale 2.0, gives a glow about 4 by 2.6 units.
                core.transform.localPosition = new Vector3(0f, 0.03f, 0f);

                // The shared material is assigned after sorting is set up. If the shader is
                // missing, the renderer keeps its own material.
                AssignSafeMaterial(sr);

                // overall scale
                go.transform.localScale = Vector3.one * (s.FxScale > 0f ? s.FxScale : Effect.Scale);

                return go;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CoordUnlock] BuildLanternGlow failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The first answer is reused for the rest of the session, including the "Default" fallback
        /// that applies when the named layer is absent or the layer query throws.
        /// </summary>
        private static string _cachedSortingLayer;
        private static string GetSafeSortingLayer()
        {
            // Because the fallback is cached, a layer that appears later is never picked up.
            if (!string.IsNullOrEmpty(_cachedSortingLayer)) return _cachedSortingLayer;
            try { foreach (var l in SortingLayer.layers) if (l.name == Effect.SortingLayer) return _cachedSortingLayer = l.name; } catch { }
            return _cachedSortingLayer = "Default";
        }

        /// <summary>
        /// One material instance is shared by every glow renderer. While Shader.Find returns
        /// nothing, it is retried on each marker build.
        /// </summary>
        private static Material _spriteMat;
        private static void AssignSafeMaterial(SpriteRenderer sr)
        {
            if (_spriteMat == null)
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh) _spriteMat = new Material(sh);
            }
            if (_spriteMat != null) sr.sharedMaterial = _spriteMat;
        }

        /// <summary>
        /// The sprite and its texture are built once and shared by all markers for the rest of the
        /// session.
        /// </summary>
        private static Sprite _glowSprite;
        private static Sprite GetGlowSprite()
        {
            if (_glowSprite != null) return _glowSprite;

            // 64x64 procedural radial falloff
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;

            var pixels = new Color32[64 * 64];
            // The centre 31.5 lies between the two middle pixels, so the falloff is symmetric.
            // Pixel (31,31) has r of about 0.023 and alpha of about 242, while column 0 has r
            // above 1 and alpha 0.
            float cx = 31.5f, cy = 31.5f, maxR = 31.0f;
            for (int yy = 0; yy < 64; yy++)
            {
                for (int xx = 0; xx < 64; xx++)
                {
                    float r = Mathf.Sqrt(Mathf.Pow((xx - cx) / maxR, 2f) + Mathf.Pow((yy - cy) / maxR, 2f));
                    // The 2.2 exponent on (1 - r) makes the alpha fall off quickly away from the
                    // centre, so most of the disc is faint.
                    float a = Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f);
                    pixels[yy * 64 + xx] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            }

            tex.SetPixels32(pixels);
            // No mipmaps are built, and the CPU-side pixel copy is released after upload, so the
            // texture cannot be read back later.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // At 64 pixels per unit with a centre pivot, the sprite is one world unit wide,
            // centred on its transform.
            _glowSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), pixelsPerUnit: 64f);
            return _glowSprite;
        }
    }

    // ======================================================================
    //  Reflection helpers
    // ======================================================================
    internal static class PD
    {
        /// <summary>
        /// The resolved type, instance and accessors are cached across calls so reflection runs
        /// only until resolution succeeds.
        /// </summary>
        private static Type _pdType;
        private static object _inst;
        private static MethodInfo _getBool, _setBool;

        private static void Ensure()
        {
            // Resolution is retried on every call until both the type and the instance exist, so
            // calls made before the data object is created resolve later without any setup order.
            if (_pdType != null && _inst != null) return;
            // The lookup goes by assembly-qualified name, so a missing type leaves everything null
            // through the ?. chain.
            _pdType = Type.GetType("PlayerData, Assembly-CSharp");
            var instProp = _pdType?.GetProperty("instance", BindingFlags.Public | BindingFlags.Static)
                           ?? _pdType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            _inst = instProp?.GetValue(null, null);
            _getBool = _pdType?.GetMethod("GetBool", BindingFlags.Public | BindingFlags.Instance);
            _setBool = _pdType?.GetMethod("SetBool", BindingFlags.Public | BindingFlags.Instance);
        }

        public static bool GetBoolSafe(string key)
        {
            // Any failure, including an unresolved instance or a non-bool result, reads as false,
            // which callers treat as unclaimed.
            try { Ensure(); if (_inst != null && _getBool != null) return (bool)_getBool.Invoke(_inst, new object[] { key }); } catch { }
            return false;
        }
        public static void SetBoolSafe(string key, bool val)
        {
            // Writes are dropped silently when nothing resolves, which is why CoordRunner also
            // keeps _claimedLocal.
            try { Ensure(); if (_inst != null && _setBool != null) _setBool.Invoke(_inst, new object[] { key, val }); } catch { }
        }
    }

    internal static class ReflectionUnlock
    {
        /// <summary>
        /// Every type in every loaded assembly is scanned on each call, and every public static
        /// UnlockFromSpawner(string) found is invoked, so several listeners can all respond. The
        /// result is true if at least one call returned without throwing.
        /// </summary>
        public static bool BroadcastUnlockFromSpawner(string internalName)
        {
            bool any = false;
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    // Assemblies that fail to enumerate their types are skipped rather than ending
                    // the scan.
                    try { types = asm.GetTypes(); } catch { continue; }

                    foreach (var t in types)
                    {
                        var m = t.GetMethod("UnlockFromSpawner",
                                            BindingFlags.Public | BindingFlags.Static,
                                            null,
                                            new[] { typeof(string) },
                                            null);
                        if (m == null) continue;

                        try
                        {
                            m.Invoke(null, new object[] { internalName });
                            // Success only means the call did not throw. Whether anything was
                            // actually unlocked is not checked.
                            any = true;
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning($"[CoordUnlock] UnlockFromSpawner invoke failed on {t.FullName}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CoordUnlock] BroadcastUnlockFromSpawner error: {ex.Message}");
            }
            return any;
        }
    }

    internal static class GenericUnlock
    {
        // Tries to simulate a proper unlock for ANY tool:
        // 1) Find the authored ToolItem via ToolItemManager.GetToolByName(internal)
        // 2) Set a few likely "unlocked" flags and/or call a method like Unlock()
        // 3) Notify UI and nudge inventory to open Tools pane / refresh
        public static void TryGenericUnlock(string internalName)
        {
            try
            {
                // Without this type, the generic path does nothing at all.
                var tim = Type.GetType("ToolItemManager, Assembly-CSharp");
                if (tim == null) return;

                // Find by name
                var getByName = tim.GetMethod("GetToolByName",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance,
                    null, new[] { typeof(string) }, null);
                object mgr = null;

                if (getByName != null)
                {
                    // If non-static, try to find a singleton-like Instance property
                    if (!getByName.IsStatic)
                    {
                        // Try `ToolItemManager.Instance` or `.instance` patterns are all on ManagerSingleton
                        mgr = GetManagerSingletonInstance(tim);
                    }
                }

                // A missing method short-circuits to null here. An instance method with no
                // resolved manager throws, and the outer catch absorbs it. A result that is not a
                // Unity object also becomes null.
                var toolObj = getByName?.Invoke(getByName.IsStatic ? null : mgr, new object[] { internalName }) as UnityEngine.Object;

                if (toolObj == null)
                    return; // Can't do more without asset

                // Try likely "mark unlocked" methods/fields
                var t = toolObj.GetType();

                // Method style
                try { t.GetMethod("SetUnlockedTestsComplete", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(toolObj, null); } catch { }
                // Each call has its own try, so one failure cannot stop the rest. A name with
                // several overloads makes GetMethod throw, and that attempt is skipped.
                try { t.GetMethod("Unlock", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(toolObj, null); } catch { }

                // Field/property style (common names)
                TrySetBoolField(toolObj, new[] { "isUnlocked", "_isUnlocked", "unlocked", "_unlocked" }, true);
                // Only fields that exist and are bool are written, and names absent from the type
                // are ignored.
                TrySetBoolField(toolObj, new[] { "isDiscovered", "_isDiscovered", "discovered", "_discovered", "revealed", "_revealed" }, true);
                TrySetBoolField(toolObj, new[] { "visibleInMenu", "_visibleInMenu", "showInInventory", "_showInInventory" }, true);

                // Global UI/inventory nudges
                TrySetUnlockedTool(toolObj);               // ToolItemManager.UnlockedTool = this;
                TrySetNextOpenToolsPane();                 // InventoryPaneList.SetNextOpen("Tools");
                TrySendEquippedChangedEvent(true);          // ToolItemManager.SendEquippedChangedEvent(true);
                TryShowQueuedReminder();                   // ToolItemManager.ShowQueuedReminder();
            }
            catch { /* swallow; generic path is best-effort */ }
        }

        /// <summary>
        /// Every listed name that matches is set, not just the first. Properties are never touched,
        /// only fields.
        /// </summary>
        private static void TrySetBoolField(object obj, string[] names, bool value)
        {
            if (obj == null) return;
            var ty = obj.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                var f = ty.GetField(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(bool))
                {
                    try { f.SetValue(obj, value); } catch { }
                    continue;
                }
            }
        }

        /// <summary>
        /// The one-bool overload is preferred, and any method of that name is taken otherwise. The
        /// arguments are chosen by the found method's parameter count.
        /// </summary>
        private static void TrySendEquippedChangedEvent(bool v)
        {
            try
            {
                var tim = Type.GetType("ToolItemManager, Assembly-CSharp");
                var m = tim.GetMethod("SendEquippedChangedEvent",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null)
                       ?? tim.GetMethod("SendEquippedChangedEvent", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                m?.Invoke(null, m.GetParameters().Length == 1 ? new object[] { v } : null);
            }
            catch { }
        }

        /// <summary>
        /// The no-parameter overload is preferred, with a by-name lookup as fallback. The method is
        /// always called with no arguments.
        /// </summary>
        private static void TryShowQueuedReminder()
        {
            try
            {
                var tim = Type.GetType("ToolItemManager, Assembly-CSharp");
                var m = tim.GetMethod("ShowQueuedReminder",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                       ?? tim.GetMethod("ShowQueuedReminder", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                m?.Invoke(null, null);
            }
            catch { }
        }

        /// <summary>
        /// The tool object is assigned as it is. If the property's type does not accept it,
        /// SetValue throws and the catch ignores it.
        /// </summary>
        private static void TrySetUnlockedTool(object tool)
        {
            try
            {
                var tim = Type.GetType("ToolItemManager, Assembly-CSharp");
                var prop = tim?.GetProperty("UnlockedTool", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop == null) return;
                // Cast is internal; we can just assign the same instance
                prop.SetValue(null, tool, null);
            }
            catch { }
        }

        /// <summary>
        /// Nothing is opened here; the pane name is only passed to SetNextOpen, so any effect comes
        /// later when the inventory opens.
        /// </summary>
        private static void TrySetNextOpenToolsPane()
        {
            try
            {
                var inv = Type.GetType("InventoryPaneList, Assembly-CSharp");
                var sn = inv?.GetMethod("SetNextOpen", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                sn?.Invoke(null, new object[] { "Tools" });
            }
            catch { }
        }

        // --- Optional singleton resolution for ToolItemManager / others
        private static object GetManagerSingletonInstance(Type t)
        {
            // Resolution order is: a static Instance or instance property on t, then a field with
            // either name, then a generic singleton base closed over t. The method returns null
            // when none of these yields a value.
            object inst = null;

            // Common `instance` forms
            var prop = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static) ?? t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
            inst = prop?.GetValue(null, null);
            if (inst != null) return inst;

            var field = t.GetField("Instance", BindingFlags.Public | BindingFlags.Static) ?? t.GetField("instance", BindingFlags.Public | BindingFlags.Static);
            inst = field?.GetValue(null);
            if (inst != null) return inst;

            // As a last-ditch: search for a type that matches ManagerSingleton<T> pattern
            try
            {
                Type singleton = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Assemblies are searched in load order for the generic type under three
                    // namespace spellings, and the first match wins.
                    singleton = asm.GetType("ManagerSingleton`1") ?? asm.GetType("Global.ManagerSingleton`1") ?? asm.GetType("TeamCherry.ManagerSingleton`1");
                    if (singleton != null) break;
                }
                if (singleton != null)
                {
                    // If t does not satisfy the generic type's constraints, MakeGenericType throws
                    // and the method returns null.
                    var closed = singleton.MakeGenericType(t);
                    var p = closed.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static) ?? closed.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                    if (p != null) return p.GetValue(null, null);
                    var f = closed.GetField("Instance", BindingFlags.Public | BindingFlags.Static) ?? closed.GetField("instance", BindingFlags.Public | BindingFlags.Static);
                    if (f != null) return f.GetValue(null);
                }
            }
            catch { }

            return null;
        }
    }
}
