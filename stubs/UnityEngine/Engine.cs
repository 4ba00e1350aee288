// Stand-in for Unity's UnityEngine: the player loop that runs frames, the scene's objects, and SceneManager.
// Engine is the stand-in's own: tests call Step with a delta of their choosing, the game stand-in's start
// calls Run, which paces frames in real time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> Doomed = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        private static float _fixedTime;

        internal static string ActiveScene = "";
        internal static bool QuitRequested;

        // Every exception a behaviour threw, logged as Unity logs them; the frame goes on.
        public static readonly List<Exception> Errors = new List<Exception>();

        public static bool Quit { get { return QuitRequested; } }

        internal static void Register(GameObject go) { Objects.Add(go); }

        internal static List<GameObject> SceneObjects()
        {
            return Objects.FindAll(go => go.InScene);
        }

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Call("Start");
            _fixedTime += deltaTime;
            while (_fixedTime >= Time.fixedDeltaTime * 0.999f)
            {
                _fixedTime -= Time.fixedDeltaTime;
                Call("FixedUpdate");
            }
            Call("Update");
            foreach (Coroutine coroutine in Coroutines.ToArray())
                if (coroutine.Owner.isActiveAndEnabled) coroutine.Advance();
            Coroutines.RemoveAll(c => c.Done);
            Call("LateUpdate");
            // What an OnDestroy destroys goes in the same frame.
            for (int i = Doomed.FindIndex(d => d.Value <= Time.time); i >= 0; i = Doomed.FindIndex(d => d.Value <= Time.time))
            {
                Object doomed = Doomed[i].Key;
                Doomed.RemoveAt(i);
                if (Object.Alive(doomed)) DestroyNow(doomed);
            }
            Objects.RemoveAll(go => go.m_Destroyed);
        }

        // Frames at up to 60 a second, each taking the real time since the last, until Application.Quit or
        // the given seconds have passed.
        public static void Run(float seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!QuitRequested && clock.Elapsed.TotalSeconds < seconds)
            {
                double now = clock.Elapsed.TotalSeconds;
                Step(Mathf.Clamp((float)(now - last), 0.001f, 1f / 3f));
                last = now;
                double wait = now + 1.0 / 60.0 - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        // Destroys every object, scene and assets alike, clears the quit request and restarts the clock: a fresh start.
        public static void Reset()
        {
            Time.time = 0f;
            Time.frameCount = 0;
            _fixedTime = 0f;
            foreach (GameObject go in Objects.ToArray())
                if (Object.Alive(go) && go.transform.parent == null) DestroyNow(go);
            Objects.Clear();
            Coroutines.Clear();
            Doomed.Clear();
            QuitRequested = false;
            ActiveScene = "";
        }

        /// <summary>
        /// Only the name changes and the old scene's objects go at once, unlike Unity, where
        /// LoadScene completes in the next frame, loads the scene's content and logs an error for a
        /// scene it does not know; here any name is accepted.
        /// </summary>
        internal static void LoadScene(string name)
        {
            foreach (GameObject go in SceneObjects())
                if (Object.Alive(go) && go.transform.parent == null && !go.m_DontDestroyOnLoad) DestroyNow(go);
            ActiveScene = name;
        }

        internal static void QueueDestroy(Object obj, float time = float.MinValue)
        {
            Doomed.Add(new KeyValuePair<Object, float>(obj, time));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true)) Sleep(behaviour);
                go.transform.Detach();
            }
            else if (obj is Transform)
            {
                throw new InvalidOperationException("Destroying the transform component is not allowed.");
            }
            obj.OnDestroyed();
        }

        // Awake for every behaviour of the active part of a scene hierarchy not yet awake.
        internal static void Awaken(GameObject go)
        {
            if (!go.InScene || !go.activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>())
                if (!behaviour.m_Awoken) Wake(behaviour);
        }

        /// <summary>
        /// No OnEnable or OnDisable is ever sent here, unlike Unity, which sends them as a
        /// behaviour or its object is enabled or disabled.
        /// </summary>
        internal static void Wake(MonoBehaviour behaviour)
        {
            behaviour.m_Awoken = true;
            Invoke(behaviour, "Awake");
        }

        internal static void Sleep(MonoBehaviour behaviour)
        {
            if (!behaviour.m_Awoken || behaviour.m_Destroyed) return;
            behaviour.m_Awoken = false;
            Invoke(behaviour, "OnDestroy");
        }

        private static void Call(string message)
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (!go.InScene || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || !b.enabled || !b.m_Awoken || b.m_Destroyed) continue;
                    if (message == "Start")
                    {
                        if (b.m_Started) continue;
                        b.m_Started = true;
                        if (Invoke(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
                    }
                    else if (b.m_Started)
                    {
                        Invoke(b, message);
                    }
                }
            }
        }

        private static object Invoke(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            string key = type.AssemblyQualifiedName + "." + message;
            if (!Methods.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = method;
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Console.Error.WriteLine(e.InnerException);
                return null;
            }
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine(e);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { name = Engine.ActiveScene }; }

        // Loads at once: every scene object not kept by DontDestroyOnLoad goes, and the named scene is active.
        public static void LoadScene(string sceneName) { Engine.LoadScene(sceneName); }
    }
}
