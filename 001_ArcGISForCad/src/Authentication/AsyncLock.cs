/*
 * An awaitable mutual-exclusion lock, used as using (await x.LockAsync()). LockAsync waits on a
 * one-slot SemaphoreSlim and yields a single Releaser, created up front, whose Dispose frees the
 * slot. The lock is not reentrant: awaiting it again while holding it waits forever.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ArcGISForCad.Authentication
{
    internal sealed class AsyncLock
    {
        #region Private Fields

        private readonly Task<IDisposable> _lockReleaser;
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        #endregion Private Fields

        #region Public Constructors

        public AsyncLock()
        {
            this._lockReleaser = Task.FromResult((IDisposable)new Releaser(this));
        }

        #endregion Public Constructors

        #region Public Methods

        public Task<IDisposable> LockAsync()
        {
            var wait = this._semaphore.WaitAsync();
            if (wait.IsCompleted)
            {
                // A free slot makes the wait complete synchronously, so the cached completed task
                // is returned without a continuation.
                return this._lockReleaser;
            }

            // Otherwise the releaser is handed out once the wait finishes, on the thread that
            // completes it.
            return wait.ContinueWith(
                (_, state) => (IDisposable)state,
                this._lockReleaser.Result,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        #endregion Public Methods

        #region Private Classes

        private sealed class Releaser : IDisposable
        {
            #region Private Fields

            private readonly AsyncLock _toRelease;

            #endregion Private Fields

            #region Internal Constructors

            internal Releaser(AsyncLock toRelease)
            {
                this._toRelease = toRelease;
            }

            #endregion Internal Constructors

            #region Public Methods

            /// <summary>
            /// Dispose exactly once per acquisition. A second Release with the count already at its
            /// maximum of 1 throws SemaphoreFullException.
            /// </summary>
            public void Dispose()
            {
                this._toRelease._semaphore.Release();
            }

            #endregion Public Methods
        }

        #endregion Private Classes
    }
}
