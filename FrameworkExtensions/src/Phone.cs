/*
 * Forwards phone support checks and number dialing straight to Platform.Services.
 */
namespace FrameworkExtensions
{
	public static class Phone
	{
		public static bool IsPhoneSupported { get { return Platform.Services.IsPhoneSupported; } }
		public static bool CallPhoneNumber(string number)
		{
			return Platform.Services.CallPhoneNumber(number);
		}
	}
}
