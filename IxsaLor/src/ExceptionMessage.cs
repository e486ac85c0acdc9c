/*
 * Carries an exception report as a code byte, a 16-bit parameter and an optional terminated
 * description of at most 250 characters. Encode writes the three fields in that order, and Decode
 * reads them back in the same order. Decode fails with a problem if bytes remain after the
 * description, and it turns an empty description into null.
 */
using System;
using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  // EXCEPTION - 4B + 0-250B
  // ---------
  // code
  // params
  // description string

  class ExceptionMessage : Message
    {
    static readonly int MaximumDescriptionLength = 250;

    public override MessageType MessageType => MessageType.Exception;

    public override int MinimumCodedLength => 4;

    public override int MaximumCodedLength => (MinimumCodedLength + MaximumDescriptionLength);

    public ExceptionCode ExceptionCode
      { 
      get { return (ExceptionCode)Code; }
      set { Code = (byte)value; }
      }

    public DisconnectReasonCode DisconnectReasonCode
      {
      // The parameter is read as a disconnect reason only when the code is Disconnecting; for any
      // other code the getter reports UNKNOWN, while the setter always stores into Parameter.
      get { return ExceptionCode == ExceptionCode.Disconnecting ? (DisconnectReasonCode)Parameter : DisconnectReasonCode.UNKNOWN; }
      set { Parameter = (ushort)value; }
      }

    byte Code { get; set; }

    public ushort Parameter { get; set; }

    public string Description { get; set; } // optional exception string
  
    public override IList<byte> Encode ( MessageCodec codec )
      {
      var stream = codec.CreateByteStream();

      stream.WriteByte ( Code );
      stream.WriteUShort ( Parameter );
      stream.WriteTerminatedString ( Description );

      return stream.ToArray();
      }

    public override IProblem Decode ( IList<byte> buffer, MessageCodec codec )
      {
      var stream = codec.CreateByteStream ( buffer );

      Code = stream.ReadByte();
      Parameter = stream.ReadUShort();

      Description = stream.ReadTerminatedString ( MaximumDescriptionLength );

      // Bytes left after the terminated description mean the block does not fit this layout, so
      // the whole buffer is attached for diagnosis.
      if ( stream.RemainingBytes > 0 )
        {
        return new MessageProblem
          {
          Message = "Extra bytes left in exception block buffer",
          DiagnosticBytes = buffer
          };
        }
      else
        {
        // this is to make sure the decoded message identical to a pre-coded/encoded message
        if ( Description == string.Empty )
          Description = null;
        }
      return null;
      }
    }
  }
