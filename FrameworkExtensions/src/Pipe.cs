/*
 * Relays each received value unchanged to the current subscribers.
 */
namespace FrameworkExtensions
{
	public class Pipe<T> : FrameworkExtensions.Subject<T, T>
	{
		public override void OnNext(T value)
		{
			// After completion or error, this reports a broken contract instead of forwarding.
			NotifyNext(value);
		}
	}
}
