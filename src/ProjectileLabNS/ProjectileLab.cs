/*
 * Creates a copy of a named GameObject at a position and prepares it as a projectile. It faces the
 * copy along a direction by the sign of its X scale, optionally multiplies its sprite colours,
 * sets an initial Rigidbody2D velocity, and can pin it to the hero each frame. The source object
 * is looked up by exact name in a shared static cache first, then among objects that belong to no
 * scene, and then among loaded scene objects, including inactive ones. Each hit is cached for
 * later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ProjectileLabNS
{
    public static class ProjectileLab
    {
        /// <summary>
        /// Shared by all calls. A cached object that has since been destroyed tests false in Unity,
        /// so its name is searched again and the entry is overwritten.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();


        /// <summary>
        /// Returns null for an empty id or when no object has that name. A speed of 0 leaves
        /// whatever velocity the copy already has. followHero does nothing when no hero object is
        /// found.
        /// </summary>
        public static GameObject SpawnProjectile(string id, Vector3 pos, Vector2 dir, float speed = 0f, Color? tint = null, bool followHero = false)
        {
            if (string.IsNullOrEmpty(id)) return null;

            var prefab = TryFindPrefabOrLive(id);
            if (!prefab) return null;

            var go = UnityEngine.Object.Instantiate(prefab);
            go.name = id;
            go.transform.position = pos;

            // A direction whose squared length is at most 0.0001 falls back to facing right. For
            // example, dir (0,0) with speed 5 gives velocity (5,0).
            Vector2 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.right;
            FlipLocalScaleX(go.transform, d.x);

            if (tint.HasValue) ApplyTint(go, tint.Value);
            if (speed != 0f) SetInitialVelocity(go, d * speed);

            if (followHero) AttachFollower(go);

            // Activated explicitly because the source may be an inactive scene object, and
            // Instantiate carries that inactive state into the copy.
            go.SetActive(true);
            return go;
        }

        // ---------- Internal helpers ----------

        private static GameObject TryFindPrefabOrLive(string name)
        {
            if (_cache.TryGetValue(name, out var cached) && cached) return cached;

            // Prefer true assets (objects that belong to no scene)
            var all = Resources.FindObjectsOfTypeAll<GameObject>();
            // A GameObject that belongs to no loaded scene has an invalid scene handle, which is
            // how loaded assets are picked out here.
            var asset = all.FirstOrDefault(g => g.name == name && !g.scene.IsValid());
            if (asset)
            {
                _cache[name] = asset;
                return asset;
            }

            // Fallback: instance in loaded scenes
            var live = UnityEngine.Object.FindObjectsOfType<GameObject>(true)
                   .FirstOrDefault(g => g.name == name);
            if (live)
            {
                _cache[name] = live;
                return live;
            }

            return null;
        }

        private static void FlipLocalScaleX(Transform t, float xDir)
        {
            var s = t.localScale;
            // Only the sign of X is set, and its magnitude is kept, so repeated calls never
            // accumulate flips. An x of 0 or a tiny negative value gives a positive scale.
            if (xDir < -0.0001f) t.localScale = new Vector3(-Mathf.Abs(s.x), s.y, s.z);
            else t.localScale = new Vector3(Mathf.Abs(s.x), s.y, s.z);
        }

        private static void ApplyTint(GameObject root, Color c)
        {
            var srs = root.GetComponentsInChildren<SpriteRenderer>(true);
            foreach (var sr in srs)
            {
                // Multiplies channel by channel, so a white tint leaves colours unchanged and a
                // tint alpha of 0.5 halves each sprite's opacity.
                sr.color = new Color(sr.color.r * c.r, sr.color.g * c.g, sr.color.b * c.b, sr.color.a * c.a);
            }
        }

        private static void SetInitialVelocity(GameObject go, Vector2 v)
        {
            var rb = go.GetComponent<Rigidbody2D>() ?? go.GetComponentInChildren<Rigidbody2D>();
            if (rb) rb.velocity = v;
        }

        private static void AttachFollower(GameObject go)
        {
            var hero = FindHero();
            if (!hero) return;

            var f = go.AddComponent<_SimpleHeroFollower>();
            f.Target = hero.transform;
            f.Offset = Vector3.zero;
        }

        private static GameObject FindHero()
        {
            var tagged = GameObject.FindWithTag("Player");
            if (tagged) return tagged;
            return GameObject.Find("Hero") ?? GameObject.Find("Player");
        }

        // Small follower that keeps the object on the hero
        private sealed class _SimpleHeroFollower : MonoBehaviour
        {
            public Transform Target;
            public Vector3 Offset;

            private void LateUpdate()
            {
                // When the target is destroyed, only this component is removed. The projectile
                // stays where it last was.
                if (!Target) { UnityEngine.Object.Destroy(this); return; }
                transform.position = Target.position + Offset;
            }
        }
    }
}
