using System;

namespace FrameworkExtensions
{
	/// <summary>
	/// Extension forms of the Objects helpers, and a few more for types and exceptions.
	/// </summary>
	public static class ObjectExtensions
	{
		/// <summary>
		/// See Objects.IsDefaultValue.
		/// </summary>
		public static bool IsDefaultValue(this object o)
		{
			return Objects.IsDefaultValue(o);
		}

		/// <summary>
		/// The opposite of Objects.IsDefaultValue.
		/// </summary>
		public static bool IsNotDefaultValue<T>(this T o)
		{
			return !Objects.IsDefaultValue(o);
		}

		/// <summary>
		/// See Objects.HaveSameValue.
		/// </summary>
		public static bool HasSameValueAs(this object a, object b)
		{
			return Objects.HaveSameValue(a, b);
		}

		/// <summary>
		/// See Objects.HaveSameValue.
		/// </summary>
		public static bool HaveSameValue(this object a, object b, bool publicOnly = false)
		{
			return Objects.HaveSameValue(a, b, publicOnly);
		}

		/// <summary>
		/// See Objects.Dump.
		/// </summary>
		public static string Dump(this object obj, string whenNull = null, string whenEmpty = null, int maxNameLength = 32, int maxValueLength = 32, int maxTotalLength = 500, int maxElementsInCollection = 5, string delimiter = "  ", bool dumpElements = false, bool showDefaults = false)
		{
			return Objects.Dump(obj, whenNull, whenEmpty, maxNameLength, maxValueLength, maxTotalLength, maxElementsInCollection, delimiter, dumpElements, showDefaults);
		}

		/// <summary>
		/// The name of the type without its namespace or generic arity, e.g. "List" for
		/// List&lt;int&gt;. Null gives an empty string.
		/// </summary>
		public static string ClassName(this Type t)
		{
			if (t == null)
			{
				return string.Empty;
			}

			var name = t.Name;
			var tick = name.IndexOf('`');
			return tick < 0 ? name : name.Substring(0, tick);
		}

		/// <summary>
		/// Reports the exception as a logic error through Diagnostics.Fail. The 3 skips this
		/// method as well, so the logged stack trace starts at the caller.
		/// </summary>
		public static void Fail(this Exception e)
		{
			Diagnostics.Fail(null, e, 3);
		}
	}
}
