/*
 * Loads two WAV clips from the plugin's own folder into static properties that the audio code
 * reads when playing sounds. A clip stays null when its file is absent or fails to load, so
 * callers must handle null.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Loads rewind.wav + chant.wav from the mod folder at runtime.
/// </summary>
internal static class WispExternalAudio
{
    private static bool _tried;

    public static AudioClip RewindClip { get; private set; }
    public static AudioClip ChantClip  { get; private set; }

    public static void TryLoad(ManualLogSource log, BaseUnityPlugin plugin)
    {
        // The flag is set before loading, so a load that failed is never retried and later calls
        // keep the first results.
        if (_tried) return;
        _tried = true;

        string dir = Path.GetDirectoryName(plugin.Info.Location);

        RewindClip = LoadOne(log, Path.Combine(dir, "rewind.wav"), AudioType.WAV);
        ChantClip  = LoadOne(log, Path.Combine(dir, "chant.wav"),  AudioType.WAV);
    }

    private static AudioClip LoadOne(ManualLogSource log, string path, AudioType type)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Backslashes become forward slashes so that a Windows path forms a valid file URL.
            string url = "file://" + path.Replace("\\", "/");

            // Disposed on every path; the clip taken from it stays valid.
            using var req = UnityWebRequestMultimedia.GetAudioClip(url, type);
            var op = req.SendWebRequest();
            // Spins on the calling thread until the request completes, so TryLoad returns with the
            // clips already set.
            while (!op.isDone) { /* block until loaded */ }

            if (req.isNetworkError || req.isHttpError)
            {
                log?.LogWarning($"[WispAudio] Failed to load {path}: {req.error}");
                return null;
            }

            AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
            log?.LogInfo($"[WispAudio] Loaded {Path.GetFileName(path)}");
            return clip;
        }
        catch (Exception e)
        {
            log?.LogWarning($"[WispAudio] Exception loading {path}: {e.Message}");
            return null;
        }
    }
}
