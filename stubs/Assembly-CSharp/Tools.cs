// Stand-in for the game's tool system: tools, the tool manager and its list, localised text.
// Unlock and equip state is kept by tool name in PlayerData, where the game keeps it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TeamCherry.Localization;
using UnityEngine;

public enum ToolItemType { Red, Blue, Yellow, Skill }

public abstract class ToolItem : ScriptableObject
{
    [Flags]
    public enum PopupFlags
    {
        None = 0,
        ItemGet = 1,
        Text = 2,
        PopupMessage = 4,
        PlayAudio = 8,
        Animated = 16,
        NoBluebg = 32,
        Instant = 64,
        All = ItemGet | Text | PopupMessage | PlayAudio | Animated,
    }

    [SerializeField] private ToolItemType type;

    public virtual ToolItemType Type
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return type; }
    }

    public abstract LocalisedString DisplayName { get; }
    public abstract LocalisedString Description { get; }
    public abstract Sprite InventorySprite { get; }

    public bool IsUnlocked => PlayerData.instance.IsToolUnlocked(name);
    public bool IsEquipped => PlayerData.instance.IsToolEquipped(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetPopupName()
    {
        return DisplayName.ToString();
    }

    public void SetUnlockedTestsComplete() => PlayerData.instance.SetBool(name + "_TestsComplete", true);

    public void Unlock(Action afterTutorialMsg = null, PopupFlags popupFlags = PopupFlags.All)
    {
        PlayerData.instance.SetToolUnlocked(name, true);
        afterTutorialMsg?.Invoke();
    }

    // Game data for a new tool asset; the host makes the game's tools with it.
    public static T Create<T>(string name, ToolItemType type, string displayName) where T : ToolItemBasic
    {
        var tool = CreateInstance<T>();
        tool.name = name;
        tool.type = type;
        tool.SetText(displayName);
        return tool;
    }
}

public class ToolItemBasic : ToolItem
{
    [SerializeField] private LocalisedString displayName;
    [SerializeField] private LocalisedString description;
    [SerializeField] private Sprite inventorySprite;
    [SerializeField] private Sprite inventorySpritePoison;
    [SerializeField] private Sprite hudSprite;
    [SerializeField] private Sprite hudSpritePoison;
    [SerializeField] private Sprite popupIconOverride;

    public override LocalisedString DisplayName
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return displayName; }
    }

    public override LocalisedString Description
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return description; }
    }

    // Declared here too, so a patch on this type's getter is a patch on an implemented method.
    public override ToolItemType Type
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return base.Type; }
    }

    public override Sprite InventorySprite => inventorySprite;

    internal void SetText(string text)
    {
        displayName = new LocalisedString("Tools", text);
        description = new LocalisedString("Tools", text);
        inventorySprite = hudSprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
        inventorySprite.name = name + "_Icon";
    }
}

public class ToolCrest : ScriptableObject
{
    public bool IsVisible => true;
}

public abstract class NamedScriptableObjectList<T> : ScriptableObject where T : UnityEngine.Object
{
    [SerializeField] private List<T> list = new List<T>();

    protected internal List<T> List => list;
}

public class ToolItemList : NamedScriptableObjectList<ToolItem> { }

public class ToolItemManager : ManagerSingleton<ToolItemManager>
{
    [SerializeField] private ToolItemList toolItems;
    [SerializeField] private List<ToolCrest> crests = new List<ToolCrest>();

    public static ToolItem UnlockedTool { get; set; }

    // The game's tool list, made by the host at start.
    public void SetTools(IEnumerable<ToolItem> tools)
    {
        toolItems = ScriptableObject.CreateInstance<ToolItemList>();
        toolItems.List.AddRange(tools);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerable<ToolItem> GetAllTools()
    {
        return Instance == null ? Enumerable.Empty<ToolItem>() : Instance.toolItems.List.Where(t => t != null).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerable<ToolItem> GetUnlockedTools()
    {
        return GetAllTools().Where(t => t.IsUnlocked).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ToolItem GetToolByName(string name)
    {
        foreach (ToolItem t in GetAllTools())
            if (t.name == name) return t;
        return null;
    }

    public static bool IsToolEquipped(string name) => PlayerData.instance.IsToolEquipped(name);

    public static IEnumerable<ToolCrest> GetAllCrests() => Instance == null ? Enumerable.Empty<ToolCrest>() : Instance.crests;

    public static void SetEquippedCrest(string crestId) => PlayerData.instance.CurrentCrestID = crestId;

    public static void AutoEquip(ToolItem tool)
    {
        if (tool == null || !tool.IsUnlocked) return;
        PlayerData.instance.SetToolEquipped(tool.name, true);
        SendEquippedChangedEvent(true);
    }

    // Tells the game's tool HUD and menus; nothing here shows them, so there is no one to tell.
    public static void SendEquippedChangedEvent(bool poolChanged = false) { }

    public static void ShowQueuedReminder() { }
}

public abstract class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
{
    static T _instance;

    public static T Instance => _instance ? _instance : (_instance = FindObjectOfType<T>());

    protected virtual void Awake()
    {
        if (!_instance) _instance = (T)this;
    }
}

public static class InventoryPaneList
{
    public static string NextOpen { get; private set; }

    public static void SetNextOpen(string paneName) => NextOpen = paneName;
}

namespace TeamCherry.Localization
{
    // A key into a localisation sheet. There are no sheets here, so the key is the text itself and a
    // plugin's own text comes out as written.
    public struct LocalisedString
    {
        public string Sheet;
        public string Key;

        public LocalisedString(string sheet, string key)
        {
            Sheet = sheet;
            Key = key;
        }

        public bool IsEmpty => string.IsNullOrEmpty(Key);

        public override string ToString() => Key ?? "";
    }
}
