/*
 * Tracks one open transaction at a time with a flag and a single-slot semaphore. Opening sets the
 * flag and takes the slot, committing clears the flag and frees the slot, and waiters can block
 * until the slot is free again.
 */
namespace Oblanor.Storage.Index.Provider
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Lucene.Net.Documents;

    internal class LuceneTransaction
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        private int transaction;

        public LuceneTransaction()
        {
        }
        
        public bool HasOpenTransaction
        {
            get
            {
                return this.transaction != 0;
            }
        }

        public void OpenTransaction()
        {
            // Only the 0 to 1 change takes the semaphore, so opening twice without a commit does
            // not block or nest.
            if (Interlocked.CompareExchange(ref transaction, 1, 0) == 0)
            {
                semaphore.Wait();
            }
        }

        public void CommitTransaction()
        {
            // Only the 1 to 0 change releases, so a commit with nothing open does nothing.
            if (1 == Interlocked.CompareExchange(ref this.transaction, 0, 1))
            {
                semaphore.Release();
            }
        }

        public async Task WaitForCommitAsync(TimeSpan timeout)
        {
            if (this.semaphore.CurrentCount == 0)
            {
                // The slot is freed again right after it is acquired, so waiting never holds the
                // transaction open itself.
                if (await this.semaphore.WaitAsync(timeout))
                {
                    this.semaphore.Release();
                }
                else if (this.transaction != 0)
                {
                    throw new TimeoutException();
                }
            }
        }
    }
}
