using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace MediaController.Processing.FFmpeg
{
    /// <summary>
    /// One asynchronous lock per FFmpegOperationType, so FFmpeg work of one kind runs one at a time
    /// across parallel workers.
    /// </summary>
    public static class FFmpegConcurrency
    {
        private static readonly ConcurrentDictionary<FFmpegOperationType, SemaphoreSlim> _locks = new();

        /// <summary>
        /// The lock types the current async flow already holds, as bit flags. An operation that
        /// holds a lock and calls another method taking the same lock (for example the single-pass
        /// extraction creating its mixes) runs straight through instead of waiting on itself.
        /// </summary>
        private static readonly AsyncLocal<int> _heldLocks = new();

        /// <summary>
        /// Runs operation while holding the lock of operationType and returns its result. The lock
        /// is released when the operation completes or throws.
        /// </summary>
        public static async Task<T> ExecuteWithLockAsync<T>(FFmpegOperationType operationType, Func<Task<T>> operation)
        {
            int flag = 1 << (int)operationType;
            if ((_heldLocks.Value & flag) != 0)
            {
                return await operation();
            }

            var gate = _locks.GetOrAdd(operationType, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync();
            try
            {
                // Set inside this async method, so the flag flows into the operation and is gone
                // again for the caller once this method returns.
                _heldLocks.Value |= flag;
                return await operation();
            }
            finally
            {
                _heldLocks.Value &= ~flag;
                gate.Release();
            }
        }

        /// <summary>
        /// Disposes the locks; a later call creates fresh ones. Call only when no operation runs.
        /// </summary>
        public static void Cleanup()
        {
            foreach (var type in _locks.Keys)
            {
                if (_locks.TryRemove(type, out var gate))
                {
                    gate.Dispose();
                }
            }
        }
    }
}
