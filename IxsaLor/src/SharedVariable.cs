/*
 * Puts a typed layer over the untyped shared variable base for four native types: bool, long,
 * string and DateTime. The constructor picks the wire type code from T and throws for any other
 * type. Each typed member casts and forwards to the base; SetValueAsync calls ThrowIfBadValue
 * before it forwards. Untyped change notices from the base are cast and raised again as the typed
 * HasChangedTo event.
 */
using FrameworkExtensions;

using System;
using System.Threading.Tasks;


namespace IxsaLor
{
  class SharedVariable<T>: SharedVariable, ISharedVariable<T>
  {
    public new event Action<T> HasChangedTo;


    internal SharedVariable(VariableDefinition definition, Session.Session session): base(definition, TypeCodeOf(typeof(T)), session)
    {
      value= default(T);
    }


    public T Value
    {
      get { return (T)base.Value; }
      set { base.Value= value; }
    }

    public Task<T> GetValueAsync()
    {
      return base.GetValueAsync<T>();
    }

    public Task SetValueAsync(T value)
    {
      ThrowIfBadValue(value);

      return base.SetValueAsync<T>(value);
    }


    protected override Task UpdateValueAsync()
    {
      return base.GetValueAsync<T>();
    }

    protected override void CancelAllPendingTasks()
    {
      base.CancelAllPendingTasks<T>();
    }


    internal override void OnGotValueFromProduct(object value)
    {
      OnGotValueFromProduct((T)value);
    }

    internal override void OnAckValueToProduct()
    {
      OnAckValueToProduct(Value);
    }


    protected override void OnChangedTo(object value)
    {
      HasChangedTo.Fire((T)value);
    }


    static VariableTypeCode TypeCodeOf(Type type)
    {
      // Matches on the name ClassName returns, so T = Int64 gives Integer and DateTime gives
      // Timestamp7, while Int32 or any other type throws at construction.
      switch(type.ClassName())
      {
      case "Boolean": return VariableTypeCode.Boolean;
      case "Int64"  : return VariableTypeCode.Integer;
      case "String" : return VariableTypeCode.String;
      case "DateTime":return VariableTypeCode.Timestamp7;

      default:
        throw new Exception("Unsupported native type {0}".Using(type.ClassName()));
      }
    }
  }
}
