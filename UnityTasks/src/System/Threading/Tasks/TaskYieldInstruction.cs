using System;
using System.Threading.Tasks;
using UnityEngine;

namespace System.Threading.Tasks
{
    /// <summary>
    /// CustomYieldInstruction used to easily yield the current coroutine until a task is completed.
    /// A simple way to use tasks within coroutines.
    /// </summary>
    public class TaskYieldInstruction : CustomYieldInstruction
    {
        private Task task;

        public TaskYieldInstruction(Task task)
        {
            // The task is required because every property reads it.
            if(task == null) throw new ArgumentNullException("task");
            this.task = task;
        }

        /// <summary>
        /// The coroutine resumes in the frame after the task completes, whatever its final status.
        /// </summary>
        public override bool keepWaiting { get { return !isDone; } }
        public TaskStatus status { get { return task.Status; } }
        public Exception error { get { return task.GetError(); } }
        public bool isCanceled { get { return task.IsCanceled; } }
        public bool isDone { get { return task.IsCompleted; } }
    }

    /// <summary>
    /// CustomYieldInstruction used to easily yield the current coroutine until a task is completed.
    /// A simple way to use tasks within coroutines.
    /// </summary>
    public class TaskYieldInstruction<T> : TaskYieldInstruction
    {
        private Task<T> task;

        public TaskYieldInstruction(Task<T> task)
            : base(task)
        {
            // The typed task is kept separately so result can be read without a cast.
            if(task == null) throw new ArgumentNullException("task");
            this.task = task;
        }

        /// <summary>
        /// Reading result before completion blocks the main thread, and reading it after a fault or
        /// cancellation throws.
        /// </summary>
        public T result { get { return task.Result; } }
    }
}
