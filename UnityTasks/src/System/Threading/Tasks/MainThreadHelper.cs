using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace System.Threading.Tasks
{
    /// <summary>
    /// Main thread context using syncronization contexts.
    /// The helper is capable of executing sync and async tasks on the set context.
    /// If there are multiple instances in the scene, the context is changed as they are added/removed.
    /// There will allways be a default context for automation, but you can create a new one anytime.
    /// </summary>
    public class MainThreadHelper : MonoBehaviour
    {
        /// <summary>
        /// When set, this helper tries to become the default context on Awake.
        /// </summary>
        [SerializeField] private bool _default = true;
        public SynchronizationContext NativeContext { get; private set; }
        /// <summary>
        /// False until ActivateDefaultContext has recorded the main thread id.
        /// </summary>
        public static bool IsOnMainThread { get { return Thread.CurrentThread.ManagedThreadId == MainThreadId; } }
        /// <summary>
        /// Is initialized a single time when running Unity
        /// </summary>
        internal static bool Initialized { get; private set; }

        #region Default MainThreadHelper
        /// <summary>
        /// Call this somewhere during startup to ensure MTH is instantiated
        /// </summary>
        public static void Init()
        {
            ActivateDefaultContext();
        }

        private static MainThreadHelper automaticContext = null;
        private static MainThreadHelper instance = null;

        // Ensures there's a function we can call during startup to create the MTH at runtime
        [RuntimeInitializeOnLoadMethod]
        static void ActivateDefaultContext()
        {
            // Throws in edit mode, so GetOrCreateInstance also fails outside play mode.
            if(!Application.isPlaying)
                throw new InvalidOperationException("Edit mode not supported");

            Initialized = true;
            // Must run on the main thread, since every later IsOnMainThread check compares against
            // this id.
            MainThreadId = Thread.CurrentThread.ManagedThreadId;

            // Create 
            if(automaticContext == null)
            {
                var mthObject = new GameObject("[UnityTasks]");
                // The helper object is hidden and survives scene loads, so it outlives any scene
                // and is never saved.
                mthObject.hideFlags = HideFlags.HideAndDontSave;
                instance = mthObject.AddComponent<MainThreadHelper>();
                automaticContext = instance;
                DontDestroyOnLoad(mthObject);
            }
            else
                automaticContext.SetAsDefault();
        }

        #endregion

        /// <summary>
        /// Gets an instance to the Main Thread Helper.
        /// </summary>
        public static MainThreadHelper GetOrCreateInstance() 
        {
            if(instance == null)
                ActivateDefaultContext();
            return instance;
        }

        #region Main Thread Calls
        /// <summary>
        /// Executes a task on the main helper thread and and returns a task that completes when the passed task completes.
        /// </summary>
        /// <param name="action">The action to execute on the main thread</param>
        /// <returns>A Task that completes once the action has been executed on the main thread</returns>
        public static Task ExecuteAsync(Action action, CancellationToken cancellation = default)
        {
            // Execute the task
            var tcs = new TaskCompletionSource<object>();
            // Assumes an instance exists; if nothing has initialised the helper yet, this throws.
            lock(instance.pendingLock)
            {
                instance.pendingOperations.Enqueue(
                    new PendingOperation
                    {
                        callback = s =>
                        {
                            try
                            {
                                // Cancellation is checked only when the queued callback runs, not
                                // when it is enqueued.
                                if(cancellation.IsCancellationRequested)
                                    tcs.TrySetCanceled();
                                else
                                {
                                    // Invoke the action and set a completed state
                                    action();
                                    tcs.TrySetResult(true);
                                }
                            }
                            catch(Exception ex)
                            {
                                tcs.TrySetException(ex);
                            }
                        }, 
                        state = null 
                    });
            }
            return tcs.Task;
        }

        /// <summary>
        /// Executes the action on the Main thread, wait for execution to finish before continuing the execution on this tread
        /// </summary>
        /// <param name="action"></param>
        public static void Execute(Action action)
        {
            if(Thread.CurrentThread.ManagedThreadId == MainThreadId)
                action();
            else
                instance.NativeContext.Send(s => action(), null);
        }

        /// <summary>
        /// Tries to execute an action on the main thread, returning false if there's no helper available to run it on.
        /// Useful when running non-critical async functions on the main thread.
        /// </summary>
        public static bool TryExecute(Action action)
        {
            if(IsOnMainThread)
            {
                action();
                return true;
            }
            // When there is no helper, the action is dropped and false is returned.
            return TryPost(action);
        }

        /// <summary>
        /// Tries to post an action to be run on the main thread, does not wait for the action to execute before continuing
        /// </summary>
        public static bool TryPost(Action action)
        {
            return TryPost(RunAction, action);
        }

        /// <summary>
        /// Tries to post an action to be run on the main thread, does not wait for the action to execute before continuing
        /// </summary>
        public static bool TryPost(SendOrPostCallback callback, object state)
        {
            if(instance != null)
            {
                instance.Post(callback, state);
                return true;
            }
            return false;
        }

        private static void RunAction(object data)
        {
            ((Action)data)();
        }
        #endregion

        #region Unity Events
        /// <summary>
        /// Sets this context as the default.
        /// </summary>
        private void SetAsDefault()
        {
            instance = this;
            SynchronizationContext.SetSynchronizationContext(NativeContext);
            // The scheduler is captured from the context that was just set, so it posts into this
            // helper's queue.
            UnityTasks._mainThreadScheduler = TaskScheduler.FromCurrentSynchronizationContext();
        }

        private struct PendingOperation
        {
            public SendOrPostCallback callback;
            public object state;
        }

        private struct TrackInfo
        {
            public TaskCompletionSource<object> Completion;
            public MonoBehaviour Behaviour;
        }

        private readonly Queue<PendingOperation> pendingOperations = new Queue<PendingOperation>();
        private readonly object pendingLock = new object();

        public virtual void Post(SendOrPostCallback d, object state)
        {
            lock(pendingLock)
            {
                pendingOperations.Enqueue(new PendingOperation {
                    callback = d, state = state
                });
            }
        }

        void Awake()
        {
            // Create the context
            NativeContext = new CustomSynchronizationContext(this.Post);

            // Set it as default if needed
            if(_default)
            {
                // The first default helper wins, and later ones only log a warning.
                if(instance == null)
                    SetAsDefault();
                else Debug.LogWarning("[SynchronizationContextHelper] Could not set as default context, context already defined.", this);
            }
        }

        void OnDestroy()
        {
            if(instance == this)
            {
                // When the active helper is destroyed, the automatic helper takes over; with none
                // left, the context and scheduler are cleared.
                if(automaticContext != null)
                    automaticContext.SetAsDefault();
                else
                {
                    // Clean up to avoid issues
                    SynchronizationContext.SetSynchronizationContext(null);
                    UnityTasks._mainThreadScheduler = null;
                    instance = null;
                }
            }
        }

        void Update()
        {
            // The count is read outside the lock. Callbacks run while the lock is held, so a
            // callback that posts re-enters the same lock on the same thread, which is allowed.
            // Only the work queued when the frame's Update starts runs; work posted during this
            // loop waits for the next frame.
            int count = pendingOperations.Count;
            while(count-- > 0)
            {
                lock(pendingLock)
                {
                    var operation = pendingOperations.Dequeue();
                    // An exception from a callback escapes Update and leaves the rest of the queue
                    // for the next frame.
                    operation.callback(operation.state);
                }
            }
        }
        #endregion

        static int MainThreadId;
    }

    #region CustomSynchronizationContext
    internal class CustomSynchronizationContext : SynchronizationContext
    {
        readonly Action<SendOrPostCallback, object> _post;

        public readonly int ThreadId;

        public CustomSynchronizationContext(Action<SendOrPostCallback, object> post)
        {
            this._post = post;
            this.ThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            // If we're already on the main thread, just directly invoke it
            if(Thread.CurrentThread.ManagedThreadId == ThreadId)
                base.Send(d, state);
            else
            {
                // Run on main thread and wait for it to finish
                var sem = new Semaphore(0, 1);
                _post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        sem.Release();
                    }
                }, state);
                // Waits with no timeout; the caller is released even when the callback throws.
                sem.WaitOne();
                sem.Dispose();
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _post(d, state);
        }
    }
    #endregion

    /// <summary>
    /// Automatically destroys a gameobject if it becomes inactive
    /// </summary>
    internal class ObjectDisabledListener : MonoBehaviour
    {
        public readonly Queue<TaskCompletionSource<object>> RunningTasks = new Queue<TaskCompletionSource<object>>();

        public static bool Track(GameObject gameObject, TaskCompletionSource<object> tcs)
        {
            // An object that is null or inactive fails the task at once instead of being tracked.
            if(gameObject == null || !gameObject.activeInHierarchy)
            {
                tcs.TrySetException(GetDeactivatedException(gameObject));
                return false;
            }

            // Compared with Unity's ==, since GetComponent can return a fake null in the editor
            var existing = gameObject.GetComponent<ObjectDisabledListener>();
            if(existing == null)
                existing = gameObject.AddComponent<ObjectDisabledListener>();
            existing.RunningTasks.Enqueue(tcs);
            return true;
        }

        private static Exception GetDeactivatedException(GameObject gameObject)
        {
            // A null or destroyed game object is named "null".
            return new InvalidOperationException("Task interrupted because the game object '" + (gameObject == null ? "null" : gameObject.name) + "' is inactive!");
        }

        void Awake()
        {
            hideFlags = HideFlags.HideInInspector | HideFlags.DontSaveInBuild;
        }

        void OnApplicationQuit()
        {
            // On quit the tasks are dropped without being failed, so shutdown disabling does not
            // raise deactivation errors.
            RunningTasks.Clear();
        }

        void OnDisable()
        {
            // One shared exception instance fails every task that is still pending.
            if(RunningTasks.Count <= 0) return;

            // Set the status of all remaining tasks to be excepions
            var deactivated = GetDeactivatedException(gameObject);
            while(RunningTasks.Count > 0)
                RunningTasks.Dequeue()
                    .TrySetException(deactivated);
        }
    }
}
