using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNo
{
    /// <summary>
    /// Admits range downloads process-wide. The number of parallel transfers halves when a
    /// server reports congestion and grows by one for every 8 MiB received without trouble, so
    /// the downloaders back off together instead of each retrying at full width.
    /// </summary>
    internal static class Transfers
    {
        private const int MinimumSlots = 1;
        private const int MaximumSlots = 32;
        private const long GrowthBytes = 8L * 1024 * 1024;

        private static readonly object Gate = new object();
        private static readonly Queue<TaskCompletionSource<IDisposable>> Waiting = new Queue<TaskCompletionSource<IDisposable>>();
        private static int limit = 8;
        private static int active;
        private static long receivedSinceChange;

        /// <summary>Waits for a transfer slot; disposing the result frees it.</summary>
        internal static async Task<IDisposable> EnterAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            TaskCompletionSource<IDisposable> waiter;
            lock (Gate)
            {
                // Every change that frees a slot pumps the queue, so a free slot here means nobody
                // waits before this caller and it is taken at once.
                if (active < limit)
                {
                    active++;
                    return new Slot();
                }
                waiter = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
                Waiting.Enqueue(waiter);
            }
            // A cancelled waiter stays queued; Pump skips it because its task is already done.
            using (token.Register(() => waiter.TrySetCanceled(token)))
                return await waiter.Task.ConfigureAwait(false);
        }

        internal static void Received(long bytes)
        {
            if (bytes <= 0) return;
            lock (Gate)
            {
                receivedSinceChange += bytes;
                if (receivedSinceChange < GrowthBytes) return;
                receivedSinceChange = 0;
                if (limit < MaximumSlots) limit++;
                Pump();
            }
        }

        /// <summary>A failed or refused range: fewer transfers run until data flows again.</summary>
        internal static void Congested()
        {
            lock (Gate)
            {
                limit = Math.Max(MinimumSlots, limit / 2);
                receivedSinceChange = 0;
            }
        }

        private static void Pump()
        {
            while (active < limit && Waiting.Count > 0)
            {
                // Only a waiter that is still waiting takes the slot.
                if (Waiting.Dequeue().TrySetResult(new Slot())) active++;
            }
        }

        private static void Leave()
        {
            lock (Gate)
            {
                active--;
                Pump();
            }
        }

        private sealed class Slot : IDisposable
        {
            private int disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) == 0) Leave();
            }
        }
    }
}
