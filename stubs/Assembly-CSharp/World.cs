// Stand-in for the game's wisp lantern, Needolin, PlayMaker variables, events and gameplay settings:
// the members the plugins hook or read, each doing the plain thing its name says. Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

// The hero's lantern: fires wisps from its prefab, and clears its glow when a wisp is done.
public class HeroWispLantern : MonoBehaviour
{
    [SerializeField] private GameObject wispPrefab;
    [SerializeField] private ParticleSystem idlePt;
    [SerializeField] private GameObject haze;

    public void Setup(GameObject prefab, ParticleSystem idle, GameObject hazeObject)
    {
        wispPrefab = prefab;
        idlePt = idle;
        haze = hazeObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        EffectsCleared();
    }

    public void FireWisp()
    {
        GameObject wisp = Instantiate(wispPrefab, transform.position, Quaternion.identity);
        wisp.GetComponent<WispFireballLight>().Fire();
        EffectsCleared();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EffectsCleared()
    {
        if (idlePt) idlePt.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (haze) haze.SetActive(false);
    }
}

public class WispFireballLight : MonoBehaviour
{
    const float Lifetime = 2f;

    private Vector2 curveForce;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        curveForce = Vector2.zero;
    }

    // Launches along curveForce, or straight up, and burns out after its lifetime.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire()
    {
        var rb = GetComponent<Rigidbody2D>();
        if (rb != null && rb.velocity == Vector2.zero) rb.velocity = curveForce == Vector2.zero ? Vector2.up * 12f : curveForce;
        Destroy(gameObject, Lifetime);
    }
}

// The box that shows the Needolin's text while it plays.
public class NeedolinMsgBox : MonoBehaviour
{
    public bool IsShowing { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CycleTexts()
    {
        IsShowing = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide(bool instant)
    {
        IsShowing = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearAllText()
    {
        IsShowing = false;
    }
}

public class NeedolinAppearTimeline : MonoBehaviour
{
    public UnityEvent OnFinish = new UnityEvent();

    public bool IsAppearing { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAppear()
    {
        IsAppearing = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelAppear()
    {
        IsAppearing = false;
    }
}

public class PlayMakerFSM : MonoBehaviour
{
    public HutongGames.PlayMaker.FsmVariables FsmVariables { get; } = new HutongGames.PlayMaker.FsmVariables();
}

namespace HutongGames.PlayMaker
{
    public class FsmGameObject { public GameObject Value { get; set; } }
    public class FsmVector3 { public Vector3 Value { get; set; } }

    // Variables by name, made on first use.
    public class FsmVariables
    {
        readonly Dictionary<string, FsmGameObject> _gameObjects = new Dictionary<string, FsmGameObject>();
        readonly Dictionary<string, FsmVector3> _vectors = new Dictionary<string, FsmVector3>();

        public FsmGameObject FindFsmGameObject(string name) => _gameObjects.TryGetValue(name, out var v) ? v : _gameObjects[name] = new FsmGameObject();
        public FsmVector3 FindFsmVector3(string name) => _vectors.TryGetValue(name, out var v) ? v : _vectors[name] = new FsmVector3();
    }
}

// Game-wide events by name's hash; the game's own handlers listen here.
public static class EventRegister
{
    static readonly Dictionary<int, Action> _handlers = new Dictionary<int, Action>();

    public static int GetEventHashCode(string eventName) => eventName.GetHashCode();

    public static void SendEvent(int eventHash)
    {
        if (_handlers.TryGetValue(eventHash, out Action a)) a();
    }

    public static void Listen(string eventName, Action handler)
    {
        int h = GetEventHashCode(eventName);
        _handlers[h] = _handlers.TryGetValue(h, out Action a) ? a + handler : handler;
    }
}

namespace GlobalSettings
{
    public class Gameplay : ScriptableObject
    {
        static Gameplay _instance;

        public GameObject reaperBundlePrefab;
        public Color lifebloodTintColour = new Color(0.45f, 0.75f, 1f, 1f);

        public static Gameplay Get() => _instance ? _instance : (_instance = CreateInstance<Gameplay>());

        public static GameObject ReaperBundlePrefab => Get().reaperBundlePrefab;
        public static Color LifebloodTintColour => Get().lifebloodTintColour;
    }
}
