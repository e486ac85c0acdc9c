/*
 * Defines three message types for reading variables and subscribing to them. The values request
 * keeps its ids as the raw BufferMessage buffer, one byte per id, and expects a VariableValues
 * reply. Each subscribe entry is coded as a two-byte period followed by a one-byte id, and a
 * request with more than one entry counts as a batch.
 */
using FrameworkExtensions;

using System.Collections.Generic;


namespace IxsaLor
{
  class VariableValuesRequestMessage: BufferMessage
  {
    public override MessageType MessageType
    {
      get { return MessageType.VariableValuesRequest; }
    }

    public override MessageType ResponseType
    {
      get { return MessageType.VariableValues; }
    }

    public override int MinimumCodedLength
    {
      get { return 1; }
    }

    public override int MaximumCodedLength
    {
      get { return 255; }
    }


    public IList<byte> VariableIds
    {
      get { return buffer; }
      // The ids are the buffer itself, so setting VariableId replaces any earlier list.
      set { buffer= value ; }
    }

    public byte VariableId
    {
      set { VariableIds = new [] {value}; }
    }
  }


  class SubscribeRequest
  {
    public ushort Period
    {
      get; set;
    }

    public byte Id
    {
      get; set;
    }

    public override string ToString()
    {
      return "Id={0} Per={1}".Using(Id, Period);
    }
  }


  class VariableSubscribeRequestMessage: Message
  {
    public VariableSubscribeRequestMessage()
    {
      Requests= new List<SubscribeRequest>();
    }


    public override MessageType MessageType
    {
      get { return MessageType.VariableSubscribeRequest; }
    }

    public override MessageType ResponseType
    {
      get { return MessageType.VariableSubscribeResponse; }
    }


    public bool IsBatch
    {
      get { return Requests.Count > 1; }
    }


    public List<SubscribeRequest> Requests
    {
      get; set;
    }


    public SubscribeRequest Request
    {
      // Setting this appends to Requests instead of replacing the list.
      set { Requests.Add(value); }
    }


    public override int MinimumCodedLength
    {
      get { return 3; }
    }

    public override int MaximumCodedLength
    {
      // Allows up to ten three-byte entries, or 30 bytes.
      get { return MinimumCodedLength * 10; }
    }


    public override IList<byte> Encode(MessageCodec codec)
    {
      Diagnostics.Assert(Requests.HasElements());

      var stream= codec.CreateByteStream();

      foreach(var request in Requests)
      {
        stream.WriteUShort(request.Period);

        stream.WriteByte(request.Id);
      }

      return stream.ToArray();
    }

    public override IProblem Decode(IList<byte> buffer,  MessageCodec codec)
    {
      var stream= codec.CreateByteStream(buffer);

      // Requests are cleared before the length check, so an invalid buffer leaves the list empty.
      Requests.Clear();

      // Each request takes 3 bytes, so a length that is not a multiple of 3 is a problem.
      if(buffer.Count % 3 != 0)
        return new MessageProblem{Message= "Invalid buffer length"};

      // Each period is read before its id. For example, a 6-byte buffer gives two requests.
      while(stream.RemainingBytes > 0)
        Requests.Add(new SubscribeRequest {Period= stream.ReadUShort(),
                                            Id    = stream.ReadByte()});
      return null;
    }
  }
}
