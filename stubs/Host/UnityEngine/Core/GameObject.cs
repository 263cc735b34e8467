// Stand-in for the Unity engine's GameObject (not the engine): a named node holding its components,
// its Transform first; active state and layer are plain values, activeInHierarchy follows the parents.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        bool _active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }

        public Transform transform { get; internal set; }

        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent_ == null || transform.parent_.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, while Unity also runs OnEnable or OnDisable on the
        /// components whose active state this switches.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (need.m_Type0 == typeof(RectTransform) && transform is not RectTransform) UseRect();
                else if (!typeof(Transform).IsAssignableFrom(need.m_Type0) && Has(need.m_Type0) == null) AddComponent(need.m_Type0);
            // The new component gets no Awake or OnEnable call in this stub, while Unity calls
            // them on a MonoBehaviour added to an active object.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        // The Transform becomes a RectTransform in place: same values, parent and children.
        void UseRect()
        {
            var old = transform;
            var rect = new RectTransform
            {
                gameObject = this,
                parent_ = old.parent_,
                children = old.children,
                localPosition = old.localPosition,
                localRotation = old.localRotation,
                localScale = old.localScale,
            };
            foreach (var child in rect.children) child.parent_ = rect;
            if (rect.parent_ != null) rect.parent_.children[rect.parent_.children.IndexOf(old)] = rect;
            components[components.IndexOf(old)] = rect;
            transform = rect;
            old.Forget();
        }

        Component Has(Type type) => components.Find(type.IsInstanceOfType);

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject o, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !o.activeInHierarchy) return;
            foreach (var c in o.components)
                if (c is T t) found.Add(t);
            foreach (var child in o.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent_)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }

        internal override void Kill()
        {
            foreach (var child in transform.children.ToArray())
                child.gameObject.Kill();
            foreach (var c in components.ToArray())
                c.Kill();
            transform.parent_?.children.Remove(transform);
            Forget();
        }
    }
}
