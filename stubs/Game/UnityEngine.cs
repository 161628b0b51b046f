// Stand-in for the game's engine (UnityEngine): objects in a parent/child hierarchy with positions,
// and a clock that whoever runs the frames advances.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    public string name;
}

public class Component : Object
{
    private Transform _transform;
    public Component Parent { get; private set; }
    private readonly List<Component> _children = new();

    public Transform transform => this as Transform ?? (_transform ??= new Transform(this));

    public void AddChild(Component child)
    {
        child.Parent = this;
        _children.Add(child);
    }

    /// <summary>This component and every one below it that is a T (nothing here is inactive).</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
    {
        var found = new List<T>();
        void Walk(Component c)
        {
            if (c is T t) found.Add(t);
            foreach (var child in c._children) Walk(child);
        }
        Walk(this);
        return found.ToArray();
    }

    /// <summary>The first T on the way up from this component.</summary>
    public T GetComponentInParent<T>() where T : class
    {
        for (var c = this; c != null; c = c.Parent) if (c is T t) return t;
        return null;
    }
}

public class Transform : Component
{
    public Vector3 position;

    internal Transform(Component owner) { owner.AddChild(this); }
}

public class Behaviour : Component { }

public class MonoBehaviour : Behaviour { }

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
}

public static class Mathf
{
    public static int Min(int a, int b) => a < b ? a : b;
}

public static class Time
{
    public static float unscaledTime;
    public static int frameCount;
}
