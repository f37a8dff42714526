// A stand-in for the Unity engine: the scene's bookkeeping, the life cycle calls, the frame loop
// that the host starts (EngineLoop), Time and SendMessage.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static Action build, load;

        /// <summary>Set by the host; builds the scene. Call it through this property (as
        /// SceneManager.LoadScene does): as in a scene load, Awake and OnEnable of the objects it
        /// makes wait until it returns, so their fields are set by then.</summary>
        public static Action BuildScene
        {
            get => load;
            set
            {
                build = value;
                load = value == null ? null : (Action)Scene.Load;
            }
        }

        internal static void Build() => build();

        static readonly ConcurrentQueue<string> consoleLines = new ConcurrentQueue<string>();
        static Thread consoleThread;
        static readonly Stopwatch frameClock = new Stopwatch();

        /// <summary>True once Application.Quit was called (until Reset).</summary>
        public static bool QuitRequested => Application.m_QuitRequested;

        /// <summary>Runs frames at the target frame rate until Application.Quit(); console lines from
        /// stdin are applied at the start of a frame.</summary>
        public static void Run()
        {
            // A -batchmode player has no keyboard or screen: it leaves the console (which a server
            // started by a client shares with it) to the client
            if (consoleThread == null && Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") < 0)
            {
                consoleThread = new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                        consoleLines.Enqueue(line);
                })
                { IsBackground = true, Name = "console" };
                consoleThread.Start();
            }
            frameClock.Restart();
            double last = 0;
            while (!Application.m_QuitRequested)
            {
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double frameLength = 1.0 / rate;
                double now = frameClock.Elapsed.TotalSeconds;
                double wait = last + frameLength - now;
                if (wait > 0.001)
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                now = frameClock.Elapsed.TotalSeconds;
                float dt = (float)Math.Min(now - last, Time.maximumDeltaTime);
                last = now;
                Frame(dt);
            }
            HandleQuit();
        }

        static readonly Stopwatch stepClock = new Stopwatch();

        /// <summary>One frame as long as the real time since the last step (the first 1/60 s), at most maximumDeltaTime, as Run's are.</summary>
        public static void Step()
        {
            float dt = stepClock.IsRunning ? (float)Math.Min(stepClock.Elapsed.TotalSeconds, Time.maximumDeltaTime) : 1f / 60f;
            stepClock.Restart();
            Frame(dt);
        }

        /// <summary>One console line: key K | hold K | release K | type OBJECT TEXT | send OBJECT METHOD [ARG] | screen</summary>
        public static void Command(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return;
            switch (parts[0])
            {
                case "key":
                case "hold":
                case "release":
                    if (parts.Length > 1 && Input.ParseKey(parts[1], out KeyCode key))
                        Input.Apply(parts[0], key);
                    else
                        Console.WriteLine("Unknown key: " + line);
                    break;
                case "mouse":
                    if (parts.Length > 2 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                        Input.mouse = new Vector2(x, y);
                    else
                        Console.WriteLine("Unknown mouse move: " + line);
                    break;
                case "type":
                    UI.InputField field = parts.Length > 1 ? FindByName(parts[1])?.GetComponent<UI.InputField>() : null;
                    if (field != null)
                        field.text = parts.Length > 2 ? parts[2] : string.Empty;
                    else
                        Console.WriteLine("No input field: " + line);
                    break;
                case "send":
                    GameObject target = parts.Length > 1 ? FindByName(parts[1]) : null;
                    if (target != null && parts.Length > 2)
                    {
                        string[] call = parts[2].Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        object arg = null;
                        if (call.Length > 1)
                            arg = int.TryParse(call[1], out int number) ? (object)number : call[1];
                        target.SendMessage(call[0], arg);
                    }
                    else
                        Console.WriteLine("No object: " + line);
                    break;
                case "screen":
                    foreach (GameObject go in Scene.Live())
                    {
                        UI.Text text = go.GetComponent<UI.Text>();
                        if (text != null && text.enabled && go.activeInHierarchy)
                        {
                            // a text is shown as the object a click on it reaches, numbered when its name is shared
                            GameObject shown = go.GetComponentInParent<UI.Selectable>()?.gameObject ?? go;
                            int n = 0, of = 0;
                            foreach (GameObject other in Scene.Live())
                                if (other.m_Name == shown.m_Name && other.activeInHierarchy)
                                {
                                    of++;
                                    if (other == shown)
                                        n = of;
                                }
                            Console.WriteLine(shown.m_Name + (of > 1 ? "#" + n : "") + ": " + (text.text ?? string.Empty).Replace("\r", "").Replace("\n", " | "));
                        }
                    }
                    Console.Out.Flush();
                    break;
                default:
                    Console.WriteLine("Unknown command: " + line);
                    break;
            }
        }

        // An active object by name, else by name with "(Clone)"; NAME#N is the N-th, in the order screen shows them.
        static GameObject FindByName(string name)
        {
            int hash = name.LastIndexOf('#');
            if (hash <= 0 || !int.TryParse(name.Substring(hash + 1), out int count))
                count = 1;
            else
                name = name.Substring(0, hash);
            foreach (string n in new[] { name, name + "(Clone)" })
            {
                int left = count;
                foreach (GameObject go in Scene.Live())
                    if (go.m_Name == n && go.activeInHierarchy && --left == 0)
                        return go;
            }
            return null;
        }

        /// <summary>Destroys every object at once (tests, scene reload) and clears the loop's state.</summary>
        public static void Reset()
        {
            Scene.DestroyAll();
            Input.Clear();
            Scene.m_LoadRequested = false;
            Application.m_QuitRequested = false;
            Application.m_QuitHandled = false;
            Time.Reset();
            stepClock.Reset();
            PlayerPrefs.Unload();
            while (consoleLines.TryDequeue(out _))
            {
            }
        }

        internal static void Frame(float dt)
        {
            while (consoleLines.TryDequeue(out string line))
                Command(line);

            Time.BeginFrame(dt);

            Scene.RunStarts();
            while (Time.m_FixedTime + Time.fixedDeltaTime <= Time.m_Time + 1e-6)
            {
                Time.m_FixedTime += Time.fixedDeltaTime;
                Time.m_InFixedStep = true;
                Scene.RunStarts();
                Scene.Dispatch(m => m.FixedUpdate);
                Rigidbody.Simulate(Time.fixedDeltaTime);
                Contacts.Step();
                Coroutines.Resume(Coroutines.Phase.Fixed);
                Time.m_InFixedStep = false;
            }

            Scene.RunStarts();
            Scene.Dispatch(m => m.Update);
            Coroutines.RunInvokes();
            Coroutines.Resume(Coroutines.Phase.Update);
            Scene.Dispatch(m => m.LateUpdate);
            // Called once per frame in this stub, whereas Unity calls OnGUI several times a frame,
            // at least once for layout and once for repaint, plus once for each input event.
            Scene.Dispatch(m => m.OnGUI);
            // as the engine: objects destroyed this frame are gone before the end-of-frame coroutines
            Scene.EndOfFrame();
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            Scene.EndOfFrame();
            Input.EndFrame();

            if (Scene.m_LoadRequested)
            {
                Scene.m_LoadRequested = false;
                Scene.DestroyAll();
                BuildScene?.Invoke();
            }

            HandleQuit();
        }

        // Once, after the frame that called Application.Quit: OnApplicationQuit on every behaviour,
        // then every object is destroyed and PlayerPrefs are saved.
        static void HandleQuit()
        {
            if (!Application.m_QuitRequested || Application.m_QuitHandled)
                return;
            Application.m_QuitHandled = true;
            Scene.Dispatch(m => m.OnApplicationQuit, true);
            Scene.DestroyAll();
            PlayerPrefs.SaveIfLoaded();
        }
    }

    public static class Time
    {
        /// <summary>
        /// A fixed one third of a second in this stub that scripts cannot reach, whereas in Unity
        /// maximumDeltaTime is a public property with that default which scripts can change.
        /// </summary>
        internal const double maximumDeltaTime = 1.0 / 3;
        internal static double m_Time;
        internal static double m_FixedTime;
        internal static float m_DeltaTime;
        internal static bool m_InFixedStep;
        internal static int m_FrameCount;
        /// <summary>
        /// Starts when the Time class is first initialized, so realtimeSinceStartup counts from
        /// then, whereas Unity counts from the start of the game.
        /// </summary>
        static readonly Stopwatch realtime = Stopwatch.StartNew();

        public static float timeScale = 1;
        public static float fixedDeltaTime = 0.02f;

        public static float time => (float)(m_InFixedStep ? m_FixedTime : m_Time);
        public static float deltaTime => m_InFixedStep ? fixedDeltaTime : m_DeltaTime;
        public static float realtimeSinceStartup => (float)realtime.Elapsed.TotalSeconds;

        internal static void BeginFrame(float dt)
        {
            m_DeltaTime = dt * timeScale;
            m_Time += m_DeltaTime;
            m_FrameCount++;
        }

        internal static void Reset()
        {
            m_Time = m_FixedTime = 0;
            m_DeltaTime = 0;
            m_FrameCount = 0;
            timeScale = 1;
        }
    }

    // The magic methods of one MonoBehaviour type, found by reflection (private ones too) and cached.
    internal sealed class Magic
    {
        internal Func<MonoBehaviour, object> Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;

        static readonly Dictionary<Type, Magic> cache = new Dictionary<Type, Magic>();

        internal static Magic For(MonoBehaviour b)
        {
            if (b.m_Magic != null)
                return b.m_Magic;
            Type type = b.GetType();
            if (!cache.TryGetValue(type, out Magic m))
            {
                m = new Magic
                {
                    Awake = Find(type, "Awake"),
                    OnEnable = Find(type, "OnEnable"),
                    Start = Find(type, "Start"),
                    Update = Find(type, "Update"),
                    FixedUpdate = Find(type, "FixedUpdate"),
                    LateUpdate = Find(type, "LateUpdate"),
                    OnGUI = Find(type, "OnGUI"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"),
                    OnApplicationQuit = Find(type, "OnApplicationQuit"),
                };
                cache[type] = m;
            }
            return b.m_Magic = m;
        }

        static Func<MonoBehaviour, object> Find(Type type, string name)
        {
            for (Type t = type; t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi == null)
                    continue;
                ParameterExpression p = Expression.Parameter(typeof(MonoBehaviour));
                Expression call = Expression.Call(Expression.Convert(p, t), mi);
                Expression body = mi.ReturnType == typeof(void)
                    ? Expression.Block(call, Expression.Constant(null))
                    : Expression.Convert(call, typeof(object));
                return Expression.Lambda<Func<MonoBehaviour, object>>(body, p).Compile();
            }
            return null;
        }
    }

    // Live scene objects, the life cycle calls, Destroy.
    internal static class Scene
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<Object> destroyNow = new List<Object>();
        static readonly List<KeyValuePair<float, Object>> destroyLater = new List<KeyValuePair<float, Object>>();
        static readonly List<MonoBehaviour> loadQueue = new List<MonoBehaviour>();
        static int loading;
        static bool dirty;
        internal static bool m_LoadRequested;

        internal static IEnumerable<GameObject> Live()
        {
            for (int i = 0; i < objects.Count; i++)
            {
                GameObject go = objects[i];
                if (go.m_Live && !go.m_Destroyed)
                    yield return go;
            }
        }

        internal static void Register(GameObject go)
        {
            go.m_Live = true;
            objects.Add(go);
        }

        static void Call(MonoBehaviour b, Func<MonoBehaviour, object> method)
        {
            if (method == null)
                return;
            try
            {
                // Any magic method that returns an IEnumerator is started as a coroutine in this
                // stub, whereas Unity accepts this only for Start and some other messages, and
                // reports an error for Update, FixedUpdate and similar.
                if (method(b) is IEnumerator routine)
                    b.StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // The host's scene build, with Awake held back until every object is made.
        internal static void Load()
        {
            loading++;
            try
            {
                EngineLoop.Build();
            }
            finally
            {
                loading--;
            }
            if (loading > 0)
                return;
            MonoBehaviour[] queued = loadQueue.ToArray();
            loadQueue.Clear();
            foreach (MonoBehaviour b in queued)
                if (!b.m_Destroyed && b.m_GameObject.m_Live && b.m_GameObject.activeInHierarchy)
                    Awaken(b);
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour b) || b.m_Awake || b.m_Destroyed)
                return;
            if (loading > 0)
            {
                if (!loadQueue.Contains(b))
                    loadQueue.Add(b);
                return;
            }
            b.m_Awake = true;
            behaviours.Add(b);
            Call(b, Magic.For(b).Awake);
            if (b.enabled && !b.m_Destroyed && b.m_GameObject.activeInHierarchy)
                CallEnable(b);
        }

        internal static void CallEnable(MonoBehaviour b)
        {
            if (b.m_OnEnableCalled)
                return;
            b.m_OnEnableCalled = true;
            if (!b.m_Started)
                pendingStart.Add(b);
            Call(b, Magic.For(b).OnEnable);
        }

        internal static void CallDisable(MonoBehaviour b)
        {
            if (!b.m_OnEnableCalled)
                return;
            b.m_OnEnableCalled = false;
            Call(b, Magic.For(b).OnDisable);
        }

        // The object has just become active in the hierarchy: Awake/OnEnable through its active subtree.
        internal static void Activate(GameObject go)
        {
            if (!go.m_Active || go.m_Destroyed)
                return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.m_Destroyed || !go.activeInHierarchy)
                    continue;
                if (!b.m_Awake)
                    Awaken(b);
                else if (b.enabled)
                    CallEnable(b);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (go.activeInHierarchy)
                    Activate(child.m_GameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour b)
                {
                    CallDisable(b);
                    Coroutines.StopAll(b);
                }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_Active)
                    Deactivate(child.m_GameObject);
        }

        internal static void MakeAsset(GameObject go)
        {
            go.m_Asset = true;
            if (go.m_Live)
            {
                go.m_Live = false;
                dirty = true;
                foreach (Component c in go.m_Components)
                    if (c is MonoBehaviour b)
                        Coroutines.StopAll(b);
            }
            foreach (Transform child in go.m_Transform.m_Children)
                MakeAsset(child.m_GameObject);
        }

        internal static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                MonoBehaviour[] batch = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (MonoBehaviour b in batch)
                    if (!b.m_Started && !b.m_Destroyed && b.m_OnEnableCalled && b.m_GameObject.m_Live)
                    {
                        b.m_Started = true;
                        Call(b, Magic.For(b).Start);
                    }
            }
        }

        internal static void Dispatch(Func<Magic, Func<MonoBehaviour, object>> pick, bool all = false)
        {
            int count = behaviours.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour b = behaviours[i];
                if (b.m_Destroyed || !b.m_GameObject.m_Live || (!all && (!b.m_Started || !b.m_OnEnableCalled)))
                    continue;
                Func<MonoBehaviour, object> method = pick(Magic.For(b));
                if (method != null)
                    Call(b, method);
            }
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0)
                destroyLater.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
            else if (!obj.m_DestroyQueued)
            {
                obj.m_DestroyQueued = true;
                destroyNow.Add(obj);
            }
        }

        internal static void EndOfFrame()
        {
            for (int i = destroyLater.Count - 1; i >= 0; i--)
                if (destroyLater[i].Key <= Time.time)
                {
                    QueueDestroy(destroyLater[i].Value, 0);
                    destroyLater.RemoveAt(i);
                }
            while (destroyNow.Count > 0)
            {
                Object[] batch = destroyNow.ToArray();
                destroyNow.Clear();
                foreach (Object obj in batch)
                    DestroyNow(obj);
            }
            if (dirty)
            {
                dirty = false;
                objects.RemoveAll(go => go.m_Destroyed || !go.m_Live);
                behaviours.RemoveAll(b => b.m_Destroyed || !b.m_GameObject.m_Live);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed)
                return;
            dirty = true;
            if (obj is GameObject go)
            {
                go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
                DisableTree(go);
                DestroyTree(go);
            }
            else if (obj is Transform)
                Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    CallDisable(b);
                    Coroutines.StopAll(b);
                    if (b.m_Awake)
                        Call(b, Magic.For(b).OnDestroy);
                }
                c.m_GameObject.m_Components.Remove(c);
                c.m_Destroyed = true;
            }
            else
                obj.m_Destroyed = true;
        }

        static void DisableTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour b)
                    CallDisable(b);
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                DisableTree(child.m_GameObject);
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour b)
                {
                    Coroutines.StopAll(b);
                    if (b.m_Awake && !b.m_Destroyed)
                        Call(b, Magic.For(b).OnDestroy);
                }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                DestroyTree(child.m_GameObject);
            foreach (Component c in go.m_Components)
                c.m_Destroyed = true;
            go.m_Destroyed = true;
            go.m_Live = false;
        }

        // Every scene object at once: OnDisable, then OnDestroy.
        internal static void DestroyAll()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in Live())
                if (go.m_Transform.m_Parent == null)
                    roots.Add(go);
            foreach (GameObject go in roots)
                DisableTree(go);
            foreach (GameObject go in roots)
                if (!go.m_Destroyed)
                    DestroyTree(go);
            destroyNow.Clear();
            destroyLater.Clear();
            pendingStart.Clear();
            loadQueue.Clear();
            objects.RemoveAll(go => go.m_Destroyed || !go.m_Live);
            behaviours.RemoveAll(b => b.m_Destroyed || !b.m_GameObject.m_Live);
            Coroutines.Clear();
        }
    }

    // SendMessage and calls by method name.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo[]> cache = new Dictionary<(Type, string), MethodInfo[]>();

        static MethodInfo[] Methods(Type type, string name)
        {
            if (!cache.TryGetValue((type, name), out MethodInfo[] found))
            {
                var list = new List<MethodInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsAbstract)
                            list.Add(mi);
                cache[(type, name)] = found = list.ToArray();
            }
            return found;
        }

        // Calls the method on b (one matching overload) and returns its result; Missing.Value when b has
        // no such method.
        internal static object Call(MonoBehaviour b, string name, object value)
        {
            MethodInfo[] methods = Methods(b.GetType(), name);
            MethodInfo pick = null;
            foreach (MethodInfo mi in methods)
            {
                ParameterInfo[] ps = mi.GetParameters();
                if (value == null ? ps.Length == 0 : ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(value))
                {
                    pick = mi;
                    break;
                }
            }
            if (pick == null)
                foreach (MethodInfo mi in methods)
                    if (pick == null || mi.GetParameters().Length > pick.GetParameters().Length)
                        pick = mi;
            if (pick == null)
                return Missing.Value;
            ParameterInfo[] parameters = pick.GetParameters();
            object[] args = parameters.Length == 0 ? null : new[] { Convert(value, parameters[0].ParameterType) };
            try
            {
                return pick.Invoke(b, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        static object Convert(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            try
            {
                if (type.IsEnum)
                    return value is string s ? Enum.Parse(type, s, true) : Enum.ToObject(type, value);
                return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
        }

        internal static void Send(GameObject go, string name, object value)
        {
            bool received = false;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour b && !b.m_Destroyed && Call(b, name, value) != Missing.Value)
                    received = true;
            if (!received)
                Debug.LogError("SendMessage " + name + " has no receiver!");
        }
    }
}
