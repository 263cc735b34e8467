// Stand-in for the Unity engine's RectTransform and RequireComponent (not the engine): a Transform
// with a plain pivot and size; adding a component whose class requires a RectTransform turns the
// object's Transform into one, as the engine does.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }
}
