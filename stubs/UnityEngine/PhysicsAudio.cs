// Stand-in for the Unity engine's 2D physics (no simulation: bodies move by their velocity, overlap
// is by distance), audio (clips from WAV headers, playback printed) and local file requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float gravityScale { get; set; } = 1f;
        public bool simulated { get; set; } = true;
        public RigidbodyType2D bodyType { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
    }

    public class Collider2D : Behaviour
    {
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
    }

    public class BoxCollider2D : Collider2D { }
    public class CircleCollider2D : Collider2D { }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        // Pairs whose collisions are ignored, kept so a test can read them back.
        static readonly HashSet<(int, int)> _ignored = new HashSet<(int, int)>();

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            var key = Key(collider1, collider2);
            if (ignore) _ignored.Add(key); else _ignored.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => _ignored.Contains(Key(collider1, collider2));

        static (int, int) Key(Collider2D a, Collider2D b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>
        /// The default mask here takes every layer, Ignore Raycast included, while Unity's default
        /// is Physics2D.DefaultRaycastLayers, which leaves that layer out.
        /// </summary>
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) => OverlapCircleAll(point, radius, ~0);

        // By distance to each active collider's object: there are no shapes here.
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
            => Object.FindObjectsOfType<Collider2D>()
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                    && Vector2.Distance(point, c.transform.position) <= radius)
                .ToArray();

        // Level geometry does not exist here, so a line never hits.
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end) => default;
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask) => default;
    }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        // Name and length come from the file: the RIFF header's format and data chunks.
        internal static AudioClip FromWav(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            if (d.Length < 12 || System.Text.Encoding.ASCII.GetString(d, 0, 4) != "RIFF") return null;
            int channels = 1, rate = 44100, bits = 16, dataLen = 0;
            for (int at = 12; at + 8 <= d.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(d, at, 4);
                int size = BitConverter.ToInt32(d, at + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(d, at + 10);
                    rate = BitConverter.ToInt32(d, at + 12);
                    bits = BitConverter.ToInt16(d, at + 22);
                }
                else if (id == "data") dataLen = Math.Min(size, d.Length - at - 8);
                at += 8 + size + (size & 1);
            }
            int bytesPerSecond = rate * channels * Math.Max(1, bits / 8);
            return new AudioClip
            {
                name = Path.GetFileNameWithoutExtension(path),
                length = bytesPerSecond > 0 ? (float)dataLen / bytesPerSecond : 0f,
            };
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        // Nothing is heard here, so what plays is printed.
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) Console.WriteLine($"[Audio] {clip.name} {clip.length:F2}s");
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        internal AudioClip Clip;
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.downloadHandler?.Clip;
    }

    // Reads local file:// paths when sent, and is done at once.
    public class UnityWebRequest : IDisposable
    {
        readonly AudioType _audioType;

        internal UnityWebRequest(string url, AudioType audioType)
        {
            this.url = url;
            _audioType = audioType;
            downloadHandler = new DownloadHandlerAudioClip();
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public bool isNetworkError => error != null;
        public bool isHttpError => false;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
            try
            {
                // Only WAV files are read here, and only their headers, so any other file ends in
                // an error, while Unity also decodes compressed formats such as Ogg Vorbis and
                // MPEG.
                if (!File.Exists(path)) error = "Cannot connect to destination host";
                else if (_audioType == AudioType.WAV || path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                    downloadHandler.Clip = AudioClip.FromWav(path) ?? throw new InvalidDataException("not a WAV file");
                else error = "Unsupported audio format";
            }
            catch (Exception e) { error = e.Message; }
            isDone = true;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
