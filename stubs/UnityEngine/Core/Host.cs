// Stand-in for the Unity engine: Host, the player loop (clock, object registry, messages, coroutines, destroys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Host
    {
        public static string ResourcesRoot = Path.Combine(Environment.CurrentDirectory, "Resources");

        static partial void ClearInputEdges();
        static partial void ResetRendering();
        static partial void ResetInput();

        // ---- clock ----
        internal static double s_Time, s_UnscaledTime, s_Realtime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static int s_FrameCount;

        // ---- registry ----
        static readonly object s_Lock = new object();
        static readonly List<Object> s_Objects = new List<Object>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static int s_NextId, s_Dead;
        static readonly List<KeyValuePair<Object, double>> s_DestroyQueue = new List<KeyValuePair<Object, double>>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static bool s_StartupDone;

        internal static void Register(Object o)
        {
            lock (s_Lock)
            {
                o.m_InstanceID = ++s_NextId;
                s_Objects.Add(o);
                if (o is MonoBehaviour mb) s_Behaviours.Add(mb);
            }
        }

        static void MarkDestroyed(Object o)
        {
            if (o.m_Destroyed) return;
            o.m_Destroyed = true;
            try { o.OnDestroyInternal(); }
            catch (Exception e) { Debug.LogException(e); }
            lock (s_Lock)
            {
                if (++s_Dead > 256 && s_Dead > s_Objects.Count / 2)
                {
                    s_Objects.RemoveAll(x => x.m_Destroyed);
                    s_Behaviours.RemoveAll(x => x.m_Destroyed);
                    s_Dead = 0;
                }
            }
        }

        static T[] Snapshot<T>(List<T> list)
        {
            lock (s_Lock) return list.ToArray();
        }

        internal static List<Object> Find(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (var o in Snapshot(s_Objects))
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
                if (o is Component c)
                {
                    if (c.m_GameObject == null) continue;
                    if (!includeInactive && !c.m_GameObject.activeInHierarchy) continue;
                }
                else if (o is GameObject g && !includeInactive && !g.activeInHierarchy) continue;
                result.Add(o);
            }
            return result;
        }

        // ---- messages ----
        enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnRenderObject, Count }
        static readonly Dictionary<Type, MethodInfo[]> s_Methods = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo Method(Object o, Msg msg)
        {
            var type = o.GetType();
            MethodInfo[] set;
            lock (s_Methods)
            {
                if (!s_Methods.TryGetValue(type, out set))
                {
                    set = new MethodInfo[(int)Msg.Count];
                    for (int i = 0; i < set.Length; i++)
                    {
                        string n = ((Msg)i).ToString();
                        for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                        {
                            var mi = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                            if (mi != null) { set[i] = mi; break; }
                        }
                    }
                    s_Methods[type] = set;
                }
            }
            return set[(int)msg];
        }

        static object Call(Object o, Msg msg)
        {
            var mi = Method(o, msg);
            if (mi == null) return null;
            try { return mi.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, o); }
            return null;
        }

        internal static void ActivateComponent(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, Msg.Awake);
            }
            RefreshEnabled(mb);
        }

        internal static void RefreshEnabled(MonoBehaviour mb)
        {
            bool want = !mb.m_Destroyed && !mb.m_BeingDestroyed && mb.m_Awoken && mb.m_Enabled
                        && mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy;
            if (want == mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = want;
            Call(mb, want ? Msg.OnEnable : Msg.OnDisable);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (nowActive) ActivateComponent(c);
                else if (c is MonoBehaviour mb)
                {
                    RefreshEnabled(mb);
                    StopAllCoroutines(mb);
                }
            }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf && !child.m_Destroyed) HierarchyActiveChanged(child.m_GameObject, nowActive);
        }

        internal static void ScriptableObjectCreated(ScriptableObject so)
        {
            Call(so, Msg.Awake);
            if (so.m_Destroyed) return;
            so.m_OnEnableCalled = true;
            Call(so, Msg.OnEnable);
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object o, float t)
        {
            lock (s_Lock) s_DestroyQueue.Add(new KeyValuePair<Object, double>(o, s_Time + Math.Max(0f, t)));
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_Destroyed) return;
            switch (o)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t when t.m_GameObject != null && !t.m_GameObject.m_Destroying:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    if (so.m_OnEnableCalled) { so.m_OnEnableCalled = false; Call(so, Msg.OnDisable); }
                    Call(so, Msg.OnDestroy);
                    MarkDestroyed(so);
                    break;
                default:
                    MarkDestroyed(o);
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            c.m_BeingDestroyed = true;
            if (c is MonoBehaviour mb)
            {
                RefreshEnabled(mb);
                StopAllCoroutines(mb);
                if (mb.m_Awoken) Call(mb, Msg.OnDestroy);
            }
            if (c.m_GameObject != null && !(c is Transform)) c.m_GameObject.m_Components.Remove(c);
            MarkDestroyed(c);
        }

        static void DestroyGameObject(GameObject go)
        {
            bool wasActive = go.activeInHierarchy;
            SetDestroying(go);
            if (wasActive) HierarchyActiveChanged(go, false);
            go.m_Transform.DetachFromParent();
            FinishGameObject(go);
        }

        static void SetDestroying(GameObject go)
        {
            go.m_Destroying = true;
            foreach (var child in go.m_Transform.m_Children) SetDestroying(child.m_GameObject);
        }

        static void FinishGameObject(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
                if (!(c is Transform) && !c.m_Destroyed) DestroyComponent(c);
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (!child.m_GameObject.m_Destroyed) FinishGameObject(child.m_GameObject);
            MarkDestroyed(go.m_Transform);
            MarkDestroyed(go);
        }

        static void ProcessDestroyQueue()
        {
            while (true)
            {
                var due = new List<Object>();
                lock (s_Lock)
                {
                    for (int i = 0; i < s_DestroyQueue.Count; i++)
                    {
                        var e = s_DestroyQueue[i];
                        if (e.Key.m_Destroyed) { s_DestroyQueue.RemoveAt(i--); continue; }
                        if (e.Value <= s_Time) { due.Add(e.Key); s_DestroyQueue.RemoveAt(i--); }
                    }
                }
                if (due.Count == 0) return;
                foreach (var o in due) DestroyNow(o);
            }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            lock (s_Lock) s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (var c in Snapshot(s_Coroutines))
                if (c.m_Owner == owner && !c.m_Done && (c == co || (routine != null && c.m_Root == routine))) Finish(c);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in Snapshot(s_Coroutines))
                if (c.m_Owner == owner && !c.m_Done) Finish(c);
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            lock (s_Lock) s_Coroutines.Remove(co);
        }

        static void Step(Coroutine co)
        {
            co.m_WaitingOn = null;
            co.m_WaitUntil = 0;
            while (!co.m_Done)
            {
                if (co.m_Stack.Count == 0) { Finish(co); break; }
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    Finish(co);
                    break;
                }
                if (co.m_Done) break;
                if (!moved) { co.m_Stack.Pop(); continue; }
                var y = top.Current;
                co.m_WaitFrame = s_FrameCount;
                if (y is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                if (y is Coroutine other)
                {
                    if (other.m_Done) continue;
                    co.m_WaitingOn = other;
                    return;
                }
                // Any other yielded value waits until the next frame's coroutine step in this
                // stub. Unity differs for WaitForEndOfFrame, which resumes at the end of the
                // current frame.
                if (y is WaitForSeconds w) co.m_WaitUntil = s_Time + w.m_Seconds;
                return;
            }
            foreach (var c in Snapshot(s_Coroutines))
                if (c.m_WaitingOn == co && !c.m_Done) Step(c);
        }

        static void StepCoroutines()
        {
            foreach (var co in Snapshot(s_Coroutines))
            {
                if (co.m_Done) continue;
                if (!co.m_Owner || !co.m_Owner.m_GameObject.activeInHierarchy) { Finish(co); continue; }
                if (s_FrameCount <= co.m_WaitFrame || s_Time < co.m_WaitUntil) continue;
                if (co.m_WaitingOn != null && !co.m_WaitingOn.m_Done) continue;
                Step(co);
            }
        }

        // ---- player loop ----
        public static void Frame(float dt = 1f / 60f)
        {
            if (!s_StartupDone) RunStartupMethods();

            // Every clock, including the one kept as real time, advances by exactly the dt passed
            // in, unlike Unity, which measures frame time from the wall clock.
            s_UnscaledDeltaTime = dt;
            s_DeltaTime = dt;
            s_Time += dt;
            s_UnscaledTime += dt;
            s_Realtime += dt;
            s_FrameCount++;

            // This loop sends Start, Update, LateUpdate and OnRenderObject only, and never
            // FixedUpdate, which Unity runs on its own fixed timestep.
            foreach (var mb in Snapshot(s_Behaviours))
            {
                if (mb.m_Started || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                if (Call(mb, Msg.Start) is IEnumerator routine && mb.isActiveAndEnabled) StartCoroutine(mb, routine);
            }
            foreach (var mb in Snapshot(s_Behaviours))
                if (mb.m_Started && mb.isActiveAndEnabled) Call(mb, Msg.Update);
            StepCoroutines();
            foreach (var mb in Snapshot(s_Behaviours))
                if (mb.m_Started && mb.isActiveAndEnabled) Call(mb, Msg.LateUpdate);
            foreach (var mb in Snapshot(s_Behaviours))
                if (mb.isActiveAndEnabled) Call(mb, Msg.OnRenderObject);
            ProcessDestroyQueue();
            ClearInputEdges();
        }

        public static void Reset()
        {
            foreach (var o in Snapshot(s_Objects))
                if (!o.m_Destroyed && o is GameObject go && go.m_Transform.m_Parent == null) DestroyNow(go);
            foreach (var o in Snapshot(s_Objects))
                if (!o.m_Destroyed) DestroyNow(o);
            lock (s_Lock)
            {
                s_Objects.Clear();
                s_Behaviours.Clear();
                s_DestroyQueue.Clear();
                s_Coroutines.Clear();
                s_Dead = 0;
            }
            s_Time = s_UnscaledTime = s_Realtime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_FrameCount = 0;
            Application.ResetState();
            ResetRendering();
            ResetInput();
            RunStartupMethods();
        }

        /// <summary>
        /// Here every load type runs in one batch, sorted into Unity's order, whereas Unity runs
        /// each group at its own point during startup and scene loading.
        /// </summary>
        static void RunStartupMethods()
        {
            s_StartupDone = true;
            var found = new List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                bool refsUnity = asm == typeof(Object).Assembly;
                if (!refsUnity)
                    foreach (var r in asm.GetReferencedAssemblies())
                        if (r.Name == "UnityEngine") { refsUnity = true; break; }
                if (!refsUnity) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    if (t == null) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                            found.Add(new KeyValuePair<RuntimeInitializeLoadType, MethodInfo>(a.loadType, m));
                    }
                }
            }
            found.Sort((a, b) => LoadOrder(a.Key).CompareTo(LoadOrder(b.Key)));
            foreach (var kv in found)
            {
                try { kv.Value.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        static int LoadOrder(RuntimeInitializeLoadType t)
        {
            switch (t)
            {
                case RuntimeInitializeLoadType.SubsystemRegistration: return 0;
                case RuntimeInitializeLoadType.AfterAssembliesLoaded: return 1;
                case RuntimeInitializeLoadType.BeforeSplashScreen: return 2;
                case RuntimeInitializeLoadType.BeforeSceneLoad: return 3;
                default: return 4;
            }
        }
    }
}
