/*
 * Encodes an event as a 16-bit signed value followed by its name as a terminated string, and
 * decodes the same layout. Encode throws on a null or empty name. Value is cast to short, so
 * values outside that range do not read back unchanged.
 */
using System;
using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  // PROTOTYPE EVENT - 3-255B
  // ---------------

  public class ProtoEventMessage : Message
    {
    public override MessageType MessageType => MessageType.ProtoEvent;

    public override int MinimumCodedLength => 3;

    public override int MaximumCodedLength => 255;

    public string Name { get; set; }

    public int Value { get; set; }

    public override IList<byte> Encode ( MessageCodec codec )
      {
      if ( string.IsNullOrEmpty ( Name ) )
        throw new InvalidOperationException();

      var stream = codec.CreateByteStream();

      stream.WriteShort ( (short)Value );

      stream.WriteTerminatedString ( Name );
      
      return stream.ToArray();
      }

    public override IProblem Decode ( IList<byte> buffer, MessageCodec codec )
      {
      var stream = codec.CreateByteStream ( buffer );

      Value = stream.ReadShort();

      // The name may take every byte left in the buffer.
      Name = stream.ReadTerminatedString ( stream.RemainingBytes );

      return null;
      }
    }
  }
