/*
 * Carries values for a list of variables, each coded as its id byte followed by the value in the
 * form the variable's own class writes. Decoding looks up each id's definition through the codec
 * to choose which variable class to build, then lets that variable read its own value. The codec
 * must therefore know the definitions before a message is decoded.
 */
using FrameworkExtensions;

using System.Collections.Generic;
using System.Text;


namespace IxsaLor
{
  class VariableValuesMessage: Message
  {
    public VariableValuesMessage()
    {
      Variables= new List<Variable>();
    }


    public override MessageType MessageType
    {
      get { return MessageType.VariableValues; }
    }

    public override MessageType ResponseType
    {
      get { return MessageType.VariableValuesResponse; }
    }

    public override bool IsResponse
    {
      get { return true; }
    }


    public IList<Variable> Variables
    {
      get; set;
    }


    public Variable Variable
    {
      set { Variables = new [] {value}; }
    }


    public override int MinimumCodedLength
    {
      get { return 2; }
    }

    public override int MaximumCodedLength
    {
      get { return 500; }
    }


    public override IList<byte> Encode(MessageCodec codec)
    {
      var stream= codec.CreateByteStream();

      if(Variables != null)
        // If there are any variable value messages present
        foreach(var variable in Variables) // For each variable value message
        {
          stream.WriteByte(variable.Id);

          variable.EncodeValueTo(stream);
        }

      return stream.ToArray();
    }

    public override IProblem Decode(IList<byte> buffer,  MessageCodec codec)
    {
      var stream= codec.CreateByteStream(buffer);

      // The loop stops when fewer than two bytes remain, and a single leftover byte is then
      // reported by the check after the loop.
      while(stream.RemainingBytes >= 2)
      {
        var id                 = stream.ReadByte();
        var variable           = (Variable)null;
        var variableDefinition = codec.GetVariableDefinition(id);

        if(variableDefinition == null)
          return new MessageProblem{Message= "Unknown variable id"};

        // Only Integer, String, Timestamp7 and Boolean can be decoded; any other type ends
        // decoding with a problem.
        switch(variableDefinition.Type)
        {
        case VariableTypeCode.Integer:
          variable= new IntegerVariable(variableDefinition);
          break;

        case VariableTypeCode.String:
          variable= new StringVariable(variableDefinition);
          break;

        case VariableTypeCode.Timestamp7:
          variable= new TimeVariable(variableDefinition);
          break;

        case VariableTypeCode. Boolean:
          variable= new BooleanVariable(variableDefinition);
          break;

        default:
          // The remaining type codes should never appear.
          return new MessageProblem{Message= "Unsupported variable type"};
        }

        if(variable != null)
        {
          // The variable reads its own value bytes and leaves the stream at the next id. A problem
          // stops decoding, but variables already added stay in the list.
          var problem= variable.DecodeValueFrom(stream);

          if(problem != null)
            return problem;

          Variables.Add(variable);
        }
        else
          return new MessageProblem{Message= "Unable to decode variable"};
      }

      if(stream.RemainingBytes > 0)
        return new MessageProblem{Message= "Buffer is too short"};

      return null;
    }


    public IList<byte> GetIds()
    {
      var result= new List<byte>();

      foreach(var variable in Variables)
      {
        result.Add(variable.Id);
      }

      return result;
    }


    public override string ToString()
    {
      var result= new StringBuilder("VARS ");

      foreach(var variable in Variables)
      {
        result.AppendFormat("{0}='{1}'   ", variable.Name, variable.Object);
      }

      return result.ToString();
    }
  }
}
