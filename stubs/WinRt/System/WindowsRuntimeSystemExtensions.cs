// Stand-in for System.WindowsRuntimeSystemExtensions: AsTask turns a WinRT operation into a .NET task.
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return (source as TaskAsyncOperation<TResult>)?.Task ?? Task.Run(() => source.GetResults());
        }
    }
}
