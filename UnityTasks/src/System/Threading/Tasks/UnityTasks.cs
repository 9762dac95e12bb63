 /*
  * Bridges Unity coroutines and TPL tasks in both directions. RunTask turns an IEnumerator into a
  * task by running RunTaskCR on a MonoBehaviour, which walks a stack of nested enumerators and
  * suspends on yielded tasks. Timing helpers such as Delayed, WithMinWait, TimeOut and
  * DelayWithProgress are frame-counting coroutines run this way. The continuation helpers
  * (OnComplete, OnSuccess, OnError, Finally, WithFallback) wrap ContinueWith with
  * DefaultContinueOptions and, unless given a scheduler, the shared _mainThreadScheduler, copying
  * faults and cancellation into new tasks through TryCopyError. ToEnumerator and the yield
  * instructions go the other way, letting a coroutine wait on a task.
  */
 using System.Collections;
 using UnityEngine;
 using System.Diagnostics;
 using System.Runtime.ExceptionServices;
 using System.Threading;
 using System.Collections.Generic;
 using System;
 using Debug = UnityEngine.Debug;
 using ProgressType = System.IProgress<float>;

 namespace System.Threading.Tasks
 {
     [DebuggerStepThrough]
     public static class UnityTasks
     {
         /// <summary>
         /// Shared scheduler read through DefaultContinuationScheduler; every continuation helper
         /// that takes no scheduler argument queues its work on it, and it is read at each call
         /// rather than captured once.
         /// </summary>
         internal static TaskScheduler _mainThreadScheduler;
         /// <summary>
         /// DenyChildAttach keeps tasks started inside a continuation from attaching to it, and
         /// ExecuteSynchronously asks for the continuation to run inline on the thread that
         /// completed the antecedent when the scheduler allows it.
         /// </summary>
         private const TaskContinuationOptions DefaultContinueOptions = TaskContinuationOptions.DenyChildAttach | TaskContinuationOptions.ExecuteSynchronously;

         /// <summary>
         /// Strips single-item AggregateException layers. Example: AE(AE(IOException)) returns the
         /// IOException; an AE with two inner exceptions is returned as it is, having no single
         /// cause; an AE with no inner exception returns itself; null returns null.
         /// </summary>
         public static Exception Unwrap(this AggregateException ae)
         {
             while (true)
             {
                 if (ae == null) return null;
                 if (ae.InnerExceptions.Count > 1) return ae;
                 var newAe = ae.InnerException as AggregateException;
                 if (newAe == null) return ae.InnerException ?? ae;
                 ae = newAe;
             }
         }

         /// <summary>
         /// Returns the unwrapped fault, a new TaskCanceledException for a canceled task, or null
         /// for a task that succeeded or has not finished yet, so callers must check the status to
         /// tell those two apart.
         /// </summary>
         public static Exception GetError(this Task task)
         {
             if (task.Exception != null)
             {
                 return task.Exception.Unwrap();
             }
             if (task.IsCanceled)
             {
                 return new TaskCanceledException(task);
             }
             return null;
         }

         private static Exception GetError(this Task task, bool markErrorHandled)
         {
             if (task.Exception != null)
             {
                 return task.Exception.Unwrap();
             }
             if (task.IsCanceled)
             {
                 return new TaskCanceledException(task);
             }
             return null;
         }

         /// <summary>
         /// An unfinished task throws InvalidOperationException; otherwise the task's error is
         /// rethrown through ExceptionDispatchInfo so its original stack trace is kept. A canceled
         /// task rethrows as TaskCanceledException, which RunTaskCR turns back into cancellation.
         /// </summary>
         public static void AssertCompletion(this Task task)
         {
             if (!task.IsCompleted)
             {
                 throw new InvalidOperationException("Task is not completed yet.");
             }
             Exception e = task.GetError();
             if (e != null) ExceptionDispatchInfo.Capture(e).Throw();
         }

         /// <summary>
         /// Interprete un IEnumerator as a task.
         /// If the enumerator fails with an OperationCanceledException
         /// it is treated as a canceled task.
         /// The enumerator can return an IEnumerator or a Task that will be joined
         /// and any other value will be converted to an YieldInstruction.
         /// </summary>
         public static Task RunTask(this MonoBehaviour behaviour, IEnumerator enumerator)
         {
             var tcs = new TaskCompletionSource<object>();
             // The stack holds the enumerator chain; RunTaskCR pushes each yielded IEnumerator on
             // it and pops finished ones.
             var stack = new Stack<IEnumerator>();
             stack.Push(enumerator);
             // The coroutine start is handed to MainThreadHelper.Execute, and it starts only if
             // ObjectDisabledListener.Track returns true for the behaviour's object and the
             // completion source; a null behaviour reaches Track as a null object.
             MainThreadHelper.Execute(
                 () =>
                 {
                     if (ObjectDisabledListener.Track(behaviour == null ? null : behaviour.gameObject, tcs))
                     {
                         behaviour.StartCoroutine(RunTaskCR<object>(behaviour, tcs, stack, autoComplete: true));
                     }
                 });
             return tcs.Task;
         }

         /// <summary>
         /// A positive delay waits that many seconds of frame time, then starts the coroutine in a
         /// continuation; the outer Unwrap makes the result follow the coroutine's own task rather
         /// than the continuation. Zero or a negative delay starts at once.
         /// </summary>
         public static Task RunTask(this MonoBehaviour behaviour, IEnumerator enumerator, float delay)
         {
             if (delay <= 0)
                 return behaviour.RunTask(enumerator);
             return Task.CompletedTask.Delayed(delay)
                 .ContinueWith(t => behaviour.RunTask(enumerator), CancellationToken.None, DefaultContinueOptions, DefaultContinuationScheduler).Unwrap();
         }

         /// <summary>
         /// The enumerator receives the completion source and must set the result itself; if it
         /// ends without doing so the task faults with InvalidOperationException. Unlike the
         /// untyped overload, the coroutine starts directly on the behaviour, without
         /// MainThreadHelper or ObjectDisabledListener.
         /// </summary>
         public static Task<T> RunTask<T>(this MonoBehaviour behaviour, Func<TaskCompletionSource<T>, IEnumerator> continuation)
         {
             var tcs = new TaskCompletionSource<T>();
             var stack = new Stack<IEnumerator>();
             stack.Push(continuation(tcs));
             behaviour.StartCoroutine(RunTaskCR(behaviour, tcs, stack, autoComplete: false));
             return tcs.Task;
         }

         /// <summary>
         /// Drives the top enumerator one step per pass. A yielded IEnumerator is pushed and run
         /// next, like a nested call; a finished one is popped and its parent resumes in the same
         /// frame. Any other yielded value, such as null or a WaitForSeconds, goes to Unity to wait
         /// on.
         /// </summary>
         private static IEnumerator RunTaskCR<T>(MonoBehaviour context, TaskCompletionSource<T> tcs, Stack<IEnumerator> stack, bool autoComplete)
         {
             while (stack.Count > 0)
             {
                 IEnumerator i = stack.Peek();
                 IEnumerator subCr;
                 Task subTask;
                 try
                 {
                     if (!i.MoveNext())
                     {
                         stack.Pop();
                         continue;
                     }
                 }
                 catch (OperationCanceledException)
                 {
                     // OperationCanceledException, including the TaskCanceledException from
                     // AssertCompletion, ends the task as canceled; any other exception faults it.
                     // The Try setters leave a source the enumerator already completed unchanged.
                     tcs.TrySetCanceled();
                     yield break;
                 }
                 catch (Exception ae)
                 {
                     tcs.TrySetException(ae);
                     yield break;
                 }
                 subCr = i.Current as IEnumerator;
                 subTask = i.Current as Task;
                 if (subCr != null)
                 {
                     stack.Push(subCr);
                 }
                 else if (subTask != null)
                 {
                     // A yielded task that has already completed is not waited on, and the loop
                     // goes on in the same frame; its outcome is not read here.
                     if (!subTask.IsCompleted)
                     {
                         // For an unfinished task this coroutine ends, and a fresh one is started
                         // on completion with the same stack and source, so the chain resumes
                         // where it stopped.
                         subTask.OnComplete(d => { context.StartCoroutine(RunTaskCR(context, tcs, stack, autoComplete)); });
                         yield break;
                     }
                 }
                 else
                 {
                     yield return i.Current;
                 }
             }
             // Once the stack is empty, untyped runs succeed with default(T), while typed runs
             // fault unless the enumerator already set a result, in which case TrySetException has
             // no effect.
             if (autoComplete)
             {
                 tcs.TrySetResult(default(T));
             }
             else
             {
                 tcs.TrySetException(new InvalidOperationException("Task result was not set"));
             }
         }

         /// <summary>
         /// The coroutine is built from the finished antecedent on the continuation scheduler and
         /// run on the MainThreadHelper instance; Unwrap makes the returned task complete when that
         /// coroutine does. The antecedent's fault is not passed on, only handed to the
         /// continuation.
         /// </summary>
         public static Task OnComplete(this Task task, Func<Task, IEnumerator> continuation)
         {
             return task.ContinueWith(t => RunTask(GetCurrentContext(), continuation(t)), CancellationToken.None, DefaultContinueOptions, DefaultContinuationScheduler).Unwrap();
         }

         /// <summary>
         /// The coroutine gets a fresh completion source along with the antecedent and must set the
         /// result itself, as in the typed RunTask.
         /// </summary>
         public static Task OnComplete<T>(this Task task, Func<TaskCompletionSource<T>, Task, IEnumerator> continuation)
         {
             return task.ContinueWith(t => RunTask<T>(GetCurrentContext(), (tcs => continuation(tcs, t))), CancellationToken.None, DefaultContinueOptions, DefaultContinuationScheduler).Unwrap();
         }

         public static Task<TResult> OnComplete<T, TResult>(this Task<T> task, Func<TaskCompletionSource<TResult>, Task<T>, IEnumerator> continuation)
         {
             return task.ContinueWith(t => RunTask<TResult>(GetCurrentContext(), (tcs => continuation(tcs, t))), CancellationToken.None, DefaultContinueOptions, DefaultContinuationScheduler).Unwrap();
         }

         /// <summary>
         /// Uses the given behaviour, falling back to the MainThreadHelper instance.
         /// </summary>
         private static MonoBehaviour GetCurrentContext(MonoBehaviour contextOverride = null)
         {
             return contextOverride ?? MainThreadHelper.GetOrCreateInstance();
         }

         /// <summary>
         /// The factory argument is unused; it only lets callers write
         /// Task.Factory.StartNew(enumerator).
         /// </summary>
         public static Task StartNew(this TaskFactory factory, IEnumerator enumerator, MonoBehaviour context = null)
         {
             return RunTask(GetCurrentContext(context), enumerator);
         }

         public static Task<T> StartNew<T>(this TaskFactory factory, Func<TaskCompletionSource<T>, IEnumerator> enumerator, MonoBehaviour context = null)
         {
             return RunTask(GetCurrentContext(context), enumerator);
         }

         /// <summary>
         /// TaskScheduler.FromCurrentSynchronizationContext is evaluated at call time, so the
         /// caller needs a current synchronization context or it throws InvalidOperationException.
         /// Once the outer task has its enumerator, that enumerator runs as a task and the returned
         /// task follows it.
         /// </summary>
         public static Task Unwrap(this Task<IEnumerator> task, MonoBehaviour context = null)
         {
             return task.ContinueWith(t => Run(t.Result, context: context), TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
         }

         /// <summary>
         /// With a name, a WaitingForActivation line is written and the task is wrapped by Observe,
         /// which logs its outcome and reports 1 to progress; without a name the raw task is
         /// returned and progress is not used.
         /// </summary>
         public static Task Run(this IEnumerator coroutine, string name = null, Progress<float> progress = null, MonoBehaviour context = null)
         {
             if (name == null)
                 return RunTask(context ?? GetCurrentContext(), coroutine);
             TaskObserver.LogTaskStatus(name, TaskStatus.WaitingForActivation);
             return RunTask(context ?? GetCurrentContext(), coroutine).Observe(name, TaskObserver.LogMode.Default, progress);
         }

         /// <summary>
         /// Tokens that can never be canceled return the coroutine unchanged, skipping the wrapper
         /// and its checks.
         /// </summary>
         public static IEnumerator WithCancellation(this IEnumerator coroutine, CancellationToken cancellation)
         {
             if (!cancellation.CanBeCanceled)
                 return coroutine;
             return coroutine.WithValidCancellation(cancellation);
         }

         /// <summary>
         /// Checks before the first step and after every resumption, so a request is seen on the
         /// frame after it is made. A nested IEnumerator yielded by the coroutine is passed on as
         /// Current and, under RunTaskCR, runs to its end before the next check.
         /// </summary>
         private static IEnumerator WithValidCancellation(this IEnumerator coroutine, CancellationToken cancellation)
         {
             cancellation.ThrowIfCancellationRequested();
             while (coroutine.MoveNext())
             {
                 yield return coroutine.Current;
                 cancellation.ThrowIfCancellationRequested();
             }
         }

         internal static TaskScheduler DefaultContinuationScheduler
         {
             get { return _mainThreadScheduler; }
         }

         /// <summary>
         /// These overloads are thin ContinueWith calls on DefaultContinuationScheduler: the
         /// continuation runs whatever the antecedent's outcome, and a token canceled before the
         /// antecedent finishes cancels the returned task without running it.
         /// </summary>
         public static Task OnComplete<TResult>(this Task<TResult> task, Action<Task<TResult>> continuationAction, CancellationToken cancellation = default(CancellationToken), TaskContinuationOptions? continuationOptions = null)
         {
             return task.ContinueWith(continuationAction, cancellation, continuationOptions ?? DefaultContinueOptions, DefaultContinuationScheduler);
         }

         public static Task OnComplete(this Task task, Action<Task> continuationAction, CancellationToken cancellation = default(CancellationToken))
         {
             return task.ContinueWith(continuationAction, cancellation, DefaultContinueOptions, DefaultContinuationScheduler);
         }

         public static Task<TResult> OnComplete<TResult>(this Task task, Func<Task, TResult> continuationFunction, CancellationToken cancellation = default(CancellationToken), TaskContinuationOptions? continuationOptions = null)
         {
             return task.ContinueWith(continuationFunction, cancellation, continuationOptions ?? DefaultContinueOptions, DefaultContinuationScheduler);
         }

         public static Task<TNewResult> OnComplete<TResult, TNewResult>(this Task<TResult> task, Func<Task<TResult>, TNewResult> continuationFunction, CancellationToken cancellation = default(CancellationToken), TaskContinuationOptions? continuationOptions = null)
         {
             return task.ContinueWith(continuationFunction, cancellation, continuationOptions ?? DefaultContinueOptions, DefaultContinuationScheduler);
         }

         /// <summary>
         /// Task.Run runs the fallback action on the thread pool, not on the continuation
         /// scheduler.
         /// </summary>
         public static Task WithFallback(this Task task, Action fallback, Func<Task, bool> condition = null, string name = null, float fallbackDelay = 0, CancellationToken cancellation = default(CancellationToken), TaskContinuationOptions? continuationOptions = null)
         {
             return task.WithFallback(() => Task.Run(fallback), condition, name, fallbackDelay, cancellation, continuationOptions);
         }

         /// <summary>
         /// With no condition the fallback runs only for a faulted task; with one, the condition
         /// alone decides, so it can also react to cancellation or success. Otherwise the
         /// antecedent itself is returned and the final Unwrap passes its outcome through. A
         /// positive fallbackDelay waits that many seconds before calling the fallback.
         /// </summary>
         public static Task WithFallback(this Task task, Func<Task> fallback, Func<Task, bool> condition = null, string name = null, float fallbackDelay = 0, CancellationToken cancellation = default(CancellationToken), TaskContinuationOptions? continuationOptions = null)
         {
             if (fallback == null) throw new ArgumentNullException("fallback");
             return task.ContinueWith(t =>
             {
                 if ((condition == null && t.IsFaulted) ||
                     (condition != null && condition(t)))
                 {
                     if (name != null)
                     {
                         Debug.LogWarningFormat("Fallback to {0}\n{1}", name, t.GetError());
                     }
                     if (fallbackDelay > 0)
                     {
                         return Task.CompletedTask.Delayed(fallbackDelay)
                             .OnComplete(d => fallback()).Unwrap();
                     }
                     return fallback();
                 }
                 return t;
             }, cancellation, continuationOptions ?? DefaultContinueOptions, DefaultContinuationScheduler).Unwrap();
         }

         public static Task<TResult> WithFallback<TResult>(this Task<TResult> task, Func<TResult> fallback, Func<Task<TResult>, bool> condition = null, string name = null, float fallbackDelay = 0, CancellationToken cancellation = default(CancellationToken), TaskContinuationOptions? continuationOptions = null)
         {
             return task.WithFallback(() => Task.Run(fallback), condition, name, fallbackDelay, cancellation, continuationOptions);
         }

         /// <summary>
         /// Same flow as the untyped version; the fallback supplies a Task&lt;TResult&gt;, so its
         /// result replaces the antecedent's when the condition holds.
         /// </summary>
         public static Task<TResult> WithFallback<TResult>(this Task<TResult> task, Func<Task<TResult>> fallback, Func<Task<TResult>, bool> condition = null, string name = null, float fallbackDelay = 0, CancellationToken cancellation = default(CancellationToken), TaskContinuationOptions? continuationOptions = null)
         {
             if (fallback == null) throw new ArgumentNullException("fallback");
             return task.ContinueWith(t =>
             {
                 if ((condition == null && t.IsFaulted) ||
                     (condition != null && condition(t)))
                 {
                     if (name != null)
                     {
                         Debug.LogWarningFormat("Fallback to {0}\n{1}", name, t.GetError());
                     }
                     if (fallbackDelay > 0)
                     {
                         return Task.CompletedTask.Delayed(fallbackDelay)
                             .OnComplete(d => fallback()).Unwrap();
                     }
                     return fallback();
                 }
                 return t;
             }, cancellation, continuationOptions ?? DefaultContinueOptions, DefaultContinuationScheduler).Unwrap();
         }

         /// <summary>
         /// The token is checked once, when the antecedent completes, rather than registered, so a
         /// later request has no effect. Fault and cancellation are copied without calling the
         /// function, and a throw from the function faults the result. The scheduler argument
         /// overrides the shared one.
         /// </summary>
         public static Task<T> OnSuccess<T>(this Task task, Func<Task, T> function, CancellationToken cancellation = default(CancellationToken), TaskContinuationOptions? continuationOptions = null, TaskScheduler scheduler = null)
         {
             var tcs = new TaskCompletionSource<T>();
             task.ContinueWith(t =>
             {
                 if (cancellation.IsCancellationRequested)
                 {
                     tcs.TrySetCanceled();
                     return;
                 }
                 if (!tcs.TryCopyError(t, false))
                 {
                     try
                     {
                         tcs.TrySetResult(function(t));
                     }
                     catch (Exception e)
                     {
                         tcs.TrySetException(e);
                     }
                 }
             }, CancellationToken.None, continuationOptions ?? DefaultContinueOptions, scheduler ?? DefaultContinuationScheduler);
             return tcs.Task;
         }

         /// <summary>
         /// Example: duration 2 with 4 updates waits 0.5 s four times and reports 0.25, 0.5, 0.75,
         /// then 1. Task.Factory.StartNew with an IEnumerator resolves to this class's StartNew, so
         /// the waits run as a coroutine on the MainThreadHelper instance.
         /// </summary>
         public static Task DelayWithProgress(float duration, ProgressType progress, int updates = 10)
         {
             if (updates <= 0) throw new ArgumentOutOfRangeException("updates", "Updates must be greater than zero.");
             return Task.Factory.StartNew(DelayWithProgressCR(duration, progress, updates));
         }

         private static IEnumerator DelayWithProgressCR(float duration, ProgressType progress, int updates)
         {
             float wait = duration / updates;
             for (int i = 0; i < updates; i++)
             {
                 yield return new WaitForSeconds(wait);
                 if (progress != null) progress.Report((i + 1) / (float)updates);
             }
         }

         /// <summary>
         /// The delay starts at once, alongside the task. Unless delayErrorOnly lets a task that
         /// succeeded first return early, the result waits for the delay and then follows the task.
         /// Example: minWait 1 and a task faulting at 0.2 s gives a result faulting at about 1 s;
         /// with delayErrorOnly and success at 0.2 s it completes at 0.2 s.
         /// </summary>
         public static Task WithMinWait(this Task task, float minWait, bool delayErrorOnly = false)
         {
             Task delay = DelayCR(minWait).Run();
             return Task.WhenAny(task, delay).OnComplete(t =>
             {
                 if (delayErrorOnly && t.Result == task && task.Status == TaskStatus.RanToCompletion)
                         return task;
                 return delay.OnComplete(t2 => task).Unwrap();
             }).Unwrap();
         }

         /// <summary>
         /// Zero returns the same task object. Otherwise the frame-counting delay starts only after
         /// the task completes, and the last step yields the original task, so the result keeps its
         /// outcome and cancellation only cuts the wait short. The cast picks the OnComplete
         /// overload returning Task&lt;IEnumerator&gt;, which the Unwrap below runs through the
         /// current synchronization context.
         /// </summary>
         public static Task Delayed(this Task task, float seconds, CancellationToken cancellation = default(CancellationToken))
         {
             if (seconds < 0)
                 throw new ArgumentOutOfRangeException("delay", "Delay can't be negative");
             if (seconds == 0) return task;
             return task.OnComplete((Func<Task, IEnumerator>)(t => DelayCR(seconds).WithCancellation(cancellation)), cancellation)
                        .Unwrap()
                        .OnComplete(t => task)
                        .Unwrap();
         }

         /// <summary>
         /// task.Result is read only after the delayed task completes; for a faulted or canceled
         /// task it throws, so the continuation faults instead of returning a value.
         /// </summary>
         public static Task<T> Delayed<T>(this Task<T> task, float seconds)
         {
             return ((Task)task).Delayed(seconds).OnComplete(t => task.Result);
         }

         /// <summary>
         /// Sums frame deltaTime, so the wait ends on the first frame where the total reaches the
         /// duration; zero or less ends without yielding. Example: 0.5 s at 60 frames per second
         /// takes about 30 frames.
         /// </summary>
         private static IEnumerator DelayCR(float duration)
         {
             for (float time = 0; time < duration; time += Time.deltaTime)
             {
                 yield return null;
             }
         }

         /// <summary>
         /// Handle any error in a generic way.
         /// If an error from a subtask is not handled, it will produce warnings in the log.
         /// </summary>
         /// <param name="task"></param>
         /// <param name="handler"></param>
         /// <returns>A task that will faulted if not handled it</returns>
         public static Task OnError(this Task task, Action<Exception> handler)
         {
             // The handler also runs for a canceled task, receiving the TaskCanceledException from
             // GetError. A task that succeeded gives a canceled result; a handler that returns
             // makes the result succeed, and one that throws makes it fault with that exception.
             var tcs = new TaskCompletionSource<object>();
             task.OnComplete(t =>
             {
                 var e = t.GetError();
                 if (e == null)
                 {
                     tcs.TrySetCanceled();
                     return;
                 }
                 try
                 {
                     handler(e);
                     tcs.TrySetResult(null);
                 }
                 catch (Exception ex)
                 {
                     tcs.TrySetException(ex);
                 }
             });
             return tcs.Task;
         }

         /// <summary>
         /// Handle an error of some type.
         /// If the task error is of a different type, the task will not return a erro but it will be faulted.
         /// </summary>
         /// <param name="task"></param>
         /// <param name="handler"></param>
         /// <typeparam name="T">The error type to be handle</typeparam>
         /// <returns>A task that will faulted if not handled it</returns>
         public static Task OnError<T>(this Task task, Action<T> handler) where T : Exception
         {
             // Success, and errors not of type T, leave the result canceled without calling the
             // handler; a matching error that the handler absorbs lets the result succeed.
             var tcs = new TaskCompletionSource<object>();
             task.OnComplete(t =>
             {
                 T e = t.GetError() as T;
                 if (e == null)
                 {
                     tcs.TrySetCanceled();
                     return;
                 }
                 try
                 {
                     handler(e);
                     tcs.TrySetResult(null);
                 }
                 catch (Exception ex)
                 {
                     tcs.TrySetException(ex);
                 }
             });
             return tcs.Task;
         }

         /// <summary>
         /// The action runs after any outcome; returning the antecedent and unwrapping keeps its
         /// fault, cancellation or success, while an exception from the action faults the result
         /// instead.
         /// </summary>
         public static Task Finally(this Task task, Action<Task> action, CancellationToken cancellation = default(CancellationToken))
         {
             return task.OnComplete(t =>
             {
                 action(t);
                 return t;
             }, cancellation).Unwrap();
         }

         public static Task Finally(this Task task, Action action, CancellationToken cancellation = default(CancellationToken))
         {
             return task.OnComplete(t =>
             {
                 action();
                 return t;
             }, cancellation).Unwrap();
         }

         public static Task<T> Finally<T>(this Task<T> task, Action action, CancellationToken cancellation = default(CancellationToken))
         {
             return task.OnComplete(t =>
             {
                 action();
                 // The action runs first, then the antecedent is unwrapped so the returned task
                 // keeps its fault or cancellation.
                 return t;
             }, cancellation).Unwrap();
         }

         public static Task<T> Finally<T>(this Task<T> task, Action<Task<T>> action, CancellationToken cancellation = default(CancellationToken))
         {
             return task.OnComplete(t =>
             {
                 action(t);
                 return t;
             }, cancellation).Unwrap();
         }

         /// <summary>
         /// The action runs only after success and the result is null; fault and cancellation are
         /// copied without calling it, and a token already canceled at completion cancels the
         /// result.
         /// </summary>
         public static Task OnSuccess(this Task task, Action<Task> action, CancellationToken cancellation = default(CancellationToken), TaskContinuationOptions? continuationOptions = null, TaskScheduler scheduler = null)
         {
             var tcs = new TaskCompletionSource<object>();
             task.ContinueWith(t =>
             {
                 if (cancellation.IsCancellationRequested)
                 {
                     tcs.TrySetCanceled();
                     return;
                 }
                 if (!tcs.TryCopyError(t, false))
                 {
                     try
                     {
                         action(t);
                         tcs.TrySetResult(null);
                     }
                     catch (Exception e)
                     {
                         tcs.TrySetException(e);
                     }
                 }
             }, CancellationToken.None, continuationOptions ?? DefaultContinueOptions, scheduler ?? DefaultContinuationScheduler);
             return tcs.Task;
         }

         public static Task OnSuccess(this Task task, Action action, CancellationToken cancellation = default(CancellationToken))
         {
             return task.OnSuccess(t => action(), cancellation);
         }

         /// <summary>
         /// Unwrap flattens the function's task, so the result follows the task the function
         /// returns.
         /// </summary>
         public static Task<T> OnSuccess<T>(this Task task, Func<Task<T>> function)
         {
             return task.OnSuccess(t => function()).Unwrap();
         }

         public static Task OnSuccess(this Task task, Func<Task> function)
         {
             return task.OnSuccess(t => function()).Unwrap();
         }

         public static Task<T> OnSuccess<T>(this Task task, Func<T> function)
         {
             return task.OnSuccess(t => function());
         }

         /// <summary>
         /// Casting to Task picks the untyped overloads; task.Result is read only after success, so
         /// it neither blocks nor throws there.
         /// </summary>
         public static Task OnSuccess<T>(this Task<T> task, Action<T> action)
         {
             return ((Task)task).OnSuccess(t => action(task.Result));
         }

         public static Task<TResult> OnSuccess<T, TResult>(this Task<T> task, Func<T, Task<TResult>> function)
         {
             return ((Task)task).OnSuccess(t => function(task.Result)).Unwrap();
         }

         public static Task<TResult> OnSuccess<T, TResult>(this Task<T> task, Func<T, TResult> function)
         {
             return ((Task)task).OnSuccess(t => function(task.Result));
         }

         public static Task OnSuccess<T>(this Task<T> task, Func<T, Task> function)
         {
             return ((Task)task).OnSuccess(t => function(task.Result)).Unwrap();
         }

         /// <summary>
         /// The coroutine starts only after success; a failed antecedent never advances the
         /// enumerator.
         /// </summary>
         public static Task OnSuccess(this Task task, IEnumerator coroutine)
         {
             return task.OnSuccess(() => Task.Factory.StartNew(coroutine));
         }

         public static Task OnSuccess<T>(this Task<T> task, Func<T, IEnumerator> coroutine)
         {
             return task.OnSuccess(result => Task.Factory.StartNew(coroutine(result)));
         }

         /// <summary>
         /// After completing tcs from the outcome, AssertCompletion rethrows a fault or
         /// cancellation so the returned task fails too. tcs must not already be complete, as the
         /// SetException and SetCanceled calls inside TryCopyError throw on a completed source.
         /// </summary>
         public static Task ThenComplete(this Task task, TaskCompletionSource<object> tcs)
         {
             return task.OnComplete(t =>
             {
                 if (!tcs.TryCopyError(t))
                     tcs.TrySetResult(null);
                 t.AssertCompletion();
             });
         }

         /// <summary>
         /// Reading t.Result rethrows a fault or cancellation, so the returned task fails along
         /// with tcs.
         /// </summary>
         public static Task<T> ThenComplete<T>(this Task<T> task, TaskCompletionSource<T> tcs)
         {
             return task.OnComplete(t =>
             {
                 if (!tcs.TryCopyError(t))
                     tcs.TrySetResult(t.Result);
                 return t.Result;
             });
         }

         public static bool TryCopyError<T>(this TaskCompletionSource<T> tcs, Task t)
         {
             return tcs.TryCopyError(t, true);
         }

         /// <summary>
         /// The antecedent must be complete. Returns true once a fault or cancellation has been
         /// copied; false means t succeeded and the caller still has to set a result.
         /// </summary>
         private static bool TryCopyError<T>(this TaskCompletionSource<T> tcs, Task t, bool markErrorHandled)
         {
             if (!t.IsCompleted) throw new InvalidOperationException("Task is not completed");
             if (t.IsFaulted)
             {
                 tcs.SetException(t.GetError(markErrorHandled));
                 return true;
             }
             if (t.IsCanceled)
             {
                 tcs.SetCanceled();
                 return true;
             }
             return false;
         }

         /// <summary>
         /// Copies the full outcome; tcs must still be unset, since SetResult and the setters in
         /// TryCopyError throw otherwise.
         /// </summary>
         public static void TryCopyResult<T>(this TaskCompletionSource<T> tcs, Task<T> t)
         {
             if (!tcs.TryCopyError(t)) tcs.SetResult(t.Result);
         }

         public static void TryCopyResult(this TaskCompletionSource<object> tcs, Task t)
         {
             if (!tcs.TryCopyError(t)) tcs.SetResult(null);
         }

         /// <summary>
         /// timeOut below zero waits without a limit; a name adds Observe logging and prefixes the
         /// timeout message.
         /// </summary>
         public static IEnumerator ToEnumerator(this Task task, string name = null, float timeOut = -1, bool ignoreErrors = false)
         {
             Task toWait = timeOut < 0 ? task : task.TimeOut(TimeSpan.FromSeconds(timeOut), name == null ? "Timed out" : name + " Timed out");
             if (name != null) toWait = toWait.Observe(name);
             // Status values up to WaitingForChildrenToComplete are the unfinished ones. The task
             // is yielded for RunTaskCR to wait on, and the polling loop covers a plain Unity
             // coroutine, to which a Task is an ordinary value.
             if (toWait.Status <= TaskStatus.WaitingForChildrenToComplete)
             {
                 yield return toWait;
                 while (toWait.Status <= TaskStatus.WaitingForChildrenToComplete)
                 {
                     yield return null;
                 }
             }
             // Unless ignoreErrors is set, a fault or cancellation is rethrown from the
             // enumerator.
             if (!ignoreErrors) toWait.AssertCompletion();
         }

         public static TaskYieldInstruction ToYieldInstruction(this Task task)
         {
             return new TaskYieldInstruction(task);
         }

         public static TaskYieldInstruction<T> ToYieldInstruction<T>(this Task<T> task)
         {
             return new TaskYieldInstruction<T>(task);
         }

         /// <summary>
         /// seconds becomes a TimeSpan; a negative value waits on t with no limit.
         /// </summary>
         public static Task TimeOut(this Task t, float seconds, string message = null)
         {
             return Task.Factory.StartNew(TimeOutCR(t, TimeSpan.FromSeconds(seconds), message));
         }

         public static Task<T> TimeOut<T>(this Task<T> t, float seconds, string message = null)
         {
             // The typed form uses a completion source, so the result is set only by the inner
             // coroutine after t succeeds.
             return Task.Factory.StartNew<T>(tcs => TimeOutCR(tcs, t, TimeSpan.FromSeconds(seconds), message));
         }

         public static Task TimeOut(this Task t, TimeSpan duration, string message = null)
         {
             return Task.Factory.StartNew(TimeOutCR(t, duration, message));
         }

         /// <summary>
         /// Races t against a cancellable delay, which is canceled once either finishes. A win by
         /// the delay throws TimeoutException, which RunTaskCR records as a fault; otherwise
         /// AssertCompletion passes on t's outcome, so a canceled t gives a canceled result and a
         /// faulted t a fault.
         /// </summary>
         private static IEnumerator TimeOutCR(Task t, TimeSpan duration, string message)
         {
             if (duration < TimeSpan.Zero)
             {
                 yield return t.ToEnumerator();
                 yield break;
             }

             var cancellation = new CancellationTokenSource();
             Task timeout = Task.CompletedTask.Delayed((float)duration.TotalSeconds, cancellation.Token);
             Task<Task> any = Task.WhenAny(t, timeout);
             yield return any;
             cancellation.Cancel();
             if (any.Result == timeout)
             {
                 throw new TimeoutException(message ?? "Task timed out");
             }

             t.AssertCompletion();
         }

         /// <summary>
         /// The nested timeout enumerator runs first on the RunTaskCR stack; if it throws, the
         /// source faults and SetResult is never reached.
         /// </summary>
         private static IEnumerator TimeOutCR<T>(TaskCompletionSource<T> tcs, Task<T> t, TimeSpan duration, string message)
         {
             yield return TimeOutCR(t, duration, message);
             tcs.SetResult(t.Result);
         }
     }
 }
