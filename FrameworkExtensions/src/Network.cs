/*
 * Reports internet connectivity by reading Platform.Services on each access.
 */
namespace FrameworkExtensions
{
	public static class Network
	{
		public static bool IsInternetConnected { get {
			return Platform.Services.IsInternetConnected;
		} }
	}
}
