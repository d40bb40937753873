/*
 * Keeps a HeroWispLantern's haze object and idle particle system running while the PhaseStep
 * charge is held or the melody is playing, and blocks the lantern's EffectsCleared under the same
 * condition. Awake applies the two patch classes. The OnEnable postfix attaches a watcher that
 * recomputes the combined condition on charge or melody events and also polls it each frame.
 * MelodyProbe finds the melody bus by reflection once and caches what it found, so the melody side
 * of the condition reads false when the bus is absent.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace NeedolinWispfires
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class LanternFollowsPhaseStepPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.calretec.lantern.followsphasestep";
        public const string PluginName = "Lantern Follows PhaseStep";
        public const string PluginVersion = "1.1.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        private HarmonyLib.Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only the
            // patches made under this id.
            _harmony = new HarmonyLib.Harmony(PluginGuid);
            _harmony.PatchAll(typeof(HeroWispLantern_OnEnable_Patch));
            _harmony.PatchAll(typeof(HeroWispLantern_EffectsCleared_Patch));
            Log.LogInfo("[LanternFollowsPhaseStep] Patches applied (Phase window OR Melody playing).");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }

    // =================== Melody probe (reflection; NO hard dependency) ===================
    //
    // Looks up NeedolinWispfires.NeedolinWispfiresPlugin+WispBus by name and probes
    // for a static "IsPlaying" property (or field) and a static "PlayingChanged"
    // event. If they are missing, IsPlaying() returns false and TrySubscribe()
    // returns null.
    internal static class MelodyProbe
    {
        private const string BUS_QNAME = "NeedolinWispfires.NeedolinWispfiresPlugin+WispBus";
        /// <summary>
        /// _tried is set before the lookup, so a failed or partial resolve is never retried; the
        /// static results are reused by every later call.
        /// </summary>
        private static bool _tried;
        private static Type _busType;
        private static PropertyInfo _piIsPlaying;
        private static FieldInfo _fiIsPlaying;
        private static EventInfo _evPlayingChanged;

        private static void Resolve()
        {
            if (_tried) return;
            _tried = true;
            try
            {
                _busType = AccessTools.TypeByName(BUS_QNAME);
                if (_busType == null) return;
                // Both a property and a field named IsPlaying are looked up; IsPlaying() reads the
                // property first and the field only as a fallback.
                _piIsPlaying = _busType.GetProperty("IsPlaying", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                _fiIsPlaying = _busType.GetField("IsPlaying", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                _evPlayingChanged = _busType.GetEvent("PlayingChanged", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            }
            catch { /* reflection failed — fall through to defaults */ }
        }

        public static bool IsPlaying()
        {
            Resolve();
            try
            {
                // If the property is not a bool, the cast throws, the catch swallows it and the
                // result is false.
                if (_piIsPlaying != null && _piIsPlaying.CanRead) return (bool)_piIsPlaying.GetValue(null, null);
                if (_fiIsPlaying != null && _fiIsPlaying.FieldType == typeof(bool)) return (bool)_fiIsPlaying.GetValue(null);
            }
            catch { }
            return false;
        }

        public static Delegate TrySubscribe(Action<bool> handler)
        {
            Resolve();
            if (_evPlayingChanged == null) return null;
            try
            {
                // Passing false for throwOnBindFailure makes CreateDelegate return null rather
                // than throw when the handler's signature does not fit the event's delegate type,
                // and TrySubscribe then reports no subscription.
                Delegate d = Delegate.CreateDelegate(_evPlayingChanged.EventHandlerType, handler.Target, handler.Method, false);
                if (d == null) return null;
                // The target is null because the event is static.
                _evPlayingChanged.AddEventHandler(null, d);
                return d;
            }
            catch { return null; }
        }

        /// <summary>
        /// Expects the delegate that TrySubscribe returned, which the watcher keeps in
        /// _melodySubscription.
        /// </summary>
        public static void TryUnsubscribe(Delegate del)
        {
            Resolve();
            try { if (_evPlayingChanged != null && del != null) _evPlayingChanged.RemoveEventHandler(null, del); }
            catch { }
        }
    }

    // =================== per-lantern watcher ===================
    //
    // Tracks the combined gate: PhaseStep Charge.Has OR Melody.IsPlaying.
    // Re-applies haze/idlePt on every phase/melody transition.
    internal sealed class LanternPhaseBindWatcher : MonoBehaviour
    {
        private ParticleSystem _idlePt;
        private GameObject _haze;
        private bool _subscribedPhase;
        private Delegate _melodySubscription;
        /// <summary>
        /// The last state passed to Apply; Update compares against it to catch changes that arrive
        /// without an event.
        /// </summary>
        private bool _last;

        /// <summary>
        /// Runs on every lantern OnEnable; OnDisable removes both subscriptions, so an enable,
        /// disable, enable cycle holds one subscription at a time.
        /// </summary>
        public void Init(ParticleSystem idlePt, GameObject haze)
        {
            _idlePt = idlePt;
            _haze = haze;
            PhaseStepDash.PhaseStepPlugin.PhaseStepCharge.ChargeChanged += OnPhaseChargeChanged;
            _subscribedPhase = true;
            _melodySubscription = MelodyProbe.TrySubscribe(OnMelodyChanged);
            // Sets the visuals right away instead of waiting for the first event or the next
            // Update.
            Apply(IsActiveNow(), immediate: true);
        }

        private void OnDisable()
        {
            if (_subscribedPhase)
            {
                PhaseStepDash.PhaseStepPlugin.PhaseStepCharge.ChargeChanged -= OnPhaseChargeChanged;
                _subscribedPhase = false;
            }
            if (_melodySubscription != null)
            {
                MelodyProbe.TryUnsubscribe(_melodySubscription);
                _melodySubscription = null;
            }
            // Leaves the haze hidden and the particles cleared whenever the watcher is disabled.
            Apply(false, immediate: true);
        }

        private void Update()
        {
            // Safety net if the bus doesn't expose the event.
            bool now = IsActiveNow();
            // Example: the melody bus has no event and playing flips from false to true; the
            // charge is false, so now is true while _last is false, and Apply turns the effects
            // on.
            if (now != _last) Apply(now, immediate: false);
        }

        private static bool IsActiveNow()
        {
            return PhaseStepDash.PhaseStepPlugin.PhaseStepCharge.Has || MelodyProbe.IsPlaying();
        }

        /// <summary>
        /// The event arguments are ignored and the whole condition is recomputed, so losing the
        /// charge while the melody still plays keeps the effects on.
        /// </summary>
        private void OnPhaseChargeChanged(bool hasCharge) { Apply(IsActiveNow(), immediate: true); }
        private void OnMelodyChanged(bool playing)        { Apply(IsActiveNow(), immediate: true); }

        private void Apply(bool active, bool immediate)
        {
            _last = active;
            if (_haze) _haze.SetActive(active);
            // Unity's overloaded bool check skips a reference that was null from reflection or
            // whose object has been destroyed.
            if (_idlePt)
            {
                // The isPlaying checks stop repeated Apply calls from restarting the system.
                // StopEmittingAndClear also removes particles that are already alive.
                if (active && !_idlePt.isPlaying) _idlePt.Play(withChildren: true);
                if (!active && _idlePt.isPlaying) _idlePt.Stop(withChildren: true,
                    UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
    }

    // =================== Harmony patches ===================
    //
    // OnEnable: attach LanternPhaseBindWatcher to the lantern.
    // EffectsCleared: skipped while the PhaseStep window or the melody is active.
    [HarmonyPatch(typeof(global::HeroWispLantern), "OnEnable")]
    internal static class HeroWispLantern_OnEnable_Patch
    {
        private static readonly FieldInfo IdlePtFi =
            AccessTools.Field(typeof(global::HeroWispLantern), "idlePt");
        private static readonly FieldInfo HazeFi =
            AccessTools.Field(typeof(global::HeroWispLantern), "haze");

        private static void Postfix(global::HeroWispLantern __instance)
        {
            var watcher = __instance.GetComponent<LanternPhaseBindWatcher>();
            // An existing watcher is reused, so repeated enables do not stack components.
            if (!watcher) watcher = __instance.gameObject.AddComponent<LanternPhaseBindWatcher>();

            // A field that was not found gives null, and Apply then skips that effect.
            ParticleSystem idlePt = IdlePtFi != null ? (ParticleSystem)IdlePtFi.GetValue(__instance) : null;
            GameObject haze       = HazeFi  != null ? (GameObject)  HazeFi .GetValue(__instance) : null;
            watcher.Init(idlePt, haze);
        }
    }

    [HarmonyPatch(typeof(global::HeroWispLantern), "EffectsCleared")]
    internal static class HeroWispLantern_EffectsCleared_Patch
    {
        /// <summary>
        /// Returning false skips the original EffectsCleared. It runs only when there is no charge
        /// and no melody.
        /// </summary>
        private static bool Prefix() =>
            !PhaseStepDash.PhaseStepPlugin.PhaseStepCharge.Has
            && !MelodyProbe.IsPlaying();
    }
}
