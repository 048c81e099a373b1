// Stand-in for Unity's engine (UnityEngine): objects, the scene they live in, the transform hierarchy and the clock.
// A destroyed object equals null, as in Unity.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // Destroying a GameObject takes its components and children with it; a mesh or material goes alone.
        public static void Destroy(Object o)
        {
            // Destruction takes effect at once in this stub, so the object equals null on the next
            // line, whereas Unity destroys at the end of the current frame.
            if (o is GameObject g) g.Kill();
            else if (o is not null) o.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.all.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x && this == x;
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (c is Collider col) Collider.all.Add(col);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // No collider is added, unlike Unity, whose primitives come with a matching collider.
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return g;
        }

        internal void Kill()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            transform.parent = null;
            foreach (var c in components) { c.destroyed = true; if (c is Collider col) Collider.all.Remove(col); }
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c is not null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below<T>(transform, includeInactive).ToArray();

        private static IEnumerable<T> Below<T>(Transform t, bool includeInactive) =>
            !includeInactive && !t.gameObject.activeInHierarchy ? Enumerable.Empty<T>()
            : t.gameObject.components.OfType<T>().Concat(t.children.SelectMany(c => Below<T>(c, includeInactive)));
    }

    // Local position, rotation and scale under the parent; the world values are built from the parent chain.
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform up;
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        // Keeps the local values, so a child is placed after it is parented.
        public Transform parent
        {
            get => up;
            // Unity's parent setter keeps the world position instead, moving the local values to
            // match.
            set { up?.children.Remove(this); up = value; value?.children.Add(this); }
        }

        public Transform root => up is null ? this : up.root;
        internal Vector3 lossyScale => up is null ? localScale : Vector3.Scale(up.lossyScale, localScale);

        public Vector3 position
        {
            get => up is null ? localPosition : up.TransformPoint(localPosition);
            set => localPosition = up is null ? value : up.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => up is null ? localRotation : up.rotation * localRotation;
            set => localRotation = up is null ? value : Quaternion.Inverse(up.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            var w = localPosition + localRotation * Vector3.Scale(localScale, p);
            return up is null ? w : up.TransformPoint(w);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(localRotation) * ((up is null ? p : up.InverseTransformPoint(p)) - localPosition);
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public bool IsChildOf(Transform t) => this == t || (up is not null && up.IsChildOf(t));
    }

    // Advanced by the host, one frame at a time.
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        public static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            Graphics.drawsThisFrame = 0;
        }
    }
}
