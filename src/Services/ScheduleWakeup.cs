/*
 * Lets one caller wake waiters early. WaitAsync yields true on Signal, false once the timeout
 * passes, and throws when its token is cancelled. Signal swaps in a fresh TaskCompletionSource
 * under the lock and completes the old one. Each signal therefore wakes only waiters that started
 * before it, and a signal is not remembered for later waits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ESP32_Controller.Services
{
    public sealed class ScheduleWakeup : IScheduleWakeup
    {
        private readonly object _lock = new();
        private TaskCompletionSource<bool> _tcs = CreateTcs();

        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting waiters from running inline on the thread
        /// that calls Signal.
        /// </summary>
        private static TaskCompletionSource<bool> CreateTcs() =>
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> currentTcs;
            lock (_lock)
            {
                currentTcs = _tcs;
            }

            var delayTask = Task.Delay(timeout, cancellationToken);

            return WaitInternalAsync(currentTcs.Task, delayTask, cancellationToken);
        }

        private static async Task<bool> WaitInternalAsync(Task signaledTask, Task delayTask, CancellationToken cancellationToken)
        {
            var completed = await Task.WhenAny(signaledTask, delayTask).ConfigureAwait(false);
            if (completed == signaledTask)
            {
                return true;
            }

            // The delay can only end cancelled through the token, so this check separates
            // cancellation from a plain timeout.
            if (delayTask.IsCanceled && cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            return false;
        }

        public void Signal()
        {
            TaskCompletionSource<bool> oldTcs;
            lock (_lock)
            {
                oldTcs = _tcs;
                _tcs = CreateTcs();
            }

            try { oldTcs.TrySetResult(true); } catch { }
        }
    }
}
