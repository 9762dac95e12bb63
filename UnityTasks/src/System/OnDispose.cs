/*
 * Wraps a Handler in an IDisposable: Dispose(bool) clears the field before calling it, so a later
 * Dispose or finalizer finds nothing to run. IDisposable.Dispose passes true and suppresses
 * finalization, and the finalizer passes false. Handler exceptions are logged, not rethrown.
 * DisposeAll ignores the flag and disposes each item in order, and one that throws stops the rest.
 */
using System;
using UnityEngine;

namespace System
{
    /// <summary>
    /// Simple IDisposable that runs an action when disposed
    /// </summary>
    internal class OnDispose : IDisposable
    {
        /// <summary>
        /// Ignore is a null reference, not an instance.
        /// </summary>
        public static readonly OnDispose Ignore = null;

        public static IDisposable Fire(Handler action)
        {
            return new OnDispose(action);
        }

        public static IDisposable DisposeAll(params IDisposable[] disposables)
        {
            return new OnDispose(d =>
            {
                foreach (IDisposable disposable in disposables)
                    disposable.Dispose();
            });
        }

        #region Handler
        public delegate void Handler(bool disposing);

        private OnDispose(Handler action)
        {
            this.action = action;
        }

        private Handler action;
        
        protected virtual void Dispose(bool disposing)
        {
            Handler handler = action;
            action = null;
            try
            {
                if (handler != null)
                    handler(disposing);
            }
            catch (Exception ex)
            {
                Debug.LogErrorFormat("Error during OnDispose handler.\n{0}", ex);
            }
        }

        ~OnDispose()
        {
            Dispose(false);
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
