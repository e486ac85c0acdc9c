/*
 * Disposal that others can watch: IsDisposed and DisposeState are readable directly or as Property
 * objects, with property-change notification.
 */
using System;
using System.ComponentModel;

namespace FrameworkExtensions
{
	public interface IDisposableEx : IDisposable, INotifyPropertyChanged
	{
		bool IsDisposed { get; }
		DisposeState DisposeState { get; }
		Property<bool> IsDisposedProperty { get; }
		Property<DisposeState> DisposeStateProperty { get; }
	}

	public enum DisposeState
	{
		IsNotDisposed = 0,
		IsDisposing,
		IsDisposed
	}
}
