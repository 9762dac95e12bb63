// Stand-in for the Unity engine: the engine's own part, the frame loop that calls the scripts'
// messages and steps their coroutines, and the yield instructions that coroutines wait on.
// EngineLoop is the stand-in's own class, not a Unity name: a program or test drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        // Enters play mode: sets Application.isPlaying and calls every
        // [RuntimeInitializeOnLoadMethod] static method of the scripts, in the loaded assemblies
        // and those the caller references.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Start()
        {
            Application.isPlaying = true;
            Assembly caller = Assembly.GetCallingAssembly();
            foreach (AssemblyName reference in caller.GetReferencedAssemblies())
            {
                Assembly.Load(reference);
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.GetReferencedAssemblies().Any(a => a.Name == "UnityEngine"))
                {
                    continue;
                }
                foreach (Type type in assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                        {
                            method.Invoke(null, null);
                        }
                    }
                }
            }
        }

        // Runs one frame of deltaTime seconds: Start on behaviours not yet started, then Update on
        // the active and enabled ones, then the coroutines that are done waiting.
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (!b.m_started && IsRunning(b))
                {
                    b.m_started = true;
                    b.SendMessage("Start");
                }
            }
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (b.m_started && IsRunning(b))
                {
                    b.SendMessage("Update");
                }
            }
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (!c.m_done && c.m_owner != null && c.IsDoneWaiting())
                {
                    c.Resume();
                }
            }
            s_coroutines.RemoveAll(c => c.m_done || c.m_owner == null);
        }

        // Leaves play mode: OnApplicationQuit on every behaviour, then the scene is cleared.
        public static void Quit()
        {
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (b.m_awoken && !b.m_destroyed)
                {
                    b.SendMessage("OnApplicationQuit");
                }
            }
            Clear();
            Application.isPlaying = false;
        }

        // Destroys every object in the scene, for a fresh start.
        public static void Clear()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if (go.transform.parent == null)
                {
                    Object.Destroy(go);
                }
            }
            s_objects.Clear();
            s_coroutines.Clear();
        }

        static MonoBehaviour[] LiveBehaviours()
        {
            return s_objects.ToArray().SelectMany(go => go.m_components.ToArray()).OfType<MonoBehaviour>().ToArray();
        }

        static bool IsRunning(MonoBehaviour b)
        {
            return !b.m_destroyed && b.m_awoken && b.enabled && b.gameObject.activeInHierarchy;
        }

        // Runs the routine to its first yield at once, already listed so that deactivating its
        // object stops it; a behaviour on an inactive object can't start one.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.gameObject.name + "' is inactive!");
                c.m_done = true;
                return c;
            }
            s_coroutines.Add(c);
            c.Resume();
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_coroutines.Where(c => c.m_owner == owner))
            {
                c.m_done = true;
            }
        }
    }

    public class YieldInstruction
    {
    }

    // Nested coroutines run inside this one; what the innermost yields decides when it resumes.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal bool m_done;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object m_waitingOn;
        int m_yieldFrame;
        float m_resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        // Nothing resumes in the frame it yielded in: null and other values wait one frame,
        // WaitForSeconds that much game time, an AsyncOperation until it is done and a Coroutine
        // until it ends.
        internal bool IsDoneWaiting()
        {
            if (Time.frameCount <= m_yieldFrame)
            {
                return false;
            }
            if (m_waitingOn is AsyncOperation operation)
            {
                return operation.isDone;
            }
            if (m_waitingOn is Coroutine coroutine)
            {
                return coroutine.m_done;
            }
            return Time.time >= m_resumeTime;
        }

        internal void Resume()
        {
            while (m_stack.Count > 0 && !m_done)
            {
                IEnumerator top = m_stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        m_stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (top.Current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_waitingOn = top.Current;
                m_yieldFrame = Time.frameCount;
                m_resumeTime = m_waitingOn is WaitForSeconds wait ? Time.time + wait.m_seconds : 0;
                return;
            }
            m_done = true;
        }
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    // Waits while keepWaiting is true; the engine runs it as a nested coroutine.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_isDone;

        public float progress { get; internal set; }

        public bool isDone
        {
            get { return m_isDone; }
        }

        internal void Complete()
        {
            progress = 1;
            m_isDone = true;
        }
    }
}
