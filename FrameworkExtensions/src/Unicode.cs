namespace FrameworkExtensions
{
	/// <summary>
	/// Characters often used in user-facing strings
	/// </summary>
	public static class Unicode
	{
		/// <summary>
		/// Kept as char constants so the source needs no escape codes.
		/// </summary>
		public static readonly char EnDash = '–';
		public static readonly char EmDash = '—';
		public static readonly char Elipses = '…';
		public static readonly char Bullet = '•';
	}
}
