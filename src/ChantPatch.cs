using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Postfix on Needolin Wispfires' SetPlaying — plays chant.wav at the
/// moment playing transitions from false → true.
/// </summary>
[HarmonyPatch]
internal static class ChantPatch
{
    /// <summary>
    /// Shared across calls so the chant plays only on a false to true change, not on every repeated
    /// SetPlaying(true).
    /// </summary>
    private static bool _lastPlaying;

    // Target WispBus.SetPlaying
    static MethodBase TargetMethod()
    {
        // The target is named by string, so the companion add-on need not be referenced at compile
        // time.
        return AccessTools.Method(
            "NeedolinWispfires.NeedolinWispfiresPlugin+WispBus:SetPlaying",
            null, null);
    }

    static void Postfix()
    {
        bool playing = false;
        try
        {
            // Read the post-patch state from the mod's own class
            playing = NeedolinWispfires.NeedolinWispfiresPlugin.WispBus.IsPlaying;
        }
        catch { /* patch still works even if read fails */ }

        // If the read fails, playing stays false, which resets the edge state without playing
        // anything.
        if (playing && !_lastPlaying)
        {
            WispAudioUtils.PlayOneShot(WispExternalAudio.ChantClip, 1.0f);
        }
        _lastPlaying = playing;
    }
}
