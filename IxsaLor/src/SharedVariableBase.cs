using FrameworkExtensions;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;


namespace IxsaLor
{
  /// <summary>
  /// Untyped base of SharedVariable&lt;T&gt;: one product variable as the host knows it. The session
  /// creates it from a definition, hands it the values the product sends and the acks of the values
  /// the host sends; the typed class routes its calls through the generic members here.
  /// </summary>
  public abstract class SharedVariable: ISharedVariable
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public event Action HasChanged;

    public event Action<object> HasChangedTo;


    internal SharedVariable(VariableDefinition definition, VariableTypeCode typeCode, Session.Session session)
    {
      // The typed class picks the type code from T, so a definition of another type is refused
      // here rather than on the first value.
      if(definition.Type != typeCode)
        throw new Exception("Variable {0} is {1}, not {2}".Using(definition.Name, definition.Type, typeCode));

      Definition= definition;
      this.session= session;

      IsValidProperty      = Property.Capture(this, () => IsValid);
      IsSubscribingProperty= Property.Capture(this, () => IsSubscribing);
    }


    public VariableDefinition Definition
    {
      get; private set;
    }

    public Byte Id
    {
      get { return Definition.Id; }
    }

    /// <summary>
    /// True once a value has come from the product, false again when the session ends.
    /// </summary>
    public Boolean IsValid
    {
      get { return isValid; }
      private set { Property.Set(ref isValid, value, OnPropertyChanged, IsValidProperty); }
    }

    /// <summary>
    /// Reads what the product last confirmed. Setting asks the product and returns at once.
    /// </summary>
    public Boolean IsSubscribing
    {
      get { return isSubscribing; }
      set { Forget(SetIsSubcribingAsync(value)); }
    }

    public TimeSpan MinimumUpdatePeriod
    {
      get { return minimumUpdatePeriod; }
      set { Forget(SetMinimumUpdatePeriodAsync(value)); }
    }

    public Property<Boolean> IsValidProperty
    {
      get; private set;
    }

    public Property<Boolean> IsSubscribingProperty
    {
      get; private set;
    }

    /// <summary>
    /// Reading a variable that holds no value yet starts a fetch; setting checks the value, keeps it
    /// and sends it to the product without waiting for the ack.
    /// </summary>
    public object Value
    {
      get
      {
        if(!IsValid && !Definition.IsWriteOnly && !isUpdating && session.SessionState == SessionState.Operational)
        {
          isUpdating= true;
          var update= UpdateValueAsync();
          update.ContinueWith(task => isUpdating= false);
          Forget(update);
        }

        return value;
      }
      set
      {
        ThrowIfBadValue(value);
        ChangeValue(value);
        Forget(SendValueAsync());
      }
    }


    /// <summary>
    /// A variable of the definition's type holding the current value.
    /// </summary>
    public Variable Capture()
    {
      switch(Definition.Type)
      {
      case VariableTypeCode.Boolean:   return new BooleanVariable(Definition) { Value= (bool)value };
      case VariableTypeCode.Integer:   return new IntegerVariable(Definition) { Value= (long)value };
      case VariableTypeCode.String:    return new StringVariable(Definition)  { Value= (string)value };
      case VariableTypeCode.Timestamp7:return new TimeVariable(Definition)    { Value= (DateTime)value };

      default:
        throw new Exception("Unsupported variable type {0}".Using(Definition.Type));
      }
    }

    public async Task SetMinimumUpdatePeriodAsync(TimeSpan period)
    {
      minimumUpdatePeriod= period;

      // A running subscription is renewed so the product uses the new period.
      if(IsSubscribing)
        await session.SubscribeSharedVariabesAsync(true, Id).ConfigureAwait(false);
    }

    public Task SetIsSubcribingAsync(Boolean isSubscribing)
    {
      return session.SubscribeSharedVariabesAsync(isSubscribing, Id);
    }

    public void Dispose()
    {
      CancelAllPendingTasks();
    }

    public override string ToString()
    {
      return "{0}={1}".Using(Definition.Name, value);
    }


    // Typed members, called by SharedVariable<T>

    protected async Task<T> GetValueAsync<T>()
    {
      var pending= new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

      lock(pendingLock)
        pendingGets.Add(pending);

      if(!await session.RequestSharedVariableValuesAsync(Id).ConfigureAwait(false))
        Remove(pendingGets, pending).TrySetException(new Exception("Value request for {0} was not sent".Using(Definition.Name)));

      return await WithTimeout(pending).ConfigureAwait(false);
    }

