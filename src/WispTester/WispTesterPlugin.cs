/*
 * Attaches a WispTargetingSpawner to the hero and wires up the Wispfires audio and damage
 * handling. Enabling subscribes to scene loads, hooks the hero's damage methods, loads the rewind
 * and chant clips and then applies ChantPatch. Disabling removes the subscription and both sets of
 * patches. Each scene load starts a coroutine that waits for the hero before attaching the
 * spawner.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WispTester
{
    [BepInPlugin("com.calretec.wisptester", "Wisp Tester", "1.4.0")]
    public class WispTesterPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void OnEnable()
        {
            Log = Logger;
            SceneManager.sceneLoaded += OnSceneLoaded;

            DamageHooker.EnsurePatched(Logger);
            WispExternalAudio.TryLoad(Logger, this);
            // This Harmony id is separate from the damage hook's, so UnpatchSelf on each one
            // removes only its own patches.
            _harmony = new Harmony("com.calretec.wispaudio");
            _harmony.PatchAll(typeof(ChantPatch));
            Logger.LogInfo("[WispAudio] Rewind + Chant patches loaded.");
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            DamageHooker.Unpatch();
            // Unpatched here so a re-enable applies ChantPatch once, not once more each time.
            _harmony?.UnpatchSelf();
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            StartCoroutine(AttachAfterHeroReady());
        }

        /// <summary>
        /// Polls once per frame until the hero and its GameObject exist.
        /// </summary>
        private IEnumerator AttachAfterHeroReady()
        {
            while (HeroController.instance == null || HeroController.instance.gameObject == null) yield return null;

            var hero = HeroController.instance.gameObject;
            // This check keeps repeated scene loads from adding a second spawner to the same hero.
            if (hero.GetComponent<WispTargetingSpawner>() == null)
            {
                hero.AddComponent<WispTargetingSpawner>();
                Logger.LogInfo("[WispTester] Spawner attached to hero");
            }
        }

        // ---------------------- DAMAGE HOOK ----------------------
        private static class DamageHooker
        {
            private static Harmony _harmony;
            private static bool _patched;

            internal static void EnsurePatched(ManualLogSource log)
            {
                // _patched is set only when at least one method was hooked, so after a failed
                // attempt a later call searches again.
                if (_patched) return;
                _harmony = new Harmony("com.calretec.wisptester.damage");

                var heroType = AccessTools.TypeByName("HeroController");
                if (heroType == null)
                {
                    log?.LogWarning("[WispTester] HeroController not found for damage hook.");
                    return;
                }

                int count = 0;
                // Each of these names found on HeroController gets the same postfix, and names it
                // lacks are skipped.
                string[] candidates = { "TakeDamage", "TakeHit", "Hit", "ApplyDamage" };
                foreach (var name in candidates)
                {
                    var m = AccessTools.Method(heroType, name);
                    if (m == null) continue;

                    _harmony.Patch(m,
                        postfix: new HarmonyMethod(typeof(WispTesterPlugin.DamageHooker), nameof(Post_HeroDamaged)));
                    count++;
                }

                if (count > 0)
                {
                    _patched = true;
                    log?.LogInfo($"[WispTester] Damage hook active ({count} method(s)).");
                }
                else
                {
                    log?.LogWarning("[WispTester] No damage method found to hook; playing won't auto-stop on damage.");
                }
            }

            internal static void Unpatch()
            {
                try { _harmony?.UnpatchSelf(); } catch { }
                // Cleared so that the next EnsurePatched, on re-enable, hooks the damage methods
                // again.
                _patched = false;
            }

			/// <summary>
			/// Stops Wispfires playing when a hooked damage method returns. SetPlaying(false) also
			/// runs ChantPatch's postfix, which records the stop so that the next start plays the
			/// chant again.
			/// </summary>
			public static void Post_HeroDamaged()
			{
				if (NeedolinWispfires.NeedolinWispfiresPlugin.WispBus.IsPlaying)
					NeedolinWispfires.NeedolinWispfiresPlugin.WispBus.SetPlaying(false);
			}
        }
    }
}
