/*
 * Jobs expose a Schedule string and run through ExecuteAsync with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BaseServices.Services
{
	public interface IScheduledTask
	{
		string Schedule { get; }

		// Executing method
		Task ExecuteAsync(CancellationToken cancellationToken);
	}
}
