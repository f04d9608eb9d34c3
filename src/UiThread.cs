using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OutlookGoogleCalendarSync.Helpers
{
    /// <summary>
    /// Runs delegates on the thread that created this object, which must be Outlook's UI thread.
    /// </summary>
    internal sealed class UiThread
    {
        private readonly Control _marshal = new Control();

        public UiThread()
        {
            // Reading Handle creates the window on this thread; BeginInvoke posts to its queue.
            _ = _marshal.Handle;
        }

        public Task InvokeAsync(Action action, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync<object>(() =>
            {
                action();
                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// A token cancelled before the delegate gets its turn cancels the task and the delegate
        /// never runs.
        /// </summary>
        public Task<T> InvokeAsync<T>(Func<T> function, CancellationToken cancellationToken = default(CancellationToken))
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _marshal.BeginInvoke((Action)(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetCanceled(cancellationToken);
                    return;
                }
                try { completion.TrySetResult(function()); }
                catch (Exception exception) { completion.TrySetException(exception); }
            }));
            return completion.Task;
        }
    }
}
