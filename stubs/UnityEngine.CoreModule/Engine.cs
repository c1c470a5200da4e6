// Stand-in only (no Unity counterpart): the player loop. Engine.RunFrame runs one frame
// (Start, Update, coroutines, LateUpdate, end of frame, pending Destroy) and keeps
// the scene's objects; Application.Quit sets Engine.QuitRequested.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>Set by Application.Quit(); the host stops running frames.</summary>
        public static bool QuitRequested { get; set; }

        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();
        private static bool s_BehavioursSorted = true;
        private static long s_Serial;
        /// <summary>Counts waits set by coroutines, so a wait set inside a phase isn't resumed by that phase.</summary>
        private static long s_WaitTick;

        // The frame

        /// <summary>Runs one frame of the player loop, advancing the clocks by deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            // Frame length is whatever the caller passes rather than measured time as in Unity,
            // and no FixedUpdate, physics or rendering stage runs anywhere in this loop.
            Time.Advance(deltaTime);
            List<MonoBehaviour> order = SortedBehaviours();

            foreach (MonoBehaviour b in order)
            {
                if (b.m_Destroyed || !b.m_EngineAwoken || b.m_EngineStarted || !b.isActiveAndEnabled) continue;
                b.m_EngineStarted = true;
                MethodInfo start = Callbacks.For(b.GetType()).Start;
                if (start == null) continue;
                if (typeof(IEnumerator).IsAssignableFrom(start.ReturnType))
                {
                    IEnumerator routine = (IEnumerator)Call(b, start);
                    if (routine != null) b.StartCoroutine(routine);
                }
                else
                {
                    Call(b, start);
                }
            }

            RunPhase(order, c => c.Update);
            ResumeCoroutines(Coroutine.WaitKind.Frame);
            RunPhase(order, c => c.LateUpdate);
            ResumeCoroutines(Coroutine.WaitKind.EndOfFrame);
            ProcessPendingDestroy();
        }

        private static void RunPhase(List<MonoBehaviour> order, Func<Callbacks, MethodInfo> pick)
        {
            foreach (MonoBehaviour b in order)
            {
                if (b.m_Destroyed || !b.m_EngineStarted || !b.isActiveAndEnabled) continue;
                MethodInfo m = pick(Callbacks.For(b.GetType()));
                if (m != null) Call(b, m);
            }
        }

        private static List<MonoBehaviour> SortedBehaviours()
        {
            if (!s_BehavioursSorted)
            {
                s_Behaviours.Sort((a, b) =>
                {
                    int oa = Callbacks.For(a.GetType()).Order;
                    int ob = Callbacks.For(b.GetType()).Order;
                    if (oa != ob) return oa.CompareTo(ob);
                    // Ties keep the order in which behaviours were registered, so the sequence is
                    // fixed; Unity leaves the order of equally ranked scripts unspecified.
                    return a.m_EngineSerial.CompareTo(b.m_EngineSerial);
                });
                s_BehavioursSorted = true;
            }
            return new List<MonoBehaviour>(s_Behaviours);
        }

        /// <summary>Calls a callback; an exception is logged and doesn't stop the frame.</summary>
        internal static object Call(object target, MethodInfo m)
        {
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }

        // Registration

        internal static void RegisterGameObject(GameObject go)
        {
            s_GameObjects.Add(go);
        }

        internal static Component CreateComponent(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("AddComponent asking for invalid type " + type.FullName);
            return (Component)Activator.CreateInstance(type, true);
        }

        /// <summary>Adds a behaviour to the loop; with activate, Awake/OnEnable run now if its object is active.</summary>
        internal static void RegisterBehaviour(MonoBehaviour mb, bool activate)
        {
            mb.m_EngineSerial = ++s_Serial;
            s_Behaviours.Add(mb);
            s_BehavioursSorted = false;
            if (activate) Refresh(mb);
        }

        internal static void RegisterScriptableObject(ScriptableObject so)
        {
            s_ScriptableObjects.Add(so);
            Callbacks cb = Callbacks.For(so.GetType());
            if (cb.Awake != null) Call(so, cb.Awake);
            if (cb.OnEnable != null) Call(so, cb.OnEnable);
        }

        /// <summary>Brings one behaviour's Awake/OnEnable/OnDisable in line with its enabled and active state.</summary>
        internal static void Refresh(MonoBehaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject is null) return;
            bool active = b.m_GameObject.activeInHierarchy;
            Callbacks cb = Callbacks.For(b.GetType());
            if (active && !b.m_EngineAwoken)
            {
                b.m_EngineAwoken = true;
                if (cb.Awake != null) Call(b, cb.Awake);
                if (b.m_Destroyed) return;
                active = b.m_GameObject.activeInHierarchy;
            }
            bool on = active && b.enabled;
            if (on && !b.m_EngineEnabled)
            {
                b.m_EngineEnabled = true;
                if (cb.OnEnable != null) Call(b, cb.OnEnable);
            }
            else if (!on && b.m_EngineEnabled)
            {
                b.m_EngineEnabled = false;
                if (cb.OnDisable != null) Call(b, cb.OnDisable);
            }
            if (!active) StopAllCoroutines(b);
        }

        /// <summary>After SetActive or a new parent: refresh every behaviour below go.</summary>
        internal static void RefreshActive(GameObject go)
        {
            if (go is null || go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb) Refresh(mb);
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                RefreshActive(child.m_GameObject);
            }
        }

        // Find

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in FindAll(typeof(T), includeInactive))
            {
                list.Add((T)o);
            }
            return list;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            List<Object> list = new List<Object>();
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                foreach (ScriptableObject so in s_ScriptableObjects)
                {
                    if (!so.m_Destroyed && type.IsInstanceOfType(so)) list.Add(so);
                }
                return list;
            }
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go))
                {
                    list.Add(go);
                    continue;
                }
                foreach (Component c in go.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
                }
            }
            return list;
        }

        // Destroy

        internal static void ScheduleDestroy(Object obj)
        {
            s_PendingDestroy.Add(obj);
        }

        private static void ProcessPendingDestroy()
        {
            // OnDestroy may destroy more; those go too, this frame.
            while (s_PendingDestroy.Count > 0)
            {
                Object[] due = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object o in due) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform t)
            {
                Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    Callbacks cb = Callbacks.For(mb.GetType());
                    if (mb.m_EngineEnabled)
                    {
                        mb.m_EngineEnabled = false;
                        if (cb.OnDisable != null) Call(mb, cb.OnDisable);
                    }
                    if (mb.m_EngineAwoken && cb.OnDestroy != null) Call(mb, cb.OnDestroy);
                    StopAllCoroutines(mb);
                    s_Behaviours.Remove(mb);
                }
                if (!(c.m_GameObject is null)) c.m_GameObject.m_Components.Remove(c);
                c.m_Destroyed = true;
            }
            else
            {
                if (obj is ScriptableObject so)
                {
                    Callbacks cb = Callbacks.For(so.GetType());
                    if (cb.OnDisable != null) Call(so, cb.OnDisable);
                    if (cb.OnDestroy != null) Call(so, cb.OnDestroy);
                    s_ScriptableObjects.Remove(so);
                }
                obj.m_Destroyed = true;
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            List<GameObject> all = new List<GameObject>();
            CollectTree(root.transform, all);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_EngineEnabled && !mb.m_Destroyed)
                    {
                        mb.m_EngineEnabled = false;
                        Callbacks cb = Callbacks.For(mb.GetType());
                        if (cb.OnDisable != null) Call(mb, cb.OnDisable);
                    }
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_EngineAwoken && !mb.m_Destroyed)
                    {
                        Callbacks cb = Callbacks.For(mb.GetType());
                        if (cb.OnDestroy != null) Call(mb, cb.OnDestroy);
                    }
                }
            }
            Transform rt = root.transform;
            if (!(rt.m_Parent is null)) rt.m_Parent.m_Children.Remove(rt);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components)
                {
                    if (c is MonoBehaviour mb)
                    {
                        StopAllCoroutines(mb);
                        s_Behaviours.Remove(mb);
                    }
                    c.m_Destroyed = true;
                }
                go.m_Destroyed = true;
                s_GameObjects.Remove(go);
            }
        }

        private static void CollectTree(Transform t, List<GameObject> into)
        {
            into.Add(t.m_GameObject);
            foreach (Transform c in t.m_Children) CollectTree(c, into);
        }

        // Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            co.m_Done = true;
            s_Coroutines.Remove(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (ReferenceEquals(co.m_Owner, owner)) StopCoroutine(co);
            }
        }

        private static void ResumeCoroutines(Coroutine.WaitKind phase)
        {
            long tick = s_WaitTick;
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_WaitTick > tick) continue;
                bool ready;
                switch (co.m_Wait)
                {
                    case Coroutine.WaitKind.Frame:
                        ready = phase == Coroutine.WaitKind.Frame;
                        break;
                    case Coroutine.WaitKind.Seconds:
                        ready = phase == Coroutine.WaitKind.Frame && Time.time >= co.m_Until;
                        break;
                    case Coroutine.WaitKind.EndOfFrame:
                        ready = phase == Coroutine.WaitKind.EndOfFrame;
                        break;
                    case Coroutine.WaitKind.Other:
                        ready = phase == Coroutine.WaitKind.Frame && co.m_WaitFor.m_Done;
                        break;
                    default:
                        ready = false;
                        break;
                }
                if (ready) Step(co);
            }
        }

        /// <summary>Runs a coroutine until its next yield (nested enumerators run in place).</summary>
        private static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                if (co.m_Owner.m_Destroyed)
                {
                    StopCoroutine(co);
                    return;
                }
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    StopCoroutine(co);
                    return;
                }
                if (co.m_Done) return;
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0)
                    {
                        StopCoroutine(co);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                co.m_WaitTick = ++s_WaitTick;
                if (y is WaitForSeconds ws)
                {
                    co.m_Wait = Coroutine.WaitKind.Seconds;
                    co.m_Until = Time.time + ws.m_Seconds;
                    return;
                }
                if (y is WaitForEndOfFrame)
                {
                    co.m_Wait = Coroutine.WaitKind.EndOfFrame;
                    return;
                }
                if (y is Coroutine other)
                {
                    if (other.m_Done) continue;
                    co.m_Wait = Coroutine.WaitKind.Other;
                    co.m_WaitFor = other;
                    return;
                }
                if (y is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                // Any value not matched above, null included, resumes one frame later here,
                // whatever timing Unity would give that kind of yield.
                co.m_Wait = Coroutine.WaitKind.Frame;
                return;
            }
        }

        // Callbacks found by name on each behaviour type, most derived first.

        internal sealed class Callbacks
        {
            private static readonly Dictionary<Type, Callbacks> s_Cache = new Dictionary<Type, Callbacks>();

            public MethodInfo Awake;
            public MethodInfo Start;
            public MethodInfo Update;
            public MethodInfo LateUpdate;
            public MethodInfo OnEnable;
            public MethodInfo OnDisable;
            public MethodInfo OnDestroy;
            public int Order;

            public static Callbacks For(Type type)
            {
                if (s_Cache.TryGetValue(type, out Callbacks cb)) return cb;
                cb = new Callbacks
                {
                    Awake = Find(type, "Awake"),
                    Start = Find(type, "Start"),
                    Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"),
                    OnEnable = Find(type, "OnEnable"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"),
                };
                DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                cb.Order = order != null ? order.order : 0;
                s_Cache[type] = cb;
                return cb;
            }

            private static MethodInfo Find(Type type, string name)
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) return m;
                }
                return null;
            }
        }
    }
}
