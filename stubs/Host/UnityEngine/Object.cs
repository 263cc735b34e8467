// Stand-in for the Unity engine's UnityEngine.Object and its basic component kinds (not the engine):
// Destroy gives Unity's fake null (== null, false as bool, WasCollected); Instantiate copies a whole
// hierarchy with its components, re-pointing references among the copies through Remap.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        static readonly List<WeakReference<Object>> Live = new();
        string _name = "";

        public Object() => Track(this);

        static void Track(Object o)
        {
            lock (Live) Live.Add(new WeakReference<Object>(o));
        }

        public string name
        {
            get => this is Component { gameObject: not null } c ? c.gameObject.name : _name;
            set
            {
                if (this is Component { gameObject: not null } c) c.gameObject.name = value;
                else _name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)Pointer;

        public override string ToString() => name;

        static bool Alive(Object o) => o is not null && !o.WasCollected;

        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Alive(o);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);

        public override int GetHashCode() => base.GetHashCode();

        // Called on every copy Instantiate makes, with the map from originals to their copies
        // (objects outside the copied hierarchy map to themselves).
        protected internal virtual void Remap(Func<Object, Object> map)
        {
        }

        // Destroys this object (a GameObject takes its components and children with it).
        internal virtual void Kill() => Forget();

        public static void Destroy(Object o)
        {
            // The object and, for a GameObject, its components and children die at once here; in
            // Unity, Destroy only takes effect after the current frame's update, and only
            // DestroyImmediate acts at once.
            if (Alive(o)) o.Kill();
        }

        public static void DestroyImmediate(Object o) => Destroy(o);

        /// <summary>
        /// Has an empty body here. In Unity this keeps the root object alive across scene loads;
        /// since this stub never loads scenes, nothing depends on it.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
        }

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Copy(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Copy(original, parent, false);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return copy;
        }

        static T Copy<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is not GameObject && original is not Component)
            {
                var plain = (Object)original.Copy();
                Track(plain);
                plain.Remap(o => o);
                return (T)plain;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var made = Clone(source, map);
            foreach (var copy in map.Values)
                if (copy is Component c) c.Remap(o => o is not null && map.TryGetValue(o, out var m) ? m : o);
            made.transform.SetParent(parent, false);
            if (parent == null || worldPositionStays) made.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            return (T)map[original];
        }

        static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.Copy();
            Track(copy);
            map[source] = copy;
            copy.components = new List<Component>();
            foreach (var c in source.components)
            {
                var cc = (Component)c.Copy();
                Track(cc);
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            copy.transform = (Transform)map[source.transform];
            copy.transform.children = new List<Transform>();
            copy.transform.parent_ = null;
            foreach (var child in source.transform.children)
            {
                var t = Clone(child.gameObject, map).transform;
                t.parent_ = copy.transform;
                copy.transform.children.Add(t);
            }
            return copy;
        }

        // Live objects of the type; components only on active objects.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            All().FindAll(o => o is T && (o is not Component c || c.gameObject.activeInHierarchy)).ConvertAll(o => (T)o).ToArray();

        internal static List<Object> All()
        {
            var all = new List<Object>();
            lock (Live)
            {
                Live.RemoveAll(w => !w.TryGetTarget(out var o) || o.WasCollected);
                foreach (var w in Live)
                    if (w.TryGetTarget(out var o)) all.Add(o);
            }
            return all;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal override void Kill()
        {
            gameObject?.components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
