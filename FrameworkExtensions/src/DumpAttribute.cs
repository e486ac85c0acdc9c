using System;

namespace FrameworkExtensions
{
	/// <summary>
	/// Tells Objects.Dump how to show a property; Skip leaves it out.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class DumpAttribute : Attribute
	{
		public bool Skip { get; set; }
	}

	public class NameValuePair
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
