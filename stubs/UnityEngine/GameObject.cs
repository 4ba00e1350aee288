// Stand-in for Unity's UnityEngine: GameObject, Component, Behaviour, MonoBehaviour and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_DontDestroyOnLoad;
        // An asset (a prefab built by the game stand-in or loaded from a bundle) is never in the scene: it
        // gets no Awake, Start or updates and no hits; only its instances do.
        [NonSerialized] internal bool m_IsAsset;
        [NonSerialized] internal bool m_Asleep;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_Components.Add(new Transform { m_GameObject = this });
            Engine.Register(this);
        }

        // Stand-in only: a GameObject that is an asset (a prefab), not a scene object. Build its children
        // under it before adding their components, so nothing in it ever wakes.
        public static GameObject CreateAsset(string name)
        {
            var go = new GameObject(name);
            go.m_IsAsset = true;
            return go;
        }

        public Transform transform { get { return (Transform)m_Components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        internal bool IsAsset { get { return transform.root.gameObject.m_IsAsset; } }
        internal bool InScene { get { return !m_Destroyed && !IsAsset; } }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            if (value && !m_Asleep) Engine.Awaken(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            // Every primitive but the capsule gets unit-cube bounds here, unlike Unity, whose
            // cylinder is two units tall, plane ten by ten units and flat, and quad flat.
            mesh.bounds = new Bounds(Vector3.zero, type == PrimitiveType.Capsule ? new Vector3(1f, 2f, 1f) : Vector3.one);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // The cylinder, plane and quad get a BoxCollider here, unlike Unity, which gives the
            // cylinder a CapsuleCollider and the plane and quad a MeshCollider.
            if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            return component;
        }

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            if (component is MonoBehaviour behaviour && !m_Asleep && !IsAsset && activeInHierarchy) Engine.Wake(behaviour);
            return component;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.m_Components)
                if (c is T item) found.Add(item);
            foreach (Transform child in t) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too here, unlike Unity's GetComponentInParent without
            // an argument, which skips components on inactive objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform) child.gameObject.OnDestroyed();
            foreach (Component c in m_Components.ToArray()) c.OnDestroyed();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }

        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }

        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }

        internal override void OnDestroyed()
        {
            if (m_Destroyed) return;
            if (this is MonoBehaviour behaviour) Engine.Sleep(behaviour);
            base.OnDestroyed();
            m_GameObject.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even when its object is inactive here, unlike Unity, which logs
            // an error and starts nothing.
            var coroutine = new Coroutine(this, routine);
            Engine.Coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    // A running coroutine: nested IEnumerators run on a stack; yield null waits a frame, WaitForSeconds
    // waits on Time.time, and a yielded Coroutine waits for that one to finish.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal bool Done;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _until = float.MinValue;
        private Coroutine _waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        internal void Advance()
        {
            if (Done) return;
            if (!Object.Alive(Owner)) { Done = true; return; }
            if (Time.time < _until || (_waiting != null && !_waiting.Done)) return;
            _waiting = null;
            _until = float.MinValue;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Engine.Report(e);
                    break;
                }
                if (!more)
                {
                    _stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { _stack.Push(nested); continue; }
                if (current is WaitForSeconds wait) _until = Time.time + wait.Seconds;
                else if (current is Coroutine other) _waiting = other;
                return;
            }
            Done = true;
        }
    }
}
