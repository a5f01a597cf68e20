/*
 * Lets a request hand off work that runs after its answer is sent. Requests call
 * QueueBackgroundWorkItem, which drops the delegate into an unbounded channel. QueuedHostedService
 * pulls items out with DequeueAsync and runs them one at a time, in queue order. The requests and
 * the hosted service must share one queue instance for items to reach the runner.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BaseServices.Services
{
    /// <summary>Work queued by a request, to run after the request has answered.</summary>
    public interface IBackgroundTaskQueue
    {
        void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem);
        Task<Func<CancellationToken, Task>> DequeueAsync(CancellationToken cancellationToken);
    }

    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        /// <summary>
        /// Unbounded, so writing never waits or drops an item for lack of room.
        /// </summary>
        private readonly Channel<Func<CancellationToken, Task>> _queue =
            Channel.CreateUnbounded<Func<CancellationToken, Task>>();

        public void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem)
        {
            if (workItem == null) throw new ArgumentNullException(nameof(workItem));
            // The writer is never completed here, so TryWrite on this unbounded channel succeeds.
            _queue.Writer.TryWrite(workItem);
        }

        /// <summary>
        /// Waits until an item is available; cancelling the token throws
        /// OperationCanceledException.
        /// </summary>
        public async Task<Func<CancellationToken, Task>> DequeueAsync(CancellationToken cancellationToken) =>
            await _queue.Reader.ReadAsync(cancellationToken);
    }

    /// <summary>Runs the queued work items one after another until the service stops.</summary>
    public class QueuedHostedService : BackgroundService
    {
        private readonly IBackgroundTaskQueue _taskQueue;
        private readonly ILogger<QueuedHostedService> _logger;

        public QueuedHostedService(IBackgroundTaskQueue taskQueue, ILogger<QueuedHostedService> logger)
        {
            _taskQueue = taskQueue;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Func<CancellationToken, Task> workItem;
                try
                {
                    // Waits until an item is queued or the service is stopping.
                    workItem = await _taskQueue.DequeueAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Stopping while waiting ends the loop rather than surfacing as a failure.
                    break;
                }

                try
                {
                    // Each item gets the stopping token and is awaited before the next one is
                    // taken, so items never overlap.
                    await workItem(stoppingToken);
                }
                catch (Exception ex)
                {
                    // A failing item is only logged, so the loop keeps serving the rest of the
                    // queue.
                    _logger.LogError(ex, "A queued background work item failed.");
                }
            }
        }
    }
}