    protected async Task SetValueAsync<T>(T newValue)
    {
      var pending= new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

      lock(pendingLock)
        pendingSets.Add(pending);

      ChangeValue(newValue);

      if(!await SendValueAsync().ConfigureAwait(false))
        Remove(pendingSets, pending).TrySetException(new Exception("Value of {0} was not sent".Using(Definition.Name)));

      await WithTimeout(pending).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws when the product would refuse the value: a read-only variable, a value of another
    /// type, an integer outside the definition's range, a string longer than its length or a time
    /// the 7-byte form cannot hold.
    /// </summary>
    protected void ThrowIfBadValue(object newValue)
    {
      if(Definition.IsReadOnly)
        throw new InvalidOperationException("Variable {0} is read only".Using(Definition.Name));

      switch(Definition.Type)
      {
      case VariableTypeCode.Integer:
        if(!(newValue is long))
          break;
        var number= (long)newValue;
        if(number < Definition.ActualMinimum || number > Definition.ActualMaximum)
          throw new ArgumentOutOfRangeException("value", number, "{0} takes {1} to {2}".Using(Definition.Name, Definition.ActualMinimum, Definition.ActualMaximum));
        return;

      case VariableTypeCode.String:
        if(newValue != null && !(newValue is string))
          break;
        if(newValue != null && ((string)newValue).Length > Definition.Length)
          throw new ArgumentException("{0} takes at most {1} characters".Using(Definition.Name, Definition.Length), "value");
        return;

      case VariableTypeCode.Timestamp7:
        if(!(newValue is DateTime))
          break;
        var year= ((DateTime)newValue).Year;
        if(year < TimeVariable.MinimumEncodableYear || year > TimeVariable.MaximumEncodableYear)
          throw new ArgumentOutOfRangeException("value", newValue, "{0} takes years {1} to {2}".Using(Definition.Name, TimeVariable.MinimumEncodableYear, TimeVariable.MaximumEncodableYear));
        return;

      case VariableTypeCode.Boolean:
        if(newValue is bool)
          return;
        break;
      }

      throw new ArgumentException("{0} is not a value of {1}".Using(newValue, Definition.Name), "value");
    }

    protected void CancelAllPendingTasks<T>()
    {
      List<object> cancelled;

      lock(pendingLock)
      {
        cancelled= new List<object>(pendingGets);
        cancelled.AddRange(pendingSets);
        pendingGets.Clear();
        pendingSets.Clear();
      }

      foreach(TaskCompletionSource<T> pending in cancelled)
        pending.TrySetCanceled();
    }

    protected abstract Task UpdateValueAsync();

    protected abstract void CancelAllPendingTasks();

    internal abstract void OnGotValueFromProduct(object value);

    internal abstract void OnAckValueToProduct();

    /// <summary>
    /// Keeps the value from the product, answers every pending get with it and reports a change.
    /// </summary>
    protected void OnGotValueFromProduct<T>(T newValue)
    {
      IsValid= true;
      ChangeValue(newValue);

      foreach(TaskCompletionSource<T> pending in TakeAll(pendingGets))
        pending.TrySetResult(newValue);
    }

    /// <summary>
    /// Each ack answers the oldest pending set.
    /// </summary>
    protected void OnAckValueToProduct<T>(T ackedValue)
    {
      TaskCompletionSource<T> pending= null;

      lock(pendingLock)
        if(pendingSets.Count > 0)
        {
          pending= (TaskCompletionSource<T>)pendingSets[0];
          pendingSets.RemoveAt(0);
        }

      if(pending != null)
        pending.TrySetResult(ackedValue);
    }

    protected virtual void OnChangedTo(object newValue)
    {
      HasChangedTo.Fire(newValue);
    }


    // Session side

    internal void OnSubscribed(Boolean isSubscribing)
    {
      Property.Set(ref this.isSubscribing, isSubscribing, OnPropertyChanged, IsSubscribingProperty);
    }

    /// <summary>
    /// The session has ended: the value is no longer known, the product has dropped the
    /// subscription and no answer will come.
    /// </summary>
    internal void OnSessionEnded()
    {
      IsValid= false;
      OnSubscribed(false);
      CancelAllPendingTasks();
    }

    /// <summary>
    /// The subscription period in milliseconds; a subscription needs at least 1, as 0 ends it.
    /// </summary>
    internal UInt16 SubscriptionPeriod
    {
      get { return (UInt16)Math.Max(1, Math.Min(UInt16.MaxValue, MinimumUpdatePeriod.TotalMilliseconds)); }
    }


    void ChangeValue(object newValue)
    {
      if(Equals(value, newValue))
        return;

      value= newValue;

      OnPropertyChanged("Value");
      HasChanged.Fire();
      OnChangedTo(newValue);
    }

    Task<bool> SendValueAsync()
    {
      return session.SendSharedVariableValueAsync(Capture());
    }

    void OnPropertyChanged(string propertyName)
    {
      PropertyChanged.Fire(this, propertyName);
    }

    void Forget(Task task)
    {
      session.Forget(task, this);
    }

    async Task<T> WithTimeout<T>(TaskCompletionSource<T> pending)
    {
      if(await Task.WhenAny(pending.Task, Task.Delay(ResponseTimeout)).ConfigureAwait(false) != pending.Task)
      {
        lock(pendingLock)
        {
          pendingGets.Remove(pending);
          pendingSets.Remove(pending);
        }
        pending.TrySetException(new TimeoutException("{0}: no answer from the product".Using(Definition.Name)));
      }

      return await pending.Task.ConfigureAwait(false);
    }

    TaskCompletionSource<T> Remove<T>(List<object> list, TaskCompletionSource<T> pending)
    {
      lock(pendingLock)
        list.Remove(pending);

      return pending;
    }

    List<object> TakeAll(List<object> list)
    {
      lock(pendingLock)
      {
        var taken= new List<object>(list);
        list.Clear();
        return taken;
      }
    }


    protected object value;

    public static TimeSpan ResponseTimeout= TimeSpan.FromSeconds(3);

    readonly Session.Session session;
    readonly object pendingLock= new object();
    readonly List<object> pendingGets= new List<object>();
    readonly List<object> pendingSets= new List<object>();

    bool isValid;
    bool isSubscribing;
    bool isUpdating;
    TimeSpan minimumUpdatePeriod;
  }
}
