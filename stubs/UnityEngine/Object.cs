// Stand-in for Unity's UnityEngine: Object and its lifetime, ScriptableObject, TextAsset, attributes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;

        [NonSerialized] internal int m_InstanceID = ++s_nextId;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] private string m_Name = "";

        public virtual string name { get { return m_Name; } set { m_Name = value ?? ""; } }

        public int GetInstanceID() { return m_InstanceID; }

        internal static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool a = Alive(x), b = Alive(y);
            if (!a || !b) return a == b;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object o) { return Alive(o); }

        public override bool Equals(object other) { return ReferenceEquals(this, other) || (other == null && !Alive(this)); }

        public override int GetHashCode() { return m_InstanceID; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // Destroyed at the end of the frame; a component or GameObject takes its behaviour's OnDestroy with it.
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) Engine.QueueDestroy(obj);
        }

        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) Destroy(obj);
            else if (Alive(obj)) Engine.QueueDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) Engine.DestroyNow(obj);
        }

        internal virtual void OnDestroyed() { m_Destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (Alive(go)) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in Engine.SceneObjects())
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_Components)
                        if (type.IsInstanceOfType(c) && (!(c is Behaviour b) || b.enabled)) found.Add(c);
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Cloner.Clone(original, null, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Cloner.Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Cloner.Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Cloner.Clone(original, parent, true, position, rotation);
        }

        // A copy of a non-GameObject asset (a ScriptableObject, a Material): fields copied, new identity.
        internal virtual Object CloneAsset()
        {
            // MemberwiseClone is shallow, so in this stub the copy shares arrays, lists and nested
            // class instances with the original, whereas Unity copies serialized data when
            // instantiating a ScriptableObject.
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_nextId;
            copy.m_Destroyed = false;
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // The instance is only constructed here. Unity's CreateInstance also calls the new
            // object's Awake and OnEnable, which this stub skips.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; private set; }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static void Quit() { Engine.QuitRequested = true; }
    }

    // Copies a GameObject's hierarchy with each component's fields, pointing references that lead inside the
    // hierarchy at the copies, as Instantiate does.
    internal static class Cloner
    {
        internal static T Clone<T>(T original, Transform parent, bool placed, Vector3 position, Quaternion rotation) where T : Object
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return (T)asset;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Copy(source, map);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c && !(c is Transform))
                    CopyFields(c, pair.Value, c.GetType(), map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (placed)
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            Engine.Awaken(copy);
            return (T)(object)(original is GameObject ? copy : map[original]);
        }

        private static GameObject Copy(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            go.layer = source.layer;
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.m_Asleep = true;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_Components)
                if (!(c is Transform))
                    map[c] = go.Attach(c.GetType());
            foreach (Transform child in source.transform)
                Copy(child.gameObject, map).transform.SetParent(go.transform, false);
            go.m_Asleep = false;
            return go;
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            for (; type != null && type != typeof(Component) && type != typeof(Object) && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized)
                        field.SetValue(to, Remap(field.GetValue(from), map, 0));
        }

        private static object Remap(object value, Dictionary<object, object> map, int depth)
        {
            if (value == null || value is string || value.GetType().IsValueType || value is Delegate) return value;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            if (depth > 8) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (object item in (System.Collections.IList)value) list.Add(Remap(item, map, depth + 1));
                return list;
            }
            if (type.IsSerializable && !type.IsGenericType && type.Assembly != typeof(object).Assembly)
            {
                object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, type, map);
                return copy;
            }
            return value;
        }
    }
}
