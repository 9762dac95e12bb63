using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Progress = System.Progress<float>;

namespace System.Threading.Tasks
{
    [System.Diagnostics.DebuggerStepThrough]
    public static class TaskObserver
    {
        /// <summary>
        /// Chooses which of a task's lifecycle events are logged.
        /// </summary>
        public enum LogMode
        {
            /// <summary>
            /// Uses the global settings
            /// </summary>
            Default,
            
            /// <summary>
            /// Logs when the action starts and finishes
            /// </summary>
            Completion,

            /// <summary>
            /// Only logs faults during the task
            /// </summary>
            OnlyFailures
        }

        [System.Diagnostics.DebuggerHidden]
        internal static void LogTaskStatus(string name, TaskStatus status)
        {
            Console.WriteLine("{0} {1}", name, status);
        }

        #region Observe
        /// <summary>
        /// Watch this task in the editor and shows a message about task completion state.
        /// Cannot log result since it it unknown.
        /// </summary>
        /// <param name="name">Name of the task used in the logs</param>
        [System.Diagnostics.DebuggerHidden]
        public static Task Observe(this Task task, string name, LogMode mode = LogMode.Default, Progress progress = null)
        {
            // Log Info
            if(!task.IsCompleted && mode != LogMode.OnlyFailures)
                LogTaskStatus(name, task.Status);

            // Create proxy task
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();

            // Log result
            task.OnComplete(t =>
            {
                // Report progress
                if(progress != null)
                    progress.Report(1);

                // Log info
                if(mode != LogMode.OnlyFailures || t.Status != TaskStatus.RanToCompletion)
                    LogTaskResult(t, name);

                // Copy result
                tcs.TryCopyResult(t);
            });

            // The returned proxy completes only after logging and progress reporting, so code that
            // awaits it sees the logs first.
            return tcs.Task;
        }

        /// <summary>
        /// Watch this task in the editor and shows a message about task completion.
        /// </summary>
        /// <param name="name">Name of the task used in the logs</param>
        [System.Diagnostics.DebuggerHidden]
        public static Task<T> Observe<T>(this Task<T> task, string name, LogMode mode = LogMode.Default, Progress progress = null, Func<T, string> formatResult = null)
        {
            // Log Info
            if(!task.IsCompleted && mode != LogMode.OnlyFailures)
                LogTaskStatus(name, task.Status);

            // Create proxy task
            var tcs = new TaskCompletionSource<T>();

            // Log result
            task.OnComplete(t =>
            {
                // Report progress
                if(progress != null)
                    progress.Report(1);

                // Log info
                if(mode != LogMode.OnlyFailures || t.Status != TaskStatus.RanToCompletion)
                    LogTaskResult(t, t.Status == TaskStatus.RanToCompletion ? t.Result : default(T), name, formatResult);

                // Copy result
                tcs.TryCopyResult(t);
            });

            return tcs.Task;
        }

        [System.Diagnostics.DebuggerHidden]
        private static void LogTaskResult<T>(Task task, T result, string name, Func<T, string> formatResult = null)
        {
            string message = string.Format("{0} Completed: {1}", name, task.Status);

            // Errors
            if(task.IsFaulted)
            {
                // Faults go to the Unity error log and cancellations to the warning log, while
                // successes go only to the console.
                Debug.LogErrorFormat("{0} - {1}", message, task.GetError());
                return;
            }

            if(task.IsCanceled)
            {
                Debug.LogWarningFormat("{0} - {1}", message, task.GetError());
                return;
            }

            // Succesful, print result
            string resultText = task.Status == TaskStatus.RanToCompletion
                ? (formatResult == null ? Convert.ToString(result) : formatResult(result))
                : string.Empty;

            // An empty formatted result drops the separator, so no trailing dash is logged.
            string line = resultText.Length > 0 ? " - " + resultText : "";
            Console.WriteLine(message + line);
        }

        [System.Diagnostics.DebuggerHidden]
        private static void LogTaskResult(Task task, string name)
        {
            LogTaskResult<object>(task, null, name);
        }
        #endregion
    }
}
