// Stand-in for the Unity engine objects that the plug-in touches: a plain object tree (GameObject, Component,
// Transform) with positions kept in world space, meshes that are only bounds, the frame clock and the keyboard.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public virtual string name { get; set; }

        public int GetInstanceID() => (int)Pointer;

        public static void Destroy(Object o)
        {
            // Destroying a GameObject does nothing in this stub, and a component leaves its object
            // at once; Unity removes either kind of object at the end of the frame.
            if (o is Component c) c.gameObject.components.Remove(c);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            All.Add(this);
        }

        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];

        public void SetActive(bool on) => activeSelf = on;

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        internal T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds { extents = Vector3.one * .5f } };
            g.AddComponent<MeshRenderer>();
            g.AddComponent<Collider>();
            return g;
        }

        /// <summary>Every object made, to be found by name.</summary>
        static readonly List<GameObject> All = new();

        /// <summary>
        /// Inactive and destroyed objects are still found here, unlike Unity, where GameObject.Find
        /// returns active objects only.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform _parent;
        Vector3 _forward = Vector3.forward;

        /// <summary>
        /// Positions are stored in world space on their own, so moving a parent leaves its children
        /// where they were, unlike Unity, which carries them along.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Turning is about the vertical axis only: forward, with up kept up.</summary>
        public Vector3 forward { get => _forward; set => _forward = value.normalized; }

        public Transform parent
        {
            get => _parent;
            set { _parent?.children.Remove(this); _parent = value; value?.children.Add(this); }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = _parent != null ? _parent.lossyScale : Vector3.one, s = localScale;
                return new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            }
        }

        Vector3 Right => Vector3.Cross(Vector3.up, _forward).normalized;
        Vector3 Up => Vector3.Cross(_forward, Right);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            return position + Right * (p.x * s.x) + Up * (p.y * s.y) + _forward * (p.z * s.z);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 s = lossyScale;
            return new Vector3(Vector3.Dot(v, Right) / s.x, Vector3.Dot(v, Up) / s.y, Vector3.Dot(v, _forward) / s.z);
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>The behaviours the engine gives an Update() each frame: here, the ones a plug-in added.</summary>
        internal static readonly List<MonoBehaviour> Live = new();

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }
    }

    public class Collider : Component { }

    public class Camera : Component
    {
        /// <summary>
        /// Camera.main is whatever was last set, unlike Unity, where it is read-only and returns
        /// the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
    }

    public class Mesh
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Material
    {
        public Color color;
    }

    public class Renderer : Component
    {
        /// <summary>The world box around the mesh of this object's MeshFilter.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds { center = transform.position };
                Vector3 c = transform.TransformPoint(m.bounds.center), e = m.bounds.extents;
                Vector3 Reach(Vector3 axis) { Vector3 d = transform.TransformPoint(m.bounds.center + axis) - c; return new Vector3(MathF.Abs(d.x), MathF.Abs(d.y), MathF.Abs(d.z)); }
                return new Bounds { center = c, extents = Reach(new Vector3(e.x, 0, 0)) + Reach(new Vector3(0, e.y, 0)) + Reach(new Vector3(0, 0, e.z)) };
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public Material material = new();
    }

    public enum PrimitiveType { Sphere }

    public enum KeyCode { Quote }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }
    }

    /// <summary>The keyboard: a key is down from SetKey(key, true) until SetKey(key, false).</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> Down = new();

        public static bool GetKey(KeyCode key) => Down.Contains(key);

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) Down.Add(key); else Down.Remove(key);
        }
    }
}
