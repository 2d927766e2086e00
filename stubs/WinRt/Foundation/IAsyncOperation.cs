// Stand-in for Windows.Foundation.IAsyncOperation<TResult>: a running operation with a result.
namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        /// <summary>Waits for the operation and returns its result.</summary>
        TResult GetResults();
    }
}
