/*
 * Declares the variable contracts: a type-code enum, an untyped and a typed tracker, a
 * shared-variable source that hands out shared variables by byte id, the shared variable in
 * untyped and typed forms, and an internal codec that moves a list of integer signal values to and
 * from an IDataStream. The typed shared variable extends the untyped one, while the typed tracker
 * stands apart from the untyped tracker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

using FrameworkExtensions;

namespace IxsaLor
{
    public enum VariableTypeCode
    {
        Binary = 0,
        Integer = 1,
        Float = 2,
        Boolean = 3,
        Enumeration = 4,
        String = 5,
        Timestamp6 = 6,
        Timestamp7 = 7,
        Timespan = 8,
        /// <summary>
        /// INVALID takes the next value, 9, and MaxValue is the same 9, so valid codes run from 0
        /// to 8.
        /// </summary>
        INVALID,
        MaxValue = INVALID
    }

    public interface IVariableTracker
    {
        VariableDefinition Definition { get; }

        Boolean IsValid { get; }

        Object Value { get; set; }

        Variable Capture(Boolean desired);
    }

    public interface IVariableTracker<T>
    {
        Boolean IsValid { get; }

        T Value { get; set; }

        event Action<T> HasChangedTo;

        T Retrieve();

        Double MaximumUpdatesPerSecond { get; set; }

        Boolean IsSubscribing { get; set; }
    }

    public interface ISharedVariableSource
    {
        void Define(VariableDefinition definition);

        System.Collections.ObjectModel.ObservableCollection<ISharedVariable> SharedVariables { get; }

        /// <summary>
        /// A Byte id limits a source to 256 distinct ids, 0 to 255.
        /// </summary>
        ISharedVariable<T> GetSharedVariable<T>(Byte id);

        Task FetchSharedVariableValuesAsync(params Byte[] variableIds);

        Task SubscribeSharedVariabesAsync(Boolean enabled, params Byte[] variableIds);

    }

    public interface ISharedVariable : IDisposable, INotifyPropertyChanged
    {
        VariableDefinition Definition { get; }

        Boolean IsValid { get; }

        Boolean IsSubscribing { get; set; }

        TimeSpan MinimumUpdatePeriod { get; set; }

        Property<Boolean> IsValidProperty { get; }

        Property<Boolean> IsSubscribingProperty { get; }

        Variable Capture();

        event Action HasChanged;

        Task SetMinimumUpdatePeriodAsync(TimeSpan period);

        Task SetIsSubcribingAsync(Boolean isSubscribing);
    }

    public interface ISharedVariable<T> : ISharedVariable
    {
        T Value { get; set; }

        event Action<T> HasChangedTo;

        Task<T> GetValueAsync();

        Task SetValueAsync(T value);
    }

    /// <summary>
    /// It has no access modifier, so it is internal to the assembly.
    /// </summary>
    interface ISignalValuesCodec
    {
        void EncodeSignalsTo(IDataStream stream, IList<int> signals);

        IList<int> DecodeSignalsFrom(IDataStream stream);
    }
}
