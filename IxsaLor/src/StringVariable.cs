/*
 * Holds a string variable's value, bounded by the definition's length, and writes it to or reads
 * it from a data stream as a terminated string. The constructor copies the length limit and the
 * read and write flags from the definition. The Value setter throws for strings over that limit
 * and sets ValueWasChanged only when the new value differs.
 */
using FrameworkExtensions;

using System;


namespace IxsaLor
{
  public class StringVariable: Variable
  {
    string value;


    public StringVariable()
    {
    }

    public StringVariable(VariableDefinition definition): base(definition)
    {
      MaximumLength= definition.Length;
      IsReadOnly   = definition.IsReadOnly;
      IsWriteOnly  = definition.IsWriteOnly;
    }


    public override VariableTypeCode Type
    {
      get { return VariableTypeCode.String; }
    }

    public override object Object
    {
      get { return Value; }
    }

    public string Value
    {
      get { return value;  }
      set
      {
        if(this.value != value)
        {
          if(value != null)
          {
            // Null skips the length check, so null can always be stored. With MaximumLength 0, as
            // the parameterless constructor leaves it, any non-empty string throws.
            if(value.Length > MaximumLength)
              throw new Exception("String is too long");
          }

          this.value= value;
          ValueWasChanged= true;
        }
      }
    }

    public int MaximumLength
    {
      get; set;
    }


    public bool IsReadOnly
    {
      get; set;
    }

    public bool IsWriteOnly
    {
      get; set;
    }



    public override void EncodeValueTo(IDataStream stream)
    {
      stream.WriteTerminatedString(Value);
    }

    public override MessageProblem DecodeValueFrom(IDataStream stream)
    {
      // The read is capped at 256 characters. A decoded string longer than MaximumLength is a
      // problem, not a throw from the setter.
      var text= stream.ReadTerminatedString(256);
      if(text != null && text.Length > MaximumLength)
        return new MessageProblem{Message= "String is too long"};
      Value= text;

      // A null read means no terminator was found. By this point Value has already been set to
      // null.
      if(Value == null)
        return new MessageProblem{Message= "String terminator not found"};

      return null;
    }


    protected override void SafeCopyValue(Variable that)
    {
      Value= (that as StringVariable).Value;
    }
  }
}
