// Stand-in for the game's executable with BepInEx's chainloader: makes the game's assets, loads
// the plugins folder in dependency order, puts the hero in a first scene, then runs one frame per
// command read from standard input. Not the game's or BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GlobalSettings;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

static class Program
{
    const string FirstScene = "Opening_01";

    static HeroController _hero;
    static NeedolinMsgBox _needolin;

    static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string plugins = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "plugins"));
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--plugins") plugins = Path.GetFullPath(args[i + 1]);
        if (!Directory.Exists(plugins))
        {
            Console.Error.WriteLine($"Plugins folder not found: {plugins}");
            return 1;
        }

        MakeGame();
        LoadPlugins(plugins);
        MakeHero();
        SceneManager.LoadScene(FirstScene);
        Engine.Step();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            if (w[0] == "quit") break;
            try
            {
                if (Run(w)) continue;
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine($"[Host] Bad command '{line}': {e.Message}");
            }
            Engine.Step();
        }
        return 0;
    }

    // The game's own objects: player data, the tool list, managers and the prefabs plugins look up.
    static void MakeGame()
    {
        PlayerData.instance = new PlayerData();
        Engine.CreatingAssets = true;
        Gameplay.Get().reaperBundlePrefab = Prefab("Reaper Bundle", typeof(SpriteRenderer), typeof(Rigidbody2D), typeof(CircleCollider2D));
        Prefab("Tool_brolly_spike", typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(DamageEnemies));
        Prefab("Tool Barb Spine", typeof(SpriteRenderer), typeof(Rigidbody2D), typeof(BoxCollider2D));
        Prefab("Double_Flame", typeof(SpriteRenderer));
        var tools = new List<ToolItem>
        {
            ToolItem.Create<ToolItemBasic>("Spark_Stone", ToolItemType.Blue, "Spark Stone"),
            ToolItem.Create<ToolItemBasic>("Needle_Pin", ToolItemType.Skill, "Needle Pin"),
            ToolItem.Create<ToolItemBasic>("Amber_Charm", ToolItemType.Yellow, "Amber Charm"),
        };
        Engine.CreatingAssets = false;

        var manager = new GameObject("ToolItemManager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<ToolItemManager>().SetTools(tools);
        var gm = new GameObject("GameManager");
        Object.DontDestroyOnLoad(gm);
        gm.AddComponent<GameManager>();
        gm.AddComponent<InputHandler>();
        var box = new GameObject("NeedolinMsgBox");
        Object.DontDestroyOnLoad(box);
        _needolin = box.AddComponent<NeedolinMsgBox>();
    }

    static GameObject Prefab(string name, params Type[] components) => new GameObject(name, components);

    // The hero survives scene loads, as the game's does. Its lantern carries the wisp prefab.
    static void MakeHero()
    {
        var hero = new GameObject("Hero") { tag = "Player" };
        Object.DontDestroyOnLoad(hero);
        hero.AddComponent<SpriteRenderer>();
        hero.AddComponent<BoxCollider2D>();
        _hero = hero.AddComponent<HeroController>();
        var attacks = new GameObject("Attacks");
        attacks.transform.SetParent(hero.transform, false);
        foreach (string slash in new[] { "Slash", "UpSlash", "DownSlash" })
        {
            var nail = new GameObject(slash, typeof(NailAttackBase), typeof(BoxCollider2D));
            nail.transform.SetParent(attacks.transform, false);
        }

        Engine.CreatingAssets = true;
        GameObject wisp = Prefab("Wisp Fireball", typeof(SpriteRenderer), typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(WispFireballLight), typeof(PlayMakerFSM));
        Engine.CreatingAssets = false;
        var lantern = new GameObject("HeroWispLantern");
        lantern.SetActive(false);
        lantern.transform.SetParent(hero.transform, false);
        lantern.transform.localPosition = new Vector3(0f, 1f, 0f);
        var idle = new GameObject("Idle Particles", typeof(ParticleSystem));
        idle.transform.SetParent(lantern.transform, false);
        var haze = new GameObject("Haze", typeof(SpriteRenderer));
        haze.transform.SetParent(lantern.transform, false);
        lantern.AddComponent<HeroWispLantern>().Setup(wisp, idle.GetComponent<ParticleSystem>(), haze);
        lantern.SetActive(true);
    }

    // BepInEx's order: every plugin after the ones it depends on; one whose hard dependency is
    // missing is skipped.
    static void LoadPlugins(string folder)
    {
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            string path = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        var found = new Dictionary<string, (Type type, BepInPlugin meta, BepInDependency[] deps)>();
        // Only the folder's top level is searched, in ordinal file-name order. BepInEx also
        // searches the subfolders of its plugins folder.
        foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            Type[] types;
            try { types = Assembly.LoadFrom(dll).GetTypes(); }
            catch (Exception e) { Console.WriteLine($"[Error  :   BepInEx] Could not load {Path.GetFileName(dll)}: {e.Message}"); continue; }
            foreach (Type t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                // Here a later DLL with the same GUID replaces an earlier one. BepInEx instead
                // keeps the highest version and skips the others with a warning.
                if (meta != null) found[meta.GUID] = (t, meta, t.GetCustomAttributes<BepInDependency>().ToArray());
            }
        }

        var order = new List<string>();
        var state = new Dictionary<string, bool>();
        foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid, found, order, state);

        var managerObject = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(managerObject);
        var loaded = new HashSet<string>();
        foreach (string guid in order)
        {
            var (type, meta, deps) = found[guid];
            // Only whether each hard dependency has loaded is checked. BepInEx also checks a
            // dependency's minimum version and honours BepInIncompatibility and BepInProcess, none
            // of which is checked here.
            string[] missing = deps
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !loaded.Contains(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToArray();
            if (missing.Length > 0)
            {
                Console.WriteLine($"[Error  :   BepInEx] Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                continue;
            }
            Console.WriteLine($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
            managerObject.AddComponent(type);
            loaded.Add(guid);
        }
    }

    static void Visit(string guid, Dictionary<string, (Type type, BepInPlugin meta, BepInDependency[] deps)> found, List<string> order, Dictionary<string, bool> state)
    {
        if (state.ContainsKey(guid)) return;
        state[guid] = false;
        foreach (BepInDependency d in found[guid].deps)
            if (found.ContainsKey(d.DependencyGUID)) Visit(d.DependencyGUID, found, order, state);
        state[guid] = true;
        order.Add(guid);
    }

    // Applies one command; returns true when the command ran its own frames.
    static bool Run(string[] w)
    {
        switch (w[0])
        {
            case "scene":
                SceneManager.LoadScene(w[1]);
                break;
            case "wait":
                for (int n = Mathf.RoundToInt(F(w[1]) / Engine.FrameTime); n > 0; n--) Engine.Step();
                return true;
            case "key":
                var keys = w.Skip(1).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                Input.SetKeys(keys, keys[keys.Length - 1]);
                break;
            case "hero":
                _hero.transform.position = new Vector3(F(w[1]), F(w[2]), 0f);
                break;
            case "face":
                if (w[1] == "right") _hero.FaceRight(); else _hero.FaceLeft();
                break;
            case "tools":
                foreach (ToolItem t in ToolItemManager.GetAllTools())
                    Console.WriteLine($"[Host] tool {t.name} \"{t.DisplayName}\" {t.Type} unlocked={t.IsUnlocked} equipped={t.IsEquipped} icon={(t.InventorySprite ? t.InventorySprite.name : "none")}");
                break;
            case "equip":
            case "unequip":
                ToolItem tool = ToolItemManager.GetToolByName(w[1]);
                if (tool == null) { Console.WriteLine($"[Host] No tool '{w[1]}'."); break; }
                PlayerData.instance.SetToolEquipped(tool.name, w[0] == "equip");
                ToolItemManager.SendEquippedChangedEvent(false);
                break;
            case "attack":
                Input.PressButton("Attack");
                Input.SetAxis("Vertical", w.Length < 2 ? 0f : w[1] == "up" ? 1f : w[1] == "down" ? -1f : 0f);
                break;
            case "dash":
                _hero.StartDash();
                break;
            case "bind":
                _hero.StartBind();
                break;
            case "hit":
                _hero.TakeDamage(w.Length > 1 ? int.Parse(w[1]) : 1);
                break;
            case "silk":
                _hero.playerData.silk = int.Parse(w[1]);
                break;
            case "needolin":
                if (w[1] == "on") _needolin.CycleTexts(); else _needolin.Hide(false);
                break;
            case "enemy":
                var enemy = new GameObject(w[1], typeof(HealthManager), typeof(BoxCollider2D));
                enemy.transform.position = new Vector3(F(w[2]), F(w[3]), 0f);
                break;
            case "wisp":
                _hero.GetComponentInChildren<HeroWispLantern>().FireWisp();
                break;
            case "objects":
                PrintObjects(w.Length > 1 ? w[1] : "");
                break;
            case "status":
                PrintStatus();
                break;
            default:
                Console.WriteLine($"[Host] Unknown command '{w[0]}'.");
                break;
        }
        return false;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void PrintObjects(string text)
    {
        foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true).Where(g => g.name.Contains(text)))
        {
            Vector3 p = go.transform.position, s = go.transform.lossyScale;
            var sr = go.GetComponent<SpriteRenderer>();
            string colour = sr ? $" colour=({sr.color.r:F2}, {sr.color.g:F2}, {sr.color.b:F2}, {sr.color.a:F2}) shown={sr.enabled}" : "";
            var ps = go.GetComponent<ParticleSystem>();
            string particles = ps ? $" playing={ps.isPlaying}" : "";
            Console.WriteLine($"[Host] object {go.name} pos=({p.x:F2}, {p.y:F2}) scale=({s.x:F2}, {s.y:F2}) active={go.activeInHierarchy}{colour}{particles}");
        }
    }

    static void PrintStatus()
    {
        Vector3 p = _hero.transform.position;
        PlayerData pd = _hero.playerData;
        Renderer[] renderers = _hero.GetComponentsInChildren<Renderer>(true);
        Color tint = Gameplay.LifebloodTintColour;
        // Enemies the hero's body passes through, as a phase dash leaves them.
        var body = _hero.GetComponent<Collider2D>();
        string ignoring = string.Join(",", Object.FindObjectsOfType<HealthManager>()
            .Where(e => e.GetComponentsInChildren<Collider2D>(true).Any(c => Physics2D.GetIgnoreCollision(body, c)))
            .Select(e => e.name));
        Console.WriteLine($"[Host] status scene={SceneManager.GetActiveScene().name} pos=({p.x:F2}, {p.y:F2}) facing={(_hero.cState.facingRight ? "right" : "left")} " +
            $"health={pd.health} silk={pd.silk} blue={pd.healthBlue} invincible={_hero.invincible} renderers={renderers.Count(r => r.enabled)}/{renderers.Length} " +
            $"tint=({tint.r:F2}, {tint.g:F2}, {tint.b:F2}, {tint.a:F2}) ignoring={(ignoring.Length > 0 ? ignoring : "none")}");
    }
}
