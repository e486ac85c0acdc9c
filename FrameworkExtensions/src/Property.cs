using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FrameworkExtensions
{
	/// <summary>
	/// A captured property of an object: its name, and events raised when Set or Notify reports
	/// it changed. Setters call Property.Set(ref field, value, OnPropertyChanged, XProperty, ...).
	/// </summary>
	public abstract class Property
	{
		#region Logging switches

		/// <summary>Logs every change reported for a captured property.</summary>
		public static bool IsLoggingChanges { get; set; }
		/// <summary>Logs changes reported by name only, with no captured property.</summary>
		public static bool IsLoggingBlindChanges { get; set; }
		/// <summary>Logs Set calls that leave the value as it was.</summary>
		public static bool IsLoggingRedundantCalls { get; set; }

		#endregion
		#region Instance

		public string Name { get; protected set; }

		public event Action HasChanged;

		protected bool IsLogging { get; set; }

		/// <summary>
		/// Raises HasChanged, then the typed events of the derived class.
		/// </summary>
		protected virtual void RaiseChanged()
		{
			if (IsLogging || IsLoggingChanges)
				Diagnostics.Log("Property {0} changed".Using(Name));
			HasChanged.Fire();
		}

		#endregion
		#region Capture

		/// <summary>
		/// Captures the property that the getter reads. Nothing is raised at capture time, so
		/// raiseOnInitialize changes nothing here.
		/// </summary>
		public static Property<T> Capture<T>(object owner, Expression<Func<T>> getter, bool isLogging = false, bool raiseOnInitialize = true)
		{
			return new Property<T>(owner, getter, isLogging);
		}

		public static string CaptureName<T>(Expression<Func<T>> getter)
		{
			var member = getter.Body as MemberExpression;
			if (member == null)
				throw new ArgumentException("The expression must name a property", "getter");
			return member.Member.Name;
		}

		#endregion
		#region Set and Notify

		/// <summary>
		/// Tells the owner and each property's subscribers that the properties changed.
		/// </summary>
		public static void Notify(Action<string> onPropertyChanged, params Property[] properties)
		{
			foreach (var property in properties)
			{
				if (property == null)
					continue;
				onPropertyChanged.Fire(property.Name);
				property.RaiseChanged();
			}
		}

		public static void Set<T>(ref T field, T value, Action<string> onPropertyChanged, params Property[] properties)
		{
			Set(ref field, value, null, null, onPropertyChanged, properties);
		}

		public static void Set<T>(ref T field, T value, Action onChanged, Action<string> onPropertyChanged, params Property[] properties)
		{
			Set(ref field, value, null, onChanged, onPropertyChanged, properties);
		}

		/// <summary>
		/// Stores the value if it differs from the field: onChanging runs before the store,
		/// onChanged after it, then every property is notified.
		/// </summary>
		public static void Set<T>(ref T field, T value, Action onChanging, Action onChanged, Action<string> onPropertyChanged, params Property[] properties)
		{
			if (!ChangeField(ref field, value, onChanging, properties.Length > 0 && properties[0] != null ? properties[0].Name : null))
				return;
			onChanged.Fire();
			Notify(onPropertyChanged, properties);
		}

		public static void Set<T>(ref T field, T value, Action<string> onPropertyChanged, string propertyName, params string[] more)
		{
			Set(ref field, value, null, onPropertyChanged, propertyName, more);
		}

		/// <summary>
		/// As Set with captured properties, for properties known only by name.
		/// </summary>
		public static void Set<T>(ref T field, T value, Action onChanged, Action<string> onPropertyChanged, string propertyName, params string[] more)
		{
			if (!ChangeField(ref field, value, null, propertyName))
				return;
			if (IsLoggingBlindChanges)
				Diagnostics.Log("Property {0} changed to {1}".Using(propertyName, value));
			onChanged.Fire();
			onPropertyChanged.Fire(propertyName);
			foreach (var name in more)
				onPropertyChanged.Fire(name);
		}

		static bool ChangeField<T>(ref T field, T value, Action onChanging, string name)
		{
			if (Equals(field, value))
			{
				if (IsLoggingRedundantCalls)
					Diagnostics.Log("Property {0} set to the value it has".Using(name));
				return false;
			}
			onChanging.Fire();
			field = value;
			return true;
		}

		#endregion
	}

	/// <summary>
	/// A captured property whose value is read through the owner's getter and written through its
	/// setter.
	/// </summary>
	public class Property<T> : Property
	{
		readonly object owner;
		readonly PropertyInfo info;
		readonly Func<T> getter;

		internal Property(object owner, Expression<Func<T>> getter, bool isLogging)
		{
			this.owner = owner;
			this.getter = getter.Compile();
			info = (getter.Body as MemberExpression)?.Member as PropertyInfo;
			Name = CaptureName(getter);
			IsLogging = isLogging;
		}

		public T Value
		{
			get { return getter(); }
			set { info.SetValue(owner, value, null); }
		}

		public event Action<T> HasChangedTo;

		protected override void RaiseChanged()
		{
			base.RaiseChanged();
			if (HasChangedTo != null)
				HasChangedTo.Fire(Value);
		}

		/// <summary>
		/// Makes this property follow the source: its value is set now and on each change.
		/// </summary>
		public void BindTo(Property<T> source)
		{
			Value = source.Value;
			source.HasChangedTo += value => Value = value;
		}
	}

	public static class PropertyExtensions
	{
		public static Property<T> Capture<T>(this INotifyPropertyChanged owner, Expression<Func<T>> getter, bool isLogging = false)
		{
			return FrameworkExtensions.Property.Capture(owner, getter, isLogging);
		}

		public static void Set<T>(this INotifyPropertyChanged owner, ref T field, T value, Action onChanged, Action<string> onPropertyChanged, params FrameworkExtensions.Property[] properties)
		{
			FrameworkExtensions.Property.Set(ref field, value, onChanged, onPropertyChanged, properties);
		}

		/// <summary>
		/// Set for a property known by the name of the setter that calls it.
		/// </summary>
		public static void Property<T>(this INotifyPropertyChanged owner, ref T field, T value, Action<string> onPropertyChanged, [CallerMemberName] string propertyName = null)
		{
			FrameworkExtensions.Property.Set(ref field, value, onPropertyChanged, propertyName);
		}
	}
}
