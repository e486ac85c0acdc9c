/*
 * Holds a recording's period, start time, sample count and signal ids as a response message, and
 * also serves the session as its record information. Encode and Decode share one field order on
 * the codec's byte stream: a 16-bit period, a 7-byte timestamp, a 32-bit sample count, then one
 * byte per signal id. The session reads the start time and a derived byte total from this same
 * object.
 */
using System;
using System.Collections.Generic;
using FrameworkExtensions;


namespace IxsaLor
  {
  /// <summary>
  /// Also the record information the session shows for the device's recording.
  /// </summary>
  internal class SignalRecordInformationMessage : Message, Session.ISignalRecordInformation
    {
    public override MessageType MessageType
      {
      get
        {
        return MessageType.SignalRecordInformation;
        }
      }

    public override bool IsResponse
      {
      get
        {
        return true;
        }
      }


    public ushort Period
      {
      get;
      set;
      }

    public IList<byte> SignalIds
      {
      get;
      set;
      }

    public DateTime StartTime
      {
      get;
      set;
      }

    public uint SampleCount
      {
      get;
      set;
      }

    /// <summary>
    /// Returns StartTime as stored, with no conversion to UTC here.
    /// </summary>
    DateTime Session.ISignalRecordInformation.StartTimeUtc
      {
      get
        {
        return StartTime;
        }
      }

    public uint TotalBytes
      {
      get
        {
        if (SignalIds == null)
          return 0;

        // Assumes two bytes per sample per signal: 100 samples of 3 signals give 600.
        return SampleCount * 2 * (uint)SignalIds.Count;
        }
      }

    public override int MinimumCodedLength
      {
      get
        {
        // 2-byte period + 7-byte timestamp + 4-byte count.
        return 13;
        }
      }


    public override int MaximumCodedLength
      {
      get
        {
        // 13 + 0x100 = 269 bytes, which leaves room for up to 256 signal id bytes.
        return MinimumCodedLength + 0x100;
        }
      }


    public override IList<byte> Encode(MessageCodec codec)
      {
      IDataStream stream = codec.CreateByteStream();

      stream.WriteUShort(Period);
      stream.WriteBytes(TimeVariable.ToTimeStamp7(StartTime));
      stream.WriteUInt(SampleCount);

      // With a null list no id bytes follow, so the encoded message is exactly 13 bytes.
      if (SignalIds != null)
        stream.WriteBytes(SignalIds);

      return stream.ToArray();
      }


    public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
      {
      IDataStream stream = codec.CreateByteStream(buffer);

      Period = stream.ReadUShort();
      StartTime = TimeVariable.FromTimeStamp7(stream.ReadBytes(7));
      SampleCount = stream.ReadUInt();

      // Every remaining byte is one signal id.
      if (stream.RemainingBytes > 0)
        SignalIds = stream.ReadBytes(stream.RemainingBytes);

      // When no bytes follow the count, SignalIds keeps whatever value it held before decoding.
      return null;
      }
    }
  }
