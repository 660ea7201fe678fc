// Plain stand-in for the Unity Editor's own loop: opens a project folder, runs [InitializeOnLoad], keeps async
// continuations on the editor's main thread, runs delayCall/update and the open windows' Update and OnGUI passes
// (Layout, the pending input's event, Repaint), takes typed input for controls by label, and prints the windows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEditor;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityStandIn
{
    // An input waiting for the next frame.
    internal sealed class InputRequest
    {
        public string Kind;   // Click, Type, Choose, Toggle, Key, Drop
        public string Label;  // button label, field label/name, popup option, toggle label
        public int Nth = 1;
        public string Text;   // typed text, chosen option
        public KeyCode KeyCode;
        public bool Shift;
        public string[] Paths;
    }

    // Single-threaded context: posts are queued and run by EditorLoop.Frame on the editor's main thread.
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal int ThreadId = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == ThreadId) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(_ => { try { d(state); } finally { done.Set(); } }, null);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs the callbacks queued before this call, never those queued while they run.
        internal void RunQueued()
        {
            int count = queue.Count;
            for (int i = 0; i < count && queue.TryDequeue(out var item); i++)
                EditorLoop.Guard(() => item.callback(item.state));
        }
    }

    public static class EditorLoop
    {
        static MainThreadContext context;
        static InputRequest pending;
        static bool lastTaken;
        static readonly HashSet<System.Type> initialized = new HashSet<System.Type>();
        static readonly Dictionary<(System.Type, string), MethodInfo> messages = new Dictionary<(System.Type, string), MethodInfo>();

        public static string ProjectPath { get; private set; }

        // ---- project ----

        // Opens a Unity project folder as the editor does at start: closes windows left open, clears the loop's
        // own state, sets Application.dataPath (and the working folder) to the project, loads EditorPrefs,
        // installs the main-thread context and runs every [InitializeOnLoad] static constructor.
        public static void OpenProject(string folder)
        {
            folder = Path.GetFullPath(folder);
            CloseAll();
            SceneManager.Roots.Clear();
            pending = null;
            EditorApplication.update = null;
            EditorApplication.delayCall = null;
            AssemblyReloadEvents.Clear();
            EditorWindow.focusedWindow = null;
            DragAndDrop.paths = Array.Empty<string>();

            context ??= new MainThreadContext(); // work still queued from before goes on (it may hold the plug-in's request slots)
            SynchronizationContext.SetSynchronizationContext(context);

            ProjectPath = folder;
            Directory.CreateDirectory(Path.Combine(folder, "Assets"));
            Application.dataPath = Path.Combine(folder, "Assets").Replace('\\', '/');
            Environment.CurrentDirectory = folder; // Unity runs with the project folder as working folder
            AssetFiles.Reset();
            EditorPrefs.Load(Path.Combine(folder, "Library", "EditorPrefs.json"));

            LoadReferencedAssemblies();
            foreach (var type in PluginTypes().Where(t => t.IsDefined(typeof(InitializeOnLoadAttribute), false)))
            {
                Guard(() =>
                {
                    if (initialized.Add(type)) RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    else if (type.TypeInitializer != null) Rerun(type.TypeInitializer);
                });
            }
        }

        // Static constructors run once per process, and reflection's Invoke of one that ran does nothing on .NET,
        // so a fresh OpenProject calls it again through a small dynamic method.
        static void Rerun(ConstructorInfo typeInitializer)
        {
            var method = new System.Reflection.Emit.DynamicMethod("RerunTypeInitializer", null, System.Type.EmptyTypes, typeInitializer.Module, true);
            var il = method.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Call, typeInitializer);
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            ((Action)method.CreateDelegate(typeof(Action)))();
        }

        // Closes every open window (OnDisable, OnDestroy), as the editor does when it quits.
        public static void CloseAll()
        {
            foreach (var window in EditorWindow.Open.ToList()) window.Close();
        }

        // Stands in for a domain reload: beforeAssemblyReload, then OnDisable and OnEnable on each open window.
        public static void Reload()
        {
            AssemblyReloadEvents.RaiseBeforeAssemblyReload();
            foreach (var window in EditorWindow.Open.ToList())
            {
                SendMessage(window, "OnDisable");
                SendMessage(window, "OnEnable");
            }
            Frame();
        }

        // ---- the loop ----

        public static void Frame()
        {
            if (context == null) context = new MainThreadContext();
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
            context.ThreadId = Environment.CurrentManagedThreadId;

            context.RunQueued();

            var delayed = EditorApplication.delayCall;
            EditorApplication.delayCall = null;
            Invoke(delayed);
            Invoke(EditorApplication.update);

            var windows = EditorWindow.Open.ToList();
            foreach (var w in windows.Where(IsOpen)) SendMessage(w, "Update");

            var layouts = new Dictionary<EditorWindow, List<Control>>();
            foreach (var w in windows.Where(IsOpen)) layouts[w] = Pass(w, EventType.Layout);

            var input = pending;
            pending = null;
            lastTaken = input != null && Apply(input, layouts);

            foreach (var w in EditorWindow.Open.ToList())
            {
                if (!layouts.ContainsKey(w)) Pass(w, EventType.Layout);
                if (IsOpen(w)) w.lastScreen = Pass(w, EventType.Repaint);
            }
        }

        // Frames about every 10 ms.
        public static void RunFor(double seconds)
        {
            var clock = Stopwatch.StartNew();
            do { Frame(); Thread.Sleep(10); } while (clock.Elapsed.TotalSeconds < seconds);
        }

        public static bool RunUntil(Func<bool> condition, double timeoutSeconds)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                Frame();
                if (condition()) return true;
                if (clock.Elapsed.TotalSeconds >= timeoutSeconds) return false;
                Thread.Sleep(10);
            }
        }

        // ---- menu items and public calls ----

        // Runs the static method marked [MenuItem(path)]; false when there is none.
        public static bool Menu(string path)
        {
            var method = PluginTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttributes<MenuItem>().Any(a => a.menuItem == path));
            if (method == null) return false;
            Guard(() => method.Invoke(null, null));
            Frame();
            return true;
        }

        // Runs a public static method without arguments given as Namespace.Type.Method; false when there is none.
        public static bool Call(string name)
        {
            int dot = name.LastIndexOf('.');
            if (dot <= 0) return false;
            string typeName = name.Substring(0, dot), methodName = name.Substring(dot + 1);
            var method = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(typeName, false))
                .Where(t => t != null)
                .Select(t => t.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public, null, System.Type.EmptyTypes, null))
                .FirstOrDefault(m => m != null);
            if (method == null) return false;
            Guard(() => method.Invoke(null, null));
            Frame();
            return true;
        }

        // ---- input: applied on the next frame (run here), answered with whether an enabled control took it ----

        public static bool Click(string label, int nth = 1) => Send(new InputRequest { Kind = "Click", Label = label, Nth = nth });
        public static bool Type(string target, string text) => Send(new InputRequest { Kind = "Type", Label = target, Text = text });
        public static bool Choose(string option) => Send(new InputRequest { Kind = "Choose", Label = option, Text = option });
        public static bool Toggle(string label) => Send(new InputRequest { Kind = "Toggle", Label = label });
        public static bool Key(KeyCode keyCode, bool shift = false) => Send(new InputRequest { Kind = "Key", KeyCode = keyCode, Shift = shift });
        public static bool Drop(params string[] paths) => Send(new InputRequest { Kind = "Drop", Paths = paths });

        // Creates the objects along "A/B/C" in the active scene, reusing those that exist.
        public static bool CreateGameObject(string path)
        {
            Transform parent = null;
            foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var siblings = parent == null ? SceneManager.Roots.Select(g => g.transform) : parent.Cast<Transform>();
                var existing = siblings.FirstOrDefault(t => t.name == part);
                if (existing == null)
                {
                    existing = new GameObject(part).transform;
                    if (parent != null) existing.SetParent(parent);
                }
                parent = existing;
            }
            Frame();
            return parent != null;
        }

        static bool Send(InputRequest input)
        {
            pending = input;
            Frame();
            return lastTaken;
        }

        // ---- the screen ----

        // Each open window's last Repaint pass: a heading with its title, then one line per control drawn.
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var w in EditorWindow.Open)
            {
                sb.Append("== ").Append(w.titleContent?.text).AppendLine(" ==");
                foreach (var c in w.lastScreen) sb.Append("  ").AppendLine(c.ToString());
            }
            return sb.ToString();
        }

        // ---- internals ----

        static bool IsOpen(EditorWindow w) => EditorWindow.Open.Contains(w);

        static Vector2 Middle(EditorWindow w) => new Vector2(w.position.width / 2, w.position.height / 2);

        static List<Control> Pass(EditorWindow w, EventType type) => Pass(w, new Event { type = type, mousePosition = Middle(w) }, null, -1);

        static List<Control> Pass(EditorWindow w, Event e, InputRequest input, int target)
        {
            List<Control> records;
            Ui.BeginPass(w, e, input, target);
            try { SendMessage(w, "OnGUI"); }
            finally { records = Ui.EndPass(); }
            return records;
        }

        static bool Apply(InputRequest input, Dictionary<EditorWindow, List<Control>> layouts)
        {
            var windows = layouts.Keys.Where(IsOpen).ToList();
            var focused = EditorWindow.focusedWindow;
            if (input.Kind == "Key")
            {
                var w = focused != null && IsOpen(focused) ? focused : windows.LastOrDefault();
                if (w == null) return false;
                var e = new Event { type = EventType.KeyDown, keyCode = input.KeyCode, shift = input.Shift, mousePosition = Middle(w) };
                Pass(w, e, null, -1);
                return e.type == EventType.Used;
            }
            if (input.Kind == "Drop")
            {
                DragAndDrop.paths = input.Paths ?? Array.Empty<string>();
                try
                {
                    foreach (var w in windows.OrderBy(x => x == focused ? 0 : 1))
                    {
                        var updated = new Event { type = EventType.DragUpdated, mousePosition = Middle(w) };
                        Pass(w, updated, null, -1);
                        if (updated.type != EventType.Used) continue;
                        DragAndDrop.accepted = false;
                        var perform = new Event { type = EventType.DragPerform, mousePosition = Middle(w) };
                        Pass(w, perform, null, -1);
                        return perform.type == EventType.Used || DragAndDrop.accepted;
                    }
                    return false;
                }
                finally { DragAndDrop.paths = Array.Empty<string>(); }
            }

            // Controls of all windows, matched exactly first, then by containment.
            var all = windows.SelectMany(w => layouts[w].Select(c => (w, c))).ToList();
            var found = all.Where(x => Matches(x.c, input, true)).ToList();
            if (found.Count == 0) found = all.Where(x => Matches(x.c, input, false)).ToList();
            if (input.Nth < 1 || found.Count < input.Nth) return false;
            var (window, control) = found[input.Nth - 1];
            if (control.Disabled) return false;

            var ev = new Event { type = input.Kind == "Type" ? EventType.KeyDown : EventType.MouseUp, mousePosition = Middle(window) };
            Pass(window, ev, input, control.Ordinal);
            if (Ui.Taken) EditorWindow.focusedWindow = window;
            return Ui.Taken;
        }

        static bool Matches(Control c, InputRequest input, bool exact)
        {
            string l = input.Label ?? "";
            switch (input.Kind)
            {
                case "Click":
                    return c.Kind == "Button" && (exact ? c.Text == l || c.Tooltip == l || c.Icon == l : l.Length > 0 && c.Text.Contains(l));
                case "Type":
                    return (c.Kind == "TextField" || c.Kind == "TextArea") && exact && (c.Label == l || c.Name == l);
                case "Choose":
                    return c.Kind == "Popup" && (exact ? c.Options.Contains(l) : l.Length > 0 && c.Options.Any(o => o != null && o.Contains(l)));
                case "Toggle":
                    return c.Kind == "Toggle" && (exact ? c.Label == l : l.Length > 0 && (c.Label ?? "").Contains(l));
                default:
                    return false;
            }
        }

        internal static int OptionIndex(string[] options, string option)
        {
            int index = Array.IndexOf(options, option);
            return index >= 0 ? index : Array.FindIndex(options, o => o != null && o.Contains(option));
        }

        // Loads the assemblies that users of the stand-in reference (e.g. the plug-in, from a test assembly),
        // so that their [InitializeOnLoad] types and menu items are found, as Unity loads every editor assembly.
        static void LoadReferencedAssemblies()
        {
            string unity = typeof(EditorLoop).Assembly.GetName().Name;
            var loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList())
            {
                var references = asm.GetReferencedAssemblies();
                if (!references.Any(r => r.Name == unity)) continue;
                foreach (var reference in references.Where(r => loaded.Add(r.Name)))
                {
                    try { Assembly.Load(reference); } catch (Exception) { }
                }
            }
        }

        // Assemblies that use the Unity stand-in (the plug-in, tests), and the stand-in itself.
        static IEnumerable<System.Type> PluginTypes()
        {
            string unity = typeof(EditorLoop).Assembly.GetName().Name;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                if (asm.GetName().Name != unity && !asm.GetReferencedAssemblies().Any(a => a.Name == unity)) continue;
                System.Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types) yield return t;
            }
        }

        static void Invoke(EditorApplication.CallbackFunction callbacks)
        {
            if (callbacks == null) return;
            foreach (EditorApplication.CallbackFunction callback in callbacks.GetInvocationList()) Guard(() => callback());
        }

        // Calls a Unity message (OnEnable, OnGUI, …) a script declares, at any visibility.
        internal static void SendMessage(object target, string name)
        {
            if (target == null) return;
            var type = target.GetType();
            MethodInfo method;
            lock (messages)
            {
                if (!messages.TryGetValue((type, name), out method))
                {
                    for (var t = type; t != null && method == null; t = t.BaseType)
                        method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                    messages[(type, name)] = method;
                }
            }
            if (method != null) Guard(() => method.Invoke(target, null));
        }

        // An exception in script code is written as an [Error] line, as Unity's console would, and the loop goes on.
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                while ((e is TargetInvocationException || e is TypeInitializationException) && e.InnerException != null) e = e.InnerException;
                UnityEngine.Debug.LogError(e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace);
            }
        }
    }
}
