using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using SELTELOR.ViewSheetManager.Core.Logging;

namespace SELTELOR.ViewSheetManager.Infrastructure;

/// <summary>
/// Marshals work onto Revit's API thread via <see cref="ExternalEvent"/>.
///
/// The WPF window lives on its own thread; the Revit API must only ever be touched from the
/// main (Revit) thread. <see cref="RunAsync{T}"/> queues a callback, raises the external
/// event, and returns a task that completes once Revit has invoked it. The awaited
/// continuation therefore runs back on a WPF thread, so UI code never calls Revit directly.
///
/// Revit coalesces repeated <c>Raise()</c> calls, so every queued item is drained from a
/// queue rather than tied one-to-one to an event raise.
/// </summary>
public sealed class RevitTaskQueue : IExternalEventHandler
{
    private readonly ConcurrentQueue<IWorkItem> _queue = new();
    private ExternalEvent? _event;

    public void Initialize()
    {
        // Must run on Revit's thread during startup; a second call keeps the existing event.
        _event ??= ExternalEvent.Create(this);
    }

    /// <summary>Runs <paramref name="work"/> on the Revit main thread.</summary>
    public Task<T> RunAsync<T>(Func<UIApplication, T> work)
    {
        if (_event is null)
        {
            throw new InvalidOperationException("RevitTaskQueue was used before Initialize().");
        }

        // Enqueued before Raise so the handler cannot run and find the queue empty.
        var item = new WorkItem<T>(work);
        _queue.Enqueue(item);
        var request = _event.Raise();
        if (request == ExternalEventRequest.Denied || request == ExternalEventRequest.TimedOut)
        {
            // Revit refused the raise (e.g. another external event is busy). The item would
            // otherwise sit in the queue — and its caller's Task would never complete — until
            // some unrelated later raise drained it. Fail this one now, and fail anything
            // already queued ahead of it (Revit may have dropped that raise entirely).
            Log.Warn($"ExternalEvent.Raise returned {request}.");
            var ex = new InvalidOperationException(
                $"Revit did not accept the request ({request}). Close any open Revit dialog and try again.");
            // This drain also fails the new item itself, so its task is already faulted when
            // returned.
            while (_queue.TryDequeue(out var stale))
            {
                stale.Fail(ex);
            }
        }

        // Continuations run asynchronously, so awaiting code never resumes on Revit's thread
        // inside Execute.
        return item.Completion.Task;
    }

    /// <summary>Fire-and-forget convenience.</summary>
    public Task RunAsync(Action<UIApplication> work) => RunAsync<bool>(app =>
    {
        work(app);
        return true;
    });

    public void Execute(UIApplication app)
    {
        // Drains everything, including items whose own raise was coalesced into this one.
        while (_queue.TryDequeue(out var item))
        {
            item.Run(app);
        }
    }

    public string GetName() => "EZ View & Sheet Manager";

    private interface IWorkItem
    {
        void Run(UIApplication app);
        void Fail(Exception ex);
    }

    private sealed class WorkItem<T> : IWorkItem
    {
        private readonly Func<UIApplication, T> _work;
        public readonly TaskCompletionSource<T> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public WorkItem(Func<UIApplication, T> work) => _work = work;

        public void Run(UIApplication app)
        {
            try
            {
                // TrySet makes a second completion, such as Fail after Run, a harmless no-op.
                Completion.TrySetResult(_work(app));
            }
            catch (Exception ex)
            {
                // Surfaced to the awaiting caller.
                Completion.TrySetException(ex);
            }
        }

        public void Fail(Exception ex) => Completion.TrySetException(ex);
    }
}
