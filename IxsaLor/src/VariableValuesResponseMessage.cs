/*
 * Holds a message body as raw bytes, with no field-level parsing. BufferMessage keeps the payload
 * as given and returns it unchanged when encoding. VariableValuesResponseMessage exposes that
 * payload directly and sets a coded length of 1 to 255.
 */
namespace IxsaLor
{
    using System.Collections.Generic;
    using System.Linq;
    using FrameworkExtensions;

    abstract class BufferMessage : Message
    {
        public  override IList<byte>                    Encode(MessageCodec codec)
                      {
                          // Returns the stored list itself, which is null until Decode or a setter
                          // supplies bytes.
                          return buffer;
                      }

        public  override IProblem                       Decode(IList<byte> buffer, MessageCodec codec)
                      {
                          // Copies the input to a new array, so later changes to the caller's list
                          // do not show up here. A null buffer leaves the previous contents as
                          // they were.
                          if (buffer != null) this.buffer = buffer.ToArray();
                          return null;
                      }

                   protected IList<byte>                buffer { get; set; }
    }

    class VariableValuesResponseMessage : BufferMessage
    {
               public override MessageType              MessageType { get { return MessageType.VariableValuesResponse; } }

               public override bool                     IsResponse { get { return true; } }

               public override int                      MinimumCodedLength { get { return 1; } }
               public override int                      MaximumCodedLength { get { return 255; } }

               /// <summary>
               /// Reads and writes the same backing list that Encode returns, without copying it.
               /// </summary>
               public IList<byte>                       VariableIds
                      {
                          get {  return buffer; }
                          set { buffer = value; }
                      }
    }
}
