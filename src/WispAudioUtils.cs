using System;
using UnityEngine;

/// <summary>
/// One-shot AudioSource helper.
/// Plays the clip on its own GameObject and auto-destroys after it ends.
/// </summary>
internal static class WispAudioUtils
{
    public static void PlayOneShot(AudioClip clip, float volume = 1f)
    {
        // A null clip, such as a missing chant.wav, plays nothing and creates no object.
        if (clip == null) return;

        // Create a persistent GameObject to hold the AudioSource
        GameObject go = new GameObject("Wisp_AudioOneShot");
        // Kept across scene loads so a level change does not cut the sound short.
        UnityEngine.Object.DontDestroyOnLoad(go);

        AudioSource src = go.AddComponent<AudioSource>();
        src.playOnAwake      = false;
        src.ignoreListenerPause = true;      // keep playing even if game paused
        src.dopplerLevel     = 0f;
        src.rolloffMode      = AudioRolloffMode.Linear;
        src.minDistance      = 1f;
        // With a 2D blend the distance settings have no audible effect; volume stays constant.
        src.maxDistance      = 100000f;      // hear it anywhere on screen
        src.spatialBlend     = 0f;           // 2D – no 3D panning
        src.volume           = volume;
        src.pitch            = 1f;
        src.PlayOneShot(clip);

        // Destroy the GameObject after clip finishes + small buffer
        float life = Mathf.Max(clip.length, 0.25f) + 0.15f;
        UnityEngine.Object.Destroy(go, life);
    }
}
