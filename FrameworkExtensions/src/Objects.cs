using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace FrameworkExtensions
{
	/// <summary>
	/// Provides extensions to the System.Object class including methods to compare objects,
	/// create simple string dumps, etc.
	/// </summary>
	public static class Objects
	{
		/// <summary>
		/// Compares two objects and determines if the values of the objects are equal.  The types
		/// of the objects do not need to be the same as long as they contain the same values.  If 
		/// one type is IList-derived, then both must be IList-derived.  If one object is an array
		/// type, then both must be array types.
		/// </summary>
		/// <param name="o1">The first object to be compared</param>
		/// <param name="o2">The second object to be compared</param>
		/// <param name="publicPropertiesOnly">If <c>true</c>, only public properties will participate in the comparison.</param>
		/// <returns><c>true</c> if the values of the objects are the same, otherwise <c>false</c></returns>
		public static bool HaveSameValue(object o1, object o2, bool publicPropertiesOnly = false)
		{
			// Two nulls count as equal; a single null never matches anything, including an empty
			// collection.
			if (o1 == null && o2 == null)
			{
				return true;
			}

			if (o1 == null || o2 == null)
			{
				return false;
			}

			Type type1 = o1.GetType();
			Type type2 = o2.GetType();

            // Arrays and IList instances are compared element by element in index order, so
            // element types may differ as long as their values match.
            if (type1.IsArray || o1 is IList)
            {
				// If only o1 is a list, the comparison falls through to the enumerable and type
				// checks below.
				if (type2.IsArray || o2 is IList)
                {
					var list1 = o1 as IList;
					var list2 = o2 as IList;
					if (list1.Count != list2.Count)
					{
						return false;
					}
					for (int i = 0; i < list1.Count; ++i)
					{
						var e1 = list1[i];
						var e2 = list2[i];

						// Recursion has no cycle guard, so objects that reference each other back
						// would recurse without end.
						if (!HaveSameValue(e1, e2, publicPropertiesOnly))
						{
							return false;
						}
					}

					return true;
                }
            }

            // Strings are IEnumerable, so they must be caught here before the enumerable branch
            // turns them into character lists.
            if ((o1 is string) && (o2 is string))
            {
                return o1.Equals(o2);
            }

            // Non-list sequences such as dictionaries or sets are materialized and compared as
            // lists, so their enumeration order decides the result.
            if ((o1 is IEnumerable) && (o2 is IEnumerable))
            {
				var enumerable1 = o1 as IEnumerable;
				var enumerable2 = o2 as IEnumerable;
				var list1 = enumerable1.ToList();
				var list2 = enumerable2.ToList();
				return HaveSameValue(list1, list2, publicPropertiesOnly);
			}

			// Past this point both objects must share the exact runtime type; a derived instance
			// never equals its base.
			if (type1 != type2)
			{
				return false;
			}
            
			// Only properties declared on the type itself are compared; inherited properties do
			// not take part.
			if (type1.GetTypeInfo().IsClass && (type1 != typeof(string)))
			{
				foreach (var pInfo in type1.GetTypeInfo().DeclaredProperties)
				{
					// A write-only property has no getter to test; CanRead leaves it out below too.
					if (!publicPropertiesOnly || (pInfo.CanRead && pInfo.GetMethod.IsPublic))
					{
						if (pInfo.CanRead && pInfo.GetIndexParameters().Length == 0)
						{
							var v1 = pInfo.GetMethod.Invoke(o1, null);
							var v2 = pInfo.GetMethod.Invoke(o2, null);

							if (!HaveSameValue(v1, v2, publicPropertiesOnly))
							{
								return false;
							}
						}
					}
				}
				
				return true;
			}

			// Value types and other non-class types fall back to their own Equals.
			return o1.Equals(o2);
		}

		/// <summary>
		/// Tests if an object has its default value as defined by the Framework. Primitives
		/// are considered that their default values, arrays are empty
		/// </summary>
		/// <param name="value">The value to test</param>
		/// <param name="allowEmptyContainer">If true, containers that are empty will be considered defaults</param>
		/// <returns>true if the value is its default value</returns>
		public static bool IsDefaultValue(object value, bool allowEmptyContainer = false)
		{
			if (value == null)
			{
				return true;
			}

			var type = value.GetType();
			var ti = type.GetTypeInfo();

			// Known framework types are matched by full name so each one can be unboxed to its
			// exact type before comparing.
			switch (type.FullName)
			{
				case "System.String":
					// A string is never a default unless empty containers are allowed, and then
					// only the empty string counts; null was handled above.
					return (!allowEmptyContainer) ? false : ((string)value == string.Empty);
				case "System.Boolean":
					return ((bool)value) == false;
				case "System.Byte":
					return ((byte)value) == 0;
				case "System.Char":
					return ((char)value) == '\0';
				case "System.DateTime":
					return ((DateTime)value) == DateTime.MinValue;
				case "System.DateTimeOffset":
					return ((DateTimeOffset)value) == DateTimeOffset.MinValue;
				case "System.DBNull":
					return true;
				case "System.Decimal":
					return ((decimal)value) == 0;
				case "System.Double":
					return ((double)value) == 0.0;
				case "System.Guid":
					return ((Guid)value) == Guid.Empty;
				case "System.Int16":
					return ((short)value) == 0;
				case "System.Int32":
					return ((int)value) == 0;
				case "System.Int64":
					return ((long)value) == 0;
				case "System.IntPtr":
					return ((IntPtr)value) == IntPtr.Zero;
				case "System.SByte":
					return ((sbyte)value) == 0;
				case "System.Single":
					return ((float)value) == 0.0f;
				case "System.TimeSpan":
					return ((TimeSpan)value) == TimeSpan.Zero;
				case "System.UInt16":
					return ((ushort)value) == 0;
				case "System.UInt32":
					return ((uint)value) == 0;
				case "System.UInt64":
					return ((ulong)value) == 0;
				case "System.UIntPtr":
					return ((UIntPtr)value) == UIntPtr.Zero;
                default:
                    {
                        if (ti.IsEnum)
                        {
                            // Compared with the enum's own zero, whatever its underlying type.
                            return value.Equals(Enum.ToObject(type, 0));
                        }
                    }
                    break;
			}

			// Structs count as default only when every instance field is itself default, checked
			// recursively with empty containers not allowed.
			if (ti.IsValueType)
			{
				foreach (var field in ti.DeclaredFields)
				{
					if (!field.IsStatic)
					{
						var fieldValue = field.GetValue(value);
						if (!IsDefaultValue(fieldValue, false))
						{
							return false;
						}
					}
				}
				return true;
			}

			// Arrays and lists count as default only when empty and only if allowEmptyContainer is
			// set.
			if (type.IsArray || value is IList)
			{
				if (allowEmptyContainer)
				{
					var list = value as IList;
					return list.Count == 0;
				}

				return false;
			}

			if (value is IEnumerable)
			{
				if (allowEmptyContainer)
				{
					var list = value as IEnumerable;
					var enumerator = list.GetEnumerator();
					// Only the first MoveNext is needed to tell whether any element exists; the
					// rest of the sequence is never read, and the enumerator is disposed.
					using (enumerator as IDisposable)
					{
						return !enumerator.MoveNext();
					}
				}
				return false;
			}

			return false;
		}

		/// <summary>
		/// Creates a short, readable string dump of an object, its collection elements or its properties.
		/// </summary>
		public static string Dump(object obj, string whenNull = null, string whenEmpty = null, int maxNameLength = 32, int maxValueLength = 32, int maxTotalLength = 500, int maxElementsInCollection = 5, string delimiter = "  ", bool dumpElements = false, bool showDefaults = false)
		{

			try
			{
				// The result starts as the null text, so a null obj returns whenNull, or an empty
				// string when that is null.
				var result = whenNull == null ? string.Empty : whenNull;

				if (obj != null)
				{
					var type = obj.GetType();
					var ti = type.GetTypeInfo();

					if (type.IsArray || obj is IList)
					{
						var list = obj as IList;
						// Collections larger than maxElementsInCollection are reduced to their
						// count, for example "Count=12" when the limit is 5.
						if (list.Count <= maxElementsInCollection)
						{
							// An empty collection keeps the null text unless whenEmpty holds
							// non-blank text.
							if (list.Count == 0)
							{
								if (whenEmpty.IsNotNullOrBlank())
								{
									result = whenEmpty;
								}
							}
							else
							{
								var sb = new StringBuilder();
								for (int i = 0; i < list.Count; ++i)
								{
									// Each element is prefixed with "//"; with dumpElements set,
									// elements are dumped recursively with the same limits but
									// with defaults hidden.
									sb.AppendFormat("//{0}", dumpElements ? Dump(list[i], whenNull, whenEmpty, maxNameLength, maxValueLength, maxTotalLength, maxElementsInCollection, delimiter, dumpElements, false) : list[i]);
								}
								result = sb.ToString();
							}
						}
						else
						{
							result = string.Format("Count={0}", list.Count);
						}
					}
					else if (obj is IDictionary)
					{
						var dict = obj as IDictionary;
						if (dict.Count <= maxElementsInCollection)
						{
							if (dict.Keys.Count == 0)
							{
								if (whenEmpty.IsNotNullOrBlank())
								{
									result = whenEmpty;
								}
							}
							else
							{
								var sb = new StringBuilder();
								foreach (var key in dict.Keys)
								{
									sb.AppendFormat("//{0}->{1}", key, dict[key]);
								}
								result = sb.ToString();
							}
						}
						else
						{
							result = string.Format("Count={0}", dict.Count);
						}
					}
					else if (ti.IsClass && (type != typeof(string)))
					{
						// The class name header is cut to maxNameLength with a "~" marker before
						// the property list follows.
						var builder = new StringBuilder(string.Format("{0}:{1}", type.ClassName().TrimAndCut(maxNameLength, "~"), delimiter));

						foreach (var pInfo in ti.DeclaredProperties)
						{
							if (pInfo.CanRead && pInfo.GetIndexParameters().Length == 0)
							{
								var skip = false;

								// Check for skipping it
								foreach (var attr in pInfo.GetCustomAttributes(typeof(DumpAttribute), true))
								{
									var dumpAttr = attr as DumpAttribute;
									if (dumpAttr.Skip)
									{
										skip = true;
										break;
									}
								}

								// If we are skipping it
								if (skip)
								{
									continue;
								}

								// Property value
								var pValue = pInfo.GetMethod.Invoke(obj, null);

								// Don't show null values unless a replacement text is given
								if (pValue == null && whenNull == null)
								{
									continue;
								}

								// Don't show default values
								if (pValue.IsDefaultValue() && !showDefaults)
								{
									continue;
								}

								// The nested dump receives only the text and delimiter options, so
								// it uses the default length and count limits.
								builder.AppendFormat("{0}={1}{2}", pInfo.Name.TrimAndCut(maxNameLength, "~"), pValue == null ? whenNull : Objects.Dump(pValue, whenNull, whenEmpty, delimiter: delimiter, dumpElements: dumpElements).TrimAndCut(maxValueLength, "~"), delimiter);
							}
						}

						result = builder.ToString();
					}
					else
					{
						result = obj.ToString();
					}
				}

				// The whole dump is capped at maxTotalLength, with "..." marking the cut.
				return result.TrimAndCut(maxTotalLength, "...");
			}
			catch (Exception e)
			{
				// Any failure during reflection or formatting is reported and an empty string is
				// returned instead of throwing.
				Diagnostics.Fail(e);
				return string.Empty;
			}
		}

		/// <summary>
		/// Copies the readable and writable properties of one object onto another object of the same type.
		/// </summary>
		public static void CopyMembers(object destination, object source, bool publicPropertiesOnly = false)
		{
			if (destination == null || source == null)
			{
				throw new ArgumentNullException();
			}

			// An exact runtime type match is required, so a base and derived pair is rejected.
			if (destination.GetType() != source.GetType())
			{
				throw new Exception("Objects must be of same type");
			}

			// Only properties declared on the type are copied, one by one as plain references, so
			// reference-type values end up shared.
			foreach (var pInfo in destination.GetType().GetTypeInfo().DeclaredProperties)
			{
                if (pInfo.CanRead && pInfo.CanWrite && pInfo.GetIndexParameters().Length == 0 &&
                    (!publicPropertiesOnly || (pInfo.GetMethod.IsPublic && pInfo.SetMethod.IsPublic)))
				{
					var pValue = pInfo.GetMethod.Invoke(source, null);
					pInfo.SetMethod.Invoke(destination, new object[]{ pValue });					
				}
			}
		}
	}
}
