// Stand-in for Unity's engine (UnityEngine), which no registry serves: objects, components, transforms,
// colliders, meshes and key input, as far as the plug-in and its host use them. No rendering, physics or
// rotation; the host runs a frame with MonoBehaviour.RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        // As in Unity, a destroyed object counts as null.
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys at once, not at the end of the frame as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();
        // Behaviours added while the object was inactive wait for SetActive(true) to wake.
        private readonly List<MonoBehaviour> asleep = new();

        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                // Only this object's own flag is checked. A behaviour on an active child of an
                // inactive parent wakes at once here, while Unity waits until the object is active
                // in the hierarchy.
                if (activeSelf) MonoBehaviour.Wake(behaviour);
                else asleep.Add(behaviour);
            }
            return component;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value) return;
            var waking = asleep.ToList();
            asleep.Clear();
            foreach (var behaviour in waking) MonoBehaviour.Wake(behaviour);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!activeSelf && !includeInactive) return;
            found.AddRange(components.OfType<T>());
            for (var i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(found, includeInactive);
        }

        private protected override void OnDestroyed()
        {
            transform.SetParent(null);
            for (var i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            foreach (var component in components) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string tag) => gameObject.tag == tag;
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> Live = new();

        internal static void Wake(MonoBehaviour behaviour)
        {
            Live.Add(behaviour);
            Call(behaviour, "Awake");
        }

        /// <summary>For the host: one frame, Update on every live behaviour, then that frame's keys let go.</summary>
        public static void RunFrame()
        {
            foreach (var behaviour in Live.ToList())
                if (behaviour && behaviour.gameObject.activeSelf) Call(behaviour, "Update");
            Input.EndFrame();
        }

        // Unity finds these messages by name, whatever their access.
        private static void Call(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                method.Invoke(behaviour, null);
                return;
            }
        }
    }

    /// <summary>Position and scale through every parent; no rotation.</summary>
    public class Transform : Component
    {
        private readonly List<Transform> children = new();

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var world = position;
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            // Only the world position is kept. With worldPositionStays, Unity also changes
            // localScale to keep the world scale, but this stub leaves localScale as it was.
            if (worldPositionStays) position = world;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = Vector3.Scale(point, localScale) + localPosition;
            return parent ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = (parent ? parent.InverseTransformPoint(point) : point) - localPosition;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 positiveInfinity => new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        public static Vector3 negativeInfinity => new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>The axis it lies along: 0 x, 1 y, 2 z.</summary>
        public int direction = 1;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public enum KeyCode
    {
        None = 0,
        K = 107,
        LeftControl = 306,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Pressed = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        /// <summary>For the host: presses the key, holding the others, until the next frame ends.</summary>
        public static void Press(KeyCode key, params KeyCode[] holding)
        {
            Pressed.Add(key);
            Held.Add(key);
            Held.UnionWith(holding);
        }

        internal static void EndFrame()
        {
            Pressed.Clear();
            // Held keys are released here too, so GetKey is true for one frame only, while in
            // Unity it stays true for as long as the key is held down.
            Held.Clear();
        }
    }
}
