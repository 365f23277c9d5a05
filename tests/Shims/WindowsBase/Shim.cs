// Test-only shim of the WPF dispatcher's yield (WindowsBase's dispatcher is not on Linux): enough for 003's
// SearchSetService and UiYield and 001's PropertyExtractionService to give "the dispatcher" a turn. The rest of the
// awaiting method goes to the current synchronization context, else the thread pool. Nothing here runs WPF.
using System.Runtime.CompilerServices;
using System.Threading;

namespace System.Windows.Threading
{
    public enum DispatcherPriority { Invalid = -1, Inactive, SystemIdle, ApplicationIdle, ContextIdle, Background, Input, Loaded, Render, DataBind, Normal, Send }

    public sealed class Dispatcher
    {
        public static DispatcherPriorityAwaitable Yield(DispatcherPriority priority) => default;
    }

    public struct DispatcherPriorityAwaitable
    {
        public DispatcherPriorityAwaiter GetAwaiter() => default;
    }

    public struct DispatcherPriorityAwaiter : INotifyCompletion
    {
        public bool IsCompleted => false;

        public void GetResult() { }

        public void OnCompleted(Action continuation)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            if (context != null) context.Post(_ => continuation(), null);
            else ThreadPool.QueueUserWorkItem(_ => continuation());
        }
    }

    /// <summary>The context of a WPF thread; 001 yields to the dispatcher only on one.</summary>
    public class DispatcherSynchronizationContext : SynchronizationContext { }
}
