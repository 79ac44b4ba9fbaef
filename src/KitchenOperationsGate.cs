using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// Serializes access to kitchen state: commands run one at a time, and no query runs while a
    /// command does, because both wait on the same semaphore.
    /// </summary>
    internal sealed class KitchenOperationsGate : IDisposable
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public Task<T> CommandAsync<T>(Func<T> command) => RunAsync(command);

        public Task<T> QueryAsync<T>(Func<T> query) => RunAsync(query);

        private async Task<T> RunAsync<T>(Func<T> operation)
        {
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return operation();
            }
            finally
            {
                semaphore.Release();
            }
        }

        public void Dispose()
        {
            semaphore.Dispose();
        }
    }
}
