/*
 * xUnit tests for task, coroutine, progress and tween helpers that run against a Unity frame loop.
 * Most tests pass their body to Engine.Run, advance game time with Engine.RunFor, Engine.RunUntil
 * or EngineLoop.Step, and then assert on task status, results, errors and values that callbacks
 * append to local lists. Host gives coroutines and transforms a GameObject to live on. Recorder
 * captures reported progress values in order. Forever is a coroutine that only ends when something
 * outside it stops it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>
/// An empty component whose only job is to give each test a MonoBehaviour and a transform to run
/// coroutines and tweens on.
/// </summary>
public class Host : MonoBehaviour
{
}

/// <summary>
/// Keeps every reported progress value in call order, so tests can compare the exact sequence
/// against an expected array.
/// </summary>
class Recorder : IProgress<float>
{
    /// <summary>
    /// Appended to directly by Report, which does not clamp, deduplicate or sort values.
    /// </summary>
    public readonly List<float> Values = new List<float>();

    public void Report(float value)
    {
        Values.Add(value);
    }
}

public class UnityTasksTests
{
    /// <summary>
    /// Each call creates a fresh GameObject named "host" that starts active, so tests can
    /// deactivate or parent one host without affecting the others.
    /// </summary>
    static Host NewHost()
    {
        return new GameObject("host").AddComponent<Host>();
    }

    /// <summary>
    /// Never finishes by itself, yielding once per frame. The tasks built on it can only end
    /// through cancellation, deactivation of their host or quitting.
    /// </summary>
    static IEnumerator Forever()
    {
        while (true)
        {
            yield return null;
        }
    }

    [Fact]
    public void MainThread_RunsWorkFromOtherThreadsDuringAFrame()
    {
        // The exception thrown in the first Execute must not reach the worker: worker.Wait() below
        // would rethrow it, and then the calls after it would never add to ranOn.
        Engine.Run(() =>
        {
            MainThreadHelper.Init();
            Assert.True(MainThreadHelper.IsOnMainThread);
            int mainThread = Environment.CurrentManagedThreadId;
            List<int> ranOn = new List<int>();
            Task worker = Task.Run(() =>
            {
                MainThreadHelper.Execute(() => throw new InvalidOperationException("thrown on the main thread"));
                MainThreadHelper.Execute(() => ranOn.Add(Environment.CurrentManagedThreadId));
                MainThreadHelper.ExecuteAsync(() => ranOn.Add(Environment.CurrentManagedThreadId)).Wait();
                Assert.True(MainThreadHelper.TryExecute(() => ranOn.Add(Environment.CurrentManagedThreadId)));
                Assert.True(MainThreadHelper.TryPost(() => ranOn.Add(Environment.CurrentManagedThreadId)));
            });
            // Four entries are expected because each of the four calls after the throwing one adds
            // exactly one thread id.
            Engine.RunUntil(() => worker.IsCompleted && ranOn.Count == 4);
            worker.Wait();
            Assert.All(ranOn, id => Assert.Equal(mainThread, id));

            // Work that posts more work leaves it for the next frame, so the frame ends
            int steps = 0;
            // Trace: calling Yielding runs the first iteration synchronously, so steps is 1. The
            // one Step runs the queued continuation, making steps 2, and that continuation queues
            // another one. The assertion of 2 shows this new item waits for the following frame.
            async Task Yielding()
            {
                for (int i = 0; i < 100; i++)
                {
                    steps++;
                    await Task.Yield();
                }
            }
            Task yielding = Yielding();
            EngineLoop.Step(0.02f);
            Assert.Equal(2, steps);
            // Lets the remaining iterations finish, so no continuation of this method is left
            // queued when the test ends.
            Engine.RunUntil(() => yielding.IsCompleted);
        });
    }

    [Fact]
    public void Coroutines_RunAsTasks()
    {
        Engine.Run(() =>
        {
            Host host = NewHost();
            List<string> log = new List<string>();
            // Logs its name only after waiting one frame, so each entry proves its coroutine was
            // resumed rather than just started.
            IEnumerator Inner(string name)
            {
                yield return null;
                log.Add(name);
            }
            IEnumerator Outer()
            {
                // Mixes a nested enumerator, a Task and a WaitForSeconds in one coroutine, so all
                // three kinds of yield value must be awaited before "outer" is logged.
                yield return Inner("nested");
                yield return Task.Delay(20);
                yield return new WaitForSeconds(0.1f);
                log.Add("outer");
            }
            Task run = host.RunTask(Outer());
            // The second argument delays the start. After 0.3 s the "delayed" entry must still be
            // missing, which rules out an immediate start for a 0.5 s delay.
            Task delayed = host.RunTask(Inner("delayed"), 0.5f);
            Task named = Inner("named").Run("named coroutine");
            Task factory = Task.Factory.StartNew(Inner("factory"));
            Task unwrapped = Task.FromResult(Inner("unwrapped")).Unwrap();
            // The continuation's name embeds the status of run, so the expected log entry
            // "continued after RanToCompletion" also checks that run had finished successfully
            // when the continuation started.
            Task continued = run.OnComplete(t => Inner("continued after " + t.Status));
            Engine.RunFor(0.3f);
            Assert.DoesNotContain("delayed", log);
            Engine.RunUntil(() => Task.WhenAll(run, delayed, named, factory, unwrapped, continued).IsCompleted);
            Assert.Equal(TaskStatus.RanToCompletion, Task.WhenAll(run, delayed, named, factory, unwrapped, continued).Status);
            // Filters out the entries from the other coroutines, whose order relative to these
            // three is not fixed. It checks that the nested coroutine logs before its parent and
            // that the continuation logs last.
            Assert.Equal(new[] { "nested", "outer", "continued after RanToCompletion" }, log.Where(s => s == "nested" || s == "outer" || s.StartsWith("continued")));
            Assert.Contains("delayed", log);
        });
    }

    [Fact]
    public void Coroutines_FaultCancelOrFailWithTheirObject()
    {
        Engine.Run(() =>
        {
            Host host = NewHost();
            IEnumerator Throw(Exception error)
            {
                yield return null;
                throw error;
            }
            Task faulted = host.RunTask(Throw(new InvalidOperationException("boom")));
            // An OperationCanceledException thrown inside the coroutine makes the task canceled
            // rather than faulted.
            Task canceled = host.RunTask(Throw(new OperationCanceledException()));
            CancellationTokenSource cancellation = new CancellationTokenSource();
            Task withCancellation = host.RunTask(Forever().WithCancellation(cancellation.Token));
            Host inactive = NewHost();
            // Deactivated before RunTask, so the task is expected to fail with an
            // InvalidOperationException instead of running.
            inactive.gameObject.SetActive(false);
            Task onInactive = inactive.RunTask(Forever());
            Host deactivated = NewHost();
            Task interrupted = deactivated.RunTask(Forever());

            Engine.RunFor(0.2f);
            cancellation.Cancel();
            // Deactivated while its coroutine is running. The task then faults with an error whose
            // message contains "inactive".
            deactivated.gameObject.SetActive(false);
            Engine.RunFor(0.2f);

            Assert.Equal("boom", faulted.GetError().Message);
            Assert.True(canceled.IsCanceled);
            Assert.True(withCancellation.IsCanceled);
            Assert.IsType<InvalidOperationException>(onInactive.GetError());
            Assert.Contains("inactive", interrupted.GetError().Message);

            // On quit, the objects that go away leave their tasks as they are
            Host quitting = NewHost();
            Task left = quitting.RunTask(Forever());
            EngineLoop.Quit();
            Assert.False(left.IsCompleted);
        });
    }

    [Fact]
    public void Continuations_PassTheResultOn()
    {
        Engine.Run(() =>
        {
            TaskCompletionSource<int> source = new TaskCompletionSource<int>();
            List<string> log = new List<string>();
            // OnSuccess maps the value (21 becomes 42), while Finally returns the source's own
            // value unchanged (21).
            Task<int> doubled = source.Task.OnSuccess(v => v * 2);
            Task<string> status = source.Task.OnComplete(t => "status " + t.Status);
            Task logged = source.Task.OnSuccess(v => log.Add("success " + v));
            Task<int> final = source.Task.Finally(() => log.Add("finally"));
            // No error occurs, so the OnError continuation is expected to end canceled rather than
            // complete.
            Task noError = ((Task)source.Task).OnError(e => log.Add("error"));
            TaskCompletionSource<int> copy = new TaskCompletionSource<int>();
            source.Task.ThenComplete(copy);
            source.SetResult(21);
            Engine.RunUntil(() => new Task[] { doubled, status, logged, final, noError, copy.Task }.All(t => t.IsCompleted));

            Assert.Equal(42, doubled.Result);
            Assert.Equal("status RanToCompletion", status.Result);
            Assert.Equal(21, final.Result);
            Assert.Equal(21, copy.Task.Result);
            // Sorted descending ("success 21" before "finally") so the comparison holds whichever
            // order the two continuations ran in.
            Assert.Equal(new[] { "success 21", "finally" }, log.OrderByDescending(s => s));
            Assert.True(noError.IsCanceled);
        });
    }

    [Fact]
    public void Continuations_HandleErrors()
    {
        Engine.Run(() =>
        {
            TaskCompletionSource<object> source = new TaskCompletionSource<object>();
            Exception handled = null;
            Task onError = source.Task.OnError<InvalidOperationException>(e => handled = e);
            // Handler for a type that does not match the error. Its task ends canceled and does
            // not overwrite handled.
            Task otherType = source.Task.OnError<TimeoutException>(e => handled = e);
            bool ranOnSuccess = false;
            // OnSuccess is skipped on a faulted source, and its task faults with the same
            // exception instance.
            Task skipped = source.Task.OnSuccess(() => ranOnSuccess = true);
            Task final = source.Task.Finally(t => Assert.True(t.IsFaulted));
            Task fallback = ((Task)source.Task).WithFallback(() => Task.CompletedTask);
            Task<int> canceled = Task.FromCanceled<int>(new CancellationToken(true));
            // Both Finally overloads on an already canceled task must leave the result canceled,
            // not completed.
            Task<int>[] canceledFinally = { canceled.Finally(() => { }), canceled.Finally(t => { }) };
            // The real error is wrapped in an AggregateException, so the assertions below show
            // that each helper unwraps it down to the inner InvalidOperationException.
            source.SetException(new AggregateException(new InvalidOperationException("boom")));
            Engine.RunUntil(() => new[] { onError, otherType, skipped, final, fallback }.Concat(canceledFinally).All(t => t.IsCompleted));

            Assert.Equal("boom", handled.Message);
            Assert.Equal(TaskStatus.RanToCompletion, onError.Status);
            Assert.True(otherType.IsCanceled);
            Assert.False(ranOnSuccess);
            Assert.Same(handled, skipped.GetError());
            Assert.Same(handled, final.GetError());
            Assert.Equal(TaskStatus.RanToCompletion, fallback.Status);
            Assert.All(canceledFinally, t => Assert.True(t.IsCanceled));
            Assert.Same(handled, Assert.Throws<InvalidOperationException>(() => source.Task.AssertCompletion()));
            // Unwrap goes through two levels of AggregateException and returns the innermost
            // exception itself.
            Assert.Same(handled, new AggregateException(new AggregateException(handled)).Unwrap());
            TaskCompletionSource<object> copy = new TaskCompletionSource<object>();
            copy.TryCopyResult(source.Task);
            Assert.Same(handled, copy.Task.GetError());
        });
    }

    [Fact]
    public void Timing_FollowsGameTime()
    {
        Engine.Run(() =>
        {
            Task delayed = Task.CompletedTask.Delayed(1f);
            Task minWait = Task.CompletedTask.WithMinWait(1f);
            Recorder recorder = new Recorder();
            // A 1 s delay reported in 4 steps gives 0.25, 0.5, 0.75 and 1, checked after 1.5 s of
            // game time.
            Task withProgress = UnityTasks.DelayWithProgress(1f, recorder, 4);
            Engine.RunFor(0.5f);
            // At 0.5 s none of the three 1 s waits may be done, even though the source task for
            // Delayed and WithMinWait is already complete.
            Assert.False(delayed.IsCompleted || minWait.IsCompleted || withProgress.IsCompleted);
            Engine.RunFor(1f);
            Assert.True(delayed.IsCompleted && minWait.IsCompleted && withProgress.IsCompleted);
            Assert.Equal(new[] { 0.25f, 0.5f, 0.75f, 1f }, recorder.Values);

            TaskCompletionSource<int> pending = new TaskCompletionSource<int>();
            TaskYieldInstruction<int> instruction = pending.Task.ToYieldInstruction();
            // Times out after 0.5 s of game time while pending stays unset. The yield instruction
            // and the coroutine keep waiting after that.
            Task<int> timedOut = pending.Task.TimeOut(0.5f);
            bool resumed = false;
            IEnumerator WaitForPending()
            {
                // Both the enumerator and the yield instruction block the coroutine until pending
                // completes, so resumed stays false until SetResult.
                yield return pending.Task.ToEnumerator();
                yield return instruction;
                resumed = true;
            }
            Task waiting = NewHost().RunTask(WaitForPending());
            Engine.RunFor(1f);
            Assert.IsType<TimeoutException>(timedOut.GetError());
            Assert.True(instruction.keepWaiting);
            Assert.False(resumed);
            pending.SetResult(7);
            Engine.RunUntil(() => waiting.IsCompleted);
            Assert.True(resumed);
            Assert.Equal(7, instruction.result);
        });
    }

    [Fact]
    public void Observe_LogsByModeAndPassesTheResultOn()
    {
        Engine.Run(() =>
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Redirects console output so the log text can be checked. The finally block restores
            // the real writer even if an assertion fails.
            Console.SetOut(output);
            try
            {
                TaskCompletionSource<int> ok = new TaskCompletionSource<int>();
                TaskCompletionSource<int> quiet = new TaskCompletionSource<int>();
                TaskCompletionSource<int> bad = new TaskCompletionSource<int>();
                Task<int> observed = ok.Task.Observe("ok task");
                Task<int> quietObserved = quiet.Task.Observe("quiet task", TaskObserver.LogMode.OnlyFailures);
                Task<int> failed = bad.Task.Observe("bad task", TaskObserver.LogMode.OnlyFailures);
                ok.SetResult(5);
                quiet.SetResult(6);
                bad.SetException(new InvalidOperationException("boom"));
                Engine.RunUntil(() => observed.IsCompleted && quietObserved.IsCompleted && failed.IsCompleted);
                Assert.Equal(5, observed.Result);
                Assert.Equal(6, quietObserved.Result);
                Assert.Equal("boom", failed.GetError().Message);
            }
            finally
            {
                Console.SetOut(console);
            }
            string log = output.ToString();
            // Default mode logs the task at start ("WaitingForActivation") and again at completion
            // with its result.
            Assert.Contains("ok task WaitingForActivation", log);
            Assert.Contains("ok task Completed: RanToCompletion - 5", log);
            // OnlyFailures mode writes nothing for a task that succeeds.
            Assert.DoesNotContain("quiet task", log);
            Assert.Contains("Error: bad task Completed: Faulted - System.InvalidOperationException: boom", log);
        });
    }

    [Fact]
    public void Progress_IsConvertedSplitAndTracked()
    {
        Engine.Run(() =>
        {
            ((Progress<float>)null).Report(0.5f);
            Recorder recorder = new Recorder();
            // Trace: Convert turns 5 into 5 / 10 = 0.5 before it reaches the recorder.
            recorder.Convert<float, int>(i => i / 10f).Report(5);
            // Interval maps 0.5 into the range 0.2 to 0.4, giving 0.2 + 0.5 × 0.2 = 0.3.
            recorder.Interval(0.2f, 0.4f).Report(0.5f);
            Progress<float>[] quarters = recorder.Split(4);
            // A single float weight produces two parts, as the length assertion below expects.
            Progress<float>[] uneven = new Recorder().Split(0.3f);
            Recorder whole = new Recorder();
            whole.Split(1)[0].Report(1);
            Assert.Equal(4, quarters.Length);
            Assert.Equal(2, uneven.Length);
            // Reports from the parts add up. The first quarter full gives 0.25. Then the fourth
            // quarter at half adds 0.125, giving 0.375.
            quarters[0].Report(1);
            quarters[3].Report(0.5f);
            // Advances a frame before reading recorder.Values.
            Engine.RunFor(0.1f);
            Assert.Equal(new[] { 0.5f, 0.3f, 0.25f, 0.375f }, recorder.Values);
            Assert.Equal(new[] { 1f }, whole.Values);

            Recorder auto = new Recorder();
            // Reports rise over 0.5 s of game time until they reach 1.
            Task autoReport = auto.AutoReport(0.5f);
            string file = Path.GetTempFileName();
            Recorder tracked = new Recorder();
            // Tracks a GET request for a local temp file, so it completes without network access.
            // The wait below requires its final report to be 1.
            IDisposable tracking = tracked.Track(new UnityWebRequest(new Uri(file).AbsoluteUri, "GET").SendWebRequest());
            // A null progress target must still give a task that runs to completion.
            Task noProgress = ((IProgress<float>)null).AutoReport(0.5f);
            Engine.RunUntil(() => autoReport.IsCompleted && noProgress.IsCompleted && tracked.Values.LastOrDefault() == 1);
            tracking.Dispose();
            Assert.Equal(TaskStatus.RanToCompletion, noProgress.Status);

            // Tracking whose result is dropped, not disposed, goes on to the end: here a request
            // that waits on a listener until it stops
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Recorder dropped = new Recorder();
            // The IDisposable that Track returns is thrown away here, so nothing holds or disposes
            // it.
            void TrackAndDrop() => dropped.Track(new UnityWebRequest("http://" + listener.LocalEndpoint, "GET").SendWebRequest());
            TrackAndDrop();
            // Forces a collection and runs finalizers before any frames run, so the discarded
            // tracking object has every chance to be collected while the request is still waiting.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Engine.RunFor(0.2f);
            // Stopping the listener is what lets the request end, after which progress must still
            // reach 1.
            listener.Stop();
            Engine.RunUntil(() => dropped.Values.LastOrDefault() == 1, 5);
            // The first report takes the last frame's 0.1 s, a fifth of the 0.5 s
            Assert.Equal(0.2f, auto.Values.First(), 3);
            // Comparing with the sorted copy shows the values never go down.
            Assert.Equal(auto.Values.OrderBy(v => v), auto.Values);
            Assert.True(auto.Values.Count > 2);
            Assert.Equal(1, auto.Values.Last());
        });
    }

    [Fact]
    public void Tweens_ReachTheirTargets()
    {
        Engine.Run(() =>
        {
            Host host = NewHost();
            Host child = NewHost();
            // The parent starts at x = 10, so the child's local move and the parent's world move
            // are tested while the child sits under a moved parent.
            host.transform.position = new Vector3(10, 0, 0);
            child.transform.SetParent(host.transform);
            CanvasGroup group = host.gameObject.AddComponent<CanvasGroup>();
            Quaternion quarterTurn = Quaternion.Euler(0, 0, 90);
            Task[] tweens =
            {
                group.AnimateAlphaAsync(0, 1f),
                host.RotateTo(quarterTurn, 1f),
                host.MoveTo(new Vector3(0, 5, 0), 1f),
                child.LocalMoveTo(new Vector3(1, 0, 0), 1f),
                child.LocalScaleTo(new Vector3(2, 2, 2), 1f),
            };
            Engine.RunFor(0.5f);
            // Halfway through a 1 s fade from the default alpha of 1 to 0, alpha must be strictly
            // between the two ends, not at one of them.
            Assert.InRange(group.alpha, 0.2f, 0.8f);
            // Halfway from (10,0,0) to (0,5,0), y must be between 1 and 4.
            Assert.InRange(host.transform.position.y, 1f, 4f);
            Engine.RunUntil(() => tweens.All(t => t.IsCompleted));
            Assert.Equal(0, group.alpha);
            // A rotation about z only has x and y at zero, so checking z and w to 5 decimals is
            // enough to confirm the quarter turn.
            Assert.Equal(quarterTurn.z, host.transform.rotation.z, 5);
            Assert.Equal(quarterTurn.w, host.transform.rotation.w, 5);
            Assert.Equal(new Vector3(0, 5, 0), host.transform.position);
            Assert.Equal(new Vector3(1, 0, 0), child.transform.localPosition);
            Assert.Equal(new Vector3(2, 2, 2), child.transform.localScale);

            List<float> values = new List<float>();
            // The curve goes from 0 to 10, so values above 1 are reported while it runs. The final
            // value reported is still exactly 1.
            Task curved = AnimationExtensions.Interpolate(values.Add, 0.5f, new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 10)));
            Engine.RunUntil(() => curved.IsCompleted);
            Assert.True(values.Max() > 1);
            Assert.Equal(1, values.Last());
            values.Clear();
            // With a duration of 0 the task is already complete when it returns, having reported 1
            // once.
            Assert.True(AnimationExtensions.Interpolate(values.Add, 0).IsCompleted);
            Assert.Equal(new[] { 1f }, values);
        });
    }

    [Fact]
    public void Tweens_StopWhenCanceled()
    {
        Engine.Run(() =>
        {
            Host host = NewHost();
            CancellationTokenSource cancellation = new CancellationTokenSource();
            Task move = host.MoveTo(new Vector3(10, 0, 0), 1f, null, cancellation.Token);
            Engine.RunFor(0.3f);
            cancellation.Cancel();
            // Position read right after cancel. It must not change over the next 0.3 s.
            Vector3 stopped = host.transform.position;
            Engine.RunFor(0.3f);
            Assert.True(move.IsCanceled);
            Assert.Equal(stopped, host.transform.position);
            // After 0.3 s of a 1 s move from 0 to 10, x is partway along, which shows the move did
            // not jump to either end.
            Assert.InRange(stopped.x, 1f, 9f);
        });
    }

    [Fact]
    public void TimeValues_BecomeTimeSpans()
    {
        // Runs outside Engine.Run, because these conversions do not depend on any frame.
        Assert.Equal(TimeSpan.FromMilliseconds(250), 250.AsMilliseconds());
        Assert.Equal(TimeSpan.FromSeconds(2), 2.AsSeconds());
        Assert.Equal(TimeSpan.FromSeconds(0.5), 0.5f.AsSeconds());
        // A double argument keeps fractional milliseconds: 1.5 stays 1.5 ms and is not rounded.
        Assert.Equal(TimeSpan.FromMilliseconds(1.5), 1.5.AsMilliseconds());
    }
}
