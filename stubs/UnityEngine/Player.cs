// Stand-in for the Unity player loop: the one entry that a host calls to run frames. It installs
// a single-thread SynchronizationContext (so `await Task.Yield()` resumes on the next frame),
// advances Time, and calls Start, Update, coroutines, LateUpdate and OnGUI, then the frame's
// destroys. Also Time, Input, Screen, Application and Debug as plain values a host or test sets.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Drives frames from the host's loop: each Frame pumps callbacks posted to its context, sends
    /// Start, Update, coroutine steps, LateUpdate and OnGUI to a snapshot of live MonoBehaviours,
    /// then destroys what was queued.
    /// </summary>
    public static class Player
    {
        private static readonly FrameSynchronizationContext s_context = new FrameSynchronizationContext();
        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly Stopwatch s_clock = new Stopwatch();
        private static readonly HashSet<Assembly> s_initialized = new HashSet<Assembly>();
        private static Thread s_mainThread;
        private static double s_lastFrame;

        /// <summary>Above zero, each frame advances Time by this much at once; else by real time.</summary>
        public static float FixedDeltaTime;

        /// <summary>Frames are paced to at most this rate when running on real time.</summary>
        public static float TargetFrameRate = 60f;

        public static bool IsMainThread => Thread.CurrentThread == s_mainThread;

        /// <summary>Starts the player on this thread; runs [RuntimeInitializeOnLoadMethod] methods.</summary>
        public static void Start()
        {
            // The thread that runs frames is the main thread.
            s_mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(s_context);
            if (Application.isPlaying) return;
            Application.isPlaying = true;
            if (!s_clock.IsRunning)
            {
                s_clock.Start();
                AppDomain.CurrentDomain.AssemblyLoad += (_, e) => s_context.Post(_ => RunInitializers(e.LoadedAssembly), null);
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) RunInitializers(assembly);
        }

        private static void RunInitializers(Assembly assembly)
        {
            if (assembly.IsDynamic || !s_initialized.Add(assembly)) return;
            // Only assemblies built against the engine can hold such methods.
            if (!assembly.GetReferencedAssemblies().Any(a => a.Name == typeof(Player).Assembly.GetName().Name)) return;
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool marked;
                    try { marked = method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false); }
                    catch (TypeLoadException) { marked = false; }
                    // Each marked parameterless static method runs as soon as its assembly is
                    // found, whatever load type the attribute names, unlike Unity, which runs them
                    // at stages ordered by that type.
                    if (marked && method.GetParameters().Length == 0) Lifecycle.Invoke(method, null);
                }
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            Start();
            double frameTime = 1.0 / Math.Max(1f, TargetFrameRate);
            double wait = s_lastFrame + frameTime - s_clock.Elapsed.TotalSeconds;
            if (FixedDeltaTime <= 0f && wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            double now = s_clock.Elapsed.TotalSeconds;
            Time.Advance(FixedDeltaTime > 0f ? FixedDeltaTime : (float)(now - s_lastFrame));
            s_lastFrame = now;
            Input.BeginFrame();
            s_context.Pump();

            foreach (var behaviour in Behaviours())
            {
                if (!behaviour.started && behaviour.isActiveAndEnabled && !behaviour.destroyed)
                {
                    behaviour.started = true;
                    Lifecycle.Call(behaviour, "Start");
                }
            }

            // No FixedUpdate is sent in this stub, unlike Unity, which calls it on the fixed
            // timestep before Update.
            foreach (var behaviour in Behaviours()) Lifecycle.CallIfActive(behaviour, "Update");
            foreach (var behaviour in Behaviours())
            {
                foreach (var coroutine in behaviour.coroutines.ToArray()) Lifecycle.Step(coroutine);
            }

            foreach (var behaviour in Behaviours()) Lifecycle.CallIfActive(behaviour, "LateUpdate");
            GUI.BeginFrame();
            // OnGUI is called once per frame here, unlike Unity, which calls it for each GUI
            // event, at least a layout and a repaint pass.
            foreach (var behaviour in Behaviours()) Lifecycle.CallIfActive(behaviour, "OnGUI");

            DestroyQueued();
        }

        /// <summary>What an OnDestroy destroys in turn goes in the same frame.</summary>
        private static void DestroyQueued()
        {
            while (true)
            {
                Object[] doomed;
                lock (s_destroyQueue)
                {
                    doomed = s_destroyQueue.ToArray();
                    s_destroyQueue.Clear();
                }

                if (doomed.Length == 0) break;
                foreach (var obj in doomed) obj.DestroyNow();
            }
        }

        /// <summary>Ends the run: every object in the hierarchy is destroyed; a later Start plays anew.</summary>
        public static void Quit()
        {
            GameObject[] roots;
            lock (Object.Live) { roots = Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.isPrefab).ToArray(); }
            foreach (var root in roots) root.DestroyNow();
            DestroyQueued();
            Application.isPlaying = false;
            s_initialized.Clear();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>Runs frames until the condition holds; throws after the given seconds of real time.</summary>
        public static void RunUntil(Func<bool> done, float timeoutSeconds = 30f)
        {
            Start();
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > timeoutSeconds) throw new TimeoutException("The player ran out of time waiting.");
                Frame();
            }
        }

        /// <summary>Runs frames until the task ends, then returns its result or rethrows its error.</summary>
        public static T Run<T>(Func<Task<T>> work, float timeoutSeconds = 30f)
        {
            Start();
            var task = work();
            RunUntil(() => task.IsCompleted, timeoutSeconds);
            return task.GetAwaiter().GetResult();
        }

        public static void Run(Func<Task> work, float timeoutSeconds = 30f)
        {
            Run(async () => { await work(); return true; }, timeoutSeconds);
        }

        /// <summary>Runs the action on the main thread during the next frame.</summary>
        public static void NextFrame(Action action) => s_context.Post(_ => action(), null);

        internal static void DestroyAtEndOfFrame(Object obj)
        {
            lock (s_destroyQueue)
            {
                if (!s_destroyQueue.Contains(obj)) s_destroyQueue.Add(obj);
            }
        }

        private static MonoBehaviour[] Behaviours()
        {
            lock (Object.Live) { return Object.Live.OfType<MonoBehaviour>().ToArray(); }
        }

        private sealed class FrameSynchronizationContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }

                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            /// <summary>Runs what was queued before this frame; what those post runs next frame.</summary>
            public void Pump()
            {
                int count = queue.Count;
                for (int i = 0; i < count && queue.TryDequeue(out var item); i++)
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }

    /// <summary>The engine's message calls, found by name on the component's type.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Object target, string message)
        {
            var method = Find(target.GetType(), message);
            if (method == null) return;
            object result = Invoke(method, target);
            if (result is IEnumerator routine && target is MonoBehaviour behaviour && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.StartCoroutine(routine);
            }
        }

        internal static void CallIfActive(MonoBehaviour behaviour, string message)
        {
            if (!behaviour.destroyed && behaviour.started && behaviour.isActiveAndEnabled) Call(behaviour, message);
        }

        internal static object Invoke(MethodInfo method, object target)
        {
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, message), out var found)) return found;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }

                s_methods[(type, message)] = found;
                return found;
            }
        }

        internal static void Activate(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.destroyed) return;
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }

            if (behaviour.enabled && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy) Call(behaviour, "OnEnable");
        }

        private static void Deactivate(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || !behaviour.awoken || !behaviour.enabled) return;
            behaviour.StopAllCoroutines();
            Call(behaviour, "OnDisable");
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            foreach (var component in go.components.ToArray())
            {
                if (active) Activate(component);
                else Deactivate(component);
            }

            foreach (var child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) HierarchyActiveChanged(child.gameObject, active);
            }
        }

        internal static void EnabledChanged(Behaviour behaviour, bool enabled)
        {
            if (enabled) Activate(behaviour);
            else if (behaviour is MonoBehaviour mono && mono.awoken)
            {
                mono.StopAllCoroutines();
                Call(mono, "OnDisable");
            }
        }

        internal static void Destroyed(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || !behaviour.awoken) return;
            if (behaviour.gameObject != null && behaviour.gameObject.activeInHierarchy && behaviour.enabled) Deactivate(behaviour);
            behaviour.StopAllCoroutines();
            Call(behaviour, "OnDestroy");
        }

        /// <summary>Runs a coroutine to its next yield: null waits a frame, a nested IEnumerator runs to its end.</summary>
        internal static void Step(Coroutine coroutine)
        {
            while (!coroutine.Done)
            {
                var top = coroutine.Frames.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    coroutine.Owner.StopCoroutine(coroutine);
                    return;
                }

                if (coroutine.Done) return;
                if (!more)
                {
                    coroutine.Frames.Pop();
                    if (coroutine.Frames.Count == 0)
                    {
                        coroutine.Owner.StopCoroutine(coroutine);
                        return;
                    }

                    continue;
                }

                if (top.Current is IEnumerator nested)
                {
                    coroutine.Frames.Push(nested);
                    continue;
                }

                // Any yielded value other than an IEnumerator, such as a Coroutine, resumes on the
                // next frame here, unlike Unity, where yielding a Coroutine waits for it to end.
                return;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            // No cap is put on the step here, unlike Unity, which limits deltaTime by
            // Time.maximumDeltaTime.
            deltaTime = delta * timeScale;
            unscaledTime += delta;
            time += deltaTime;
            // Real time advances only by each frame's step, so with FixedDeltaTime set it follows
            // the fixed steps, unlike Unity, which reads the clock on every access.
            realtimeSinceStartupAsDouble += delta;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>Stand-in: the key reads as pressed during the next frame.</summary>
        public static void PressKey(KeyCode key)
        {
            lock (s_pending) { s_pending.Add(key); }
        }

        internal static void BeginFrame()
        {
            lock (s_pending)
            {
                s_down.Clear();
                s_down.UnionWith(s_pending);
                s_pending.Clear();
            }
        }

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        /// <summary>
        /// GetKey is true only during the one frame after PressKey, just like GetKeyDown, unlike
        /// Unity, where GetKey stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => s_down.Contains(key);
    }

    public static class Screen
    {
        private static Rect? s_safeArea;

        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;

        /// <summary>The whole screen unless a host or test sets another.</summary>
        public static Rect safeArea
        {
            get => s_safeArea ?? new Rect(0, 0, width, height);
            set => s_safeArea = value;
        }
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; }
        public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Listeners always get an empty stack trace in this stub, unlike Unity, which passes one
        /// for errors and exceptions.
        /// </summary>
        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, string.Empty, type);
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    /// <summary>Writes to the console, errors to stderr, and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, Convert.ToString(message));
        public static void LogWarning(object message) => Write(LogType.Warning, Convert.ToString(message));
        public static void LogError(object message) => Write(LogType.Error, Convert.ToString(message));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString());

        private static void Write(LogType type, string text)
        {
            if (type == LogType.Log) Console.WriteLine(text);
            else if (type == LogType.Warning) Console.WriteLine("Warning: " + text);
            else Console.Error.WriteLine(type + ": " + text);
            Application.RaiseLog(text, type);
        }
    }
}
