// Stand-in helper for Windows.Foundation: an IAsyncOperation<TResult> carried by a .NET task.
using System.Threading.Tasks;

namespace Windows.Foundation
{
    internal sealed class TaskAsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public TaskAsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        public Task<TResult> Task { get; }

        public TResult GetResults() => Task.GetAwaiter().GetResult();
    }
}
