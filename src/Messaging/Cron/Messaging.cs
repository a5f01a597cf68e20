/*
 * Declares the crontab field positions numbered 0 to 4, a start-end-interval callback, and a task
 * contract pairing a schedule string with a cancellable asynchronous run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BaseServices.Messaging.Cron
{
    [Serializable]
    public enum CrontabFieldKind
    {
        Minute = 0,
        Hour = 1,
        Day = 2,
        Month = 3,
        DayOfWeek = 4,
    }
}

namespace BaseServices.Messaging
{
    public delegate void CrontabFieldAccumulator(int start, int end, int interval);

    public interface IScheduledTask
    {
        string Schedule { get; }
        Task ExecuteAsync(CancellationToken cancellationToken);
    }
}
