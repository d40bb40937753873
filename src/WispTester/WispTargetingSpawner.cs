/*
 * Holds wisps near this object while WispBus reports both equipped and playing, then launches them
 * all when playing stops. Each spawned wisp is frozen: kinematic, with zero gravity, and with its
 * PlayMakerFSM and light behaviours disabled. What was changed is recorded in a Held entry so that
 * the release can undo it. On release, each wisp aims at a random HealthManager within the search
 * radius, with an optional line-of-sight check, or else flies left or right. FSM variables are
 * written, disabled components are turned back on, velocity is set and Fire is invoked by
 * reflection. The _held list is shared by the spawn coroutine, the release and the per-frame
 * mini-circle display. Unequipping or disabling the component destroys held wisps instead of
 * releasing them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

using Logger = BepInEx.Logging.Logger;
using WispBus = NeedolinWispfires.NeedolinWispfiresPlugin.WispBus;

namespace WispTester
{
    public class WispTargetingSpawner : MonoBehaviour
    {
        [Header("Spawn (while playing)")]
        public float interval = 1.5f;
        /// <summary>
        /// Half-width of the random vertical offset, so the spawn y lies in [-ySpawnJitter,
        /// ySpawnJitter] around this object.
        /// </summary>
        public float ySpawnJitter = 1.5f;

        [Header("Release targeting (when playing stops)")]
        public bool targetRandomEnemy = true;
        public float enemySearchRadius = 10f;
        /// <summary>
        /// When the mask value is 0, FindRandomEnemyHM searches all layers rather than none.
        /// </summary>
        public LayerMask enemyLayerMask = ~0;
        public bool requireLOS = false;          // if true, the target must be in line of sight
        public int losMask = 1 << 8;             // layers that block line of sight

        [Header("Release motion (fallback if no enemy)")]
        public bool randomLeftRight = true;
        public float minHorizDistance = 2f;
        public float maxHorizDistance = 20f;
        public float minReleaseSpeed = 2f;
        public float maxReleaseSpeed = 20f;

        [Header("Prefab fallback")]
        public GameObject fallbackWispPrefab;

        [Header("Mini Circles (Held Viz)")]
        public bool showMiniCircles = false;
        public int miniCircleSegments = 32;
        public float miniCircleRadius = 0.25f;
        public float miniCircleLineWidth = 0.05f; // world units
        public Color miniCircleColor = new Color(1f, 0.416f, 0f, 0.9f);
        public bool miniCirclesBehindHero = true;
        public float miniHoverHeight = 1.1f;  // above the spawner/hero
        public float miniSpreadX = 1.6f;      // horizontal spread across held items
        public float miniBobAmplitude = 0.20f;// vertical bob
        public float miniBobSpeed = 3f;
        public float miniFollowLerp = 12f;

        /// <summary>
        /// Set in Awake. While it is null, each spawn creates a debug quad instead.
        /// </summary>
        private GameObject _wispPrefab;
        private Coroutine _loop;
        private Transform _miniRoot;
        /// <summary>
        /// Smoothed world point that the mini circles hover around. It trails transform.position at
        /// the rate set by miniFollowLerp.
        /// </summary>
        private Vector3 _miniAnchor;
        /// <summary>
        /// Flipped on each alternating fallback release. Starting from true, the first toggle gives
        /// false, so the first release goes left.
        /// </summary>
        private bool _right = true;
        /// <summary>
        /// Wisps spawned but not yet released. ReleaseAll and ClearHeld empty it.
        /// </summary>
        private readonly List<Held> _held = new List<Held>();
        /// <summary>
        /// Reused on each target search to avoid allocation. It also removes duplicates when
        /// several colliders lead to one HealthManager.
        /// </summary>
        private readonly List<HealthManager> _enemyBuffer = new List<HealthManager>(32);
        private readonly List<LineRenderer> _miniPool = new List<LineRenderer>();

        public int HeldCount => _held != null ? _held.Count : 0;

        /// <summary>
        /// Records the state that spawning overrode on one instance: the original body type, plus
        /// the FSMs and light it disabled. Only these components are re-enabled on release.
        /// </summary>
        private class Held
        {
            public GameObject go;
            public Rigidbody2D rb;
            public RigidbodyType2D prevBody;
            public List<Behaviour> fsms;
            public Behaviour light;
        }

        // ---------------- Unity lifecycle ----------------

        private void Awake()
        {
            TryResolveWispPrefab();
            EnsureMiniRoot();
        }

        private void OnEnable()
        {
            // The static events are subscribed here and removed in OnDisable, so a disabled
            // spawner receives no callbacks.
            WispBus.PlayingChanged += OnPlayingChanged;
            WispBus.EquippedChanged += OnEquippedChanged;
            // The guard prevents a second coroutine. OnDisable nulls _loop, so enabling the
            // component again restarts the loop.
            if (_loop == null) _loop = StartCoroutine(Loop());
        }

        private void OnDisable()
        {
            WispBus.PlayingChanged -= OnPlayingChanged;
            WispBus.EquippedChanged -= OnEquippedChanged;

            if (_loop != null) StopCoroutine(_loop);
            _loop = null;

            // Destroy any held wisps and clear
            ClearHeld(destroy: true);
            SetAllMiniActive(false);
        }

        private void Update()
        {
            UpdateMiniCircles();
        }
        
        // ---------------- Event handlers ----------------

        private void OnPlayingChanged(bool playing)
        {
            // Releasing happens only on the change to not playing. Starting to play needs no
            // handler because Loop polls the flags.
            if (!playing)
                ReleaseAll();
            // When playing turns on, the loop below will start spawning.
        }

        private void OnEquippedChanged(bool equipped)
        {
            // Unequipping discards held wisps rather than launching them.
            if (!equipped)
            {
                ClearHeld(destroy: true);
                SetAllMiniActive(false);
            }
        }

        // ---------------- Core coroutine ----------------

        private IEnumerator Loop()
        {
            yield return new WaitForSeconds(0.5f);
            while (true)
            {
                // While idle, the loop yields one frame at a time, so spawning starts within a
                // frame of both flags becoming true.
                if (WispBus.IsEquipped && WispBus.IsPlaying)
                {
                    int before = HeldCount;
                    SpawnHeldOnce();
                    int after = HeldCount;
                    // The sound plays only when a wisp was actually added. SpawnHeldOnce can
                    // return without adding one if Instantiate yields nothing.
                    if (after > before)
                        PlayRewindOneShot();

                    yield return new WaitForSeconds(Mathf.Max(0.05f, interval));
                }
                else
                {
                    yield return null;
                }
            }
        }
        private void PlayRewindOneShot()
        {
            if (WispExternalAudio.RewindClip == null) return;

            var go = new GameObject("Wisp_Rewind_OneShot");
            // Kept across scene loads so the sound is not cut off. The timed Destroy below removes
            // the object.
            UnityEngine.Object.DontDestroyOnLoad(go);

            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.ignoreListenerPause = true;
            src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = 100000f;
            // A spatialBlend of 0 makes the source fully 2D, so the distance and rolloff settings
            // have no audible effect.
            src.spatialBlend = 0f;
            src.volume = 0.9f;
            src.pitch = 1f;

            src.PlayOneShot(WispExternalAudio.RewindClip);

            // autodestroy when clip done (+ padding)
            float len = Mathf.Max(WispExternalAudio.RewindClip.length, 0.35f) + 0.15f;
            UnityEngine.Object.Destroy(go, len);
        }

        // ---------------- Spawn held wisp ----------------

        private void SpawnHeldOnce()
        {
            Vector3 pos = transform.position + new Vector3(
                0f,
                UnityEngine.Random.Range(-ySpawnJitter, ySpawnJitter),
                0f
            );

            // Fallback if no prefab
            if (_wispPrefab == null)
            {
                // The debug quad gets a kinematic, gravity-free Rigidbody2D, so release can still
                // move it.
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                q.name = "WispDebugQuad_HELD";
                q.transform.position = pos;

                var rb = q.AddComponent<Rigidbody2D>();
                rb.gravityScale = 0f;
                rb.bodyType = RigidbodyType2D.Kinematic;

                _held.Add(new Held { go = q, rb = rb, prevBody = rb.bodyType, fsms = new List<Behaviour>(), light = null });
                Debug.Log("[WispTargetingSpawner] HELD DEBUG QUAD (no prefab found)");
                return;
            }

            var go = Instantiate(_wispPrefab, pos, Quaternion.identity);
            if (!go) return;

            // The copy is detached while keeping its world position, and its scale and rotation
            // are reset so every held wisp starts upright at unit size.
            go.transform.SetParent(null, true);
            go.transform.localScale = Vector3.one;
            go.transform.rotation = Quaternion.identity;

            var rb2d = go.GetComponent<Rigidbody2D>();
            // This default is stored when there is no Rigidbody2D. ClearHeld restores a body type
            // only when a rigidbody exists.
            var prevBody = RigidbodyType2D.Dynamic;
            if (rb2d != null)
            {
                prevBody = rb2d.bodyType;
                rb2d.velocity = Vector2.zero;
                rb2d.angularVelocity = 0f;
                rb2d.gravityScale = 0f;
                // Zero velocity plus the kinematic type pins the wisp at its spawn point until
                // release.
                rb2d.bodyType = RigidbodyType2D.Kinematic;
            }

            // Disable local light
            Behaviour light = null;
            // Looked up by type name, so this returns null when the component is absent.
            var lightComp = go.GetComponent("WispFireballLight");
            if (lightComp != null)
            {
                light = lightComp as Behaviour;
                if (light != null) light.enabled = false;
            }

            // Disable PlayMakerFSM on this instance (so original brain is off)
            var fsmList = new List<Behaviour>();
            // Searches inactive children too and matches by type name. Only components actually
            // disabled here are recorded for re-enabling.
            var comps = go.GetComponentsInChildren<Component>(true);
            foreach (var c in comps)
            {
                if (c != null && c.GetType().Name == "PlayMakerFSM")
                {
                    var b = c as Behaviour;
                    if (b != null)
                    {
                        b.enabled = false;
                        fsmList.Add(b);
                    }
                }
            }

            _held.Add(new Held { go = go, rb = rb2d, prevBody = prevBody, fsms = fsmList, light = light });

            Debug.Log($"[WispTargetingSpawner] HELD wisp (count={_held.Count})");
        }

        // ---------------- Release all held wisps ----------------

        private void ReleaseAll()
        {
            if (_held.Count == 0) return;

            for (int i = 0; i < _held.Count; i++)
            {
                var h = _held[i];
                if (h == null || h.go == null) continue;

                Vector3 origin = h.go.transform.position;

                GameObject targetGO = null;
                Vector3 targetPos = origin;
                Vector2 dir;

                bool foundEnemy = false;

                if (targetRandomEnemy)
                {
                    var hm = FindRandomEnemyHM(origin, enemySearchRadius, enemyLayerMask);
                    if (hm != null)
                    {
                        Vector2 p = hm.TargetPoint;
                        // A Linecast hit on losMask counts as blocked. A blocked enemy falls
                        // through to the horizontal fallback below.
                        if (!requireLOS || !Physics2D.Linecast(origin, p, losMask))
                        {
                            targetGO = hm.gameObject;
                            targetPos = hm.TargetPoint;
                            dir = ((Vector2)targetPos - (Vector2)origin).normalized;
                            // If the target point coincides with the wisp, the zero vector is
                            // replaced by right.
                            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.right;

                            ApplyRelease(h, dir, targetGO, targetPos, useFire: true);
                            foundEnemy = true;
                        }
                    }
                }

                if (!foundEnemy)
                {
                    // In random mode, Random.value > 0.5 means right. Otherwise _right is flipped
                    // and the new value is used.
                    bool goRight = randomLeftRight ? (UnityEngine.Random.value > 0.5f) : (_right = !_right);
                    dir = goRight ? Vector2.right : Vector2.left;

                    // With the defaults, the distance is between 2 and 20. targetPos only feeds
                    // the FSM "Target Pos" variable, while the motion itself comes from dir *
                    // speed.
                    float dist = UnityEngine.Random.Range(minHorizDistance, maxHorizDistance);
                    targetPos = origin + (Vector3)(dir * dist);

                    ApplyRelease(h, dir, null, targetPos, useFire: true);
                }
            }

            // Entries whose object was already destroyed were skipped above and are dropped here.
            _held.Clear();
        }

        /// <summary>
        /// FSM variables are written before the FSMs are re-enabled, so they hold the spawner,
        /// target and target position when the FSMs resume. Every call here passes useFire as true.
        /// </summary>
        private void ApplyRelease(Held h, Vector2 dir, GameObject targetGO, Vector3 targetPos, bool useFire)
        {
            // FSM vars (optional, for wisps with the behavior FSM present)
            TrySetFsm(h.go, this.gameObject, targetGO, targetPos);

            // Re-enable any FSMs on this instance
            if (h.fsms != null)
            {
                for (int i = 0; i < h.fsms.Count; i++)
                    if (h.fsms[i] != null) h.fsms[i].enabled = true;
            }

            // Re-enable local light
            if (h.light != null) h.light.enabled = true;

            float speed = UnityEngine.Random.Range(minReleaseSpeed, maxReleaseSpeed);

            if (h.rb != null)
            {
                h.rb.bodyType = RigidbodyType2D.Dynamic;
                h.rb.gravityScale = 0f;
                // For example, dir (1,0) with a rolled speed of 8 gives velocity (8,0). Gravity
                // stays 0, so the wisp moves in a straight line unless other code acts on it.
                h.rb.velocity = dir * speed;
            }

            var wfl = h.go.GetComponent("WispFireballLight");
            if (wfl != null)
            {
                // The private instance field curveForce gets the same vector as the velocity. This
                // is skipped when the field does not exist.
                var cf = wfl.GetType().GetField("curveForce", BindingFlags.Instance | BindingFlags.NonPublic);
                if (cf != null) cf.SetValue(wfl, dir * speed);

                if (useFire)
                {
                    // Fire is called with no arguments. Any exception it throws, including one
                    // from a parameter mismatch, is swallowed.
                    var fireMethod = wfl.GetType().GetMethod("Fire", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fireMethod != null)
                    {
                        try { fireMethod.Invoke(wfl, null); }
                        catch { /* ignore */ }
                    }
                }
            }

            Debug.Log($"[WispTargetingSpawner] RELEASE → dir=({dir.x:0.00},{dir.y:0.00}) speed={speed:0.0} target={(targetGO ? targetGO.name : "none")}");
        }

        /// <summary>
        /// With destroy false, only the body type is restored. Recorded FSMs and lights stay
        /// disabled, and the objects are removed from the list either way.
        /// </summary>
        private void ClearHeld(bool destroy)
        {
            for (int i = 0; i < _held.Count; i++)
            {
                var h = _held[i];
                if (h == null || h.go == null) continue;

                if (destroy)
                {
                    Destroy(h.go);
                }
                else if (h.rb != null)
                {
                    // restore original body type if we modified it
                    h.rb.bodyType = h.prevBody;
                }
            }
            _held.Clear();
        }

        // ---------------- Target finding ----------------

        private HealthManager FindRandomEnemyHM(Vector3 center, float radius, LayerMask mask)
        {
            _enemyBuffer.Clear();

            // A mask of 0 uses the unmasked overload, which covers all layers.
            var cols = (mask.value != 0)
                ? Physics2D.OverlapCircleAll(center, radius, mask)
                : Physics2D.OverlapCircleAll(center, radius);

            for (int i = 0; i < cols.Length; i++)
            {
                var col = cols[i];
                if (!col) continue;

                HealthManager hm = null;
                // The HealthManager on the attached rigidbody's object is checked first, then the
                // one on the collider's own object.
                var rb = col.attachedRigidbody ? col.attachedRigidbody : null;
                if (rb != null)
                    hm = rb.GetComponent<HealthManager>();
                if (hm == null)
                    hm = col.GetComponent<HealthManager>();

                if (hm != null && !_enemyBuffer.Contains(hm))
                    _enemyBuffer.Add(hm);
            }

            if (_enemyBuffer.Count == 0) return null;

            // Uniform pick among the distinct HealthManagers found. For example, three candidates
            // each have a one-in-three chance.
            int pick = UnityEngine.Random.Range(0, _enemyBuffer.Count);
            var chosen = _enemyBuffer[pick];
            // The Unity null check turns a destroyed component into a real null.
            return (chosen ? chosen : null);
        }

        // ---------------- Prefab grabbing ----------------

        private void TryResolveWispPrefab()
        {
            var lantern = FindLantern();
            if (lantern != null)
            {
                // Reads the private instance field wispPrefab by reflection.
                var field = lantern.GetType().GetField("wispPrefab", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    _wispPrefab = field.GetValue(lantern) as GameObject;
                    if (_wispPrefab == null)
                        Debug.LogWarning("[WispTargetingSpawner] HeroWispLantern.wispPrefab was null");
                }
                else
                {
                    Debug.LogWarning("[WispTargetingSpawner] Field 'wispPrefab' not found on HeroWispLantern");
                }
            }
            else
            {
                Debug.LogWarning("[WispTargetingSpawner] Could not find any HeroWispLantern in scene");
            }

            // The inspector fallback is used only when the lantern route produced nothing.
            if (_wispPrefab == null && fallbackWispPrefab != null)
                _wispPrefab = fallbackWispPrefab;
        }

        private Component FindLantern()
        {
            // Searches the hero's children, including inactive ones, first. It then falls back to
            // every active MonoBehaviour in loaded scenes, matching by type name.
            var hero = HeroController.instance ? HeroController.instance.gameObject : null;
            if (hero != null)
            {
                var comps = hero.GetComponentsInChildren<Component>(true);
                foreach (var c in comps)
                    if (c != null && c.GetType().Name == "HeroWispLantern") return c;
            }

            var all = FindObjectsOfType<MonoBehaviour>();
            foreach (var m in all)
                if (m != null && m.GetType().Name == "HeroWispLantern") return m;

            return null;
        }

        // FSM var helpers
        private static void TrySetFsm(GameObject go, GameObject spawner, GameObject target, Vector3 targetPos)
        {
            // Everything is resolved by reflection. Variables not found are skipped, and any
            // exception aborts the rest silently.
            var fsm = go.GetComponent("PlayMakerFSM");
            if (fsm == null) return;

            try
            {
                var vars = fsm.GetType().GetProperty("FsmVariables")?.GetValue(fsm, null);
                if (vars == null) return;

                var findGO = vars.GetType().GetMethod("FindFsmGameObject");
                var findV3 = vars.GetType().GetMethod("FindFsmVector3");

                var spVar = findGO?.Invoke(vars, new object[] { "Spawner" });
                if (spVar != null) spVar.GetType().GetProperty("Value")?.SetValue(spVar, spawner, null);

                var tgVar = findGO?.Invoke(vars, new object[] { "Target" });
                if (tgVar != null) tgVar.GetType().GetProperty("Value")?.SetValue(tgVar, target, null);

                var pVar = findV3?.Invoke(vars, new object[] { "Target Pos" });
                if (pVar != null) pVar.GetType().GetProperty("Value")?.SetValue(pVar, targetPos, null);
            }
            catch { /* ignore */ }
        }

        // -------- Mini Circles followers --------

        private void EnsureMiniRoot()
        {
            // Idempotent, and called again by EnsureMiniPoolSize in case Awake has not yet run.
            if (_miniRoot != null) return;
            _miniRoot = new GameObject("WispMiniCircles").transform;
            // Parented to this object, so the circles are destroyed along with it.
            _miniRoot.SetParent(transform, false);
            _miniRoot.localPosition = Vector3.zero;
            _miniAnchor = transform.position;
        }

        private void UpdateMiniCircles()
        {
            if (!showMiniCircles)
            {
                SetAllMiniActive(false);
                return;
            }

            // The blend fraction is unscaledDeltaTime * miniFollowLerp. At 60 fps with 12, that is
            // about 0.2 of the remaining gap per frame. It uses unscaled time, so it keeps moving
            // when timeScale is 0.
            _miniAnchor = Vector3.Lerp(_miniAnchor, transform.position,
                                       Time.unscaledDeltaTime * Mathf.Max(miniFollowLerp, 0.01f));

            bool visibleNow = (WispBus.IsEquipped && WispBus.IsPlaying);
            // The circles are hidden by treating the held count as 0 unless both flags are true.
            int held = visibleNow ? HeldCount : 0;

            EnsureMiniPoolSize(held);

            float t = Time.unscaledTime * miniBobSpeed;
            // half is the index of the middle item. With a spread of 1.6, three held wisps give x
            // = -0.8, 0, 0.8. Two give -0.4 and 0.4, because the divisor is clamped to at least 1.
            // One gives 0.
            float half = Mathf.Max(0, held - 1) * 0.5f;

            for (int i = 0; i < _miniPool.Count; i++)
            {
                var lr = _miniPool[i];
                bool on = (i < held);
                lr.gameObject.SetActive(on);
                if (!on) continue;

                float x = ((i - half) / Mathf.Max(1f, half)) * (miniSpreadX * 0.5f);
                // Each circle's bob is offset by 0.8 radians per index, so neighbouring circles do
                // not move in step.
                float phase = i * 0.8f;
                float bob = Mathf.Sin(t + phase) * miniBobAmplitude;

                lr.transform.position = _miniAnchor + new Vector3(x, miniHoverHeight + bob, -0.01f);
            }
        }

        private void EnsureMiniPoolSize(int count)
        {
            EnsureMiniRoot();
            // The pool only grows. Extra renderers are deactivated rather than destroyed.
            while (_miniPool.Count < count)
            {
                _miniPool.Add(CreateMiniCircleRenderer($"miniCircle_{_miniPool.Count}"));
            }
            for (int i = count; i < _miniPool.Count; i++)
                _miniPool[i].gameObject.SetActive(false);
        }

        private LineRenderer CreateMiniCircleRenderer(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_miniRoot, false);

            var lr = go.AddComponent<LineRenderer>();
            lr.loop = true;
            // The points are in local space, so the ring moves with its GameObject.
            lr.useWorldSpace = false;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.positionCount = Mathf.Max(8, miniCircleSegments);
            lr.widthMultiplier = miniCircleLineWidth;

            // Tries the URP unlit shader first, then two built-in fallbacks.
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            lr.material = new Material(shader);
            // 3000 is the start of Unity's transparent render queue.
            lr.material.renderQueue = 3000;

            TrySetMaterialColor(lr.material, miniCircleColor);
            lr.startColor = miniCircleColor;
            lr.endColor = miniCircleColor;

            // First sets sorting to 3 below or above the hero sprite and shifts local z by 3. The
            // block below then overrides the sorting with ±1 relative to this object's first child
            // SpriteRenderer, when there is one.
            PlaceRelativeToHero(lr, miniCirclesBehindHero, 3, 3);

            var heroSprite = this.GetComponentInChildren<SpriteRenderer>();
            if (heroSprite != null)
            {
                lr.sortingLayerID = heroSprite.sortingLayerID;
                lr.sortingOrder = heroSprite.sortingOrder + (miniCirclesBehindHero ? -1 : +1);
            }

            int segments = Mathf.Max(8, miniCircleSegments);
            float step = (Mathf.PI * 2f) / segments;
            for (int i = 0; i < segments; i++)
            {
                float ang = i * step;
                // Every point also gets a local z of 10 * miniCircleRadius, which is 2.5 with the
                // default radius.
                Vector3 p = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 10f) * miniCircleRadius;
                lr.SetPosition(i, p);
            }

            go.SetActive(false);
            return lr;
        }

        /// <summary>
        /// Copies the hero sprite's sorting layer and offsets its order by -|delta| when behind, or
        /// +|delta| in front. It moves local z by +|zNudge| when behind, or -|zNudge| in front.
        /// </summary>
        private static void PlaceRelativeToHero(Renderer r, bool behind, int delta = 1, float zNudge = 0f)
        {
            if (!r) return;

            var hero = HeroController.instance?.GetComponentInChildren<SpriteRenderer>();
            if (hero)
            {
                r.sortingLayerID = hero.sortingLayerID;
                int off = behind ? -Mathf.Abs(delta) : Mathf.Abs(delta);
                r.sortingOrder = hero.sortingOrder + off;
            }

            if (Mathf.Abs(zNudge) > 0f)
            {
                var tr = r.transform;
                var lp = tr.localPosition;
                lp.z += behind ? Mathf.Abs(zNudge) : -Mathf.Abs(zNudge);
                tr.localPosition = lp;
            }
        }

        private void SetAllMiniActive(bool on)
        {
            for (int i = 0; i < _miniPool.Count; i++)
                if (_miniPool[i] != null) _miniPool[i].gameObject.SetActive(on);
        }

        private static void TrySetMaterialColor(Material m, Color c)
        {
            if (m == null) return;
            // Sets both the URP _BaseColor and the legacy _Color property when present, so
            // whichever shader was found shows the colour.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color"))     m.SetColor("_Color", c);
        }
}
}
