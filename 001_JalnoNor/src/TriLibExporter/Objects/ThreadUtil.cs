using System;
using System.Threading;
using System.Threading.Tasks;
using TriLibExporter.General;

namespace TriLibExporter.Objects
{
    /// <summary>Runs an export step on a worker thread (or inline) and reports back on the main thread.</summary>
    public static class ThreadUtil
    {
        /// <summary>
        /// Runs <paramref name="action"/> for the context. With an asynchronous context it runs on a
        /// worker thread and the callbacks go through the <see cref="Dispatcher"/>; otherwise it runs
        /// now and the callbacks are called directly. A run longer than <paramref name="timeout"/>
        /// seconds is reported as an error.
        /// </summary>
        public static Task RequestNewThreadFor<T>(T context, Action<T> action, Action<T> onComplete, Action<IContextualizedError> onError, int timeout, string name, bool startImmediately) where T : IAssetWriterContext
        {
            var assetWriterContext = context.Context;
            void Run()
            {
                Thread.CurrentThread.Name ??= name;
                action(context);
            }
            void Report(Exception error)
            {
                assetWriterContext.Completed = true;
                if (error == null)
                {
                    onComplete?.Invoke(context);
                    return;
                }
                var contextualized = error as IContextualizedError ?? new ContextualizedError<T>(error, context);
                if (onError != null) onError(contextualized);
                else UnityEngine.Debug.LogError("[TriLibExporter] " + error);
            }
            if (!assetWriterContext.Async)
            {
                Exception failure = null;
                try { Run(); }
                catch (Exception e) { failure = e; }
                Report(failure);
                return Task.CompletedTask;
            }
            var task = new Task(() =>
            {
                Exception failure = null;
                try
                {
                    var work = Task.Run(Run);
                    if (!work.Wait(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan))
                    {
                        failure = new TimeoutException(name + " did not finish within " + timeout + " s.");
                    }
                }
                catch (AggregateException e)
                {
                    failure = e.InnerException;
                }
                Dispatcher.InvokeAsync(new ContextualizedAction(() => Report(failure)));
            });
            assetWriterContext.Tasks ??= new System.Collections.Generic.List<Task>();
            assetWriterContext.Tasks.Add(task);
            if (startImmediately) task.Start();
            return task;
        }
    }
}
