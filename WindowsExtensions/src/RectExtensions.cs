/*
 * Extension that counts a Rect as valid only when none of X, Y, Width or Height is infinite or
 * NaN, so Rect.Empty, with its infinite fields, is invalid.
 */
#region Using Directives

using System;
using System.Windows;

#endregion

namespace WindowsExtensions
{
	public static class RectExtensions
	{
		#region Methods

		public static bool IsValid (this Rect that)
		{
			if (Double.IsInfinity (that.X) || Double.IsInfinity (that.Y) || Double.IsInfinity (that.Width) || Double.IsInfinity (that.Height) || Double.IsNaN (that.X) || Double.IsNaN (that.Y) || Double.IsNaN (that.Width) || Double.IsNaN (that.Height))
				return false;

			return true;
		}

		#endregion
	}
}
