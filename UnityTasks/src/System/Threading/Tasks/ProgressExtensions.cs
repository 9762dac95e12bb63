using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Progress = System.Progress<float>;

namespace System.Threading.Tasks
{
    public static class ProgressExtensions
    {
        private class ProgressAction<T> : IProgress<T>
        {
            private Action<T> onProgress;

            public ProgressAction(Action<T> onProgress)
            {
                this.onProgress = onProgress;
            }

            /// <summary>
            /// A null action turns reporting into a no-op.
            /// </summary>
            public void Report(T value)
            {
                if(onProgress != null)
                    onProgress(value);
            }
        }

        /// <summary>
        /// Creates a IProgress from an action
        /// </summary>
        /// <typeparam name="T">Type of value when reporting progress</typeparam>
        /// <param name="onProgress">The action that is called on 'OnProgress'</param>
        private static IProgress<T> Create<T>(Action<T> onProgress)
        {
            return new ProgressAction<T>(onProgress);
        }

        #region Helpers
        /// <summary>
        /// Wrapper that allows to call Report() on a null value without exceptions being thrown.
        /// </summary>
        public static void Report(this Progress progress, float value) 
        {
            
            // Reports through the interface so it does not recurse into this extension method.
            if (progress == null) return;
            ((IProgress<float>)progress).Report(value);
        }
        #endregion

        #region AutoReport
        /// <summary>
        /// Waits asynchronously using the desired timing
        /// and reports the progress of the wait.
        /// </summary>
        /// <param name="progress">Optional progress handler, accepting values from 0 to 1</param>
        /// <param name="duration">Duration of the wait in seconds</param>
        public static Task AutoReport(this IProgress<float> progress, TimeSpan duration, CancellationToken cancellation = default)
        {
            return progress.AutoReport((float)duration.TotalSeconds, cancellation);
        }

        /// <summary>
        /// <see cref="AutoReport(IProgress{float}, TimeSpan, CancellationToken)"/>
        /// </summary>
        /// <param name="duration">Duration of the wait in seconds</param>
        public static Task AutoReport(this IProgress<float> progress, float duration, CancellationToken cancellation = default)
        {
            // Progress is reported on the main thread each frame from 0 toward 1 and finally 1; with
            // no handler it only waits.
            return AnimationExtensions.Interpolate((progress ?? Create<float>(null)).Report, duration, null, cancellation);
        }

        private static System.Collections.IEnumerator AutoReportCR(IProgress<float> progress, float duration)
        {
            for (float f = 0; f < duration; f += Time.deltaTime)
            {
                progress.Report(f / duration);
                yield return null;
            }
        }
        #endregion

        #region Progress Maneuvering
        /// <summary>
        /// Converts one type of progress to another
        /// </summary>
        /// <param name="selector">Used to convert from V to T</param>
        public static IProgress<T> Convert<V, T>(this IProgress<V> progress, Func<T, V> selector)
        {
            // Null in gives null out, so chained conversions on a missing handler stay null.
            return progress == null
                ? null : Create<T>(t => progress.Report(selector(t)));
        }

        /// <summary>
        /// Convert a progress action of 0 to 1 to more specific start and end
        /// </summary>
        /// <param name="start">Start point, eg 0.2f</param>
        /// <param name="end">End point, eg 0.8f</param>
        public static IProgress<float> Interval(this IProgress<float> progress, float start, float end)
        {
            // Maps 0..1 into start..end. Example: start 0.2 and end 0.8 turn 0.5 into 0.5.
            return progress == null
                ? null : Create<float>(v => progress.Report(start + (end - start) * v));
        }

        /// <summary>
        /// Splits a progress into roughly equally spaced parts
        /// </summary>
        /// <param name="parts">Number of parts to split the progress in</param>
        public static Progress[] Split(this IProgress<float> progress, int parts)
        {
            // Zero or negative parts are rejected.
            if(parts <= 0) throw new ArgumentOutOfRangeException("parts");

            float size = 1f / parts;
            // The inner points run from 2*size to (parts-1)*size, and size itself is the first
            // point. Example: 4 parts gives point 0.25 with extra points 0.5 and 0.75; one part
            // gives point 1, so its first progress covers it all.
            float[] splits = Enumerable.Range(2, Math.Max(0, parts - 2)).Select(i => size * i).ToArray();
            return progress.Split(size, splits);
        }

        /// <summary>
        /// Splits a progress into uneven parts based on supplied points.
        /// Just add a single point to split exactly in 2.
        /// </summary>
        /// <param name="point">The point at which we split the progress, in 0 to 1</param>
        /// <param name="additionalSplit">More split points, each starting point is the last end point, ending at 1</param>
        public static Progress[] Split(this IProgress<float> progress, float point, params float[] additionalSplit)
        {
            // Without a handler the array length is still correct, but every entry is null.
            if(progress == null)
                return new Progress[additionalSplit.Length + 2];

            float completion = 0;
            List<Progress> result = new List<Progress>();

            // Initial point
            float lastV1 = 0;
            // Progress<float> invokes the callback on the context captured when it is built, so
            // all parts should be built on the thread whose context should receive the reports.
            Progress first = new Progress(v =>
            {
                // Each part adds only the change since its own last report, scaled by its share,
                // so the parts can report in any order and the total still adds up. Reporting a
                // lower value subtracts from the total.
                completion += point * (v - lastV1);
                lastV1 = v;
                progress.Report(completion);
            });
            result.Add(first);

            // Additional points
            float lastPoint = point;
            foreach(float p in additionalSplit)
            {
                float start = lastPoint;
                float end = p;
                float range = end - start;

                float lastV = 0;
                Progress additional = new Progress(v =>
                {
                    completion += range * (v - lastV);
                    lastV = v;
                    progress.Report(completion);
                });
                result.Add(additional);
                lastPoint = p;
            }

            // Final point
            float lastV2 = 0;
            Progress last = new Progress(v =>
            {
                // The last part covers from the last split point to 1, so full reports on every
                // part add up to 1.
                completion += (1 - lastPoint) * (v - lastV2);
                lastV2 = v;
                progress.Report(completion);
            });
            result.Add(last);

            return result.ToArray();
        }
        #endregion

        #region AsyncOperation
        /// <summary>
        /// Tracks the progress of the given AsyncOperation using the given progress handler.
        /// Dispose of the result to stop tracking.
        /// </summary>
        public static IDisposable Track(this IProgress<float> progress, AsyncOperation operation)
        {
            // Disposing the result only cancels the source; the coroutine sees this at its next
            // frame and stops without reporting 1. A result that is dropped and finalized
            // cancels nothing.
            CancellationTokenSource cancelSource = new CancellationTokenSource();
            UnityTasks.StartNew(Task.Factory, TrackProgress(progress, operation, cancelSource.Token));
            return OnDispose.Fire(disposing => { if(disposing) cancelSource.Cancel(); });
        }

        private static System.Collections.IEnumerator TrackProgress(IProgress<float> progress, AsyncOperation operation, CancellationToken cancellation)
        {
            float lastProgress = 0;
            do
            {
                if(cancellation.IsCancellationRequested)
                    yield break;

                // Yields before the first read, so the first report comes a frame after tracking
                // starts.
                yield return null;

                // Only report progress when we have new information
                if (progress != null && operation.progress != lastProgress)
                {
                    lastProgress = operation.progress;
                    progress.Report(operation.progress);
                }
            }
            while (!operation.isDone);

            // Maximum progress on complete
            if(progress != null)
                progress.Report(1);
        }
        #endregion
    }
}
