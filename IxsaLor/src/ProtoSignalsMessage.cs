using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  // SIGNALS - 255B
  // -------

  public class ProtoSignalsMessage : Message
    {
    public ProtoSignalsMessage()
      {
      this.Signals = new List<Signal>();
      }

    public override MessageType MessageType => MessageType.ProtoSignals;

    public override bool IsHighFrequency => true;

    public override int MinimumCodedLength => 1;

    public override int MaximumCodedLength => 255;

    public IList<Signal> Signals { get; set; }

    public class Signal
      {
      public Signal() { }

      public Signal ( int oldValue, int newValue, bool sync = false )
        {
        int delta = newValue - oldValue;

        // A change that fits in 7 signed bits is sent as a delta; a sync, or a larger jump, sends
        // the absolute value so the receiver can rebuild the full result.
        if ( sync || !delta.IsWithinBitRange ( 7 ) )
          Value = newValue; // the sync value must be sufficient to distribute into reconstituted result
        else
          {
          Value = delta;

          IsDelta = true;
          }
        }

      public Signal ( int value )
        {
        this.Value = value;
        }

      public int Value;

      public bool IsDelta;

      public override string ToString()
        {
        return string.Format ( "{0}{1}", Value, IsDelta ? " (d)" : null );
        }
      }

    //----------------------------- outside interface -----------------------------

    public override IList<byte> Encode ( MessageCodec codec )
      {
      // produces raw signal payload as compressed bits

      var stream = codec.CreateBitStream();

      if ( Signals != null )
        {
        foreach ( var signal in Signals )
          {
          if ( signal.IsDelta )
            {
            // delta's are 7 bits and do not include a leading sign indicator when serialized 
            // in other words we expect a complete twos complement value

            Diagnostics.Assert ( signal.Value.IsWithinBitRange ( 7 ) );

            // Short form is a 0 bit followed by the 7-bit two's complement delta, one byte in all.
            stream.WriteBit ( 0 );

            stream.WriteBits ( (ushort)signal.Value, 7 );
            }
          else
            {
            Diagnostics.Assert ( signal.Value.IsWithinBitRange( 15 ) );

            var value = (ushort)signal.Value;

            // Long form sets the top bit of the high byte as its marker, leaving 15 bits; e.g.
            // 0x0123 goes out as 0x81 0x23.
            stream.WriteByte ( value.HighByte().SetBit ( 7 ) ); // long form marker goes in the MSB

            stream.WriteByte ( value.LowByte() );
            }
          }
        }

      return stream.ToArray();
      }

    public override IProblem Decode ( IList<byte> buffer, MessageCodec codec )
      {
      // Decoding replaces the Signals list, so old entries never mix in.
      Signals = new List<Signal>();

      var stream = codec.CreateBitStream ( buffer );

      while ( !stream.IsAtEnd )
        {
        // Both forms are read signed (ReadBits' second argument means unsigned), so a short form
        // of seven 1 bits reads as -1.
        if ( stream.ReadBit() == 0 ) // short form
          Signals.Add ( new Signal { Value = (int)stream.ReadBits( 7, false ), IsDelta = true } );
        else
          Signals.Add ( new Signal { Value = (int)stream.ReadBits( 15, false ) } );
        }

      return null;
      }
    }
  }
