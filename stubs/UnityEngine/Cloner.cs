// Stand-in for the Unity engine's Instantiate of a game object: copies the hierarchy and each
// component's fields, pointing references inside the copied hierarchy at their copies.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Builds an inactive copy of a game object tree, mapping each original to its copy, then
    /// copies component fields through that map so in-tree references point at the copies.
    /// </summary>
    static class Cloner
    {
        static readonly HashSet<Type> _engineBases = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform),
        };

        internal static GameObject CloneGameObject(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            bool assets = Engine.CreatingAssets;
            Engine.CreatingAssets = false;
            GameObject copy;
            try { copy = CopyTree(original, null, map); }
            finally { Engine.CreatingAssets = assets; }
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
            copy.SetActive(original.activeSelf);
            return copy;
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer };
            // Built inactive, so that no component wakes before its fields are copied.
            go.SetActive(false);
            map[src] = go;
            map[src.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = parent == null ? src.transform.position : src.transform.localPosition;
            go.transform.localRotation = parent == null ? src.transform.rotation : src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src._components)
                if (!(c is Transform) && c) map[c] = Engine.AddComponentRaw(go, c.GetType());
            foreach (Transform child in src.transform._children) CopyTree(child.gameObject, go.transform, map);
            if (parent != null && src.activeSelf) go.SetActive(true);
            return go;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            // Copies every instance field, private ones too, unlike Unity, which copies only
            // serialized fields.
            for (Type t = src.GetType(); t != null && !_engineBases.Contains(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(src);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    f.SetValue(dst, v);
                }
            if (src is Behaviour b) ((Behaviour)dst)._enabled = b._enabled;
        }
    }
}
