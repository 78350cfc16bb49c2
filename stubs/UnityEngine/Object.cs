// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour and
// MonoBehaviour as plain C# objects in a hierarchy, with Unity's "a destroyed object equals null".
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain C#: objects live in a hierarchy of transforms, a
    /// destroyed object compares equal to null, Instantiate copies a hierarchy, and Awake is sent
    /// once an object is active.
    /// </summary>
    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Destroyed at the end of the current frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                Frame.Doomed.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
            {
                obj.Kill();
            }
        }

        internal virtual void Kill() => destroyed = true;

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = original.Copy(parent, original.name + "(Clone)");
            if (worldPositionStays)
            {
                copy.transform.position = original.transform.position;
                copy.transform.rotation = original.transform.rotation;
            }
            copy.Wake();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Copy(null, original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Wake();
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed, in creation order (the frame loop walks it).</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Live.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>The first active object of that name.</summary>
        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only Awake can follow here. Unity also sends OnEnable and OnDisable to the
            // behaviours when activity changes, which never happens in this stub.
            _active = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type));
            Wake();
            return c;
        }

        private Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Transform t)
            {
                transform = t;
            }
            return c;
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
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        /// <summary>Sends Awake to each behaviour that has not had it, once the object is active in the hierarchy.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().Where(b => !b.awake).ToArray())
            {
                b.awake = true;
                // Awake is the only start-up message. Start, which Unity sends before a
                // behaviour's first Update, is never sent in this stub.
                Frame.Send(b, "Awake");
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Wake();
            }
        }

        internal GameObject Copy(Transform parent, string copyName)
        {
            var copy = new GameObject(copyName) { layer = layer, _active = _active };
            Transform t = copy.transform;
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            t.SetParent(parent, false);
            foreach (Component c in components.Where(c => !(c is Transform)))
            {
                // Each component is a shallow copy, so its fields still point at the original's
                // objects. Unity's Instantiate instead redirects references into the copied
                // hierarchy to the matching copies.
                copy.Attach(c.Clone());
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Copy(t, child.name);
            }
            return copy;
        }

        internal override void Kill()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Kill();
            }
            foreach (Component c in components.ToArray())
            {
                c.Kill();
            }
            transform.SetParent(null, false);
            Live.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Copies the fields for Instantiate; a subclass copies what must not be shared.</summary>
        internal virtual Component Clone() => (Component)MemberwiseClone();

        internal override void Kill()
        {
            if (this is MonoBehaviour b && b.awake)
            {
                Frame.Send(b, "OnDestroy");
            }
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                Vector3 s = parent.lossyScale;
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
            }
            gameObject.Wake();
        }

        /// <summary>A child by path, such as "Visual/Hatchling_mountain".</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling this only gates the frame's messages here. Unity sends OnEnable or OnDisable
        /// when a behaviour's enabled state changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;

        internal override Component Clone()
        {
            var copy = (MonoBehaviour)base.Clone();
            copy.awake = false;
            return copy;
        }
    }
}
