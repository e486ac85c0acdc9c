/*
 * Encodes and decodes a product summary response, laid out as three single-byte codes (product,
 * status, protocol), a terminated serial string, then optional trailing info bytes. The public
 * enum properties cast to and from the private byte properties. Encode and Decode read and write
 * those bytes in the same order.
 */
using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  internal class ProductSummaryMessage : Message
    {
    private static readonly int MaximumSerialLength = 30;
    private static readonly int MaximumInfoLength = 100;


    public override MessageType MessageType
      {
      get
        {
        return MessageType.ProductSummary;
        }
      }


    public override bool IsResponse
      {
      get
        {
        return true;
        }
      }


    public override int MinimumCodedLength
      {
      get
        {
        return 4;
        }
      }


    public override int MaximumCodedLength
      {
      get
        {
        // 4 + 30 + 100 = 134 bytes at most.
        return MinimumCodedLength + MaximumSerialLength + MaximumInfoLength;
        }
      }


    public ProductCode Product
      {
      get
        {
        // Casting a byte to an enum does not check it, so undefined codes pass through unchanged.
        return (ProductCode)ProductId;
        }
      set
        {
        ProductId = (byte)value;
        }
      }

    public ProductStatusCode ProductStatus
      {
      get
        {
        return (ProductStatusCode)ProductStatusCode;
        }
      set
        {
        ProductStatusCode = (byte)value;
        }
      }

    public MessageProtocolCode Protocol
      {
      get
        {
        return (MessageProtocolCode)ProtocolCode;
        }
      set
        {
        ProtocolCode = (byte)value;
        }
      }


    private byte ProductId
      {
      get;
      set;
      }


    private byte ProductStatusCode
      {
      get;
      set;
      }


    private byte ProtocolCode
      {
      get;
      set;
      }

    public string ProductSerial
      {
      get;
      set;
      }

    public byte[] Info
      {
      get;
      set;
      }


    public override IList<byte> Encode(MessageCodec codec)
      {
      IDataStream stream = codec.CreateByteStream();

      stream.WriteByte(ProductId);
      stream.WriteByte(ProductStatusCode);
      stream.WriteByte(ProtocolCode);
      // The serial goes before Info so that, on decode, its terminator marks where Info begins.
      stream.WriteTerminatedString(ProductSerial);

      // Null or empty Info adds no bytes, so a decoded copy keeps Info at its previous value.
      if (Info.HasElements())
        stream.WriteBytes(Info);

      return stream.ToArray();
      }


    public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
      {
      IDataStream stream = codec.CreateByteStream(buffer);

      ProductId = stream.ReadByte();
      ProductStatusCode = stream.ReadByte();
      ProtocolCode = stream.ReadByte();
      // A serial longer than 30 characters is not accepted past this limit.
      ProductSerial = stream.ReadTerminatedString(MaximumSerialLength);

      // Info has no length prefix, so every byte after the serial's terminator belongs to it.
      if (stream.RemainingBytes > 0)
        Info = stream.ReadBytes(stream.RemainingBytes);

      // Clean up

      if (ProductSerial == string.Empty)
        ProductSerial = null;

      // An empty serial was turned back into null above, matching a new message whose serial was
      // never set.
      return null;
      }
    }
  }
